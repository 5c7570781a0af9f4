/*
 * Hosts the public-library view: a workspace-management popup whose path can be copied to the
 * clipboard, and a single modeless maintenance window driven by view-model events. Assigning a
 * PublicLibraryViewModel as DataContext subscribes OpenMaintenance and CloseMaintenance and gives
 * the model an owner callback. OpenMaintenance creates or reactivates the window, and the window's
 * Closed handler clears the field and hands the editor back to the model.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SoldaTor.Client.ViewModels;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Log = Serilog.Log;
using UserControl = System.Windows.Controls.UserControl;

namespace SoldaTor.Client.Views
{
    /// <summary>
    /// Hosts the public-library maintenance workflow as a modeless child window.
    /// </summary>
    public partial class PublicLibraryView : UserControl
    {
        /// <summary>
        /// Holds the one open maintenance window, or null when none is open; the window's Closed
        /// handler resets it.
        /// </summary>
        private PublicLibraryMaintenanceWindow _maintenanceWindow;

        /// <summary>
        /// Initializes the host view and coordinates the modeless maintenance window owner.
        /// </summary>
        public PublicLibraryView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Unchecks the management toggle whenever this view becomes hidden.
            IsVisibleChanged += (_, _) =>
            {
                if (!IsVisible)
                {
                    WorkspaceManagementButton.IsChecked = false;
                }
            };
        }

        private void WorkspaceManagementPopupOpened(object sender, EventArgs args)
        {
            WorkspaceCopyStatus.Visibility = Visibility.Collapsed;
            // Focus is deferred to Input priority so it runs after the popup has opened, and
            // IsOpen is checked again because the popup may have closed before the callback runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (WorkspaceManagementPopup.IsOpen)
                {
                    WorkspacePathText.Focus();
                }
            }));
        }

        private void CloseWorkspaceManagementOnEscape(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Escape)
            {
                return;
            }

            WorkspaceManagementButton.IsChecked = false;
            // Focus goes back to the toggle button, and marking the event handled stops the Escape
            // key from being processed any further.
            WorkspaceManagementButton.Focus();
            args.Handled = true;
        }

        private void CopyWorkspaceDirectory(object sender, RoutedEventArgs args)
        {
            // An empty or whitespace path shows a message instead of being copied.
            if (string.IsNullOrWhiteSpace(WorkspacePathText.Text))
            {
                WorkspaceCopyStatus.Text = "工作区目录不可用，请先重新读取。";
            }
            else
            {
                try
                {
                    Clipboard.SetText(WorkspacePathText.Text);
                    WorkspaceCopyStatus.Text = "已复制工作区路径。";
                }
                catch (ExternalException clipboardUnavailable)
                {
                    Log.Warning(clipboardUnavailable, "复制公共库工作区路径时剪贴板不可用");
                    WorkspaceCopyStatus.Text = "暂时无法复制，可选中路径后复制。";
                }
            }

            // The status is shown in every branch; it is collapsed again each time the popup
            // opens.
            WorkspaceCopyStatus.Visibility = Visibility.Visible;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Detaches the previous model so it no longer drives this view and no longer holds an
            // owner callback into it.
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
                // The owner is resolved on each call, so it returns the maintenance window while
                // that window is open and the host window otherwise.
                model.MaintenanceWindowOwner = () => _maintenanceWindow ?? Window.GetWindow(this);
            }
        }

        private void OpenMaintenance(object sender, EventArgs args)
        {
            if (sender is not PublicLibraryViewModel model || model.WorkspaceEditor is null)
            {
                return;
            }

            // A second request reuses the existing window, restoring it if it is minimized and
            // bringing it forward.
            if (_maintenanceWindow is not null)
            {
                if (_maintenanceWindow.WindowState == WindowState.Minimized)
                {
                    _maintenanceWindow.WindowState = WindowState.Normal;
                }

                _maintenanceWindow.Activate();
                return;
            }

            // The editor is captured here, so the Closed handler returns this same instance even
            // if the model's WorkspaceEditor changes later.
            var resources = model.WorkspaceEditor;
            var window = new PublicLibraryMaintenanceWindow(resources) { Owner = Window.GetWindow(this) };
            _maintenanceWindow = window;
            window.Closed += (_, _) =>
            {
                _maintenanceWindow = null;
                model.MaintenanceWindowClosed(resources);
            };
            window.Show();
        }

        private void CloseMaintenance(object sender, EventArgs args)
        {
            // Does nothing when no window is open.
            _maintenanceWindow?.CloseAfterApproval();
        }
    }
}
