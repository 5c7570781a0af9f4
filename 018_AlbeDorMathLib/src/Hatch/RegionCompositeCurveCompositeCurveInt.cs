namespace AlbeDor.MathLib.Hatch
{
	/// <summary>
	/// Adds no members; every behaviour comes from RegionCurveCurveIntImpl.
	/// </summary>
	class RegionCompositeCurveCompositeCurveInt : RegionCurveCurveIntImpl
	{
    };
}
