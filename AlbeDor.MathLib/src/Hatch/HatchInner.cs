/*
 * Internal enums for the hatch code, the RegionObject interface whose identity() and type() report
 * an id and a ClassType tag, and public polyline and offset-intersection kinds.
 */
namespace AlbeDor.MathLib.Hatch
{
    internal interface RegionObject
    {
        int identity();
        ClassType type();
        /// <summary>
        /// Nested in the interface, so other code names it RegionObject.ClassType; members count up
        /// from kVertex at 0.
        /// </summary>
        enum ClassType
        {
            kVertex,
            kCovertex,
            kSegment,
            kPath,
            kNearestPaths,
            kRegion,
            kRegionBuilder,
            kVertexIndex,
            kPathIndex,
            kPathIndexNode,
            kVertexList,
            kPathList,
            kEntityContainer,
        };
    }

    /// <summary>
    /// Continuity order of a curve at a parameter (C2: continuous second derivative).
    /// </summary>
    internal enum Continuous
    {
        /// <summary>
        /// Only kC2 is named, with value 2; every other order, including the default 0, has no
        /// name.
        /// </summary>
        kC2 = 2,
    }

    internal enum CompDirEnum
    {
        Left,
        Right,
    }

    internal enum HatchQueueItemType
    {
        HatchQueueItemType_Begin,
        HatchQueueItemType_End,
        HatchQueueItemType_Intersection
    };

    public enum PolylineType
    {
        AllLineSeg, AllArc, Composite
    }
    /// <summary>
    /// 偏移线类型
    /// </summary>
    public enum OffsetPlineIntersectType
    {
        kTIP /*True intersection*/, 
        kFIP, 
        kPFIP, 
        kNFIP, 
        kNoIP
    }
}
