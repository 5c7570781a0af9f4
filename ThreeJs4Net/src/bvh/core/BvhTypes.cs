using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>Shapecast answers of IntersectsBounds, and the split strategies of the build.</summary>
    public static class ThreeMeshBVH
    {
        public const int NOT_INTERSECTED = 0;
        public const int INTERSECTED = 1;
        public const int CONTAINED = 2;

        public const int CENTER = 0;
        public const int AVERAGE = 1;
        public const int SAH = 2;
    }

    /// <summary>Layout of one packed node: 6 doubles of bounds, then offset/right child, split axis, count and leaf flag.</summary>
    public static class BvhConstants
    {
        public const int BYTES_PER_NODE = 56;
        public const int UINT32_PER_NODE = BYTES_PER_NODE / 4;
        public const ushort IS_LEAFNODE_FLAG = 0xFFFF;
    }

    public static class ThreeConst
    {
        /// <summary>Machine epsilon of a 32-bit float.</summary>
        public const double FLT_EPSILON = 1.1920928955078125e-7;
    }

    /// <summary>A run of primitives: first one and how many.</summary>
    public class PrimitiveRange
    {
        public int Offset;
        public int Count;

        public static PrimitiveRange Create(int offset, int count) => new PrimitiveRange { Offset = offset, Count = count };
    }

    /// <summary>Primitive index storage the build sorts in place, stride entries per primitive.</summary>
    public interface IPrimitiveBuffer
    {
        int Stride { get; }
        int Length { get; }
        void Swap(int leftIndex, int rightIndex);
    }

    /// <summary>Per-primitive bounds (cx, hx, cy, hy, cz, hz) for primitives from Offset on.</summary>
    public class PrimitiveBoundsArray
    {
        public readonly double[] Data;
        public readonly int Offset;

        public PrimitiveBoundsArray(int length, int offset)
        {
            Data = new double[length];
            Offset = offset;
        }

        public double this[int i]
        {
            get => Data[i];
            set => Data[i] = value;
        }

        public int Length => Data.Length;
    }

    /// <summary>Reuses primitives (triangles, lines) made by the factory.</summary>
    public class PrimitivePool<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly System.Collections.Concurrent.ConcurrentBag<T> _pool = new System.Collections.Concurrent.ConcurrentBag<T>();

        public PrimitivePool(Func<T> factory)
        {
            _factory = factory;
        }

        public T GetPrimitive() => _pool.TryTake(out var item) ? item : _factory();

        public void ReleasePrimitive(T primitive)
        {
            if (primitive != null) _pool.Add(primitive);
        }
    }

    /// <summary>One ray hit on a triangle, in the geometry's space.</summary>
    public struct RaycastHit
    {
        public double Distance;
        public Vector3 Point;
        public int TriangleIndex;
        public int MaterialIndex;
        public int[] VertexIndices;
        public Vector2 Uv;
        public Vector2 Uv2;
        public Vector3 Normal;
        public Vector3 FaceNormal;
        public Vector3 Barycoord;
    }

    /// <summary>
    /// Callbacks of a shapecast: IntersectsBounds answers NOT_INTERSECTED/INTERSECTED/CONTAINED for a node box,
    /// IntersectsRange or IntersectsPrimitive (IntersectsTriangle for meshes) test the leaves; returning true stops.
    /// </summary>
    public class ShapeCastCallbacks
    {
        public Func<Box3, double> BoundsTraverseOrder { get; set; }
        public Func<Box3, bool, double, int, int, int> IntersectsBounds { get; set; }
        public Func<int, int, bool, int, int, Box3, bool> IntersectsRange { get; set; }
        public Action<object, int, bool, int> IntersectsPrimitive { get; set; }
        public Action<object, int, bool, int> IntersectsTriangle { get; set; }
        public Action<Object3D, int, bool, int> IntersectsObject { get; set; }
        public object ScratchPrimitive { get; set; }
        public Func<int, int, BVH, object, bool, int, object, bool> Iterate { get; set; }
    }

    /// <summary>Walks one packed root of a BVH for a shapecast.</summary>
    public static class ShapecastUtils
    {
        public static bool Execute(BVH bvh, int rootIndex,
            Func<Box3, bool, double, int, int, int> intersectsBounds,
            Func<int, int, bool, int, int, Box3, bool> intersectsRange,
            Func<Box3, double> boundsOrder,
            int nodeOffset)
        {
            var buffer = bvh._roots[rootIndex];
            NodeBufferUtils.GetViews(buffer, out var f64, out var u32, out var u16);

            Box3 ReadBox(int n32)
            {
                int i = n32 >> 1;
                return new Box3(new Vector3(f64[i], f64[i + 1], f64[i + 2]), new Vector3(f64[i + 3], f64[i + 4], f64[i + 5]));
            }

            int LeftOffset(int n32)
            {
                while (!NodeBufferUtils.IsLeaf(n32 * 2, u16)) n32 = NodeBufferUtils.LeftNode(n32);
                return (int)NodeBufferUtils.GetOffset(n32, u32);
            }

            int RightEndOffset(int n32)
            {
                while (!NodeBufferUtils.IsLeaf(n32 * 2, u16)) n32 = NodeBufferUtils.RightNode(n32, u32);
                return (int)NodeBufferUtils.GetOffset(n32, u32) + NodeBufferUtils.GetCount(n32 * 2, u16);
            }

            bool VisitChild(int c, Box3 box, double score, int depth)
            {
                bool isLeaf = NodeBufferUtils.IsLeaf(c * 2, u16);
                int answer = intersectsBounds == null ? ThreeMeshBVH.INTERSECTED : intersectsBounds(box, isLeaf, score, depth, nodeOffset + c / BvhConstants.UINT32_PER_NODE);
                if (answer == ThreeMeshBVH.CONTAINED)
                {
                    int offset = LeftOffset(c);
                    int end = RightEndOffset(c);
                    return intersectsRange(offset, end - offset, true, depth, nodeOffset + c / BvhConstants.UINT32_PER_NODE, box);
                }
                return answer != ThreeMeshBVH.NOT_INTERSECTED && Traverse(c, depth);
            }

            bool Traverse(int n32, int depth)
            {
                if (NodeBufferUtils.IsLeaf(n32 * 2, u16))
                {
                    int offset = (int)NodeBufferUtils.GetOffset(n32, u32);
                    int count = NodeBufferUtils.GetCount(n32 * 2, u16);
                    return intersectsRange(offset, count, false, depth, nodeOffset + n32 / BvhConstants.UINT32_PER_NODE, ReadBox(n32));
                }

                int c1 = NodeBufferUtils.LeftNode(n32);
                int c2 = NodeBufferUtils.RightNode(n32, u32);
                var box1 = ReadBox(c1);
                var box2 = ReadBox(c2);
                double score1 = 0, score2 = 0;
                if (boundsOrder != null)
                {
                    score1 = boundsOrder(box1);
                    score2 = boundsOrder(box2);
                    if (score2 < score1)
                    {
                        (c1, c2) = (c2, c1);
                        (box1, box2) = (box2, box1);
                        (score1, score2) = (score2, score1);
                    }
                }
                if (VisitChild(c1, box1, score1, depth + 1)) return true;
                return VisitChild(c2, box2, score2, depth + 1);
            }

            // The root's own box is not tested, as in three-mesh-bvh.
            return Traverse(0, 0);
        }
    }

    /// <summary>Options of MeshBVH.Serialize.</summary>
    public class SerializeOptions
    {
        public bool CloneBuffers { get; set; } = true;
    }

    /// <summary>Options of MeshBVH.Deserialize.</summary>
    public class DeserializeOptions
    {
        public bool SetIndex { get; set; } = true;
        public bool Indirect { get; set; }
    }
}

