using System.Windows;

namespace SoldaTor.CAD.Common.UI
{
    public enum ToastLevel
    {
        Info,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// Messages, prompts, toasts and view-model dialogs shown by the plug-in's commands.
    /// </summary>
    public interface IDialogService
    {
        void ShowMessage(string title, string message);
        void ShowWarning(string title, string message);
        void ShowError(string title, Exception ex);
        bool Prompt(string title, string message);
        string ShowInput(string prompt, string title, string defaultValue = "");
        void ShowToast(string message, ToastLevel level = ToastLevel.Info, int durationSeconds = 3);
        bool? ShowDialog<TViewModel>(TViewModel viewModel) where TViewModel : class;
        bool? ShowDialog(Window window);
        void ShowModeless<TViewModel>(TViewModel viewModel) where TViewModel : class;
        void ShowModeless(Window window);
    }
}
