namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Adds nothing to its base class.
    /// </summary>
    class RegionPolylineCompositeCurveInt : RegionCurveCurveIntImpl
    {
    }
}
