/*
 * Holds a causal graph as lists of nodes, edges and sketches, plus a NodeMapByKey index from
 * source keys to node ids. AddNode, AddEdge and AddSketch fill in missing ids and skip items whose
 * id is already present. AddNode keeps NodeMapByKey in step, and RebuildNodeMap recreates the
 * index from Nodes. The Find methods use that index with a linear scan as fallback. FromDictionary
 * restores everything, normalizes each sketch, and rebuilds the index when none was stored.
 * DriveGraphTemplateCollection keys templates by GraphId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    /// <summary>
    /// 因果图模板：
    /// 用于保存 Revit 参数树构建出来的静态因果图，
    /// 后续在常规 CAD 中通过别名映射恢复和传播。
    /// </summary>
    public class DriveGraphTemplate : IConvertDictionary
    {
        /// <summary>
        /// 模板ID。
        /// </summary>
        public string GraphId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// 模板名称。
        /// </summary>
        public string Name { get; set; }
        /// <summary>模板结构版本。</summary>
        public string Version { get; set; } = "1.0";
        /// <summary>
        /// 来源。
        /// </summary>
        public string Source { get; set; } = "Revit";
        /// <summary>
        /// 节点列表。
        /// </summary>
        public List<DriveNodeTemplate> Nodes { get; set; } = new List<DriveNodeTemplate>();
        /// <summary>
        /// 边列表。
        /// </summary>
        public List<DriveEdgeTemplate> Edges { get; set; } = new List<DriveEdgeTemplate>();
        /// <summary>
        /// 源图键到模板节点ID的映射。
        /// </summary>
        public Dictionary<string, string> NodeMapByKey { get; set; } = new Dictionary<string, string>();
        public List<SketchTemplate> Sketches { get; set; } = new List<SketchTemplate>();
        /// <summary>
        /// Lazy: each enumeration calls NormalizeSemantics on every sketch again and yields that
        /// call's result. Null entries yield null.
        /// </summary>
        public IEnumerable<SketchTemplate> LightweightSketches => Sketches?.Select(s => s?.NormalizeSemantics()) ?? Enumerable.Empty<SketchTemplate>();
        /// <summary>
        /// Skips null entries and keeps only nodes whose NodeType is Constraint; an empty sequence
        /// is returned when Nodes is null.
        /// </summary>
        public IEnumerable<DriveNodeTemplate> ConstraintNodes => Nodes?.Where(node => node != null && node.NodeType == DriveNodeType.Constraint) ?? Enumerable.Empty<DriveNodeTemplate>();
        public DriveNodeTemplate FindNode(string nodeId)
        {
            // Returns the first match, so if duplicate ids slipped into Nodes, later ones are
            // unreachable here.
            return Nodes?.FirstOrDefault(n => n.NodeId == nodeId);
        }
        public DriveNodeTemplate FindNodeBySourceKey(string sourceKey)
        {
            if (string.IsNullOrEmpty(sourceKey))
                return null;
            // When the key is indexed, the result comes only from FindNode on the mapped id. If
            // that id no longer exists in Nodes, the result is null and the linear scan is not
            // tried.
            if (NodeMapByKey != null && NodeMapByKey.TryGetValue(sourceKey, out var nodeId))
                return FindNode(nodeId);
            return Nodes?.FirstOrDefault(n => n.SourceKey == sourceKey);
        }
        public DriveNodeTemplate FindConstraintNode(string nodeId)
        {
            var node = FindNode(nodeId);
            // Returns null both when the id is unknown and when the node exists but is not a
            // Constraint node.
            return node != null && node.NodeType == DriveNodeType.Constraint ? node : null;
        }
        public void AddNode(DriveNodeTemplate node)
        {
            if (node == null)
                return;
            // The id is assigned before the duplicate check, so a node without an id is always
            // treated as new.
            if (string.IsNullOrEmpty(node.NodeId))
                node.NodeId = Guid.NewGuid().ToString("N");
            if (Nodes == null)
                Nodes = new List<DriveNodeTemplate>();
            if (NodeMapByKey == null)
                NodeMapByKey = new Dictionary<string, string>();
            // A duplicate id returns before the index update, so a second node with the same id
            // but a different SourceKey leaves NodeMapByKey unchanged.
            if (FindNode(node.NodeId) != null)
                return;
            Nodes.Add(node);
            // Last writer wins: adding nodes A then B with the same SourceKey maps that key to B,
            // matching RebuildNodeMap.
            if (!string.IsNullOrEmpty(node.SourceKey))
                NodeMapByKey[node.SourceKey] = node.NodeId;
        }
        public void AddEdge(DriveEdgeTemplate edge)
        {
            if (edge == null)
                return;
            if (string.IsNullOrEmpty(edge.EdgeId))
                edge.EdgeId = Guid.NewGuid().ToString("N");
            if (Edges == null)
                Edges = new List<DriveEdgeTemplate>();
            // Only EdgeId is compared; FromNodeId and ToNodeId are not checked against Nodes, so
            // edges may reference nodes that are not in the graph.
            if (Edges.Any(e => e.EdgeId == edge.EdgeId))
                return;
            Edges.Add(edge);
        }
        /// <summary>
        /// 追加参数化草图模板；将参数化联动正式收口为参数化草图关系。
        /// </summary>
        /// <param name="sketch">参数化草图模板。</param>
        public void AddSketch(SketchTemplate sketch)
        {
            if (sketch == null)
                return;
            // Normalization runs before the id check, so a sketch rejected as a duplicate has
            // still been normalized.
            sketch.NormalizeSemantics();
            if (string.IsNullOrEmpty(sketch.SketchId))
                sketch.SketchId = Guid.NewGuid().ToString("N");
            if (Sketches == null)
                Sketches = new List<SketchTemplate>();
            if (Sketches.Any(s => s.SketchId == sketch.SketchId))
                return;
            Sketches.Add(sketch);
        }
        public void RebuildNodeMap()
        {
            // Entries with a null node, an empty SourceKey or an empty NodeId are dropped. For a
            // shared key the last node in list order wins, so nodes n1 and n2 that both have key
            // "k" give k→n2.
            NodeMapByKey = Nodes?
                .Where(n => !string.IsNullOrEmpty(n?.SourceKey) && !string.IsNullOrEmpty(n.NodeId))
                .GroupBy(n => n.SourceKey)
                .ToDictionary(g => g.Key, g => g.Last().NodeId) ?? new Dictionary<string, string>();
        }
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null) dict = new Dictionary<string, PropertyObject>();
            dict.Add("GraphId", GraphId);
            if (!string.IsNullOrEmpty(Name))
                dict.Add("Name", Name);
            dict.Add("Version", Version);
            dict.Add("Source", Source);
            // Nodes and Edges are always written, as empty lists when null, while Name,
            // NodeMapByKey and Sketches are omitted when empty.
            dict.Add("Nodes", Nodes ?? new List<DriveNodeTemplate>());
            dict.Add("Edges", Edges ?? new List<DriveEdgeTemplate>());
            if (NodeMapByKey != null && NodeMapByKey.Count > 0)
                dict.Add("NodeMapByKey", NodeMapByKey);
            if (Sketches != null && Sketches.Count > 0)
                dict.Add("Sketches", Sketches);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            GraphId = props.ContainsKey("GraphId") ? props.GetString("GraphId") : Guid.NewGuid().ToString("N");
            Name = props.ContainsKey("Name") ? props.GetString("Name") : null;
            Version = props.ContainsKey("Version") ? props.GetString("Version") : "1.0";
            Source = props.ContainsKey("Source") ? props.GetString("Source") : "Revit";
            Nodes = props.ContainsKey("Nodes") ? props.GetObjects<List<DriveNodeTemplate>, DriveNodeTemplate>("Nodes") : new List<DriveNodeTemplate>();
            Edges = props.ContainsKey("Edges") ? props.GetObjects<List<DriveEdgeTemplate>, DriveEdgeTemplate>("Edges") : new List<DriveEdgeTemplate>();
            NodeMapByKey = props.ContainsKey("NodeMapByKey")
                ? props.GetDictionary("NodeMapByKey").ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty)
                : new Dictionary<string, string>();
            Sketches = props.ContainsKey("Sketches") ? props.GetObjects<List<SketchTemplate>, SketchTemplate>("Sketches") : new List<SketchTemplate>();
            foreach (var sketch in Sketches)
                sketch?.NormalizeSemantics();
            // Restores the index for data saved without NodeMapByKey, or saved when it was empty,
            // so FindNodeBySourceKey works after loading.
            if (NodeMapByKey.Count == 0)
                RebuildNodeMap();
        }
    }

    /// <summary>
    /// 驱动因果图模板集合。
    /// </summary>
    public sealed class DriveGraphTemplateCollection : System.Collections.ObjectModel.KeyedCollection<string, DriveGraphTemplate>
    {
        /// <summary>
        /// A null item or a null GraphId is keyed as the empty string, and KeyedCollection rejects
        /// a second item with an existing key.
        /// </summary>
        protected override string GetKeyForItem(DriveGraphTemplate item) => item?.GraphId ?? string.Empty;
    }
}
