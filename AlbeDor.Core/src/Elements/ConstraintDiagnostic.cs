/*
 * Holds a diagnostic code, a message and the ids of related elements, and converts them to and
 * from a PropertyObject dictionary so they can be stored with element data.
 */
using System.Collections.Generic;
using System.Text;
using AlbeDor.MathLib;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 诊断信息
    /// </summary>
    public class ConstraintDiagnostic : IConvertDictionary
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public List<long> RelatedElementIds { get; set; } = new List<long>();

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null) dict = new Dictionary<string, PropertyObject>();
            // Blank strings and a null or empty id list are left out, so a diagnostic with nothing
            // set gives an empty dictionary.
            if (!string.IsNullOrWhiteSpace(Code)) dict.Add("Code", Code);
            if (!string.IsNullOrWhiteSpace(Message)) dict.Add("Message", Message);
            if (RelatedElementIds != null && RelatedElementIds.Count > 0) dict.Add("RelatedElementIds", RelatedElementIds);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            if (props == null) return;
            if (props.ContainsKey("Code")) Code = props.GetString("Code");
            if (props.ContainsKey("Message")) Message = props.GetString("Message");
            // Code and Message keep their current values when their keys are absent, but the id
            // list is always replaced: by the stored list, or by a new empty list when the key is
            // missing or reads as null.
            RelatedElementIds = props.ContainsKey("RelatedElementIds")
                ? props.GetList<long>("RelatedElementIds") ?? new List<long>()
                : new List<long>();
        }
    }
}
