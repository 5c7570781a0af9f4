/*
 * Defines a 3D profile element that holds a 2D profile, a transform and a profile kind, with copy,
 * clone and dictionary I/O for these values. It exposes no render action. Its model callbacks are
 * empty, apart from the batch notice, which goes to the shared default handler.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    public class LcProfile3d : LcElement, IElement3d {

        public Profile2 Profile2d { get; set; }
        public Transform3d Transform { get; set; }
        public Profile3dType ProfileType { get; set; } = Profile3dType.Normal;

        public object Rt3DAction => null;

        /// <summary>
        /// A new empty list is built on each read, so points added to it are not kept.
        /// </summary>
        public ListEx<Vector3> Snap3dPoints => new ListEx<Vector3>();

        public Transform3d Transform3d { get; set; }

        public LcProfile3d() {
            Type = BuiltinElementType.Profile3d;
        }

        /// <summary>
        /// Transform is cloned when present; a source with no Transform yields a copy with no Transform.
        /// </summary>
        public override void Copy(LcElement src) {
            // src must be an LcProfile3d. The 2D profile is cloned, or left null when the source
            // has none.
            base.Copy(src); var s = src as LcProfile3d;
            Profile2d = s.Profile2d?.Clone() as Profile2;
            Transform = s.Transform?.Clone();
            this.ProfileType = s.ProfileType;
        }

        public override LcElement Clone() {
            var clo = new LcProfile3d();
            clo.Copy(this);
            return clo;
        }

        #region I/O
        /// <summary>
        /// Profile2d and Transform are written even when null. ProfileType is stored by enum name
        /// so FromDictionary can parse it back.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            dict.Add("Profile2d", this.Profile2d);
            dict.Add("Transform", this.Transform);
            dict.Add("ProfileType", this.ProfileType.ToString());
            return dict;
        }

        /// <summary>
        /// Unlike the writer, this reads all three keys without checking for them first. Enum.Parse
        /// throws if the stored ProfileType string is null or is not a Profile3dType name.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            this.Profile2d = props.GetObject<Profile2>("Profile2d");
            this.Transform = props.GetTransform3("Transform");
            this.ProfileType = (Profile3dType)Enum.Parse(typeof(Profile3dType), props.GetString("ProfileType"));
        }
        #endregion

        public void ResetCache() {
        }

        public void OnModelCreateAfter(ModelObject node) {
        }

        public void OnNodeRenderAfter(ModelNode node) {
        }

        public void OnModelRemoveAfter(ModelObject node) {
        }

        public void OnModelChangeAfter(ModelObject node) {
        }

        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes) {
            IElement3dExtensions.DefaultOnModelBatchNotify(this, groupedNodes);
        }

    }
}
