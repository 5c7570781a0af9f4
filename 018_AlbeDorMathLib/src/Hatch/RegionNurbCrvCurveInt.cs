namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Curve-curve intersection specialisation for NURBS curves, with no members of its own.
    /// </summary>
    internal class RegionNurbCrvCurveInt : RegionCurveCurveIntImpl
    {
    }
}
