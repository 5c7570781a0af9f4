namespace SoldaTor.CAD.Common
{
    /// <summary>
    /// Receives the notice that one of its values changed; returns whether anything is now changed.
    /// </summary>
    public interface IConfigChanged
    {
        bool NotifyIsChanged(IConfigChanged sender = null);
    }
}
