/*
 * Hosts the toolbox view and passes WPF events to the view model: size changes and splitter drags
 * feed the navigation widths, and scrolling records the tool list's offset. On load it subscribes
 * to the model and restores the remembered offset through a deferred dispatcher call. On unload it
 * unsubscribes and closes transient UI. A group's options button builds a fresh context menu that
 * lists each tool as a checkable item, and each item toggles visibility through the tool's
 * command.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace SoldaTor.OperateWizard.Toolsets;

public partial class CadToolsetsView : UserControl
{
    private System.Windows.Threading.DispatcherOperation? _pendingScroll;
    private ContextMenu? _optionsMenu;
    private readonly CadToolsetsViewModel _model;
    /// <summary>
    /// Stays true from queuing a restore until it completes, so scroll events caused by the restore
    /// itself are not recorded as user offsets.
    /// </summary>
    private bool _restoringScroll;

    public CadToolsetsView(CadToolsetsViewModel viewModel)
    {
        _model = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event EventHandler? CloseRequested;

    /// <summary>Close the floating options menu and any open drop-downs.</summary>
    public void CloseOptions()
    {
        if (_optionsMenu is not null)
            _optionsMenu.IsOpen = false;
        CloseDropdowns(this);
    }

    /// <summary>Release View-owned transient actions without persisting layout changes.</summary>
    public void CloseTransientUi()
    {
        CloseOptions();
        _model.CloseTransientUi();
        _pendingScroll?.Abort();
        _pendingScroll = null;
        _restoringScroll = false;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it keeps exactly one subscription when the control is
        // loaded again after an unload.
        _model.PropertyChanged -= OnModelPropertyChanged;
        _model.PropertyChanged += OnModelPropertyChanged;
        // The limit is the workspace width less 102, e.g. a workspace 600 wide gives 498;
        // OnWorkspaceSizeChanged applies the same reduction.
        _model.SetNavigationLayoutLimit(Workspace.ActualWidth - 102);
        _model.SetAvailableNavigationWidth(NavigationColumn.ActualWidth);
        RestoreScroll();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _model.PropertyChanged -= OnModelPropertyChanged;
        CloseTransientUi();
    }

    private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CadToolsetsViewModel.SelectedPage))
            RestoreScroll();
    }

    private void RestoreScroll()
    {
        // Aborting the earlier operation means a quick series of page switches scrolls only once,
        // to the offset current when the last callback runs.
        _pendingScroll?.Abort();
        _restoringScroll = true;
        // Queued at Loaded priority, so the dispatcher first finishes higher-priority layout and
        // render work for the newly shown page before the offset is applied.
        _pendingScroll = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _pendingScroll = null;
            ToolsScroll.ScrollToVerticalOffset(_model.SelectedScrollOffset);
            // Forcing layout before clearing the flag lets the ScrollChanged it produces arrive
            // while the flag is still set, so that event is not recorded.
            ToolsScroll.UpdateLayout();
            _restoringScroll = false;
        });
    }

    private void OnPageClick(object sender, RoutedEventArgs e)
    {
        _model.RememberScrollOffset(ToolsScroll.VerticalOffset);
    }

    private void OnToolsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles, so the source check ignores scrolling inside nested scrollable
        // children.
        if (!_restoringScroll && ReferenceEquals(e.Source, ToolsScroll))
            _model.RememberScrollOffset(ToolsScroll.VerticalOffset);
    }

    private void OnNavigationSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _model.SetAvailableNavigationWidth(e.NewSize.Width);
    }

    private void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _model.SetNavigationLayoutLimit(e.NewSize.Width - 102);
    }

    private void OnNavigationDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // The width is committed once, when the drag ends; intermediate sizes only reach the model
        // through OnNavigationSizeChanged.
        _model.CommitNavigationWidth();
    }

    private void OnNavigationKeyUp(object sender, KeyEventArgs e)
    {
        // Releasing the Left or Right key commits the width, just as a finished drag does.
        if (e.Key is Key.Left or Key.Right)
            _model.CommitNavigationWidth();
    }

    /// <summary>
    /// Asks for a local .lsp file, starting in the folder of initialPath when it exists; null when
    /// the user cancels or picks a path the toolbox does not accept.
    /// </summary>
    public static string? PickLispFile(Window owner, string title, string? initialPath)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "LSP 文件 (*.lsp)|*.lsp",
            CheckFileExists = true,
            Multiselect = false,
        };
        // A blank initialPath, or one whose folder is missing, leaves the dialog's default start
        // folder.
        var folder = string.IsNullOrWhiteSpace(initialPath) ? null : System.IO.Path.GetDirectoryName(initialPath);
        if (folder is not null && System.IO.Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(owner) != true) return null;
        // A chosen file that ToolboxLispFile rejects yields null, the same as cancelling.
        return ToolboxLispFile.TryNormalizePath(dialog.FileName, out var normalized) ? normalized : null;
    }

    private static void CloseDropdowns(DependencyObject parent)
    {
        // Walks the whole visual tree depth-first and closes every ComboBox it finds.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is ComboBox combo)
            {
                combo.IsDropDownOpen = false;
            }
            CloseDropdowns(child);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnGroupOptionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not CadToolsetGroupViewModel group)
            return;

        // Closes any previous options menu first, so at most one is open; a new menu is built on
        // every click, so its check marks reflect visibility when it opens.
        CloseOptions();
        var menu = new ContextMenu { Style = (Style)FindResource("OptionsMenu"), PlacementTarget = button };
        button.ContextMenu = menu;
        _optionsMenu = menu;
        // The identity check stops a stale menu that closes after a newer one has opened from
        // clearing the newer reference.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_optionsMenu, menu)) _optionsMenu = null;
        };
        foreach (CadToolsetToolViewModel tool in group.Tools)
        {
            var item = new MenuItem
            {
                Style = (Style)FindResource("OptionsMenuItem"),
                Header = tool.Title,
                ToolTip = tool.Tooltip,
                IsCheckable = true,
                IsChecked = tool.IsVisible,
                StaysOpenOnClick = true,
            };
            // Re-reading IsVisible after the toggle keeps the check mark matched to the model
            // rather than to the item's own checkable toggle; StaysOpenOnClick lets several tools
            // be toggled while the menu stays open.
            item.Click += (_, _) =>
            {
                tool.ToggleVisibilityCommand.Execute(null);
                item.IsChecked = tool.IsVisible;
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        var restore = new MenuItem { Style = (Style)FindResource("OptionsMenuItem"), Header = "恢复本组默认显示", Command = group.RestoreCommand };
        menu.Items.Add(restore);
        menu.IsOpen = true;
    }
}
