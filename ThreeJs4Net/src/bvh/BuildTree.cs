/*
 * Turns a BVH's primitive ranges into packed node buffers in two stages. BuildPackedTree computes
 * padded bounds for every loaded primitive once. For each root range, Build then splits
 * recursively into a BVHNode tree, reordering primitives through SortUtils.Partition on the BVH's
 * PrimitiveBuffer. BuildUtils counts the nodes and writes them depth first into a byte array. A
 * branch stops at MaxLeafSize primitives, at MaxDepth, when no split axis is found, or when a
 * partition leaves one side empty.
 */
using System;
using System.Runtime.CompilerServices;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// 二进制代码，只实现普通buffer,State
    /// </summary>
    public static class BuildTree
    {
        /// <summary>
        /// Builds one root's tree over primitives offset to offset+count-1; loadRange is the whole
        /// span loaded by BuildPackedTree and is used only to scale progress.
        /// </summary>
        public static BVHNode Build(BVH bvh, PrimitiveBoundsArray primitiveBounds, 
            int offset, int count, BvhBuildOptions options, PrimitiveRange loadRange)
        {
            (var maxDepth2, var verbose2, var maxLeafSize2, var strategy2, var onProgress2) = options;

            var partitionBuffer = bvh.PrimitiveBuffer;
            var partitionStride = bvh.PrimitiveBufferStride;

            // One centroid-bounds buffer serves the whole recursion. Each _splitNode call reads
            // its centroidBounds only in GetOptimalSplit, before any child's GetBounds overwrites
            // it.
            var cacheCentroidBounds = new double[6];
            var reachedMaxDepth = false;

            BVHNode _splitNode(BVHNode node, int nodeOffset, int nodeCount, double[] centroidBounds, int depth)
            {
                
                // early out if we've met our capacity
                if (!reachedMaxDepth && depth >= maxDepth2)
                {
                    // The flag makes the depth warning print at most once per Build call, however
                    // many branches reach the limit.
                    reachedMaxDepth = true;
                    if (verbose2)
                    {
                        System.Diagnostics.Debug.WriteLine($"[WARNING] BVH: Max depth of {maxDepth2} reached when generating BVH. Consider increasing maxDepth.");
                    }
                }

                // Early out if no more splitting is needed.
                if (nodeCount <= maxLeafSize2 || depth >= maxDepth2)
                {
                    // With MaxLeafSize null the lifted comparison is false, so only depth can end
                    // the branch here. A leaf records its range and reports progress up to its
                    // last primitive.
                    _triggerProgress(nodeOffset + nodeCount);
                    node.Offset = nodeOffset;
                    node.Count = nodeCount;
                    return node;
                }

                // Find where to split the volume
                var split = SplitUtils.GetOptimalSplit(node.BoundingData, centroidBounds, primitiveBounds, nodeOffset, nodeCount, strategy2);
                // Axis -1 means GetOptimalSplit found no split, so the node stays a leaf over its
                // whole range.
                if (split.Axis == -1)
                {
                    _triggerProgress(nodeOffset + nodeCount);
                    node.Offset = nodeOffset;
                    node.Count = nodeCount;
                    return node;
                }

                // The returned index divides the range: the left child gets nodeOffset up to
                // splitOffset-1 and the right child the rest.
                var splitOffset = SortUtils.Partition(partitionBuffer, primitiveBounds, nodeOffset, nodeCount, split);

                // create the two new child nodes
                if (splitOffset == nodeOffset || splitOffset == nodeOffset + nodeCount)
                {
                    // If every primitive fell on one side, one child would be empty, so the node
                    // becomes a leaf over its whole range instead.
                    _triggerProgress(nodeOffset + nodeCount);
                    node.Offset = nodeOffset;
                    node.Count = nodeCount;
                    
                }
                else
                {
                    // SplitAxis is set only on nodes with two children, and PopulateBuffer stores
                    // it in that internal node's slot.
                    node.SplitAxis = split.Axis;

                    // create the left child and compute its bounding box
                    node.Left = new BVHNode();
                    var leftCount = splitOffset - nodeOffset;
                    ComputeBoundsUtils.GetBounds(primitiveBounds, nodeOffset, leftCount, node.Left.BoundingData, cacheCentroidBounds);
                    _splitNode(node.Left, nodeOffset, leftCount, cacheCentroidBounds, depth + 1);

                    // repeat for right
                    node.Right = new BVHNode();
                    var rightCount = nodeCount - leftCount;
                    ComputeBoundsUtils.GetBounds(primitiveBounds, splitOffset, rightCount, node.Right.BoundingData, cacheCentroidBounds);
                    _splitNode(node.Right, splitOffset, rightCount, cacheCentroidBounds, depth + 1);
                }

                return node;
            }

            void _triggerProgress(int primitivesProcessed)
            {
                if (onProgress2 != null)
                {
                    // Example: with loadRange offset 100 and count 400, a leaf ending at primitive
                    // 300 reports 0.5.
                    var progress = (float)(primitivesProcessed - loadRange.Offset) / loadRange.Count;
                    onProgress2.Invoke(progress);
                }
            }

            // compute bounds
            var node = new BVHNode();
            ComputeBoundsUtils.GetBounds(primitiveBounds, offset, count, node.BoundingData, cacheCentroidBounds);
            _splitNode(node, offset, count, cacheCentroidBounds, 0);

            return node;
        }


        /// <summary>
        /// assumes all bvh construction buffers are contiguous
        /// </summary>
        /// <param name="bvh"></param>
        /// <param name="options"></param>
        public static void BuildPackedTree(BVH bvh, BvhBuildOptions options)
        {
            var useSharedArrayBuffer = options.UseSharedArrayBuffer;
            // GetRootRanges must return at least one range, since roots[0] is read. The ranges are
            // taken as contiguous and ordered: loadRange runs from the first range's offset to the
            // end of the last, so (0,10) and (10,5) give offset 0 and count 15.
            var roots = bvh.GetRootRanges(options.Range);

            var firstRange = roots[0];
            var lastRange = roots[roots.Length - 1];

            PrimitiveRange loadRange = new PrimitiveRange
            {
                Offset = firstRange.Offset,
                Count = (lastRange.Offset + lastRange.Count) - firstRange.Offset
            };

            // bounds
            var primitiveBounds = new PrimitiveBoundsArray(6 * loadRange.Count, loadRange.Offset);
           
            // Six doubles per loaded primitive, indexed from loadRange.Offset, filled once and
            // shared by every root's build.
            bvh.ComputePrimitiveBounds(loadRange.Offset, loadRange.Count, primitiveBounds);

            // pack bvh buffers into their own arrays
            var packedRoots = new byte[roots.Length][];
            for (int i = 0; i < roots.Length; i++)
            {
                PrimitiveRange root = roots[i];
                var node = BuildTree.Build(bvh,
                    primitiveBounds, root.Offset,
                    root.Count,
                    options,
                    loadRange);
                var nodeCount = BuildUtils.CountNodes(node);
                // The buffer is sized exactly from the node count, BYTES_PER_NODE bytes per node.
                var array = new byte[BvhConstants.BYTES_PER_NODE * nodeCount];

                BuildUtils.PopulateBuffer(node, array);

                packedRoots[i] = array;
            }

            // Assigned only after every root is packed, so a build that throws leaves the previous
            // _roots in place.
            bvh._roots = packedRoots;
        }

        
    }


    public static class BuildUtils
    {
        /// <summary>
        /// Counts a node and its whole subtree; an internal node from Build always has both
        /// children set.
        /// </summary>
        public static int CountNodes(BVHNode node)
        {
            if (node.IsLeaf)
            {
                return 1;
            }
            else
            {
                return 1 + CountNodes(node.Left) + CountNodes(node.Right);
            }
        }

        public static int PopulateBuffer(BVHNode root, byte[] buffer)
        {
            return PopulateBuffer(0, root, buffer);
        }

        const long MAX_POINTER = 4294967296; // Math.pow( 2, BYTES_PER_POINTER * 8 );
        /// <summary>
        /// Writes nodes in depth-first preorder from byteOffset: each node, then its whole left
        /// subtree right after it, then the right subtree. Returns the byte offset just past the
        /// last node written. In a node, bytes 0-47 hold the bounds. A leaf stores its offset at
        /// uint32 slot 12, its count at uint16 slot 26 and IS_LEAFNODE_FLAG at uint16 slot 27. An
        /// internal node stores its right-child distance at uint32 slot 12 and its split axis at
        /// slot 13.
        /// </summary>
        public static int PopulateBuffer(int byteOffset, BVHNode root, byte[] buffer)
        {
            Float64Array float64Array = new Float64Array(buffer);
            Uint32Array uint32Array = new Uint32Array(buffer);
            Uint16Array uint16Array = new Uint16Array(buffer);
            Uint8Array uint8Array = new Uint8Array(buffer);

            int _populateBuffer(int offset, BVHNode node)
            {
                // offset is in bytes: /4 gives the uint32 slot and stride32Offset/2 the double
                // slot, so a node at byte 56 has its bounds at doubles 7 to 12.
                var stride32Offset = offset / 4;
                var stride16Offset = offset / 2; // Math.floor( offset / 2 );
                var isLeaf = node.IsLeaf;

                var boundingData = node.BoundingData;
                for (int i = 0; i < 6; i++)
                {
                    float64Array[stride32Offset / 2 + i] = boundingData[i];
                }

                // A leaf that carries its own Buffer is copied in whole at offset, over the bounds
                // just written, and the returned offset advances by that buffer's length rather
                // than by one node.
                if (isLeaf && node.Buffer!=null)
                {
                    uint8Array.Set(node.Buffer, offset);
                    return offset + node.Buffer.Length;
                }
                else
                {
                    if (isLeaf)
                    {
                        // 56 bytes, terminator
                        uint32Array[stride32Offset + 12] = (uint)node.Offset;
                        // The ushort cast keeps only the low 16 bits, so a leaf count has to stay
                        // below 65536.
                        uint16Array[stride16Offset + 26] = (ushort)node.Count;
                        uint16Array[stride16Offset + 27] = BvhConstants.IS_LEAFNODE_FLAG;
                        return offset + BvhConstants.BYTES_PER_NODE;
                    }
                    else
                    {
                        BVHNode left = node.Left;
                        BVHNode right = node.Right;
                        int splitAxis = node.SplitAxis;

                        // The left subtree is written first because its end offset tells where the
                        // right child begins.
                        int nextUnusedPointer = _populateBuffer(offset + BvhConstants.BYTES_PER_NODE, left);

                        var index = offset / 56;
                        // relativeOffset counts nodes from this node to its right child. Example:
                        // a node at byte 0 whose left subtree has three nodes gets
                        // nextUnusedPointer 224, so 224/56 - 0 = 4.
                        var relativeOffset = (uint)(nextUnusedPointer / 56 - index);

                        if (relativeOffset > MAX_POINTER)
                        {
                            throw new InvalidOperationException("MeshBVH: Cannot store relative child node offset greater than 32 bits.");
                        }

                        uint32Array[stride32Offset + 12] = relativeOffset;
                        uint32Array[stride32Offset + 13] = (uint)splitAxis;

                        return _populateBuffer(nextUnusedPointer, right);
                    }
                }
            }

            return _populateBuffer(byteOffset, root);

            
        }
    }
}