namespace ThreeJs4Net.bvh
{
    /// <summary>Where a node is split: the axis (0 x, 1 y, 2 z; -1 none) and the position on it.</summary>
    public class SplitResult
    {
        public int Axis = -1;
        public double Pos;
    }

    /// <summary>Bounds of runs of primitives from their (centre, half-extent) bounds.</summary>
    public static class ComputeBoundsUtils
    {
        /// <summary>
        /// target gets min x, y, z, max x, y, z of the primitives; centroidTarget the same for their centres.
        /// </summary>
        public static void GetBounds(PrimitiveBoundsArray primitiveBounds, int offset, int count, double[] target, double[] centroidTarget)
        {
            for (int d = 0; d < 3; d++)
            {
                target[d] = double.PositiveInfinity;
                target[d + 3] = double.NegativeInfinity;
                if (centroidTarget != null)
                {
                    centroidTarget[d] = double.PositiveInfinity;
                    centroidTarget[d + 3] = double.NegativeInfinity;
                }
            }
            var data = primitiveBounds.Data;
            for (int i = offset, end = offset + count; i < end; i++)
            {
                int b = (i - primitiveBounds.Offset) * 6;
                for (int d = 0; d < 3; d++)
                {
                    double c = data[b + 2 * d];
                    double h = data[b + 2 * d + 1];
                    if (c - h < target[d]) target[d] = c - h;
                    if (c + h > target[d + 3]) target[d + 3] = c + h;
                    if (centroidTarget != null)
                    {
                        if (c < centroidTarget[d]) centroidTarget[d] = c;
                        if (c > centroidTarget[d + 3]) centroidTarget[d + 3] = c;
                    }
                }
            }
        }
    }

    /// <summary>Chooses the split of a node by strategy: CENTER, AVERAGE or SAH (binned surface area heuristic).</summary>
    public static class SplitUtils
    {
        private const int BinCount = 32;
        private const double TraversalCost = 1.25;
        private const double TriangleIntersectCost = 1;

