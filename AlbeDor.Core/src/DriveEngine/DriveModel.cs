/*
 * Holds a drive graph as flat lists of nodes and directed edges. Lookups scan those lists, except
 * FindNode, which uses a NodeId dictionary built on first use. The index is dropped by
 * InvalidateIndex and by FromDictionary, so code that adds or removes nodes must invalidate it
 * before the next lookup. ToDictionary and FromDictionary convert the graph to and from
 * PropertyObject trees and delegate each node and edge to its own conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// 驱动关系图：运行时求解分析用的数据结构。
    /// - Nodes: 参数节点、符号参数、曲线参数、尺寸约束等节点
    /// - Edges: 表示节点之间的影响关系，from → to 表示 from 影响 to
    /// </summary>
    public class DriveModel : IConvertDictionary
    {
        /// <summary>求解图唯一标识</summary>
        public string GraphId { get; set; }

        /// <summary>节点列表</summary>
        public List<DriveNode> Nodes { get; set; }

        /// <summary>边列表</summary>
        public List<DriveEdge> Edges { get; set; }

        /// <summary>
        /// NodeId → DriveNode 索引。首次访问时构建，避免 FindNode 的 O(N) 线性扫描。
        /// 调用方如果在构建过程中新增/删除节点，必须调用 InvalidateIndex()。
        /// 注意：节点 Data 的修改不会让索引失效（索引只用 NodeId）。
        /// </summary>
        private Dictionary<string, DriveNode> _nodeIndex;

        /// <summary>
        /// Both lists start empty so callers can add to them at once. The index stays null until
        /// the first FindNode.
        /// </summary>
        public DriveModel() { Nodes = new List<DriveNode>(); Edges = new List<DriveEdge>(); }

        /// <summary>按 NodeId 查找节点（O(1) 索引查找）。</summary>
        public DriveNode FindNode(string nodeId)
        {
            // A null or empty id returns null without building the index.
            if (string.IsNullOrEmpty(nodeId)) return null;
            if (_nodeIndex == null) RebuildNodeIndex();
            DriveNode n;
            _nodeIndex.TryGetValue(nodeId, out n);
            return n;
        }

        /// <summary>
        /// 使索引失效。当调用方在构建过程中新增/删除节点时必须调用此方法，否则 FindNode 返回过期结果。
        /// 已存在节点的 Data 修改不需要调用（索引按 NodeId，不按 Data）。
        /// </summary>
        public void InvalidateIndex() => _nodeIndex = null;

        private void RebuildNodeIndex()
        {
            // The ordinal comparer makes lookups case-sensitive, so "rp1" and "RP1" are different
            // keys.
            _nodeIndex = new Dictionary<string, DriveNode>(Nodes.Count, StringComparer.Ordinal);
            foreach (DriveNode n in Nodes)
            {
                // Nodes without an id cannot be found. When two nodes share an id, the later one
                // in Nodes overwrites the earlier one, so FindNode returns the second.
                if (!string.IsNullOrEmpty(n.NodeId))
                    _nodeIndex[n.NodeId] = n;
            }
        }

        /// <summary>获取入边列表</summary>
        public List<DriveEdge> GetIncomingEdges(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId)) return new List<DriveEdge>();
            // Scans every edge on each call and returns a new list, so editing the result never
            // changes Edges.
            return Edges.Where(e => e.ToNodeId == nodeId).ToList();
        }

        /// <summary>获取出边列表</summary>
        public List<DriveEdge> GetOutgoingEdges(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId)) return new List<DriveEdge>();
            return Edges.Where(e => e.FromNodeId == nodeId).ToList();
        }

        /// <summary>获取指定 Kind 的所有节点</summary>
        public List<DriveNode> GetNodesByKind(DriveNodeKind kind)
        {
            // Linear scan into a fresh list. Callers that loop over kinds rescan Nodes once per
            // kind.
            return Nodes.Where(n => n.Kind == kind).ToList();
        }

        /// <summary>深度克隆</summary>
        public DriveModel Clone()
        {
            // The copy's index starts unbuilt, and each node and edge is copied through its own
            // Clone.
            DriveModel clone = new DriveModel { GraphId = this.GraphId };
            foreach (DriveNode node in this.Nodes)
                clone.Nodes.Add(node.Clone());
            foreach (DriveEdge edge in this.Edges)
                clone.Edges.Add(edge.Clone());
            return clone;
        }

        #region IConvertDictionary

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null) dict = new Dictionary<string, PropertyObject>();
            // Dictionary.Add throws if the supplied dict already holds GraphId, Nodes or Edges. A
            // null GraphId is stored as an empty string.
            dict.Add("GraphId", GraphId ?? String.Empty);

            var nodesList = new List<PropertyObject>();
            foreach (DriveNode node in Nodes)
            {
                // Each node becomes its own dictionary wrapped as a Dictionary-typed
                // PropertyObject, and the list keeps the order of Nodes.
                var nodeDict = node.ToDictionary(null);
                nodesList.Add(new PropertyObject(PropertyObjectType.Dictionary, nodeDict));
            }
            dict.Add("Nodes", new PropertyObject(PropertyObjectType.List, nodesList));

            var edgesList = new List<PropertyObject>();
            foreach (DriveEdge edge in Edges)
            {
                var edgeDict = edge.ToDictionary(null);
                edgesList.Add(new PropertyObject(PropertyObjectType.Dictionary, edgeDict));
            }
            dict.Add("Edges", new PropertyObject(PropertyObjectType.List, edgesList));

            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // A null input leaves the lists and the index untouched.
            if (props == null) return;

            GraphId = props.GetString("GraphId");

            // The old _nodeIndex is cleared here, so FindNode rebuilds it from the loaded nodes.
            InvalidateIndex();
            // Nodes is replaced even when the key is missing, so absent data loads as an empty
            // graph. Entries that are not dictionaries are skipped.
            Nodes = new List<DriveNode>();
            if (props.TryGetValue("Nodes", out var nodesObj))
            {
                var nodeList = nodesObj?.Value as List<PropertyObject>;
                if (nodeList != null)
                {
                    foreach (var nodeItem in nodeList)
                    {
                        var nodeDict = nodeItem?.Value as Dictionary<string, PropertyObject>;
                        if (nodeDict != null)
                        {
                            DriveNode node = new DriveNode();
                            node.FromDictionary(nodeDict);
                            Nodes.Add(node);
                        }
                    }
                }
            }

            // Edges follow the same rules as nodes: a missing key gives an empty list, and entries
            // that are not dictionaries are dropped.
            Edges = new List<DriveEdge>();
            if (props.TryGetValue("Edges", out var edgesObj))
            {
                var edgeList = edgesObj?.Value as List<PropertyObject>;
                if (edgeList != null)
                {
                    foreach (var edgeItem in edgeList)
                    {
                        var edgeDict = edgeItem?.Value as Dictionary<string, PropertyObject>;
                        if (edgeDict != null)
                        {
                            DriveEdge edge = new DriveEdge();
                            edge.FromDictionary(edgeDict);
                            Edges.Add(edge);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
