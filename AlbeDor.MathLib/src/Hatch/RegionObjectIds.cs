/*
 * Holds static counters for path, segment, vertex, covertex and region ids. The max… methods read
 * the current counts, and resetIds sets all five back to zero. The counters are shared by all code
 * that uses this class.
 */
namespace AlbeDor.MathLib.Hatch
{
    internal static class RegionObjectIds
    {
        static internal int maxPathId() { return s_PathId; }
        static internal int maxSegmentId() { return s_SegmentId; }
        static internal int maxVertexId() { return s_VertexId; }
        static internal int maxCovertexId() { return s_CovertexId; }
        static internal void resetIds() 
        {
            int init = 0;
            s_RegionId = init;
            s_CovertexId = init;
            s_VertexId = init;
            s_SegmentId = init;
            s_PathId = init;
        }
        internal static int s_PathId = 0;
        internal static int s_SegmentId = 0;
        internal static int s_VertexId = 0;
        internal static int s_CovertexId;
        internal static int s_RegionId;
    }
}
