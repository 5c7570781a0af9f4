/*
 * A node record for a driving graph, holding text identifiers, a kind, a name and a
 * string-to-string metadata map, that converts to and from a PropertyObject dictionary. Clone
 * copies the metadata map, so the copy can change its Data without touching the source.
 * ToDictionary writes null text as empty strings and writes Data only when it holds entries.
 * FromDictionary reads the same keys back and always gives the node a new Data map.
 */
using System.Collections.Generic;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// Node within the driving constraint graph.
    /// </summary>
    public class DriveNode : IConvertDictionary
    {
        public string NodeId { get; set; }
        public DriveNodeKind Kind { get; set; }

        public string ElementId { get; set; }

        public string RevitElementId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Lightweight string metadata.
        /// </summary>
        public Dictionary<string, string> Data { get; set; }

        public DriveNode()
        {
            // Data starts non-null, so callers can add entries without a null check.
            Data = new Dictionary<string, string>();
        }

        public DriveNode Clone()
        {
            // The new Data is a copy of this node's map, and strings are immutable, so the two
            // nodes never share metadata. A null Data becomes an empty map.
            return new DriveNode
            {
                NodeId = NodeId,
                Kind = Kind,
                ElementId = ElementId,
                RevitElementId = RevitElementId,
                Name = Name,
                Data = Data != null ? new Dictionary<string, string>(Data) : new Dictionary<string, string>()
            };
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null)
            {
                dict = new Dictionary<string, PropertyObject>();
            }

            // Dictionary.Add throws ArgumentException if the passed dict already holds any of
            // these keys, so a caller-supplied dict must not contain them yet.
            dict.Add("NodeId", NodeId ?? string.Empty);
            dict.Add("Kind", (int)Kind);
            dict.Add("ElementId", ElementId ?? string.Empty);
            dict.Add("RevitElementId", RevitElementId ?? string.Empty);
            dict.Add("Name", Name ?? string.Empty);

            // A null or empty Data writes no "Data" key, and FromDictionary turns both cases into
            // an empty map.
            if (Data != null && Data.Count > 0)
            {
                var inner = new Dictionary<string, PropertyObject>();
                foreach (var kv in Data)
                {
                    // Null metadata values are written as empty strings.
                    inner.Add(kv.Key, kv.Value ?? string.Empty);
                }
                dict.Add("Data", new PropertyObject(PropertyObjectType.Dictionary, inner));
            }

            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            if (props == null) return;

            NodeId = props.GetString(nameof(NodeId));
            Kind = (DriveNodeKind)props.GetInt(nameof(Kind));
            ElementId = props.GetString(nameof(ElementId));
            RevitElementId = props.GetString(nameof(RevitElementId));
            Name = props.GetString(nameof(Name));

            // Data is replaced before reading, so entries from an earlier state never survive a
            // load.
            Data = new Dictionary<string, string>();
            var dataObj = props.GetDictionary(nameof(Data));
            if (dataObj != null)
            {
                foreach (var kv in dataObj)
                {
                    // The indexer is used, so a repeated key keeps its last value. Each value is
                    // stored as its ToString text, and a null value becomes empty.
                    Data[kv.Key] = kv.Value?.ToString() ?? string.Empty;
                }
            }
        }
    }
}
