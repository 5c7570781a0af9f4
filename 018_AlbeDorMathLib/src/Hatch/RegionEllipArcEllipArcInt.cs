namespace AlbeDor.MathLib.Hatch;

/// <summary>
/// Adds no members; all behaviour comes from RegionCurveCurveIntImpl.
/// </summary>
internal class RegionEllipArcEllipArcInt: RegionCurveCurveIntImpl
{
}
