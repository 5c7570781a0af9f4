/*
 * Forwards model nodes, grouped by dirty type, to an element's per-node callbacks in a fixed
 * order: creates first, then changes, then removals.
 */
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public static class IElement3dExtensions
    {
        public static void DefaultOnModelBatchNotify(this IElement3d element3d, IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            if (groupedNodes.TryGetValue(DirtyType.Add, out var adds))
            {
                // A node in the Add group that is already marked Delete is skipped, so a node
                // created and removed in the same batch gets no create callback.
                foreach (var node in adds)
                    if (node.DirtyType != DirtyType.Delete)
                        element3d.OnModelCreateAfter(node);
            }
            if (groupedNodes.TryGetValue(DirtyType.Change, out var changes))
            {
                foreach (var node in changes)
                    element3d.OnModelChangeAfter(node);
            }
            // Change and Delete nodes are forwarded as they are, with no state filter.
            if (groupedNodes.TryGetValue(DirtyType.Delete, out var deletes))
            {
                foreach (var node in deletes)
                    element3d.OnModelRemoveAfter(node);
            }
        }
    }
}
