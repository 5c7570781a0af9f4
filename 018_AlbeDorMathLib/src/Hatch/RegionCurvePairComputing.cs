namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Declares no members.
    /// </summary>
    internal class RegionCurvePairComputing
    {
    }
}
