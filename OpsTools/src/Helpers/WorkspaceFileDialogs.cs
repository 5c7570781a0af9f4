/*
 * Opens a file picker for a CAD executable and a folder picker, both owned by the main window, and
 * returns the chosen path, or null when the user cancels.
 */
using System.IO;
using System.Windows;

namespace OpsTools.Helpers;

public static class WorkspaceFileDialogs
{
    public static string CadExecutable()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择需要排查的 CAD 程序",
            Filter = "CAD 程序|acad.exe;zwcad.exe",
            CheckFileExists = true
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }

    public static string Folder(string description, string current)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(current) ? current : ""
        };
        // The Windows Forms dialog takes its owner as a window handle, so the WPF main window's
        // handle is borrowed here and released in finally. With no main window, the owner has no
        // handle.
        var owner = new System.Windows.Forms.NativeWindow();
        if (Application.Current?.MainWindow != null)
            owner.AssignHandle(new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle);
        try
        {
            return dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK
                ? dialog.SelectedPath : null;
        }
        finally
        {
            owner.ReleaseHandle();
        }
    }
}
