/*
 * Refers to a profile: a block reference whose block is read as LcProfile. Check limits the
 * contents to line-like curves and then defers to the profile's loop check; serialization stores
 * the container id and resolves it from Document.Profiles on load.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements {

    public class LcProfileRef : LcBlockRef {
        /// <summary>
        /// Uses an `as` cast, so a block of any other type reads as null.
        /// </summary>
        public LcProfile Profile { get { return Block as LcProfile; } set { Block = value; } }

        public LcProfileRef() {
            Type = BuiltinElementType.ProfileRef;
        }
        public LcProfileRef(LcProfile block):this() {
            Profile = block;
        }

        public override LcElement Clone() {
            LcProfileRef profileRef = new LcProfileRef();
            profileRef.Copy(this);
            return profileRef;
        }
        public override void Copy(LcElement src) {
            base.Copy(src);
        }

        /// <summary>
        /// Fails first if any contained element's Type is not Line, PloyLine, Arc or Circle, then
        /// passes along the profile's own loop message; an empty container passes the type test.
        /// </summary>
        public override bool Check(out string outMsg) {
            outMsg = "";
            if(Container.Elements.Any(n => n.Type != BuiltinElementType.Line
                    && n.Type != BuiltinElementType.PloyLine && n.Type != BuiltinElementType.Arc && n.Type != BuiltinElementType.Circle)) {
                outMsg = "不允许添加非线段类型元素！";
                return false;
            }
            if(!Profile.CheckLoops(out string msg)) {
                outMsg = msg;
                return false;
            }
            return true;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            // The id written here is the key FromDictionary uses to look the profile up in
            // Document.Profiles.
            dict.Add("ProfileId", Container.Id);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            Profile = Document.Profiles[props.GetLong("ProfileId")];
        }
        public override void ReadObjectRefs<T>(ICollection<T> objs) {
        }

    }
}
