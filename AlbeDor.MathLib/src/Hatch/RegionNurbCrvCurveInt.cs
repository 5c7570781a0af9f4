namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Curve-curve intersection specialisation for NURBS curves, with only its constructors.
    /// </summary>
    internal class RegionNurbCrvCurveInt : RegionCurveCurveIntImpl
    {
        public RegionNurbCrvCurveInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null) : base(curve1, curve2, tol) { }
        public RegionNurbCrvCurveInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null) : base(curve1, curve2, range1, range2, tol) { }
    }
}
