using System;
using SoldaTor.PublicLibrary.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace SoldaTor.Client.Views;

/// <summary>
/// Hosts the complete resource-file workflow as a focused dialog.  The
/// maintenance window keeps the catalogs, import, preview, and creation work
/// where the operator left it.
/// </summary>
public partial class PublicLibraryFileManagerWindow
{
    /// <summary>
    /// Held to refuse closing while the shared editor is busy.
    /// </summary>
    private readonly ResourceManagerViewModel _editor;

    public PublicLibraryFileManagerWindow(ResourceManagerViewModel editor)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        DataContext = editor;
        InitializeComponent();

        Title = $"管理文件 · {editor.Source.DisplayName}";
    }

    private void ReturnToResource(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private void CloseOnEscape(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape)
            return;

        // Marked handled so Escape stops here and does not also reach the focused control.
        args.Handled = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs args)
    {
        // Every close path (Escape, the return button, the system close) is refused while the
        // editor is busy.
        if (_editor.IsBusy)
            args.Cancel = true;

        base.OnClosing(args);
    }
}
