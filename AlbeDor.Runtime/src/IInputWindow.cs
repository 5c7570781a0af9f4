/*
 * Input window with settable input text, title and tip strings.
 */
namespace AlbeDor.Runtime
{
    public interface IInputWindow:IWindow
    {
        string InputText { get; set; }
        string Title { get; set; }
        string Tip { get; set; }
    }
}
