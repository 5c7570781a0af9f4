/*
 * Code-behind for the main window. It resolves the profile, public-library and recent-projects
 * view models from the service locator and assigns each one as a child control's DataContext.
 * Closing uses a two-pass flow: the first attempt is cancelled and an asynchronous check asks the
 * public-library view model whether its workspace may be left. Only after approval is
 * _exitApproved set and Close called again, which lets the close proceed and shuts the application
 * down. When the close behavior is minimize-to-tray, closing only hides the window.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using SoldaTor.Client.ViewModels;
using SoldaTor.Client.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using SoldaTor.UI.Wpf.Windows;

namespace SoldaTor.Client.Views;

public partial class MainWindow : LtClientWindow
{
    /// <summary>
    /// 主窗口中的公共图库视图模型。
    /// </summary>
    private readonly PublicLibraryViewModel _publicLibrary;

    /// <summary>
    /// 标识主窗口真正进入退出流程。
    /// true 时 OnClosing 不再拦截。
    /// </summary>
    private bool _exitApproved;

    /// <summary>
    /// 标识主窗口正在执行退出流程（异步检查）。
    /// </summary>
    private bool _checkingExit;

    /// <summary>
    /// 初始化主窗口并连接 ViewModel。
    /// 从容器获取子视图 ViewModel，并设置为对应用户控件（UserProfileControl、PublicLibraryView、RecentProjectsView）的 DataContext。
    /// </summary>
    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // GetRequiredService throws if a view model is not registered, so a missing registration
        // makes window construction fail.
        var userProfileVM = Ioc.Default.GetRequiredService<UserProfileViewModel>();
        UserProfileCtrl.DataContext = userProfileVM;

        var publicLibraryVM = Ioc.Default.GetRequiredService<PublicLibraryViewModel>();
        _publicLibrary = publicLibraryVM;
        PublicLibraryContent.DataContext = publicLibraryVM;
        // 将本地图库工作区检查暴露给外层 ViewModel，供托盘「退出」菜单点击前先做收尾检查
        viewModel.CanLeavePublicLibrary = publicLibraryVM.CanLeaveWorkspaceAsync;

        var recentProjectsVM = Ioc.Default.GetRequiredService<RecentProjectsViewModel>();
        RecentProjectsContent.DataContext = recentProjectsVM;
    }

    /// <summary>
    /// 返回当前本地图库工作区是否允许离开。
    /// </summary>
    internal Task<bool> TryLeavePublicLibraryAsync()
    {
        return _publicLibrary.CanLeaveWorkspaceAsync();
    }

    /// <summary>
    /// 处理用户主动关闭请求。
    /// 根据关闭行为设置：若为隐藏到托盘则取消关闭、隐藏窗口；
    /// 若为退出则异步检查本地图库工作区，未批准则阻止关闭，批准后重新触发关闭。
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        var viewModel = DataContext as MainWindowViewModel;
        // A null DataContext makes this comparison false, so closing falls through to the exit
        // path.
        if (viewModel?.SelectedCloseBehavior == CloseBehavior.MinimizeToTray)
        {
            // 隐藏到托盘，不退出应用
            e.Cancel = true;
            Hide();
            return;
        }

        if (!_exitApproved)
        {
            // 首次请求：取消关闭，异步检查本地图库工作区后再决定是否真正退出
            e.Cancel = true;
            // _checkingExit keeps a second check from starting while one is pending, for example
            // when close is clicked twice in a row.
            if (!_checkingExit)
            {
                _ = ConfirmExitAsync();
            }
            return;
        }

        base.OnClosing(e);
        // base.OnClosing lets subscribers cancel; the application shuts down only if none of them
        // did.
        if (!e.Cancel)
        {
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// 异步检查本地图库工作区是否允许离开，批准后重新触发窗口关闭流程。
    /// </summary>
    private async Task ConfirmExitAsync()
    {
        _checkingExit = true;
        try
        {
            // If leaving is refused, the window stays open and _exitApproved stays false, so the
            // next close attempt starts a new check.
            if (!await _publicLibrary.CanLeaveWorkspaceAsync())
            {
                return;
            }
            _exitApproved = true;
            // 通过 Dispatcher 异步触发 Close，避免在 OnClosing 期间递归调用
            Dispatcher.BeginInvoke(new System.Action(Close));
        }
        finally
        {
            // Cleared in finally, so a check that returns early or throws does not block later
            // close attempts.
            _checkingExit = false;
        }
    }
}
