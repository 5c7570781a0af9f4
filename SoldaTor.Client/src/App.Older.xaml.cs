/*
 * Bootstraps the WPF client. The constructor hooks exception logging, limits TLS to 1.2 and 1.3,
 * and prepares the user directories. It then configures Serilog and builds the container that
 * every later Ioc.Default lookup resolves from. OnStartup keeps a single instance and then picks
 * the first window: a saved access token that refreshes opens the main window; otherwise an active
 * local credential opens it; otherwise the login window opens. Each path schedules one background
 * update check, and OnExit stops update work, clears credentials, disposes the tray icon and
 * flushes the log.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Alrato.Core.FsSettings;
using Alrato.Core.Utils;
using SoldaTor.Client.ViewModels;
using SoldaTor.Client.Services;
using SoldaTor.Client.Utils;
using SoldaTor.Client.Views;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure.Config;
using SoldaTor.Infrastructure.FsAppShared;
using SoldaTor.Infrastructure.CadInterop;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.UI.Wpf.Theming;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SoldaTor.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Returns a completed true when there is no application or the main window is not a
        /// MainWindow, for example while the login window is shown; otherwise the main window
        /// decides.
        /// </summary>
        internal static Task<bool> TryLeavePublicLibraryAsync()
        {
            if (!(Current?.MainWindow is MainWindow mainWindow))
            {
                return Task.FromResult(true);
            }

            return mainWindow.TryLeavePublicLibraryAsync();
        }

        /// <summary>
        /// Order matters: ConfigLogger must run before ConfigServices, because ConfigServices
        /// registers whatever Log.Logger holds at that moment; Ioc.Default accepts a provider only
        /// once, so constructing a second App would throw here.
        /// </summary>
        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledExceptionHandler;
            Current.DispatcherUnhandledException += ApplicationDispatcherUnhandledExceptionHandler;
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12
                | System.Net.SecurityProtocolType.Tls13;

            PathHelper.Initialize("LightningCAD");
            PathHelper.InitializeInstallPaths(InstallerPath.RootPath);
            PathHelper.InitializeLoadDir(InstallerPath.LoadPath);
            PathHelper.EnsureAllUserDirectoriesExist();
            ConfigLogger();
            Services = ConfigServices();
            Ioc.Default.ConfigureServices(Services);
        }

        public IServiceProvider Services { get; }

        /// <summary>
        /// Runs at most once per App although three startup paths call it. Background priority
        /// queues the check behind the dispatcher's pending layout, render and input work, so the
        /// window appears first. A failing check is only logged as a warning.
        /// </summary>
        private void StartSilentUpdateCheckAfterWindowShown()
        {
            if (_silentUpdateCheckStarted)
            {
                return;
            }

            _silentUpdateCheckStarted = true;
            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Log.Information("开始检查自动更新...");
                    ClientUpdateService.CheckUpdate();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "自动更新检查失败");
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Clears the server tokens so the next start skips the refresh path. The group name falls
        /// back from DisplayName to QQGroupName to the login source's display name, e.g. with both
        /// names null it becomes LoginSources.GetDisplayName(credential.LoginSource). A null
        /// credential leaves the settings untouched and unsaved.
        /// </summary>
        private static void RestoreLocalLoginUserSettings(UserSettings userSettings, LoginCredential credential)
        {
            if (credential == null)
            {
                return;
            }

            userSettings.AccessToken = null;
            userSettings.RefreshToken = null;
            userSettings.CurrentLoginSource = LoginSource.Local;
            userSettings.QqGroupNumber = credential.QQGroupNumber;
            userSettings.QqGroupName = credential.DisplayName ?? credential.QQGroupName ?? LoginSources.GetDisplayName(credential.LoginSource);
            userSettings.Save();
        }

        /// <summary>
        /// async void: WPF treats startup as finished at the first await, so no window exists while
        /// the token refresh runs. Exceptions inside the try, including those after the await, end
        /// in the message box and Shutdown.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var startPublicLibrary = Array.Exists(e.Args, argument =>
                string.Equals(argument, "--public-library", StringComparison.OrdinalIgnoreCase));

            // AppName is the single-instance key; an existing instance is restored only when the
            // public-library flag was given, and the callback switches the shared main view model
            // to that page.
            WpfSingleInstance.Make(AppName, autoCloseMyself: false, restoreExistingInstance: startPublicLibrary, () =>
            {
                var mainVm = Ioc.Default.GetRequiredService<MainWindowViewModel>();
                mainVm.SelectedPage = ClientPage.PublicLibrary;
            });

            // 应用启动时由 App 自己负责退出，不依赖 ShutdownMode.OnMainWindowClose
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Not awaited: startup continues at once on the UI thread, and cleanup failures are
            // only logged.
            _ = Task.Run(() =>
            {
                try
                {
                    LegacyStartupShortcutCleaner.Cleanup();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "清理旧版开机自启快捷方式失败");
                }
            });
            ClientUpdateService.StartupCleanup();

            try
            {
                Log.Information("{AppName} 启动！", AppName);
                // The same UserSettings instance registered in ConfigServices, so the token
                // changes saved below are seen by every service that resolves it.
                var userSettings = Ioc.Default.GetRequiredService<UserSettings>();

                var mainVm = Ioc.Default.GetRequiredService<MainWindowViewModel>();
                if (startPublicLibrary)
                    mainVm.SelectedPage = ClientPage.PublicLibrary;
                // The stored ThemeMode number is cast straight to the Services.ThemeMode enum, so
                // stored values must match that enum.
                Ioc.Default.GetRequiredService<ThemeService>().ApplyTheme((SoldaTor.Client.Services.ThemeMode)userSettings.ThemeMode);
                _trayIcon = new TrayIconManager();
                _trayIcon.Initialize(
                    onShowMainWindow: () => mainVm.ShowMainWindowCommand.Execute(null),
                    onExitApp: () => mainVm.ExitAppCommand.Execute(null));

                // 优先用已配置的 AccessToken 静默登录主界面
                if (!string.IsNullOrWhiteSpace(userSettings.AccessToken))
                {
                    var apiClient = Ioc.Default.GetRequiredService<ILtClientApiClient>();
                    apiClient.RegisterBaseUrl(LtServerConfig.DefaultServerUrl);
                    apiClient.RegisterToken(userSettings.AccessToken);

                    bool isTokenValid = false;
                    try
                    {
                        // The saved access token is sent for the refresh. The login counts as
                        // valid only when the response has a non-blank access token; a null
                        // response or an exception leaves it invalid.
                        var refreshResult = await apiClient.RefreshTokenAsync(
                            userSettings.AccessToken,
                            LoginMethodEnum.普通登录);
                        if (!string.IsNullOrWhiteSpace(refreshResult?.AccessToken))
                        {
                            userSettings.AccessToken = refreshResult.AccessToken;
                            userSettings.RefreshToken = refreshResult.RefreshToken;
                            userSettings.Save();
                            apiClient.RegisterToken(userSettings.AccessToken);
                            isTokenValid = true;
                        }
                    }
                    catch (Exception tokenEx)
                    {
                        Log.Warning("AccessToken 刷新失败，将转到登录窗口: {@Exception}", tokenEx);
                    }

                    if (isTokenValid)
                    {
                        MainWindow = new MainWindow(mainVm);
                        MainWindow.Show();
                        StartSilentUpdateCheckAfterWindowShown();
                        return;
                    }
                    else
                    {
                        // Wiping and saving both tokens stops a rejected token from being retried
                        // on the next start; control falls through to the local-credential check.
                        userSettings.AccessToken = null;
                        userSettings.RefreshToken = null;
                        userSettings.Save();
                    }
                }

                if (LocalLoginCredentialStore.TryGetActiveLocalCredential(out var localCredential))
                {
                    Log.Information("检测到有效本地登录状态，直接进入主界面: {LoginSource}", localCredential?.LoginSource);
                    RestoreLocalLoginUserSettings(userSettings, localCredential);
                    // Called after the settings are saved so the view model reads the restored
                    // local login.
                    mainVm.RefreshLoginState();
                    MainWindow = new MainWindow(mainVm);
                    MainWindow.Show();
                    StartSilentUpdateCheckAfterWindowShown();
                    return;
                }

                var loginVm = Ioc.Default.GetRequiredService<LoginViewModel>();
                MainWindow = new LoginWindow(loginVm);
                MainWindow.Show();
                StartSilentUpdateCheckAfterWindowShown();
            }
            catch (Exception ex)
            {
                Log.Error("启动时发生异常: {@Exception}", ex);
                MessageBox.Show(ex.Message, "启动错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Needed because of the explicit shutdown mode: without it the process would keep
                // running with no window.
                Shutdown();
            }
        }

        /// <summary>
        /// The empty catch keeps a credential-clearing failure from skipping the steps after it.
        /// _trayIcon is null if startup failed before it was created. CloseAndFlush comes last so
        /// the exit message is written.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            ClientUpdateService.ShutdownBackgroundWork();
            try
            {
                LoginCredentialManager.Clear();
            }
            catch
            {
            }

            _trayIcon?.Dispose();
            Log.Information("{AppName} 退出！", AppName);
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        /// <summary>
        /// Starts a new file each day, with the date added to the base name by the sink. Each file
        /// is capped at 1024 * 1024 * 1024 = 1,073,741,824 bytes, after which the sink stops
        /// writing until the next roll. Files beyond 31, or older than 30 days, are deleted.
        /// </summary>
        private static void ConfigLogger()
        {
            var logDir = UserProfilePath.LogFolder;
            Log.Logger = new LoggerConfiguration()

                .Enrich.FromLogContext().WriteTo
                .File(Path.Combine(logDir, "lt-client.txt"),
                    outputTemplate:
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31, // 保留 31 个文件
                    retainedFileTimeLimit: TimeSpan.FromDays(30)) // 保留 30 天的日志
                .CreateLogger();
        }

        /// <summary>
        /// Singletons are created once and shared app-wide; the login, register, forgot-password
        /// and QQ-login view models are transient and new on every resolve. The logger, API client,
        /// UserSettings and App are registered as ready-made instances.
        /// </summary>
        private IServiceProvider ConfigServices()
        {
            var collection = new ServiceCollection();

            collection.AddSingleton(Log.Logger);
            collection.AddSingleton<ILtClientApiClient>(new LtClientApiClient());
            var userSettings = new UserSettings();
            collection.AddSingleton(userSettings);
            collection.AddSingleton(this);
            collection.AddSingleton<CadService>();
            collection.AddSingleton<CadHostPipeClient>();
            collection.AddSingleton<CadHostOpenService>();
            collection.AddSingleton<SoldaTor.Infrastructure.Projects.IProjectRepository, SoldaTor.Infrastructure.Projects.LocalJsonProjectRepository>();
            collection.AddSingleton<SoldaTor.Infrastructure.Projects.RecentProjectIndexStore>();
            collection.AddSingleton<ILtThemeService, LtThemeService>();
            collection.AddSingleton<ThemeService>();
            collection.AddSingleton<HeartbeatService>();
            collection.AddSingleton<PublicLibraryWorkspaceStore>();
            collection.AddSingleton<CloudLibraryClientStateStore>();
            collection.AddSingleton<ICloudLibraryFileDownloader, HttpCloudLibraryFileDownloader>();
            collection.AddSingleton<ICloudLibraryFileUploader, HttpCloudLibraryFileUploader>();
            collection.AddSingleton<CloudLibraryWorkingCopyService>();
            collection.AddSingleton<SoldaTor.Client.Services.CloudLibraries.CloudLibraryManagementService>();
            collection.AddSingleton<QQAuthService>();

            collection.AddTransient<LoginViewModel>();
            collection.AddSingleton<MainWindowViewModel>();
            collection.AddSingleton<PublicLibraryViewModel>();
            collection.AddSingleton<RecentProjectsViewModel>();
            collection.AddTransient<RegisterViewModel>();
            collection.AddTransient<ForgotPasswordViewModel>();
            collection.AddSingleton<UserProfileViewModel>();
            collection.AddTransient<QQLoginViewModel>();

            return collection.BuildServiceProvider();
        }

        /// <summary>
        /// Only logs: e.Handled stays false, so WPF's default handling of the exception still
        /// follows.
        /// </summary>
        private void ApplicationDispatcherUnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("未处理异常: {@Sender}, {@Exception}", sender, e);
        }

        /// <summary>
        /// Logging here cannot keep the process from ending; the arguments include IsTerminating.
        /// </summary>
        private void CurrentDomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error("未处理异常: {@Sender}, {@Exception}", sender, e);
        }

        public const string ProductDisplayName = "闪电围护";
        public const string AppName = "LightningCAD客户端";
        private TrayIconManager? _trayIcon;
        private bool _silentUpdateCheckStarted;
    }
}
