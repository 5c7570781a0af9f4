/*
 * Starts the WPF client: it shows a splash shell, then on the UI thread prepares paths and
 * logging, the service container, theme and login state, and opens either the main window or the
 * login window. The splash is closed only after the chosen window has rendered its first frame.
 * After that come the tray icon, background cleanup and periodic update checks. A cancellation
 * token shared with OnExit stops the startup sequence when the app exits early. _clientInitialized
 * marks that the container exists, so exit only tears down what startup reached.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Alrato.Core.FsSettings;
using Alrato.Core.Utils;
using SoldaTor.Client.Services;
using SoldaTor.Client.Services.CloudLibraries;
using SoldaTor.Client.Utils;
using SoldaTor.Client.ViewModels;
using SoldaTor.Client.Views;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure;
using SoldaTor.Infrastructure.CadInterop;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.Infrastructure.Config;
using static SoldaTor.Infrastructure.FsAppShared;
using SoldaTor.Infrastructure.Projects;
using SoldaTor.ProductRuntime;
using SoldaTor.UI.Wpf.Theming;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Sentry.Serilog;

namespace SoldaTor.Client;

public partial class App : Application
{
    public const string ProductDisplayName = "闪电围护";
    /// <summary>
    /// Used as the single-instance key and in the start and exit log lines.
    /// </summary>
    public const string AppName = "LightningCAD客户端";

    /// <summary>
    /// Created with App so it exists before the container; the same instance is registered in
    /// ConfigServices and queried by AddCadContext for error reports.
    /// </summary>
    private readonly CadService _cadService = new();
    /// <summary>
    /// Cancelled in OnExit; OnStartup's filtered catch swallows cancellation only when this token
    /// was cancelled.
    /// </summary>
    private readonly CancellationTokenSource _startupCancellation = new();

    private Utils.TrayIconManager? _trayIcon;
    /// <summary>
    /// Assigned by the container factory when the service is first resolved, so it stays null if
    /// nothing resolves it; OnExit disposes it.
    /// </summary>
    private HeartbeatService? _heartbeatService;
    private bool _silentUpdateCheckStarted;
    private ViewModels.StartupViewModel? _startupViewModel;
    private Views.StartupWindow? _startupWindow;
    /// <summary>
    /// Set from command-line flags or by RequestNavigation, and cleared once applied by
    /// ApplyPendingNavigation.
    /// </summary>
    private ClientLaunchPage? _pendingNavigation;
    /// <summary>
    /// Becomes true only after the container is built; OnExit checks it before touching update and
    /// credential services.
    /// </summary>
    private bool _clientInitialized;

    /// <summary>
    /// Returns true when the current main window is not a MainWindow, such as during login or
    /// startup, so exiting is never blocked there.
    /// </summary>
    internal static Task<bool> TryLeavePublicLibraryAsync()
    {
        var mainWindow = Current?.MainWindow as Views.MainWindow;
        return mainWindow is null ? Task.FromResult(true) : mainWindow.TryLeavePublicLibraryAsync();
    }

    public App()
    {
        // Until ConfigLogger replaces Serilog's default logger, these handlers log to a logger
        // that discards events.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledExceptionHandler;
        Current.DispatcherUnhandledException += ApplicationDispatcherUnhandledExceptionHandler;

        // 解决 Windows 7 一直弹出“请求中止”错误
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        // Keep startup available immediately; tray creation waits until a real client window can be restored.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    /// <summary>
    /// Null until InitializeClientAsync runs ConfigServices.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Being async void, any exception escaping here would reach the dispatcher, so each step runs
    /// inside the try; stage names the last step begun for the failure report.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Flags match ignoring case, e.g. "--Public-Library" matches; if both are given,
        // --recent-projects wins.
        if (Array.Exists(e.Args, static argument =>
                string.Equals(argument, "--recent-projects", StringComparison.OrdinalIgnoreCase)))
        {
            _pendingNavigation = ClientLaunchPage.RecentProjects;
        }
        else if (Array.Exists(e.Args, static argument =>
                     string.Equals(argument, "--public-library", StringComparison.OrdinalIgnoreCase)))
        {
            _pendingNavigation = ClientLaunchPage.PublicLibrary;
        }

        var stage = "单实例检查";
        try
        {
            using (StartupTiming.Measure(stage))
            {
                // The result is discarded; the launch page and RequestNavigation are passed as the
                // page request and its callback.
                _ = WpfSingleInstance.Make(AppName, false, _pendingNavigation, RequestNavigation);
            }

            stage = "创建启动闪屏";
            _startupViewModel = new ViewModels.StartupViewModel(Shutdown);
            using (StartupTiming.Measure(stage))
            {
                _startupWindow = new Views.StartupWindow(_startupViewModel);
            }

            // The splash becomes MainWindow so ShowCurrentWindow and the failure path act on it.
            MainWindow = _startupWindow;
            _startupWindow.Show();
            stage = "等待启动闪屏首帧";
            // Heavy initialization starts only after the splash has painted once.
            await _startupWindow.FirstFrame;
            StartupTiming.Mark("启动闪屏首帧");

            stage = "准备客户端";
            await InitializeClientAsync(_startupCancellation.Token);
        }
        catch (OperationCanceledException) when (_startupCancellation.IsCancellationRequested)
        {
            // The startup shell was closed before initialization finished.
        }
        catch (Exception exception)
        {
            StartupTiming.ReportFailure(stage, exception);
            // If the splash is still visible the failure is shown in it; otherwise a message box
            // is shown and Shutdown(1) ends the process with exit code 1, which the explicit
            // shutdown mode requires.
            if (_startupWindow?.IsVisible == true)
            {
                MainWindow = _startupWindow;
                _startupViewModel!.ShowStartupFailure();
            }
            else
            {
                MessageBox.Show("客户端启动失败，请重新启动或联系管理员。", "启动错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }
    }
    /// <summary>
    /// Builds the client in order: paths and logger, container, theme, login restore, window
    /// creation, window swap, tray and background work. Each cancellation check after an await
    /// stops the sequence once OnExit has cancelled the token.
    /// </summary>
    private async Task InitializeClientAsync(CancellationToken cancellationToken)
    {
        using (StartupTiming.Measure("路径与日志"))
        {
            // Filesystem bootstrap can touch slow user-profile/network volumes; keep the shell responsive.
            await Task.Run(() =>
            {
                // The logger is configured last in this block, after the path setup calls, because
                // its folder comes from the user profile paths.
                PathHelper.Initialize("LightningCAD");
                PathHelper.InitializeInstallPaths(InstallerPath.RootPath);
                PathHelper.InitializeLoadDir(InstallerPath.LoadPath);
                PathHelper.EnsureAllUserDirectoriesExist();
                ConfigLogger(UserProfilePath.LogFolder);
            }, cancellationToken);
        }

        // Attached after ConfigLogger so timing records go to the configured log.
        StartupTiming.AttachLogger(Log.Logger);
        cancellationToken.ThrowIfCancellationRequested();

        Log.Information("{AppName} 启动！", AppName);

        // 配置依赖注入管理容器
        using (StartupTiming.Measure("设置与服务容器"))
        {
            // Services is assigned before Ioc.Default is configured, and the flag is set only
            // after both succeed.
            Services = ConfigServices();
            Ioc.Default.ConfigureServices(Services);
            _clientInitialized = true;
        }

        // The same singleton instance created in ConfigServices.
        var userSettings = Services.GetRequiredService<UserSettings>();

        // 加载主题资源到 Application 级别（必须在 ConfigServices 之后）
        using (StartupTiming.Measure("主题资源"))
        {
            // In WPF, later merged dictionaries take precedence, so the two client theme files
            // override keys from the generic theme.
            Resources.MergedDictionaries.Add(LtThemeResources.LoadGeneric());
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Themes/ColorsLight.xaml", UriKind.Relative) });
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Themes/Generic.xaml", UriKind.Relative) });

            var themeService = Services.GetRequiredService<ThemeService>();
            // The stored theme value is cast to ThemeMode, and the splash is then switched to
            // match the resulting dark or light mode.
            themeService.ApplyTheme((ThemeMode)userSettings.ThemeMode);
            _startupWindow!.ApplyAppearance(themeService.IsDark);
        }

        var showMainWindow = false;
        var showLegacyQQLoginNotice = false;

        // A stored access token takes the server refresh path; without one, only a local
        // credential can open the main window.
        if (!string.IsNullOrWhiteSpace(userSettings.AccessToken))
        {
            var apiClient = Services.GetRequiredService<ILtClientApiClient>();
            // The stored token is registered first so the refresh request is authenticated with
            // it.
            apiClient.RegisterBaseUrl(LtServerConfig.DefaultServerUrl);
            apiClient.RegisterToken(userSettings.AccessToken);
            // The delegate signals failure by throwing; the bool returned by RestoreLoginAsync
            // decides which window opens.
            showMainWindow = await _startupViewModel!.RestoreLoginAsync(async token =>
            {
                // 邮箱正式用户 AccessToken 有 2 小时有效期；启动时刷新并保存，保持长期登录。
                using var timing = StartupTiming.Measure("恢复邮箱登录");
                var loginResult = await apiClient.RefreshTokenAsync(
                    userSettings.AccessToken!,
                    LoginMethodEnum.Client,
                    cancellationToken: token);
                // Checked again after the await so a cancelled startup saves no new tokens.
                token.ThrowIfCancellationRequested();
                // A null result or a blank access token counts as an expired login.
                if (string.IsNullOrWhiteSpace(loginResult?.AccessToken))
                {
                    throw new HttpApiClientException("登录状态已失效，请重新登录。");
                }

                // The login source switches to Email and stored credentials are cleared before
                // saving, so only the e-mail login remains.
                userSettings.AccessToken = loginResult.AccessToken;
                userSettings.RefreshToken = loginResult.RefreshToken;
                userSettings.CurrentLoginSource = LoginSource.Email;
                LoginCredentialManager.Clear();
                userSettings.Save();
                // Registered only after saving, so later API calls use the refreshed token.
                apiClient.RegisterToken(loginResult.AccessToken);
            }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // On failure both tokens are cleared and saved, and an empty token is registered so no
            // stale token is sent before the login window opens.
            if (!showMainWindow)
            {
                userSettings.AccessToken = null;
                userSettings.RefreshToken = null;
                userSettings.Save();
                apiClient.RegisterToken(string.Empty);
            }
        }
        else
        {
            using (StartupTiming.Measure("检查本地登录凭证"))
            {
                // A local credential fills the settings and opens the main window; without one,
                // the login window may show the legacy notice.
                if (LocalLoginCredentialStore.TryGetActiveLocalCredential(out var localCredential))
                {
                    RestoreInternalTrialUserSettings(userSettings, localCredential);
                    showMainWindow = true;
                }
                else
                {
                    showLegacyQQLoginNotice = IsLegacyQQLogin(userSettings, localCredential);
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Yielding at background priority lets the splash render the new stage text before window
        // construction occupies the UI thread.
        _startupViewModel!.SetStage(
            showMainWindow ? "正在打开工作台…" : "正在打开登录页面…",
            "准备窗口",
            "即将完成启动。");
        await Dispatcher.Yield(DispatcherPriority.Background);
        cancellationToken.ThrowIfCancellationRequested();

        Window window;
        using (StartupTiming.Measure(showMainWindow ? "创建主窗口" : "创建登录窗口"))
        {
            if (showMainWindow)
            {
                // The main view model is a singleton; pending navigation is applied before the
                // window is built so the window opens on that page.
                var mainVm = Services.GetRequiredService<MainWindowViewModel>();
                mainVm.RefreshLoginState();
                ApplyPendingNavigation(mainVm);
                window = new MainWindow(mainVm);
            }
            else
            {
                // Transient, so each login window gets a fresh view model.
                var loginVm = Services.GetRequiredService<LoginViewModel>();
                loginVm.ShowLegacyQQLoginNotice = showLegacyQQLoginNotice;
                window = new LoginWindow(loginVm);
            }
        }

        // Wait for the first rendered frame before swapping windows. This avoids closing the startup shell
        // merely because the new WPF/WebBrowser window was constructed.
        var firstFrame = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A named local function so it can be unsubscribed in the finally block;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // ContentRendered handler.
        void OnTargetWindowRendered(object? sender, EventArgs args) => firstFrame.TrySetResult(true);
        window.ContentRendered += OnTargetWindowRendered;
        // The new window becomes MainWindow before it is shown, so navigation requests and tray
        // actions target it.
        MainWindow = window;
        try
        {
            // Cancelling the startup token cancels the wait, and the OperationCanceledException
            // reaches OnStartup's filtered catch.
            using var registration = cancellationToken.Register(() => firstFrame.TrySetCanceled());
            using (StartupTiming.Measure("绘制目标窗口"))
            {
                window.Show();
                await firstFrame.Task;
            }
        }
        finally
        {
            // Runs whether the frame arrived or the wait was cancelled.
            window.ContentRendered -= OnTargetWindowRendered;
        }

        cancellationToken.ThrowIfCancellationRequested();
        StartupTiming.Mark("客户端首屏可见");
        // The splash closes only once the target window is visible.
        _startupWindow!.CompleteAndClose();
        _startupViewModel.Dispose();

        using (StartupTiming.Measure("初始化托盘"))
        {
            // The tray's two actions are restoring the current window and exiting through the
            // library-leave flow; the update event is unsubscribed in OnExit.
            _trayIcon = new Utils.TrayIconManager();
            _trayIcon.Initialize(ShowCurrentWindow, () => _ = ExitApplicationAsync());
            ClientUpdateService.ReadyTrayNotificationRequested += OnReadyTrayNotificationRequested;
        }

        StartBackgroundMaintenance();
        StartSilentUpdateCheckAfterWindowShown();
    }

    /// <summary>
    /// Marshals onto the UI dispatcher before touching the tray; a failure only logs a warning. The
    /// balloon passes ShowCurrentWindow as its click action and a 4000 ms timeout.
    /// </summary>
    private void OnReadyTrayNotificationRequested(string version)
    {
        Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                _trayIcon?.ShowBalloon(
                    "闪电围护更新已就绪",
                    $"新版本 v{version} 安装包已在后台准备完毕，点击查看。",
                    ShowCurrentWindow,
                    timeoutMs: 4000);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "推送托盘更新就绪气泡失败");
            }
        }));
    }

    /// <summary>
    /// The page is applied at once only when the current main window is a MainWindow with its view
    /// model; otherwise it stays pending.
    /// </summary>
    private void RequestNavigation(ClientLaunchPage page)
    {
        _pendingNavigation = page;
        if (MainWindow is Views.MainWindow && MainWindow.DataContext is MainWindowViewModel viewModel)
        {
            ApplyPendingNavigation(viewModel);
        }
    }

    /// <summary>
    /// Clears the request before applying it so each request is applied once. RecentProjects maps
    /// to the recent projects page; any other value maps to the public library page.
    /// </summary>
    internal void ApplyPendingNavigation(MainWindowViewModel viewModel)
    {
        if (_pendingNavigation is not { } page)
        {
            return;
        }

        _pendingNavigation = null;
        viewModel.SelectedPage = page == ClientLaunchPage.RecentProjects
            ? ClientPage.RecentProjects
            : ClientPage.PublicLibrary;
    }

    /// <summary>
    /// Does nothing without a MainWindow; a minimized window is restored before Show and Activate
    /// so it actually appears.
    /// </summary>
    private void ShowCurrentWindow()
    {
        if (MainWindow is null)
        {
            return;
        }

        if (MainWindow.WindowState == WindowState.Minimized)
        {
            MainWindow.WindowState = WindowState.Normal;
        }

        MainWindow.Show();
        MainWindow.Activate();
    }

    /// <summary>
    /// Exit is abandoned when leaving the public library returns false.
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        // 退出客户端与安装更新共用云库离开流程。
        if (!await TryLeavePublicLibraryAsync())
        {
            return;
        }

        Shutdown();
    }

    /// <summary>
    /// Shortcut cleanup runs on the thread pool with failures logged; StartupCleanup runs on the
    /// calling thread.
    /// </summary>
    private static void StartBackgroundMaintenance()
    {
        _ = Task.Run(() =>
        {
            try
            {
                LegacyStartupShortcutCleaner.Cleanup();
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "清理旧版开机自启快捷方式失败");
            }
        });

        ClientUpdateService.StartupCleanup();
    }

    /// <summary>
    /// The flag makes repeated calls start the checks only once; Background priority queues the
    /// start behind pending render work.
    /// </summary>
    private void StartSilentUpdateCheckAfterWindowShown()
    {
        if (_silentUpdateCheckStarted)
        {
            return;
        }

        _silentUpdateCheckStarted = true;

        Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                try
                {
                    Log.Information(
                        "启动后台静默更新巡检服务（延迟 60 秒后首次检查，之后每 6 小时轮询）...");
                    ClientUpdateService.StartPeriodicChecks();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "启动后台静默更新巡检服务失败");
                }
            }),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Example: no credential, source QQ, QqNumber "123" gives true; a credential with any source
    /// other than "QQ" gives false whatever the settings say.
    /// </summary>
    private static bool IsLegacyQQLogin(UserSettings userSettings, LoginCredential? credential)
    {
        // && binds tighter than ||. A credential whose LoginSource is "QQ" is legacy regardless of
        // settings. With no credential, settings must say QQ and hold a QQ number or group number.
        return credential?.LoginSource == "QQ"
            || credential is null
               && userSettings.CurrentLoginSource == LoginSource.QQ
               && (!string.IsNullOrWhiteSpace(userSettings.QqGroupNumber)
                   || !string.IsNullOrWhiteSpace(userSettings.QqNumber));
    }

    /// <summary>
    /// Clears both tokens and the QQ numbers. An InternalTrial credential keeps that source and any
    /// other source maps to QQ. QqGroupName receives the credential's display name, or the source's
    /// display name when it is null, and the settings are saved.
    /// </summary>
    private static void RestoreInternalTrialUserSettings(UserSettings userSettings, LoginCredential credential)
    {
        if (credential is null)
        {
            return;
        }

        userSettings.AccessToken = null;
        userSettings.RefreshToken = null;
        userSettings.CurrentLoginSource = credential.LoginSource == LoginSources.InternalTrial
            ? LoginSource.InternalTrial
            : LoginSource.QQ;
        userSettings.QqNumber = null;
        userSettings.QqGroupNumber = null;
        userSettings.QqGroupName = credential.DisplayName ?? LoginSources.GetDisplayName(credential.LoginSource);
        userSettings.Save();
    }

    /// <summary>
    /// Cancels startup first so pending startup awaits end. Update and credential teardown run only
    /// after initialization, and credential clearing errors are ignored. The logger is flushed last
    /// so every earlier message is written.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _startupCancellation.Cancel();
        _startupViewModel?.Dispose();
        _heartbeatService?.Dispose();

        if (_clientInitialized)
        {
            ClientUpdateService.ReadyTrayNotificationRequested -= OnReadyTrayNotificationRequested;
            ClientUpdateService.ShutdownBackgroundWork();
        }

        try
        {
            if (_clientInitialized)
            {
                LoginCredentialManager.Clear();
            }
        }
        catch
        {
            // 退出时的重置流程，忽略异常
        }

        _trayIcon?.Dispose();
        Log.Information("{AppName} 退出！", AppName);
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private void ConfigLogger(string logFolder)
    {
        // File sink rolls daily, keeps at most 31 files or 30 days, and caps each file at
        // 1,073,741,824 bytes (2^30, 1 GiB); the Sentry sub-logger receives only Error and higher.
        Log.Logger = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: Path.Combine(logFolder, "lt-client.txt"),
                rollingInterval: RollingInterval.Day,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileTimeLimit: TimeSpan.FromDays(30),
                fileSizeLimitBytes: 1_073_741_824,
                retainedFileCountLimit: 31)
            .WriteTo.Logger(logger =>
                logger.WriteTo.Sentry(o => SentryConfiguration.Configure(o, typeof(App).Assembly, "client", AddCadContext)),
                restrictedToMinimumLevel: LogEventLevel.Error)
            .CreateLogger();
    }

    /// <summary>
    /// Adds a "cad" context to Sentry events only when at least one AutoCAD version is detected.
    /// </summary>
    private void AddCadContext(Sentry.SentryEvent sentryEvent)
    {
        var versions = _cadService.GetDetectedAutoCadVersions();
        if (versions.Length > 0)
        {
            sentryEvent.Contexts["cad"] = new
            {
                versions = versions
            };
        }
    }

    /// <summary>
    /// Singletons share one instance per container. App and _cadService are registered as existing
    /// objects; the login, register and forgot-password view models are transient. The container is
    /// built once and kept in Services.
    /// </summary>
    private IServiceProvider ConfigServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton(Log.Logger);
        services.AddSingleton<ILtClientApiClient>(new LtClientApiClient(LtServerConfig.DefaultServerUrl));

        var userSettings = new UserSettings();
        services.AddSingleton(userSettings);

        services.AddSingleton(this);
        services.AddSingleton(_cadService);
        services.AddSingleton<CadHostPipeClient>();
        services.AddSingleton<CadHostOpenService>();
        services.AddSingleton<IProjectRepository, LocalJsonProjectRepository>();
        services.AddSingleton<RecentProjectIndexStore>();
        services.AddSingleton<ILtThemeService, LtThemeService>();
        services.AddSingleton<ThemeService>();
        // The factory stores the instance in _heartbeatService so OnExit can dispose it.
        services.AddSingleton(provider => _heartbeatService = new HeartbeatService(
            provider.GetRequiredService<ILtClientApiClient>(),
            provider.GetRequiredService<ILogger>()));
        CloudLibraryRegistrations.Add(services);
        // 登录相关的 ViewModel 改为瞬态，因为退出登录后会创建新的实例
        services.AddTransient<LoginViewModel>();
        // 主窗口视图模型
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<PublicLibraryViewModel>();
        services.AddSingleton<RecentProjectsViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<ForgotPasswordViewModel>();
        services.AddSingleton<UserProfileViewModel>();
        return services.BuildServiceProvider();
    }


    /// <summary>
    /// Only logs; Handled is left unset, so WPF still treats the exception as unhandled.
    /// </summary>
    private void ApplicationDispatcherUnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "客户端界面发生未处理异常");
    }

    /// <summary>
    /// Logged as Fatal when the runtime is terminating, otherwise as Error; a non-Exception object
    /// is passed as null.
    /// </summary>
    private void CurrentDomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
    {
        Log.Write(
            e.IsTerminating ? LogEventLevel.Fatal : LogEventLevel.Error,
            e.ExceptionObject as Exception,
            "客户端进程发生未处理异常");
    }
}

/// <summary>The cloud library services of App.ConfigServices, apart from App so that they load without WPF.</summary>
public static class CloudLibraryRegistrations
{
    /// <summary>
    /// storageOrigin is read once, at registration; it is null when no server URL is configured,
    /// and the downloader and uploader receive the same value when first resolved.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        services.AddSingleton<PublicLibraryWorkspaceStore>();
        services.AddSingleton<CloudLibraryClientStateStore>();
        // The server the settings file names also serves the library's storage; without one only R2 is trusted.
        var storageOrigin = LtServerConfig.ConfiguredServerUrl is { } serverUrl ? new Uri(serverUrl) : null;
        services.AddSingleton<ICloudLibraryFileDownloader>(_ => new HttpCloudLibraryFileDownloader(storageOrigin));
        services.AddSingleton<ICloudLibraryFileUploader>(_ => new HttpCloudLibraryFileUploader(storageOrigin));
        services.AddSingleton<CloudLibraryWorkingCopyService>();
        services.AddSingleton<CloudLibraryManagementService>();
    }
}

public class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment, hence STAThread on the entry
    /// point.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        StartupTiming.Mark("进程入口");
        RunApp();
    }

    /// <summary>
    /// Since RunApp cannot be inlined into Main, App and WPF types are resolved when RunApp is
    /// compiled, after the entry mark is recorded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RunApp()
    {
        App app;
        var stage = "创建 Application";
        try
        {
            using (StartupTiming.Measure(stage))
            {
                app = new();
            }

            stage = "初始化 Application";
            using (StartupTiming.Measure(stage))
            {
                app.InitializeComponent();
            }
        }
        catch (Exception exception)
        {
            // The failing stage is reported, then the exception is rethrown so the process still
            // fails.
            StartupTiming.ReportFailure(stage, exception);
            throw;
        }

        // Blocks until Shutdown; OnStartup runs from inside this call.
        app.Run();
    }
}