        public static SplitResult GetOptimalSplit(double[] nodeBoundingData, double[] centroidBounds, PrimitiveBoundsArray primitiveBounds, int offset, int count, int strategy)
        {
            var result = new SplitResult();
            var data = primitiveBounds.Data;
            if (strategy == ThreeMeshBVH.SAH)
                return SahSplit(nodeBoundingData, centroidBounds, primitiveBounds, offset, count) ?? result;

            int axis = ArrayBoxUtilities.GetLongestEdgeIndex(centroidBounds);
            if (axis == -1 || centroidBounds[axis + 3] - centroidBounds[axis] <= 0) return result;
            result.Axis = axis;
            if (strategy == ThreeMeshBVH.AVERAGE)
            {
                double sum = 0;
                for (int i = offset, end = offset + count; i < end; i++)
                    sum += data[(i - primitiveBounds.Offset) * 6 + axis * 2];
                result.Pos = sum / count;
            }
            else
            {
                result.Pos = (centroidBounds[axis] + centroidBounds[axis + 3]) / 2;
            }
            return result;
        }

        private static double Area(double[] b)
        {
            double dx = b[3] - b[0], dy = b[4] - b[1], dz = b[5] - b[2];
            if (dx < 0 || dy < 0 || dz < 0) return 0;
            return 2 * (dx * dy + dy * dz + dz * dx);
        }

        private static SplitResult SahSplit(double[] nodeBounds, double[] centroidBounds, PrimitiveBoundsArray primitiveBounds, int offset, int count)
        {
            var data = primitiveBounds.Data;
            double rootArea = Area(nodeBounds);
            double bestCost = TriangleIntersectCost * count;
            SplitResult best = null;
            for (int axis = 0; axis < 3; axis++)
            {
                double min = centroidBounds[axis], max = centroidBounds[axis + 3];
                double extent = max - min;
                if (extent <= 0) continue;
                var binCounts = new int[BinCount];
                var binBounds = new double[BinCount][];
                for (int k = 0; k < BinCount; k++) binBounds[k] = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                for (int i = offset, end = offset + count; i < end; i++)
                {
                    int b = (i - primitiveBounds.Offset) * 6;
                    int bin = Math.Min(BinCount - 1, (int)((data[b + axis * 2] - min) / extent * BinCount));
                    binCounts[bin]++;
                    var bb = binBounds[bin];
                    for (int d = 0; d < 3; d++)
                    {
                        double c = data[b + 2 * d], h = data[b + 2 * d + 1];
                        if (c - h < bb[d]) bb[d] = c - h;
                        if (c + h > bb[d + 3]) bb[d + 3] = c + h;
                    }
                }
                for (int split = 1; split < BinCount; split++)
                {
                    var left = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                    var right = (double[])left.Clone();
                    int leftCount = 0, rightCount = 0;
                    for (int k = 0; k < BinCount; k++)
                    {
                        if (binCounts[k] == 0) continue;
                        var target = k < split ? left : right;
                        if (k < split) leftCount += binCounts[k]; else rightCount += binCounts[k];
                        ArrayBoxUtilities.UnionBounds(target, binBounds[k], target);
                    }
                    if (leftCount == 0 || rightCount == 0) continue;
                    double cost = TraversalCost + TriangleIntersectCost *
                        (Area(left) / rootArea * leftCount + Area(right) / rootArea * rightCount);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = new SplitResult { Axis = axis, Pos = min + extent * split / BinCount };
                    }
                }
            }
            return best;
        }
    }

    /// <summary>Reorders primitives (and their bounds) so those left of the split come first.</summary>
    public static class SortUtils
    {
        /// <summary>Returns the index of the first primitive right of the split.</summary>
        public static int Partition(IPrimitiveBuffer buffer, PrimitiveBoundsArray primitiveBounds, int offset, int count, SplitResult split)
        {
            var data = primitiveBounds.Data;
            int left = offset;
            int right = offset + count - 1;
            double pos = split.Pos;
            int axisOffset = split.Axis * 2;
            while (true)
            {
                while (left <= right && data[(left - primitiveBounds.Offset) * 6 + axisOffset] < pos) left++;
                while (left <= right && data[(right - primitiveBounds.Offset) * 6 + axisOffset] >= pos) right--;
                if (left < right)
                {
                    buffer.Swap(left, right);
                    int lb = (left - primitiveBounds.Offset) * 6, rb = (right - primitiveBounds.Offset) * 6;
                    for (int k = 0; k < 6; k++)
                    {
                        double tmp = data[lb + k];
                        data[lb + k] = data[rb + k];
                        data[rb + k] = tmp;
                    }
                    left++;
                    right--;
                }
                else
                {
                    return left;
                }
            }
        }
    }
}
