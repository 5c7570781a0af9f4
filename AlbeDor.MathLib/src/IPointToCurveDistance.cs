/*
 * Contract for the distance from a 2D point to a curve.
 */
namespace AlbeDor.MathLib
{
    public interface IPointToCurveDistance
    {
        double PointToCurveDistance(Vector2 p);
    }
}
