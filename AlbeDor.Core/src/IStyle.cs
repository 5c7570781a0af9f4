namespace AlbeDor.Core
{
    /// <summary>Marks a style part of a component (window/door frame, leaf, splitter, steel beam).</summary>
    public interface IStyle
    {
    }
}
