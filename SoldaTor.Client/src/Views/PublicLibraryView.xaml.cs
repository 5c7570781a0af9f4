using System;
using System.Runtime.InteropServices; // Justification: Clipboard writes can fail because another application owns the clipboard.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SoldaTor.Client.ViewModels;
using Serilog; // Justification: View-level clipboard failures must be logged at the UI boundary.
using SoldaTor.PublicLibrary.Wpf;

namespace SoldaTor.Client.Views;

/// <summary>The public library workspace view.</summary>
public partial class PublicLibraryView : UserControl
{
    private PublicLibraryMaintenanceWindow? _maintenanceWindow;
    /// <summary>
    /// Starts completed and is only ever combined with, never replaced by, a pending task, so
    /// nothing awaited earlier gets dropped.
    /// </summary>
    private Task _previewCloseCompletion = Task.CompletedTask;

    // Justification: a new preview may open before the previous window has finished closing.
    internal async Task WaitForPreviewCloseAsync()
    {
        Task pending;
        // Another window can close during the await and swap in a new combined task; the loop ends
        // only once a full await finishes without the field changing.
        do
        {
            pending = _previewCloseCompletion;
            await pending;
        } while (!ReferenceEquals(pending, _previewCloseCompletion));
    }
    /// <summary>Creates the local library workspace view.</summary>
    public PublicLibraryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                // Unchecks the management toggle whenever the view is hidden.
                WorkspaceManagementButton.IsChecked = false;
            }
        };
    }

    /// <summary>Focuses the diagnostics copy target when the disclosure opens.</summary>
    private void WorkspaceManagementPopupOpened(object? sender, EventArgs args)
    {
        WorkspaceCopyStatus.Visibility = Visibility.Collapsed;
        // Input priority lets the popup finish opening before focus moves. IsOpen is checked again
        // because the popup may have closed before this callback runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (WorkspaceManagementPopup.IsOpen)
            {
                WorkspacePathText.Focus();
            }
        }));
    }

    /// <summary>Closes diagnostics with Escape and restores keyboard focus to its trigger.</summary>
    private void CloseWorkspaceManagementOnEscape(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape)
        {
            return;
        }

        WorkspaceManagementButton.IsChecked = false;
        WorkspaceManagementButton.Focus();
        // Marks Escape handled so it goes no further once the popup is closed.
        args.Handled = true;
    }

    /// <summary>Copies the selected read-only workspace path for user-controlled troubleshooting.</summary>
    private void CopyWorkspaceDirectory(object? sender, RoutedEventArgs args)
    {
        if (string.IsNullOrWhiteSpace(WorkspacePathText.Text))
        {
            WorkspaceCopyStatus.Text = "工作区目录不可用，请点击“重读本机”。";
        }
        else
        {
            try
            {
                // Throws ExternalException if another application holds the clipboard. The status
                // line then suggests selecting and copying the path by hand.
                Clipboard.SetText(WorkspacePathText.Text);
                WorkspaceCopyStatus.Text = "已复制工作区路径。";
            }
            catch (ExternalException exception)
            {
                Log.Warning(exception, "复制公共库工作区路径时剪贴板不可用");
                WorkspaceCopyStatus.Text = "暂时无法复制，可选中路径后复制。";
            }
        }
        WorkspaceCopyStatus.Visibility = Visibility.Visible;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs args)
    {
        // Detaches from the previous model so its requests no longer open or close windows from
        // this view.
        if (args.OldValue is PublicLibraryViewModel oldModel)
        {
            oldModel.MaintenanceRequested -= OpenMaintenance;
            oldModel.MaintenanceClosing -= CloseMaintenance;
            oldModel.MaintenanceWindowOwner = null;
        }
        if (args.NewValue is PublicLibraryViewModel model)
        {
            model.MaintenanceRequested += OpenMaintenance;
            model.MaintenanceClosing += CloseMaintenance;
            // While the maintenance window is open, dialogs take its DialogOwner. Otherwise they
            // use the window hosting this view.
            model.MaintenanceWindowOwner = () => _maintenanceWindow?.DialogOwner ?? Window.GetWindow(this);
            // The page shows the libraries as they are on this machine; the server is asked only
            // on request.
            model.ReloadCommand.Execute(null);
        }
    }

    private void OpenMaintenance(object? sender, EventArgs args)
    {
        if (sender is not PublicLibraryViewModel model) return;
        var editor = model.WorkspaceEditor;
        if (editor is null) return;
        // Only one maintenance window exists at a time; a repeat request restores and activates
        // it.
        if (_maintenanceWindow is not null)
        {
            if (_maintenanceWindow.WindowState == WindowState.Minimized) _maintenanceWindow.WindowState = WindowState.Normal;
            _maintenanceWindow.Activate();
            return;
        }
        var window = new PublicLibraryMaintenanceWindow(editor) { Owner = Window.GetWindow(this) };
        _maintenanceWindow = window;
        window.Closed += (_, _) =>
        {
            // The closing window's preview close task is added here so WaitForPreviewCloseAsync
            // also waits for it.
            _previewCloseCompletion = Task.WhenAll(_previewCloseCompletion, window.PreviewCloseCompletion);
            _maintenanceWindow = null;
            model.MaintenanceWindowClosed(editor);
        };
        window.Show();
    }

    private void CloseMaintenance(object? sender, EventArgs args) => _maintenanceWindow?.CloseAfterApproval();
}
