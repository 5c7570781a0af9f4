/*
 * Walks two packed BVHs together and reports each pair of overlapping leaves to intersectsRanges
 * until it returns true. Boxes from one tree are brought into the other's space with matrixToLocal
 * or its inverse and tested against the other tree's children. The recursion swaps the trees'
 * roles, flipping reversed and the matrices, so the same code can descend either side. Two
 * BufferStack objects hold views of the current root of each tree, shared scratch boxes hold child
 * bounds, and a small pool supplies boxes that must outlive a recursive call. Every pair of roots
 * is tried in order, with node numbers offset by the node counts of earlier roots.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    public static class BvhcastUtils
    {
        public static bool Execute(BVH bvh,BVH otherBvh, Matrix4 matrixToLocal, 
            Func<int, int, int, int, int, int, int, int, bool>  intersectsRanges)
        {
            // Reads the six bounds at a node's position; nodeIndex32 >> 1 converts a uint32 slot
            // into a double slot, so uint32 slot 14 reads doubles 7 to 12.
            void _arrayToBox(int nodeIndex32, Float64Array float64Array, Box3 box2)
            {
                int nodeIndex16 = nodeIndex32 >> 1;
                box2.Min.X = float64Array[nodeIndex16];
                box2.Min.Y = float64Array[nodeIndex16 + 1];
                box2.Min.Z = float64Array[nodeIndex16 + 2];

                box2.Max.X = float64Array[nodeIndex16 + 3];
                box2.Max.Y = float64Array[nodeIndex16 + 4];
                box2.Max.Z = float64Array[nodeIndex16 + 5];
            }

            SimpleBoxPool boxPool = new SimpleBoxPool();
            BufferStack bufferStack1 = new BufferStack();
            BufferStack bufferStack2 = new BufferStack();

            // Scratch boxes for child bounds are overwritten at every level; each intersection
            // test is taken before recursing, so later overwrites do not affect it.
            var leftBox1 = new Box3(null, null);
            var rightBox1 = new Box3(null, null);
            var leftBox2 = new Box3(null, null);
            var rightBox2 = new Box3(null, null);


            bool _traverse(
                int node1Index32, int node2Index32, Matrix4 matrix2to1,
                Matrix4 matrix1to2, Func<int, int, int, int, int, int, int, int, bool>   intersectsRangesFunc,
                int node1IndexOffset, int node2IndexOffset, int depth1, int depth2,
                Box3 currBox,
                bool reversed = false)
            {
                // When reversed, node1 belongs to otherBvh and node2 to bvh, so the stacks are
                // swapped to match the indices.
                BufferStack bufferStack11, bufferStack22;
                if (reversed)
                {
                    bufferStack11 = bufferStack2;
                    bufferStack22 = bufferStack1;
                }
                else
                {
                    bufferStack11 = bufferStack1;
                    bufferStack22 = bufferStack2;
                }

                var float64Array1 = bufferStack11.Float64Array;
                var uint32Array1 = bufferStack11.Uint32Array;
                var uint16Array1 = bufferStack11.Uint16Array;

                var float64Array2 = bufferStack22.Float64Array;
                var uint32Array2 = bufferStack22.Uint32Array;
                var uint16Array2 = bufferStack22.Uint16Array;


                int n16_1 = node1Index32 * 2;

                int n16_2 = node2Index32 * 2;

                bool isLeaf1 = NodeBufferUtils.IsLeaf(n16_1, uint16Array1);
                bool isLeaf2 = NodeBufferUtils.IsLeaf(n16_2, uint16Array2);

                bool result = false;

                // Both are leaves: when reversed, the arguments are swapped back so the callback
                // always gets bvh's range, depth and node number first and otherBvh's second. A
                // node number is the root's node offset plus the node's position in its buffer.
                if (isLeaf2 && isLeaf1)
                {
                    result = !reversed ?
                         intersectsRangesFunc(
                             (int)NodeBufferUtils.GetOffset(node1Index32, uint32Array1),
                             (int)NodeBufferUtils.GetCount(node1Index32 * 2, uint16Array1),
                             (int)NodeBufferUtils.GetOffset(node2Index32, uint32Array2),
                             (int)NodeBufferUtils.GetCount(node2Index32 * 2, uint16Array2),
                             depth1, node1IndexOffset + node1Index32 / BvhConstants.UINT32_PER_NODE,
                             depth2, node2IndexOffset + node2Index32 / BvhConstants.UINT32_PER_NODE) :
                          intersectsRangesFunc(
                              (int)NodeBufferUtils.GetOffset(node2Index32, uint32Array2),
                              (int)NodeBufferUtils.GetCount(node2Index32 * 2, uint16Array2),
                              (int)NodeBufferUtils.GetOffset(node1Index32, uint32Array1),
                              (int)NodeBufferUtils.GetCount(node1Index32 * 2, uint16Array1),
                              depth2, node2IndexOffset + node2Index32 / BvhConstants.UINT32_PER_NODE,
                              depth1, node1IndexOffset + node1Index32 / BvhConstants.UINT32_PER_NODE);
                }
                else if (isLeaf2)
                {
                    // traverse down node1

                    Box3 box2to1 = boxPool.Get();
                    // Only node2 is a leaf: its box is moved into node1's space and tested against
                    // node1's children. Each hit recurses with roles swapped so that node1's child
                    // takes the node2 side, and the right child is tried only when the left
                    // returned false.
                    _arrayToBox(node2Index32, float64Array2, box2to1);
                    // transform the node bounds into node 1 space
                    box2to1.ApplyMatrix4(matrix2to1);

                    // node a child bounds
                    int left1 = NodeBufferUtils.LeftNode(node1Index32);
                    int right1 = NodeBufferUtils.RightNode(node1Index32, uint32Array1);

                    _arrayToBox(left1, float64Array1, leftBox1);
                    _arrayToBox(right1, float64Array1, rightBox1);

                    bool leftIntersects = box2to1.IntersectsBox(leftBox1);
                    bool rightIntersects = box2to1.IntersectsBox(rightBox1);

                    result = (leftIntersects && _traverse(node2Index32, left1, matrix1to2, matrix2to1, intersectsRangesFunc,
                        node2IndexOffset, node1IndexOffset, depth2, depth1 + 1, box2to1, !reversed))
                        || (rightIntersects && _traverse(node2Index32, right1, matrix1to2, matrix2to1, intersectsRangesFunc,
                            node2IndexOffset, node1IndexOffset, depth2, depth1 + 1, box2to1, !reversed));

                    // The pooled box is passed into the recursion as currBox, so it cannot be a
                    // shared scratch box; it goes back to the pool after both calls.
                    boxPool.Release(box2to1);
                }
                else
                {
                    // if node2 is not a leaf then we must be performing a traversal for node1, which assumes
                    // that the nodes it has been provided are pre-transformed and in the correct space
                    int left2 = NodeBufferUtils.LeftNode(node2Index32);
                    int right2 = NodeBufferUtils.RightNode(node2Index32, uint32Array2);

                    _arrayToBox(left2, float64Array2, leftBox2);
                    _arrayToBox(right2, float64Array2, rightBox2);

                    // currBox holds node1's bounds already in node2's space, so node2's children
                    // are tested without a transform.
                    bool leftIntersects = currBox.IntersectsBox(leftBox2);
                    bool rightIntersects = currBox.IntersectsBox(rightBox2);

                    // Both children are hit, so node2 descends alone, left and then right, keeping
                    // node1 and currBox.
                    if (leftIntersects && rightIntersects)
                    {
                        // continue to the next level of recursion first
                        result = _traverse(
                          node1Index32, left2, matrix2to1, matrix1to2, intersectsRangesFunc,
                          node1IndexOffset, node2IndexOffset, depth1, depth2 + 1, currBox, reversed
                        )
                            || _traverse(
                              node1Index32, right2, matrix2to1, matrix1to2, intersectsRangesFunc,
                              node1IndexOffset, node2IndexOffset, depth1, depth2 + 1, currBox, reversed
                            );
                    }
                    else if (leftIntersects)
                    {
                        // Only the left child is hit. A leaf node1 simply follows it. Otherwise
                        // that child's box is moved into node1's space and tested against node1's
                        // children, so both trees descend a level in one step with roles swapped.
                        if (isLeaf1)
                        {
                            result = _traverse(
                              node1Index32, left2, matrix2to1, matrix1to2, intersectsRangesFunc,
                              node1IndexOffset, node2IndexOffset, depth1, depth2 + 1, currBox, reversed
                            );
                        }
                        else
                        {
                            Box3 box1 = boxPool.Get();
                            box1.Copy(leftBox2).ApplyMatrix4(matrix2to1);

                            int left1 = NodeBufferUtils.LeftNode(node1Index32);
                            int right1 = NodeBufferUtils.RightNode(node1Index32, uint32Array1);

                            _arrayToBox(left1, float64Array1, leftBox1);
                            _arrayToBox(right1, float64Array1, rightBox1);

                            bool leftIntersects1 = box1.IntersectsBox(leftBox1);
                            bool rightIntersects1 = box1.IntersectsBox(rightBox1);

                            result = (leftIntersects1 && _traverse(
                              left2, left1, matrix1to2, matrix2to1, intersectsRangesFunc,
                              node2IndexOffset, node1IndexOffset, depth2, depth1 + 1, box1, !reversed
                            ))
                                || (rightIntersects1 && _traverse(
                                  left2, right1, matrix1to2, matrix2to1, intersectsRangesFunc,
                                  node2IndexOffset, node1IndexOffset, depth2, depth1 + 1, box1, !reversed
                                ));

                            boxPool.Release(box1);
                        }
                    }
                    else if (rightIntersects)
                    {
                        // Mirrors the left-only case, using node2's right child.
                        if (isLeaf1)
                        {
                            result = _traverse(
                              node1Index32, right2, matrix2to1, matrix1to2, intersectsRangesFunc,
                              node1IndexOffset, node2IndexOffset, depth1, depth2 + 1, currBox, reversed
                            );
                        }
                        else
                        {
                            Box3 box1 = boxPool.Get();
                            box1.Copy(rightBox2).ApplyMatrix4(matrix2to1);

                            int left1 = NodeBufferUtils.LeftNode(node1Index32);
                            int right1 = NodeBufferUtils.RightNode(node1Index32, uint32Array1);

                            _arrayToBox(left1, float64Array1, leftBox1);
                            _arrayToBox(right1, float64Array1, rightBox1);
                            bool leftIntersects1 = box1.IntersectsBox(leftBox1);
                            bool rightIntersects1 = box1.IntersectsBox(rightBox1);

                            result = (leftIntersects1 && _traverse(
                              right2, left1, matrix1to2, matrix2to1, intersectsRangesFunc,
                              node2IndexOffset, node1IndexOffset, depth2, depth1 + 1, box1, !reversed
                            ))
                                || (rightIntersects1 && _traverse(
                                  right2, right1, matrix1to2, matrix2to1, intersectsRangesFunc,
                                  node2IndexOffset, node1IndexOffset, depth2, depth1 + 1, box1, !reversed
                                ));

                            boxPool.Release(box1);
                        }
                    }
                }

                return result;
            }

            byte[][] rootsA = bvh._roots;
            byte[][] rootsB = otherBvh._roots;
            if (rootsA == null || rootsB == null)
            {
                return false;
            }

            bool result = false;
            int offsetA = 0, offsetB;
            // matrixToLocal serves as the node2-to-node1 matrix when bvh is tree 1, and its
            // inverse serves in the other direction.
            Matrix4 invMatrix = matrixToLocal.Clone().Invert();
            for (int a =0, lenA=rootsA.Length;a<lenA;a++)
            {
                var rootA = rootsA[a];
                bufferStack1.SetBuffer(rootA);
                offsetB = 0;

                // Root A's bounds are moved into tree B's space once and reused as currBox against
                // every root of B.
                var currBox = boxPool.Get();
                _arrayToBox(0, bufferStack1.Float64Array, currBox);
                currBox.ApplyMatrix4(invMatrix);

                for (int b = 0, lenB = rootsB.Length; b< lenB; b++)
                {
                    var rootB = rootsB[b];
                    bufferStack2.SetBuffer(rootB);

                    // Each pair of roots starts from node 0 of both buffers at depth 0; offsetB
                    // holds the node count of B's earlier roots.
                    result = _traverse(
                        0, 0, matrixToLocal, invMatrix, intersectsRanges, offsetA, offsetB, 0, 0, currBox,false
                    );

                    bufferStack2.ClearBuffer();
                    offsetB += rootB.Length / BvhConstants.BYTES_PER_NODE;

                    if (result)
                    {
                        break;
                    }
                }

                boxPool.Release(currBox);
                bufferStack1.ClearBuffer();
                offsetA += rootA.Length / BvhConstants.BYTES_PER_NODE;

                // A true result from any pair of roots stops both loops.
                if (result)
                {
                    break;
                }
            }

            return result;
        }


        /// <summary>
        /// Reuses Box3 instances. A released box keeps its old values, and every caller overwrites
        /// it through _arrayToBox or Copy before use.
        /// </summary>
        private class SimpleBoxPool
        {
            private readonly Stack<Box3> _pool = new Stack<Box3>();

            public Box3 Get()
            {
                return _pool.Count > 0 ? _pool.Pop() : new Box3(null, null);
            }

            public void Release(Box3 box)
            {
                _pool.Push(box);
            }
        }
    }
}
