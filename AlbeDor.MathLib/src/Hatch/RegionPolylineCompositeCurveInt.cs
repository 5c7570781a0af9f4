namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Adds only its constructors to its base class.
    /// </summary>
    class RegionPolylineCompositeCurveInt : RegionCurveCurveIntImpl
    {
        public RegionPolylineCompositeCurveInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null) : base(curve1, curve2, tol) { }
        public RegionPolylineCompositeCurveInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null) : base(curve1, curve2, range1, range2, tol) { }
    }
}
