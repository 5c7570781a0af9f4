/*
 * Serializable reference from a parameter vector to a point of another element, stored as an
 * element id, a reference kind and an index.
 */
using AlbeDor.Compatibility;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core
{
	public class ParamPointRef : IConvertDictionary
	{
		public ParamPointRef() { }
		public ParamPointRef(long RefElementId, PointRefType RefType, int RefIndex)
		{
			this.RefElementId = RefElementId;
			this.RefType = RefType;
			this.RefIndex = RefIndex;
		}

		public long RefElementId { get; set; }
		public PointRefType RefType { get; set; }
		public int RefIndex { get; set; }
		public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = dict ?? new Dictionary<string, PropertyObject>();
			dict.Add(nameof(RefElementId), RefElementId);
			// The enum goes in by name and FromDictionary parses the name back, so stored data
			// depends on member names, not numeric values.
			dict.Add(nameof(RefType), RefType.ToString());
			dict.Add(nameof(RefIndex), RefIndex);
			return dict;
		}

		public void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			RefElementId = props.GetLong(nameof(RefElementId));
			RefType = FrameworkCompatibility.ParseEnum<PointRefType>(props.GetString(nameof(RefType)));
			RefIndex = props.GetInt(nameof(RefIndex));
		}
	}
}
