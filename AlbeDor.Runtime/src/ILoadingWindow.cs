/*
 * Loading window that shows a status text and current-of-total progress.
 */
namespace AlbeDor.Runtime
{
    public interface ILoadingWindow:IWindow
    {
        void SetStatus(string text);
        void SetProgress(int current, int total);
    }
}
