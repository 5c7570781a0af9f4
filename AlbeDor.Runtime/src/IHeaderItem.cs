namespace AlbeDor.Runtime
{
    /// <summary>
    /// The header control of a ribbon tab (TabItemRuntime.Header); the host's UI implements it.
    /// </summary>
    public interface IHeaderItem
    {
    }
}
