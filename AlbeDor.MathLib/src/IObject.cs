namespace AlbeDor.MathLib
{
    /// <summary>
    /// Marker for library objects; callers name it only (no members are used).
    /// </summary>
    public interface IObject
    {
    }
}
