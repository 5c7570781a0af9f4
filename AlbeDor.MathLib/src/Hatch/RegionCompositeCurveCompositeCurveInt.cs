namespace AlbeDor.MathLib.Hatch
{
	/// <summary>
	/// Adds only its constructors; every behaviour comes from RegionCurveCurveIntImpl.
	/// </summary>
	class RegionCompositeCurveCompositeCurveInt : RegionCurveCurveIntImpl
	{
		public RegionCompositeCurveCompositeCurveInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null) : base(curve1, curve2, tol) { }
		public RegionCompositeCurveCompositeCurveInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null) : base(curve1, curve2, range1, range2, tol) { }
	};
}
