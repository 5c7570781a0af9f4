namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// Base of the three-dimensional curves of the spline code.
    /// </summary>
    internal abstract class RegionCurve3d
    {
    }
}
