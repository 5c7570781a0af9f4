using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace SoldaTor.Client.Utils;

/// <summary>Asks for a folder, starting at InitialPath.</summary>
public sealed class FolderPickerDialog
{
    public string Title { get; set; } = string.Empty;

    public string InitialPath { get; set; } = string.Empty;

    /// <summary>The chosen folder after ShowDialog returned true.</summary>
    public string? ResultPath { get; private set; }

    public bool ShowDialog(Window? owner)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = Title,
            SelectedPath = InitialPath,
            ShowNewFolderButton = true
        };
        var result = owner is null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(new Win32Owner(new WindowInteropHelper(owner).Handle));
        if (result != WinForms.DialogResult.OK) return false;
        ResultPath = dialog.SelectedPath;
        return true;
    }

    private sealed class Win32Owner(System.IntPtr handle) : WinForms.IWin32Window
    {
        public System.IntPtr Handle { get; } = handle;
    }
}
