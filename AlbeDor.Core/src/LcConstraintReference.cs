/*
 * Extends LcReference with constraint data: a reference type and role, an optional port name,
 * optional face and edge indices, a nested id path and a priority. FromDictionary, ToDictionary
 * and Copy each run the base-class step first and then handle these extra fields, so the base
 * reference data always travels with them. Serialization is sparse: optional fields are written
 * only when set, and reading leaves a field unchanged when its key is absent.
 */
using AlbeDor.Core.Elements;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    public class LcConstraintReference : LcReference
	{
        public ConstraintReferenceType ReferenceType { get; set; }
        /// <summary>
        /// New references are targets unless the role is set or loaded otherwise.
        /// </summary>
        public ConstraintReferenceRole Role { get; set; } = ConstraintReferenceRole.Target;
        public string ReferencePort { get; set; }
        public int? FaceIndex { get; set; }
        public int? EdgeIndex { get; set; }
        /// <summary>
        /// This class never leaves it null: loading and copying both fall back to an empty list.
        /// </summary>
        public List<long> NestedPath { get; set; } = new List<long>();
        public int Priority { get; set; } = 0;

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			base.FromDictionary(props);

            if (props.ContainsKey(nameof(ReferenceType)))
            {
                ReferenceType = (ConstraintReferenceType)props.GetInt(nameof(ReferenceType));
            }
            if (props.ContainsKey(nameof(Role)))
            {
                Role = (ConstraintReferenceRole)props.GetInt(nameof(Role));
            }
            if (props.ContainsKey(nameof(ReferencePort)))
            {
                ReferencePort = props.GetString(nameof(ReferencePort));
            }
            if (props.ContainsKey(nameof(FaceIndex)))
            {
                FaceIndex = props.GetInt(nameof(FaceIndex));
            }
            if (props.ContainsKey(nameof(EdgeIndex)))
            {
                EdgeIndex = props.GetInt(nameof(EdgeIndex));
            }
            // Unlike the other fields, NestedPath is reset to an empty list when the key is
            // missing or the stored list reads as null, so a reused object does not keep an old
            // path.
            if (props.ContainsKey(nameof(NestedPath)))
            {
                NestedPath = props.GetList<long>(nameof(NestedPath)) ?? new List<long>();
            }
            else
            {
                NestedPath = new List<long>();
            }
            if (props.ContainsKey(nameof(Priority)))
            {
                Priority = props.GetInt(nameof(Priority));
            }
        }

		public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = base.ToDictionary(dict);
            PropertyObjectExt.Add(dict, nameof(ReferenceType), (int)ReferenceType);
            PropertyObjectExt.Add(dict, nameof(Role), (int)Role);
            // Empty or whitespace-only ports, null indices, an empty path and a zero priority are
            // omitted. FromDictionary then keeps the object's current values for them, which on a
            // new object are null, an empty list and 0.
            if (!string.IsNullOrWhiteSpace(ReferencePort))
            {
                PropertyObjectExt.Add(dict, nameof(ReferencePort), ReferencePort);
            }
            if (FaceIndex != null)
            {
                PropertyObjectExt.Add(dict, nameof(FaceIndex), (int)FaceIndex);
            }
            if (EdgeIndex != null)
            {
                PropertyObjectExt.Add(dict, nameof(EdgeIndex), (int)EdgeIndex);
            }
            if (NestedPath != null && NestedPath.Count > 0)
            {
                PropertyObjectExt.Add(dict, nameof(NestedPath), NestedPath);
            }
            if (Priority != 0)
            {
                PropertyObjectExt.Add(dict, nameof(Priority), Priority);
            }
            return dict;
        }

        public override LcObject Copy(LcObject src)
        {
            base.Copy(src);
            var desRef = src as LcConstraintReference;
            if (desRef != null)
            {
                ReferenceType = desRef.ReferenceType;
                Role = desRef.Role;
                ReferencePort = desRef.ReferencePort;
                FaceIndex = desRef.FaceIndex;
                EdgeIndex = desRef.EdgeIndex;
                // ToList gives this reference its own list, so later edits to one path do not
                // change the other.
                NestedPath = desRef.NestedPath?.ToList() ?? new List<long>();
                Priority = desRef.Priority;
            }
            return this;
        }
    }
}
