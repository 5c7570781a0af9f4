namespace AlbeDor.MathLib.Hatch;

/// <summary>
/// Adds only its constructors; all behaviour comes from RegionCurveCurveIntImpl.
/// </summary>
internal class RegionEllipArcEllipArcInt: RegionCurveCurveIntImpl
{
    public RegionEllipArcEllipArcInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null) : base(curve1, curve2, tol) { }
    public RegionEllipArcEllipArcInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null) : base(curve1, curve2, range1, range2, tol) { }
}
