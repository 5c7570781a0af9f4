/*
 * Opens modal pickers owned by the WPF main window, one for a CAD executable and one for a folder;
 * each returns the chosen path, or null when the user cancels.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace SoldaTor.Support.Helpers;

public static class WorkspaceFileDialogs {
    public static string? CadExecutable() {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择需要排查的 CAD 程序", Filter = "CAD 程序|acad.exe;zwcad.exe", CheckFileExists = true };
        // ShowDialog returns bool?, so only an explicit true counts as a choice.
        return dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true ? dialog.FileName : null;
    }

    public static string? Folder(string description, string current) {
        using var dialog = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true, SelectedPath = Directory.Exists(current) ? current : "" };
        // FolderBrowserDialog needs a WinForms owner, so the WPF window handle is borrowed and
        // released in finally even if ShowDialog throws; with no main window the owner has no
        // handle.
        var owner = new System.Windows.Forms.NativeWindow();
        if (System.Windows.Application.Current?.MainWindow != null)
            owner.AssignHandle(new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle);
        try { return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null; }
        finally { owner.ReleaseHandle(); }
    }
}
