namespace AlbeDor.MathLib.Spline
{
    internal static class MathLibraryUtils
    {
    }
}
