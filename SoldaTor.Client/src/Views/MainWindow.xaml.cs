/*
 * Builds each page's view lazily, the first time the view model selects that page, inside a named
 * startup-timing scope. Creating the public-library page also registers TryLeavePublicLibraryAsync
 * on the view model, so that navigation away from the page can be refused. Closing works like a
 * small state machine. A close after logout passes straight through, and the minimize-to-tray
 * setting hides the window instead. Otherwise the close is cancelled until an asynchronous check
 * approves leaving the public library; the window then closes again and shuts down the
 * application.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using SoldaTor.Client.ViewModels;
using SoldaTor.UI.Wpf.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using Serilog;

namespace SoldaTor.Client.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : LtClientWindow
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Set only when the public-library page is first created; while it is null, nothing needs
    /// checking before leaving.
    /// </summary>
    private PublicLibraryViewModel? _publicLibrary;
    /// <summary>
    /// Once ConfirmExitAsync succeeds this stays true, so the re-issued Close passes through
    /// OnClosing.
    /// </summary>
    private bool _exitApproved;
    /// <summary>
    /// Prevents a second exit check from starting while one is still being awaited.
    /// </summary>
    private bool _checkingExit;
    /// <summary>
    /// True only during the synchronous Close call in CloseAfterLogout, which lets OnClosing skip
    /// the tray and exit checks.
    /// </summary>
    private bool _closingAfterLogout;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Starts the heartbeat and the CAD detection once the window is shown.
        Loaded += (_, _) => _ = viewModel.LoadedCommand.ExecuteAsync(null);
        // The initially selected page is built here, since the PropertyChanged handler only sees
        // later selections.
        EnsurePageCreated(viewModel.SelectedPage);
    }

    /// <summary>
    /// 离开公共库前先完成状态检查；如果公共库编辑协议需要审查或保存，
    /// 这里会等待该编辑流程结束，再允许窗口关闭。
    /// </summary>
    internal async Task<bool> TryLeavePublicLibraryAsync()
    {
        if (_publicLibrary == null)
        {
            return true;
        }

        if (!await _publicLibrary.CanLeaveWorkspaceAsync())
        {
            return false;
        }

        // The view's preview has to close first, which is why the workspace state is checked both
        // before and after this wait.
        if (PublicLibraryContent.Content is PublicLibraryView publicLibraryView)
        {
            await publicLibraryView.WaitForPreviewCloseAsync();
        }

        // Leaving is allowed only if no workspace editor is still open and the view model still
        // agrees after the preview has closed.
        return _publicLibrary.WorkspaceEditor == null
               && await _publicLibrary.CanLeaveWorkspaceAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.SelectedPage))
        {
            return;
        }

        // Pages are built only while this window is the application's main window.
        if (!ReferenceEquals(System.Windows.Application.Current?.MainWindow, this))
        {
            return;
        }

        // A page that fails to build is logged and reported in a message box instead of
        // propagating out of the event handler.
        try
        {
            EnsurePageCreated(_viewModel.SelectedPage);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "创建客户端页面失败: Page={Page}", _viewModel.SelectedPage);
            System.Windows.MessageBox.Show(
                this,
                "页面暂时无法打开，请重新进入页面；如仍失败，请联系管理员。",
                "打开页面失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void EnsurePageCreated(ClientPage page)
    {
        // Each case is guarded by a when clause, so an already built page is never rebuilt and
        // selecting it again does nothing.
        switch (page)
        {
            case ClientPage.Launch when LaunchContent.Content == null:
                using (Services.StartupTiming.Measure("页面.软件启动"))
                {
                    LaunchContent.Content = new ProductLaunchView();
                }
                break;
            case ClientPage.PublicLibrary when PublicLibraryContent.Content == null:
                using (Services.StartupTiming.Measure("页面.公共库"))
                {
                    var viewModel = Ioc.Default.GetRequiredService<PublicLibraryViewModel>();
                    var publicLibraryView = new PublicLibraryView { DataContext = viewModel };
                    _publicLibrary = viewModel;
                    // The delegate's Target is this window, which OnClosed checks before clearing
                    // it.
                    _viewModel.CanLeavePublicLibrary = TryLeavePublicLibraryAsync;
                    PublicLibraryContent.Content = publicLibraryView;
                }
                break;
            case ClientPage.RecentProjects when RecentProjectsContent.Content == null:
                using (Services.StartupTiming.Measure("页面.最近项目"))
                {
                    RecentProjectsContent.Content = new RecentProjectsView
                    {
                        DataContext = Ioc.Default.GetRequiredService<RecentProjectsViewModel>()
                    };
                }
                break;
            case ClientPage.Settings when SettingsContent.Content == null:
                using (Services.StartupTiming.Measure("页面.设置"))
                {
                    SettingsContent.Content = new SettingsView();
                }
                break;
            case ClientPage.Profile when UserProfileContent.Content == null:
                using (Services.StartupTiming.Measure("页面.个人中心"))
                {
                    UserProfileContent.Content = new UserProfileControl { DataContext = _viewModel.UserProfile };
                }
                break;
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // While the recent-projects page is shown, reactivating the window asks it for a refresh
        // without reloading details.
        if (ReferenceEquals(System.Windows.Application.Current?.MainWindow, this)
            && _viewModel.SelectedPage == ClientPage.RecentProjects
            && RecentProjectsContent.Content is RecentProjectsView recentView)
        {
            recentView.RequestVisibleRefresh(refreshDetails: false);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // Clearing the DataContext detaches the public-library view from its view model.
        if (PublicLibraryContent.Content is PublicLibraryView view)
        {
            view.DataContext = null;
        }

        // The callback is cleared only if it still points at this window, so one registered by
        // another window stays in place.
        if (ReferenceEquals(_viewModel.CanLeavePublicLibrary?.Target, this))
        {
            _viewModel.CanLeavePublicLibrary = null;
        }

        base.OnClosed(e);
    }

    internal void CloseAfterLogout()
    {
        _closingAfterLogout = true;
        try
        {
            Close();
        }
        finally
        {
            _closingAfterLogout = false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_closingAfterLogout)
        {
            base.OnClosing(e);
            return;
        }

        if (DataContext is MainWindowViewModel vm &&
            vm.SelectedCloseBehavior == CloseBehavior.MinimizeToTray)
        {
            // With minimize-to-tray selected, the close is cancelled and the window is only
            // hidden.
            e.Cancel = true;
            Hide();
            return;
        }

        // Every unapproved close is cancelled, and the exit check starts only if one is not
        // already running.
        if (!_exitApproved)
        {
            e.Cancel = true;
            if (!_checkingExit)
            {
                _ = ConfirmExitAsync();
            }

            return;
        }

        base.OnClosing(e);
        // The base class may still cancel the close, so the application is shut down only if it
        // did not.
        if (!e.Cancel)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }

    private async Task ConfirmExitAsync()
    {
        _checkingExit = true;
        try
        {
            if (await TryLeavePublicLibraryAsync())
            {
                _exitApproved = true;
                // If the check completes synchronously, this line runs inside OnClosing, where
                // calling Close directly throws; posting it defers the second close until the
                // first one has unwound.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
        finally
        {
            _checkingExit = false;
        }
    }
}
