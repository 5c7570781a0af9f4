/*
 * Geometric constraint kinds, implicitly numbered 0 to 9 from EqualLength to FixedAngle.
 */
namespace AlbeDor.Core.Elements
{
    public enum GeometricConstraintType
    {
        EqualLength,
        Parallel,
        Perpendicular,
        Tangent,
        Concentric,
        Collinear,
        Coincident,
        Horizontal,
        Vertical,
        FixedAngle
    }
}
