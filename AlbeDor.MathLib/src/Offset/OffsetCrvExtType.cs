namespace AlbeDor.MathLib.Offset
{
    /// <summary>
    /// How gaps between offset curve pieces are closed: extending at one or both ends, a fillet
    /// arc, or a chamfer.
    /// </summary>
    public enum OffsetCrvExtType
    {
        Extend,
        ExtendAtStart,
        ExtendAtEnd,
        Fillet,
        Chamfer,
    }
}
