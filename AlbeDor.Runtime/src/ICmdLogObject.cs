/*
 * Log popup placed on screen: Show and SetPosition take screen coordinates, and SetLog and GetLog
 * hold its text.
 */
namespace AlbeDor.Runtime
{
    public interface ICmdLogObject
    {
        bool IsShow { get; set; }
        void Show(int scrLeft, int scrTop);
        void Hide();
        void SetPosition(int scrLeft, int scrTop);
        void SetLog(string log);
        string GetLog();
    }
}
