/*
 * Exposes the application's currently active window as an IWindow.
 */
namespace AlbeDor.Runtime
{
    public interface IApp
    {
        IWindow ActiveWindow { get; }
    }
}
