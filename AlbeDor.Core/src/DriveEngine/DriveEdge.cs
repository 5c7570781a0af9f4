/*
 * Holds one dependency edge between two drive nodes, with a kind and a string-to-string Data map,
 * and converts it to and from a PropertyObject dictionary. ToDictionary writes null strings as
 * empty, Kind as its integer value, and Data as a nested dictionary only when it has entries.
 * FromDictionary reads the same keys back and rebuilds Data from scratch.
 */
using System.Collections.Generic;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// Dependency edge between drive nodes.
    /// </summary>
    public class DriveEdge : IConvertDictionary
    {
        public string EdgeId { get; set; }
        public DriveEdgeKind Kind { get; set; }
        public string FromNodeId { get; set; }
        public string ToNodeId { get; set; }
        public Dictionary<string, string> Data { get; set; }

        public DriveEdge()
        {
            Data = new Dictionary<string, string>();
        }

        /// <summary>
        /// Copies Data into a new dictionary so edits to the clone's map do not reach this edge; a
        /// null Data becomes an empty map.
        /// </summary>
        public DriveEdge Clone()
        {
            return new DriveEdge
            {
                EdgeId = EdgeId,
                Kind = Kind,
                FromNodeId = FromNodeId,
                ToNodeId = ToNodeId,
                Data = Data != null
                    ? new Dictionary<string, string>(Data)
                    : new Dictionary<string, string>()
            };
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null) dict = new Dictionary<string, PropertyObject>();

            // Add throws ArgumentException if a caller-supplied dictionary already holds any of
            // these keys.
            dict.Add("EdgeId", EdgeId ?? string.Empty);
            dict.Add("Kind", (int)Kind);
            dict.Add("FromNodeId", FromNodeId ?? string.Empty);
            dict.Add("ToNodeId", ToNodeId ?? string.Empty);
            // A null or empty Data writes no Data key at all.
            if (Data != null && Data.Count > 0)
            {
                var child = new Dictionary<string, PropertyObject>();
                foreach (var kv in Data)
                    child.Add(kv.Key, kv.Value ?? string.Empty);
                dict.Add("Data", new PropertyObject(PropertyObjectType.Dictionary, child));
            }

            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            if (props == null) return;

            EdgeId = props.GetString("EdgeId");
            // Kind was stored as its int value; the cast accepts any integer, even one matching no
            // named member.
            Kind = (DriveEdgeKind)props.GetInt("Kind");
            FromNodeId = props.GetString("FromNodeId");
            ToNodeId = props.GetString("ToNodeId");
            // Data is replaced, not merged, so earlier entries are dropped; null nested values
            // become empty strings.
            Data = new Dictionary<string, string>();

            var child = props.GetDictionary("Data");
            if (child != null)
                foreach (var kv in child)
                    Data[kv.Key] = kv.Value?.ToString() ?? string.Empty;
        }
    }
}
