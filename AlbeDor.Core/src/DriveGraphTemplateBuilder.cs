/*
 * Helps callers assemble DriveGraphTemplate instances against an LcDocument. GetOrCreateNode uses
 * the template's source-key index so that repeated keys reuse one node. CreateEdge links nodes by
 * their current ids. AddToDocument and RemoveFromDocument pass the finished template or its id to
 * a GraphMutator built on the same document. Nodes should come from GetOrCreateNode before edges
 * are created, because AddNode is what gives an id-less node its NodeId.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 因果图模板构建器。
    /// 主要给定制开发者使用，把一组 Revit 关系抽象成因果图模板。
    /// </summary>
    public class DriveGraphTemplateBuilder
    {
        /// <summary>
        /// 当前因果图模板所在文档。
        /// </summary>
        public LcDocument Document { get; }

        public DriveGraphTemplateBuilder(LcDocument document)
        {
            // A null document is rejected here so the later GraphMutator calls always receive one.
            Document = document ?? throw new ArgumentNullException(nameof(document));
        }
        /// <summary>
        /// 创建一个新的因果图模板。
        /// </summary>
        public DriveGraphTemplate CreateTemplate(string name = null, string source = "Revit", string graphId = null)
        {
            // Empty graphId and source fall back to a fresh GUID and "Revit", so passing ""
            // behaves like omitting the argument.
            return new DriveGraphTemplate
            {
                GraphId = string.IsNullOrEmpty(graphId) ? Guid.NewGuid().ToString("N") : graphId,
                Name = name,
                Source = string.IsNullOrEmpty(source) ? "Revit" : source,
                Version = "1.0"
            };
        }
        /// <summary>
        /// 在模板里按源头键获取或创建节点。
        /// </summary>
        public DriveNodeTemplate GetOrCreateNode(
            DriveGraphTemplate template,
            string sourceKey,
            DriveNodeType nodeType,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));
            if (string.IsNullOrEmpty(sourceKey))
                throw new ArgumentException("sourceKey 不能为空。", nameof(sourceKey));
            // Reuse is decided by source key only: an existing node keeps its NodeType even if
            // nodeType differs, and its Name is filled only when it is currently empty.
            var existing = template.FindNodeBySourceKey(sourceKey);
            if (existing != null)
            {
                if (string.IsNullOrEmpty(existing.Name) && !string.IsNullOrEmpty(name))
                    existing.Name = name;
                if (existing.Metadata == null)
                    existing.Metadata = new Dictionary<string, string>();
                // Incoming keys overwrite existing ones. For example, existing {A:"1"} merged with
                // {A:"2", B:"3"} becomes {A:"2", B:"3"}.
                MergeMetadata(existing.Metadata, metadata);
                return existing;
            }
            var node = new DriveNodeTemplate
            {
                NodeType = nodeType,
                Name = name,
                SourceKey = sourceKey,
                Metadata = metadata != null ? new Dictionary<string, string>(metadata) : new Dictionary<string, string>()
            };
            // AddNode assigns a NodeId if empty and records sourceKey in NodeMapByKey, which lets
            // the next call with this key find the node.
            template.AddNode(node);
            return node;
        }

        /// <summary>
        /// 创建一条因果边。
        /// </summary>
        public DriveEdgeTemplate CreateEdge(
            DriveGraphTemplate template,
            DriveNodeTemplate fromNode,
            DriveNodeTemplate toNode,
            DriveEdgeType edgeType,
            bool forwardEnabled = true,
            bool backwardEnabled = false,
            int priority = 0,
            Dictionary<string, string> metadata = null)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));
            if (fromNode == null)
                throw new ArgumentNullException(nameof(fromNode));
            if (toNode == null)
                throw new ArgumentNullException(nameof(toNode));
            // Node ids are copied now; changing a node's NodeId later does not update this edge.
            // Each call gets a new GUID, so repeated calls with the same nodes add parallel edges
            // rather than reusing one.
            var edge = new DriveEdgeTemplate
            {
                FromNodeId = fromNode.NodeId,
                ToNodeId = toNode.NodeId,
                EdgeType = edgeType,
                ForwardEnabled = forwardEnabled,
                BackwardEnabled = backwardEnabled,
                Priority = priority,
                Metadata = metadata != null ? new Dictionary<string, string>(metadata) : new Dictionary<string, string>()
            };
            template.AddEdge(edge);
            return edge;
        }
        /// <summary>
        /// 重新建立节点索引。
        /// </summary>
        public void RebuildNodeIndex(DriveGraphTemplate template)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));
            template.RebuildNodeMap();
        }
        /// <summary>
        /// 把因果图模板写回到文档中，方便后续命名恢复。
        /// </summary>
        public DriveGraphTemplate AddToDocument(DriveGraphTemplate template, bool replaceIfExists = true)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));
            // A new GraphMutator is created for each call; the returned template is whatever
            // RegisterTemplate returns for replaceIfExists.
            return new GraphMutator(Document).RegisterTemplate(template, replaceIfExists);
        }
        /// <summary>
        /// 从文档中移除一个因果图模板。
        /// </summary>
        public bool RemoveFromDocument(string graphId)
        {
            // graphId is passed on without a null or empty check.
            return new GraphMutator(Document).RemoveTemplate(graphId);
        }
        private static void MergeMetadata(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            // Either map being null makes the merge a no-op.
            if (target == null || source == null)
                return;
            foreach (var kv in source)
                target[kv.Key] = kv.Value;
        }
    }
}
