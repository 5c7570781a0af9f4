/*
 * Describes one directed edge of a causal graph from a cause node to an effect node, with
 * propagation direction flags, a priority and three optional typed settings that can also come
 * from the string Metadata map. The Resolve methods read a setting from the typed property first,
 * then from Metadata keys, then fall back. ToDictionary and FromDictionary round-trip every field
 * through a PropertyObject dictionary. Optional fields are written only when set and are restored
 * to their property defaults when absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    /// <summary>
    /// 单个约束因果边模板：从因条件到果约束的有向关系（Revit 子图局部边）。
    /// </summary>
    public class DriveEdgeTemplate : IConvertDictionary
    {
        /// <summary>
        /// Defaults to a new 32-character hex GUID, so an edge is never left without an id unless
        /// one is cleared on purpose.
        /// </summary>
        public string EdgeId { get; set; } = Guid.NewGuid().ToString("N");
        public string FromNodeId { get; set; }          // 因节点，一般是条件节点
        public string ToNodeId { get; set; }            // 果节点，一般是约束节点
        public DriveEdgeType EdgeType { get; set; }
        public bool ForwardEnabled { get; set; } = true;    // 顺向传播是否启用
        public bool BackwardEnabled { get; set; } = false;  // 逆向传播是否启用
        /// <summary>
        /// No ordering is applied here; the value is only stored and serialized, with 0 when
        /// absent.
        /// </summary>
        public int Priority { get; set; }               // 多条边同时命中时的优先级
        public string ConstraintAxisTyped { get; set; }
        public string ModelLineUpdateModeTyped { get; set; }
        public string ModelLineAnchorTyped { get; set; }
        /// <summary>强类型优先。</summary>
        public string ResolveConstraintAxis(string defaultAxis = "X")
        {
            // Whitespace-only values count as unset here, so a typed value of " " falls through to
            // Metadata. Lookup order: typed value, then Metadata "ModelLineUpdateAxis", then
            // Metadata "ConstraintAxis", then defaultAxis. For example, with no typed value and
            // Metadata {ModelLineUpdateAxis:"Z", ConstraintAxis:"Y"} the result is "Z". With only
            // ConstraintAxis:"Y" it is "Y", and with neither it is "X".
            if (!string.IsNullOrWhiteSpace(ConstraintAxisTyped)) return ConstraintAxisTyped;
            if (Metadata != null && Metadata.TryGetValue("ModelLineUpdateAxis", out var updateAxis) &&
                !string.IsNullOrWhiteSpace(updateAxis)) return updateAxis;
            if (Metadata != null && Metadata.TryGetValue("ConstraintAxis", out var axis) &&
                !string.IsNullOrWhiteSpace(axis)) return axis;
            return defaultAxis;
        }
        public string ResolveModelLineUpdateMode()
        {
            // Same typed-then-Metadata order as the axis, but the result is null when neither
            // source has a non-blank value.
            if (!string.IsNullOrWhiteSpace(ModelLineUpdateModeTyped)) return ModelLineUpdateModeTyped;
            if (Metadata != null && Metadata.TryGetValue("ModelLineUpdateMode", out var mode) &&
                !string.IsNullOrWhiteSpace(mode)) return mode;
            return null;
        }
        public string ResolveModelLineAnchor()
        {
            // Returns null when neither the typed property nor Metadata "ModelLineAnchor" holds a
            // non-blank value.
            if (!string.IsNullOrWhiteSpace(ModelLineAnchorTyped)) return ModelLineAnchorTyped;
            if (Metadata != null && Metadata.TryGetValue("ModelLineAnchor", out var anchor) &&
                !string.IsNullOrWhiteSpace(anchor)) return anchor;
            return null;
        }
        /// <summary>约束/非线性传播扩展键，如 ConstraintAxis、ModelLineExpression、DistanceFormulas 等。</summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Uses Dictionary.Add, so a caller-supplied dict that already holds any of these keys
            // throws ArgumentException.
            if (dict == null) dict = new Dictionary<string, PropertyObject>();
            dict.Add("EdgeId", EdgeId);
            dict.Add("FromNodeId", FromNodeId);
            dict.Add("ToNodeId", ToNodeId);
            // Stored as its integer value; FromDictionary casts it back, so renumbering
            // DriveEdgeType members would change the meaning of saved edges.
            dict.Add("EdgeType", (int)EdgeType);
            dict.Add("ForwardEnabled", ForwardEnabled);
            dict.Add("BackwardEnabled", BackwardEnabled);
            dict.Add("Priority", Priority);
            // Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a whitespace-only typed value
            // is still written even though the Resolve methods ignore it.
            if (!string.IsNullOrEmpty(ConstraintAxisTyped))
                dict.Add("ConstraintAxisTyped", ConstraintAxisTyped);
            if (!string.IsNullOrEmpty(ModelLineUpdateModeTyped))
                dict.Add("ModelLineUpdateModeTyped", ModelLineUpdateModeTyped);
            if (!string.IsNullOrEmpty(ModelLineAnchorTyped))
                dict.Add("ModelLineAnchorTyped", ModelLineAnchorTyped);
            // An empty or null Metadata is omitted; on load its absence yields a fresh empty map,
            // so both cases restore the same way.
            if (Metadata != null && Metadata.Count > 0)
                dict.Add("Metadata", Metadata);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Each missing key resets its field to the same default as the property initializer,
            // including a new GUID for EdgeId. The props argument itself must not be null.
            EdgeId = props.ContainsKey("EdgeId") ? props.GetString("EdgeId") : Guid.NewGuid().ToString("N");
            FromNodeId = props.ContainsKey("FromNodeId") ? props.GetString("FromNodeId") : null;
            ToNodeId = props.ContainsKey("ToNodeId") ? props.GetString("ToNodeId") : null;
            EdgeType = props.ContainsKey("EdgeType") ? (DriveEdgeType)props.GetInt("EdgeType") : default(DriveEdgeType);
            ForwardEnabled = props.ContainsKey("ForwardEnabled") ? props.GetBool("ForwardEnabled") : true;
            BackwardEnabled = props.ContainsKey("BackwardEnabled") ? props.GetBool("BackwardEnabled") : false;
            Priority = props.ContainsKey("Priority") ? props.GetInt("Priority") : 0;
            ConstraintAxisTyped = props.ContainsKey("ConstraintAxisTyped") ? props.GetString("ConstraintAxisTyped") : null;
            ModelLineUpdateModeTyped = props.ContainsKey("ModelLineUpdateModeTyped") ? props.GetString("ModelLineUpdateModeTyped") : null;
            ModelLineAnchorTyped = props.ContainsKey("ModelLineAnchorTyped") ? props.GetString("ModelLineAnchorTyped") : null;
            // Values are flattened to strings, and a null value becomes an empty string rather
            // than null.
            Metadata = props.ContainsKey("Metadata")
                ? props.GetDictionary("Metadata").ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty)
                : new Dictionary<string, string>();
        }
    }
}
