/*
 * Holds packed BVH node buffers, one byte array per root range, and runs building, bounds queries,
 * refitting, traversal, shape casts and tree-to-tree casts over them. Subclasses supply the root
 * ranges through GetRootRanges and each primitive's box through WritePrimitiveBounds. Init hands
 * the object to BuildTree.BuildPackedTree, which fills primitive bounds through
 * ComputePrimitiveBounds and stores the packed trees in _roots. Each node packs six doubles of
 * bounds, then either a leaf's offset, count and flag or an internal node's right-child distance
 * and split axis. The methods below read these fields through typed views over the same bytes.
 * _roots is null until a build, and the methods that read it return early in that case.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    // Shared definition of behavior for `MeshBVH` and `FlatBVH`. Call the `init` function
    // at the end of child constructors to perform initial construction.
    public abstract class BVH
    {
        /// <summary>
        /// One packed node buffer per range from GetRootRanges, assigned by BuildPackedTree; node 0
        /// of each buffer is that range's root.
        /// </summary>
        public byte[][] _roots;    // BVH root buffers
        /// <summary>
        /// When this is set, ShiftPrimitiveOffsets shifts the indices in this array and leaves the
        /// leaf offsets stored in _roots untouched.
        /// </summary>
        public Uint32Array _indirectBuffer;   // triangle indices buffer

        public double HeightOffset;  //默认是0

        /// <summary>
        /// 原方法定义仅返回了（PrimitiveRange[]），经分析，_indirectBuffer表示的是真实切片数。
        /// root通常应该是一个切片，否则相当于将多个切片共享一个BVH树，一起合并计算分析了。
        /// 由于原javascript设计将root都射入了引用数组_roots，所以遍历时就可以循环处理。
        /// 在C#中引入一个范围结构（PrimitiveRange），用于记录各个range
        /// </summary>
        public abstract PrimitiveRange[] GetRootRanges((int, int)? range = null);

        /// <summary>
        /// Implementations write the primitive's box to targetBuffer from baseIndex to baseIndex+5
        /// as minX, minY, minZ, maxX, maxY, maxZ; every caller here reads the six slots in that
        /// order.
        /// </summary>
        public abstract void WritePrimitiveBounds(int i, double[] targetBuffer, int baseIndex);


        /// <summary>
        /// 计算offset往后count个图元的包围范围，写入targetBuffer
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="targetBuffer"></param>
        /// <param name="baseIndex"></param>
        /// <returns>minX,minY,minZ,maxX,maxY,maxZ</returns>
        public double[] WritePrimitiveRangeBounds(int offset, int count, double[] targetBuffer, int baseIndex)
        {
            // Mins start at +infinity and maxes at -infinity so the first primitive replaces both;
            // with count 0 the loop never runs and this inverted empty box is what gets written.
            double iniMinX = double.PositiveInfinity;
            double iniMinY = double.PositiveInfinity;
            double iniMinZ = double.PositiveInfinity;

            double iniMaxX = double.NegativeInfinity;
            double iniMaxY = double.NegativeInfinity;
            double iniMaxZ = double.NegativeInfinity;

            double _minX = iniMinX;
            double _minY = iniMinY;
            double _minZ = iniMinZ;

            double _maxX = iniMaxX;
            double _maxY = iniMaxY;
            double _maxZ = iniMaxZ;

            // Example: two primitives spanning x 0..2 and x 1..5 leave _minX at 0 and _maxX at 5.
            for (int i = offset, end = offset + count; i < end; i++)
            {
                double[] _buff = new double[6];
                WritePrimitiveBounds(i, _buff, 0);

                double minX = _buff[0];
                double minY = _buff[1];
                double minZ = _buff[2];

                double maxX = _buff[3];
                double maxY = _buff[4];
                double maxZ = _buff[5];

                if (minX < _minX)
                {
                    _minX = minX;
                }
                if (maxX > _maxX)
                {
                    _maxX = maxX;
                }

                // update y block
                if (minY < _minY)
                {
                    _minY = minY;
                }
                if (maxY > _maxY)
                {
                    _maxY = maxY;
                }

                // update z block
                if (minZ < _minZ)
                {
                    _minZ = minZ;
                }
                if (maxZ > _maxZ)
                {
                    _maxZ = maxZ;
                }
            }

            // The result goes into the caller's buffer at baseIndex and that same array is
            // returned; Refit passes a fresh six-slot array with baseIndex 0.
            targetBuffer[baseIndex] = _minX;
            targetBuffer[baseIndex + 1] = _minY;
            targetBuffer[baseIndex + 2] = _minZ;

            targetBuffer[baseIndex + 3] = _maxX;
            targetBuffer[baseIndex + 4] = _maxY;
            targetBuffer[baseIndex + 5] = _maxZ;


            return targetBuffer;
        }

        /**
         * Function for determining the stride of the primitivebuffer from the primitives.
         * This is use for the placed buffer when computed directly in the buffer
         * instead of writing the primitive into a Vector and them writing them to a buffer.
         */
        public virtual IPrimitiveBuffer PrimitiveBuffer { get; set; }
        public virtual int PrimitiveBufferStride { get; set; }

        /// <summary>
        /// Converts each primitive's min/max box into six doubles, center and half extent per axis
        /// in the order cx, hx, cy, hy, cz, hz. Each half extent is padded by FLT_EPSILON times
        /// (|center| + half extent), so a box grows with its size and distance from the origin.
        /// Example: minX 2 and maxX 4 give cx 3 and a stored half extent of 1 + 4 * FLT_EPSILON.
        /// </summary>
        public virtual void ComputePrimitiveBounds(int offset, int count, PrimitiveBoundsArray primitiveBounds)
        {
            for (var i = offset; i < offset + count; i++)
            {
                double[] _buff = new double[6];
                WritePrimitiveBounds(i, _buff, 0);
                double minX = _buff[0];
                double minY = _buff[1];
                double minZ = _buff[2];

                double maxX = _buff[3];
                double maxY = _buff[4];
                double maxZ = _buff[5];

                double cx = (minX + maxX) / 2;
                double cy = (minY + maxY) / 2;
                double cz = (minZ + maxZ) / 2;

                double dx = (maxX - minX) / 2;
                double dy = (maxY - minY) / 2;
                double dz = (maxZ - minZ) / 2;

                // Slots are relative to the array's Offset, so primitive Offset+k starts at slot
                // k*6; BuildPackedTree creates the array with Offset set to the first loaded
                // primitive.
                int boundOffset = (i - primitiveBounds.Offset) * 6;

                primitiveBounds.Data[boundOffset] = cx;
                primitiveBounds.Data[boundOffset + 1] = dx + (Math.Abs(cx) + dx) * ThreeConst.FLT_EPSILON;

                primitiveBounds.Data[boundOffset + 2] = cy;
                primitiveBounds.Data[boundOffset + 3] = dy + (Math.Abs(cy) + dy) * ThreeConst.FLT_EPSILON;

                primitiveBounds.Data[boundOffset + 4] = cz;
                primitiveBounds.Data[boundOffset + 5] = dz + (Math.Abs(cz) + dz) * ThreeConst.FLT_EPSILON;
            }
        }



        /// <summary>
        /// 用于将原来buffer中的索引  +offset
        /// </summary>
        /// <param name="offset"></param>
        public void ShiftPrimitiveOffsets(int offset)
        {
            // With an indirect buffer, every stored index is raised by offset and the node buffers
            // are not touched.
            Uint32Array indirectBuffer = _indirectBuffer;
            if (indirectBuffer != null)
            {
                var arr = _indirectBuffer;
                for (int i = 0, l = arr.Length; i < l; i++)
                {
                    arr[i] += (uint)offset;
                }
                return;
            }
            byte[][] roots = _roots;
            if (roots == null)
            {
                return;
            }

            foreach (var root in roots)
            {
                var uint32Array = new Uint32Array(root);
                var uint16Array = new Uint16Array(root);

                // Buffers hold whole nodes, so byte length over BYTES_PER_NODE is this root's node
                // count.
                var nodeStride = root.Length / BvhConstants.BYTES_PER_NODE;
                for (int n = 0; n < nodeStride; n++)
                {
                    // n32 and n16 are the node's start in the uint32 and uint16 views of the same
                    // bytes; each NodeBufferUtils reader takes the view that matches its field.
                    int n32 = n * BvhConstants.UINT32_PER_NODE;
                    int n16 = n32 * 2;
                    bool isLeaf = NodeBufferUtils.IsLeaf(n16, uint16Array);

                    // Only leaves are changed: PopulateBuffer stores a leaf's primitive offset at
                    // uint32 slot 12 of the node. An internal node keeps its right-child distance
                    // in that same slot, so shifting it would break the links.
                    if (isLeaf)
                    {
                        uint primitiveCount = NodeBufferUtils.GetOffset(n32, uint32Array);
                        uint32Array[n32 + 12] = primitiveCount + (uint)offset;
                    }

                }
            }
        }


        /// <summary>
        /// A null options uses the BvhBuildOptions defaults. The build replaces _roots and calls
        /// GetRootRanges, WritePrimitiveBounds and PrimitiveBuffer, so whatever subclass state they
        /// depend on must be ready first.
        /// </summary>
        public virtual void Init(BvhBuildOptions options)
        {
            if (options == null)
            {
                options = new BvhBuildOptions();
            }

            BuildTree.BuildPackedTree(this, options);
        }

        /// <summary>
        /// Compute the AABB of all BVH of bvh and store it in target
        /// </summary>
        public Box3 GetBoundingBox(Box3 target)
        {
            // The target is emptied first, so with no roots the caller gets an empty box back.
            target.MakeEmpty();

            if (_roots == null)
            {
                return target;
            }


            foreach (var root in _roots)
            {
                // The first six doubles of each buffer are its root node's bounds, which
                // PopulateBuffer writes at byte 0; their union covers every root.
                var arr = new Float64Array(root);
                var _tmpBox = new Box3(
                    new Vector3(arr[0], arr[1], arr[2]),
                    new Vector3(arr[3], arr[4], arr[5]));

                target.Union(_tmpBox);
            }
            return target;
        }

        /// <summary>
        /// traverse bvh tree
        /// </summary>
        public void Traverse(Func<int, bool, double[], int, int, bool> callback, int rootIndex = 0)
        {
            // Walks one root depth first from node 0 at depth 0. The callback gets depth, a leaf
            // flag, the six bounds, then offset and count for a leaf or split axis and 0 for an
            // internal node. On an internal node a false return descends left then right, while a
            // true return skips that subtree. An out-of-range rootIndex throws at the array
            // access.
            if (_roots == null)
            {
                return;
            }

            var buffer = _roots[rootIndex];
            var uint32Array = new Uint32Array(buffer);
            var uint16Array = new Uint16Array(buffer);
            var float64Array = new Float64Array(buffer);

            TraverseNode(0, 0, float64Array, uint32Array, uint16Array, callback);

        }

        private static void TraverseNode(int n32, int depth, Float64Array f64, Uint32Array u32,
            Uint16Array u16, Func<int, bool, double[], int, int, bool> callback)
        {
            var n16 = n32 * 2;
            bool isLeaf = NodeBufferUtils.IsLeaf(n16, u16);

            double[] boundData = new double[6];
            NodeBufferUtils.ReadBounds(n32, f64, boundData);

            if (isLeaf)
            {
                // A leaf's callback return is ignored, since it has no children to skip.
                var offset = (int)NodeBufferUtils.GetOffset(n32, u32);
                var count = (int)NodeBufferUtils.GetCount(n16, u16);
                callback(depth, true, boundData, offset, count);
            }
            else
            {
                var splitAxis = (int)NodeBufferUtils.SplitAxis(n32, u32);
                bool continueTraverse = callback(depth, false, boundData, splitAxis, 0);
                if (!continueTraverse)
                {
                    // LeftNode needs only the position because PopulateBuffer writes the left
                    // child right after its parent; RightNode also reads the stored distance from
                    // the buffer.
                    var left = NodeBufferUtils.LeftNode(n32);
                    var right = NodeBufferUtils.RightNode(n32, u32);
                    TraverseNode(left, depth + 1, f64, u32, u16, callback);
                    TraverseNode(right, depth + 1, f64, u32, u16, callback);
                }
            }
        }

        /// <summary>
        /// Recomputes the bounds of the given BVH without re-sorting the underlying
        /// geometry index.
        /// </summary>
        public void Refit()
        {
            byte[][] roots = _roots;
            if (roots == null)
            {
                return;
            }

            for (int i = 0, l = roots.Length; i < l; i++)
            {
                var buffer = roots[i];
                var uint32Array = new Uint32Array(buffer);
                var uint16Array = new Uint16Array(buffer);
                var float32Array = new Float64Array(buffer);

                // The node count comes from byte size over BYTES_PER_NODE. PopulateBuffer writes
                // every child after its parent, so walking from the last node backward refreshes
                // both children before their parent merges them.
                var nodeCount = ArrayExt.byteSize(buffer) / BvhConstants.BYTES_PER_NODE;

                // iterate backward through the buffer to avoid stepping into child nodes
                // before their bounds were computed. The ordering of the nodes is more
                // strict in the "indirect" case.
                for (int n = nodeCount - 1; n >= 0; n--)
                {
                    int n32 = n * BvhConstants.UINT32_PER_NODE;
                    int n16 = n32 * 2;
                    bool isLeaf = NodeBufferUtils.IsLeaf(n16, uint16Array);

                    if (isLeaf)
                    {
                        // Leaf bounds are recomputed as plain min/max over the leaf's primitives,
                        // without the epsilon padding that ComputePrimitiveBounds adds during a
                        // build.
                        var offset = (int)NodeBufferUtils.GetOffset(n32, uint32Array);
                        var count = (int)NodeBufferUtils.GetCount(n16, uint16Array);

                        var bounds = new double[6];
                        WritePrimitiveRangeBounds(offset, count, bounds, 0);
                        // The bounds are written at n32 / 2 in the double view, since each double
                        // spans two uint32 slots.
                        float32Array.Set(bounds, n32 / 2);
                    }
                    else
                    {
                        // An internal node takes, per axis, the smaller of its children's mins and
                        // the larger of their maxes; left/2 and right/2 turn uint32 positions into
                        // double positions, as n32/2 does for the parent.
                        var left = NodeBufferUtils.LeftNode(n32);
                        var right = NodeBufferUtils.RightNode(n32, uint32Array);
                        for (int j = 0; j < 3; j++)
                        {
                            // 左右节点的bounding min
                            double leftMin = float32Array[left / 2 + j];
                            // 左右节点的bounding max
                            double leftMax = float32Array[left / 2 + j + 3];
                            double rightMin = float32Array[right / 2 + j];
                            double rightMax = float32Array[right / 2 + j + 3];
                            float32Array[n32 / 2 + j] = leftMin < rightMin ? leftMin : rightMin;
                            float32Array[n32 / 2 + j + 3] = leftMax > rightMax ? leftMax : rightMax;
                        }
                    }
                }
            }
        }

        #region cast

        /**
         * Cast any shape that includes an intersectsBounds method through the tree to find the 
         * specified triangles with the intersectsTriangle function.
         * 
         * Shapecast functions act differently than raycasting in that the hits must be "closest" hit results
         * so the intersection order must be [CENTER] -> [LEFT AND RIGHT] so the closer hit is hit first.
         */
        public virtual bool Shapecast(ShapeCastCallbacks callbacks)
        {
            // Before a build there is nothing to cast against, so the result is false.
            if (_roots == null)
            {
                return false;
            }

            var boundsOrder = callbacks.BoundsTraverseOrder;
            var intersectsBounds = callbacks.IntersectsBounds;
            var intersectsRange = callbacks.IntersectsRange;
            var intersectsPrimitive = callbacks.IntersectsPrimitive;

            var scratchPrimitive = callbacks.ScratchPrimitive;
            var iterate = callbacks.Iterate;

            // With both callbacks, the range callback runs first for each leaf range. When it
            // returns false, iterate runs intersectsPrimitive over that range's primitives, and
            // ShapecastUtils sees the combined result.
            if (intersectsRange != null && intersectsPrimitive != null)
            {
                var originalIntersectsRange = intersectsRange;
                intersectsRange = (offset, count, contained, depth, nodeIndex, box) =>
                {
                    var result = originalIntersectsRange(offset, count, contained, depth, nodeIndex, box);
                    if (!result)
                    {
                        result = iterate(offset, count, this, intersectsPrimitive, contained, depth, scratchPrimitive);
                    }
                    return result;
                };
            }
            else if (intersectsRange == null)
            {
                // With no range callback: if there is no primitive callback either, each leaf just
                // reports whether it was contained; otherwise iterate handles every leaf range. A
                // range callback given alone is passed through unchanged.
                intersectsRange = intersectsPrimitive == null ?
                    new Func<int, int, bool, int, int, Box3, bool>((offset, count, contained, depth, nodeIndex, _) => contained) :
                    new Func<int, int, bool, int, int, Box3, bool>((offset, count, contained, depth, _1, _2) => iterate(offset, count, this, intersectsPrimitive, contained, depth, scratchPrimitive));
            }

            // Roots are cast in order and the first root that reports true ends the loop.
            // primitiveOffset grows by each finished root's node count, so ShapecastUtils can
            // number nodes across roots.
            bool found = false;
            int primitiveOffset = 0;
            var roots = _roots;
            for (int i = 0, l = roots.Length; i < l; i++)
            {
                var root = roots[i];
                found = ShapecastUtils.Execute(this, i, intersectsBounds, intersectsRange, boundsOrder, primitiveOffset);
                if (found)
                {
                    break;
                }
                primitiveOffset += root.Length / BvhConstants.BYTES_PER_NODE;
            }
            return found;
        }

        /**
         * Traverse this BVH and "otherBVH" simultaneously trying to find overlaps in the bounding volume hierarchies.
         * "intersectsRanges" is invoked when two leaf bounds are found.
         */
        /// <summary>
        /// BVH与BVH重叠比较，没相交，返回false，若相交，返回true,且返回用户定义的点集索引
        /// </summary>
        /// <param name="otherBvh"></param>
        /// <param name="matrixToLocal"></param>
        /// <param name="intersectsRanges">this的bvh与otherBvh的点集range集重叠时调用，参数：左start，左count，右start，右count，节点层级1，节点号1，节点层级2，节点号2</param>
        /// <returns></returns>
        public bool Bvhcast(BVH otherBvh, Matrix4 matrixToLocal,
           Func<int, int, int, int, int, int, int, int, bool> intersectsRanges)
        {

            // Returns false when either tree has no roots, and true as soon as intersectsRanges
            // returns true for some pair of overlapping leaves.
            return BvhcastUtils.Execute(this, otherBvh, matrixToLocal, intersectsRanges);
        }

        public bool Bvhcast(BVH otherBvh, Matrix4 matrixToLocal, BvhcastCallbacks callbacks)
        {
            // Rejects a null callbacks object or a missing IntersectsRanges before delegating,
            // rather than failing later inside the traversal.
            if (callbacks == null)
            {
                throw new ArgumentNullException(nameof(callbacks));
            }

            if (callbacks.IntersectsRanges == null)
            {
                throw new ArgumentException("Bvhcast callbacks must provide IntersectsRanges.", nameof(callbacks));
            }

            return Bvhcast(otherBvh, matrixToLocal, callbacks.IntersectsRanges);
        }


        // Support both the older direct iteration callback and Three.js' iterate callback contract.
        protected static bool InvokePrimitiveCallback(object callback,
           object primitive, int index, bool contained, int depth)
        {
            // A Func callback's result is returned. An Action is run and counted as not stopping,
            // so the result is false. Any other object, null included, is ignored and also yields
            // false.
            if (callback is Func<object, int, bool, int, bool> functionCallback)
            {
                return functionCallback(primitive, index, contained, depth);
            }

            if (callback is Action<object, int, bool, int> actionCallback)
            {
                actionCallback(primitive, index, contained, depth);
                return false;
            }

            return false;
        }
        #endregion



    }
}
