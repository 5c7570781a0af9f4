namespace AlbeDor.MathLib
{
    /// <summary>
    /// Vector helpers imported with <c>using static</c>; no member of it is called yet.
    /// </summary>
    public static class VectorExt
    {
    }
}
