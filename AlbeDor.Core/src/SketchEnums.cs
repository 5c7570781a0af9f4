/*
 * Sketch constraint and entity kinds; both reserve 0 for Unknown, so an unset field reads as
 * Unknown.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 草图约束类型
    /// </summary>
    public enum SketchConstraintKind
    {
        Unknown = 0,
        Coincident = 1,
        Horizontal = 2,
        Vertical = 3,
        DistanceX = 4,
        DistanceY = 5,
        FixedPoint = 6,
        OnReferencePlane = 7,
        DistanceAlongDirection = 8,
    }

    /// <summary>
    /// 草图实体类型
    /// </summary>
    public enum SketchEntityKind
    {
        Unknown = 0,
        Line = 1,
        Arc = 2,
        Circle = 3,
        Spline = 4,
        /// <summary>
        /// Reference entities share one enum with the drawn curve kinds, as value 5.
        /// </summary>
        Reference = 5,
    }
}
