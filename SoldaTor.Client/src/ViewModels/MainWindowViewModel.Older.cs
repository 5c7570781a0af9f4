/*
 * Drives the client's main window: it switches between the three home pages, Settings and Profile,
 * opens a profile flyout, finds local CAD installs and picks one, launches that CAD with a plugin
 * load script and an optional drawing, shows server heartbeat state, switches update channels and
 * exits the app. The constructor copies persisted settings into backing fields and subscribes to
 * heartbeat and update-status events, whose handlers hop onto the UI dispatcher. The Loaded
 * command starts the heartbeat and fills AllCadVersions, which sets HomeCad; until then the launch
 * methods only show a prompt. The current page changes only inside SelectPageAsync, which can
 * await an outside guard before leaving PublicLibrary, and derived display properties are
 * refreshed by explicit notifications from the generated On...Changed hooks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using SoldaTor.Client.Models;
using SoldaTor.Client.Services;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTor.Client.ViewModels
{
    /// <summary>
    /// 主窗口 ViewModel。
    /// </summary>
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Read once in the constructor; later writes from the home-CAD, debug-mode and
        /// close-behavior paths each call Save() right away. Theme changes go to the theme service
        /// and are not written back here.
        /// </summary>
        private readonly UserSettings _userSettings;
        private readonly CadService _cadService;
        private readonly CadHostOpenService _cadHostOpenService;
        private readonly ThemeService _themeService;
        private readonly HeartbeatService _heartbeatService;
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Non-null only while periodic local-login refresh runs; StartLocalLoginRefresh creates it
        /// and StopLocalLoginRefresh stops, disposes and clears it.
        /// </summary>
        private System.Timers.Timer? _localLoginRefreshTimer;
        /// <summary>
        /// Counts clicks toward unlocking advanced diagnostics; it is never reset, and clicks stop
        /// counting once the unlock happens.
        /// </summary>
        private int _advancedDiagnosticsClickCount;
        /// <summary>
        /// Last of Launch, PublicLibrary or MyUploads that was shown; it is the return target from
        /// Settings and Profile and the value SelectedHomePage reports while a non-home page is
        /// shown.
        /// </summary>
        private ClientPage _lastHomePage;
        /// <summary>
        /// Backing field for SelectedPage; it is written only through SetProperty in
        /// SelectPageAsync.
        /// </summary>
        private ClientPage _selectedPage;
        /// <summary>
        /// True while the CanLeavePublicLibrary guard is being awaited, so a second navigation
        /// request made during that wait is dropped instead of prompting again.
        /// </summary>
        private bool _leavingPublicLibrary;

        public static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.1";

        public UserProfileViewModel UserProfile { get; }

        public MainWindowViewModel(
            UserSettings userSettings,
            CadService cadService,
            CadHostOpenService cadHostOpenService,
            ThemeService themeService,
            HeartbeatService heartbeatService,
            UserProfileViewModel userProfile,
            Serilog.ILogger logger)
        {
            _userSettings = userSettings;
            _cadService = cadService;
            _cadHostOpenService = cadHostOpenService;
            _themeService = themeService;
            _heartbeatService = heartbeatService;
            UserProfile = userProfile;
            _logger = logger;

            // 初始化调试模式状态
            _isDebugModeEnabled = _userSettings.IsDebugModeEnabled;
            // Backing fields are assigned instead of properties so the generated change hooks,
            // which save settings or apply the theme, do not run during construction. The stored
            // ints are cast to the enums as they are.
            _selectedThemeMode = (ThemeMode)_userSettings.ThemeMode;
            _selectedCloseBehavior = (CloseBehavior)_userSettings.CloseBehavior;
            // The update channel and background-download flag come from static ClientUpdateService
            // state, not from _userSettings.
            _selectedUpdateChannel = ClientUpdateService.SelectedChannel;
            _isBackgroundDownloadEnabled = ClientUpdateService.BackgroundDownloadEnabled;

            // 订阅心跳状态变更
            IsServerOnline = _heartbeatService.IsOnline;
            // The handler marshals onto the UI thread, so the service may raise this event from
            // any thread.
            _heartbeatService.OnlineStatusChanged += HeartbeatService_OnlineStatusChanged;

            // 初始化登录方式显示状态（使用 LoginSource 枚举）
            IsQQLogin = _userSettings.CurrentLoginSource == LoginSource.QQ;
            IsEmailLogin = _userSettings.CurrentLoginSource == LoginSource.Email;
            // Handled by the two-argument OnUpdateStatusChanged overload, which is separate from
            // the generated one-argument partial hook with the same name.
            ClientUpdateService.StatusChanged += OnUpdateStatusChanged;
        }

        /// <summary>
        /// Optional async guard supplied from outside; it is asked only when leaving PublicLibrary,
        /// and a false result keeps the current page. When it is null, leaving is never blocked.
        /// </summary>
        public Func<Task<bool>>? CanLeavePublicLibrary { get; set; }

        public ClientPage SelectedPage
        {
            get => _selectedPage;
            set
            {
                if (value != _selectedPage)
                {
                    // Fire-and-forget: when no guard applies, SelectPageAsync reaches no await and
                    // finishes before the setter returns; with a guard, the getter keeps returning
                    // the old page until the guard answers.
                    _ = SelectPageAsync(value);
                }
            }
        }

        private async Task SelectPageAsync(ClientPage value)
        {
            // The guard only applies to a move from PublicLibrary to some other page, and only if
            // a guard has been set.
            if (_selectedPage == ClientPage.PublicLibrary && value != ClientPage.PublicLibrary && CanLeavePublicLibrary is not null)
            {
                // A leave prompt is already pending; re-raising SelectedHomePage lets bound
                // home-page controls fall back to the page that is still shown.
                if (_leavingPublicLibrary)
                {
                    OnPropertyChanged(nameof(SelectedHomePage));
                    return;
                }

                _leavingPublicLibrary = true;
                try
                {
                    if (!await CanLeavePublicLibrary())
                    {
                        // 还原导航栏按钮的视觉高亮；页面内容没有切换。
                        OnPropertyChanged(nameof(SelectedPage));
                        OnPropertyChanged(nameof(SelectedHomePage));
                        return;
                    }
                }
                finally
                {
                    // Cleared in finally so that a guard that throws does not block every later
                    // leave attempt.
                    _leavingPublicLibrary = false;
                }
            }

            // SetProperty returns false when the value is unchanged, so the follow-up
            // notifications run only on a real change.
            if (SetProperty(ref _selectedPage, value))
            {
                OnSelectedPageChanged(value);
            }
        }

        private void OnSelectedPageChanged(ClientPage value)
        {
            // Only home pages are remembered, so leaving Settings or Profile returns to the last
            // home page rather than to the other non-home page.
            if (value is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyUploads)
            {
                _lastHomePage = value;
            }

            OnPropertyChanged(nameof(IsHomePage));
            OnPropertyChanged(nameof(IsSettingsActive));
            OnPropertyChanged(nameof(IsProfileActive));
            OnPropertyChanged(nameof(SelectedHomePage));
            // ReturnToHome is enabled only on Settings or Profile, so its CanExecute must be
            // re-evaluated after every page change.
            ReturnToHomeCommand.NotifyCanExecuteChanged();
        }

        public bool IsHomePage => SelectedPage is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyUploads;

        public bool IsSettingsActive => SelectedPage == ClientPage.Settings;

        public bool IsProfileActive => SelectedPage == ClientPage.Profile;

        public ClientPage SelectedHomePage
        {
            // Falls back to the remembered home page while Settings or Profile is shown; e.g.
            // after MyUploads then Settings it still returns MyUploads, so the home navigation
            // keeps that highlight.
            get => SelectedPage is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyUploads ? SelectedPage : _lastHomePage;
            set
            {
                // Non-home values are ignored, so a control bound here cannot navigate to Settings
                // or Profile.
                if (value is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyUploads)
                {
                    SelectedPage = value;
                }
            }
        }

        [RelayCommand]
        private void OpenSettings()
        {
            // Acts as a toggle: from any other page it opens Settings; from Settings it returns to
            // the last home page.
            if (SelectedPage != ClientPage.Settings)
            {
                SelectedPage = ClientPage.Settings;
                return;
            }

            SelectedPage = _lastHomePage;
        }

        private bool CanReturnToHome() => IsSettingsActive || IsProfileActive;

        [RelayCommand(CanExecute = nameof(CanReturnToHome))]
        private void ReturnToHome()
        {
            // Falls back to Launch when the remembered value holds anything other than a home
            // page.
            SelectedPage = _lastHomePage is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyUploads
                ? _lastHomePage
                : ClientPage.Launch;
        }

        [RelayCommand]
        private void OpenProfilePage()
        {
            // The flyout is closed first so it does not stay open over the Profile page.
            IsProfileFlyoutOpen = false;
            SelectedPage = ClientPage.Profile;
        }

        [RelayCommand]
        private void OpenHelp()
        {
            Utils.HelpDocumentLauncher.OpenHelp(_logger);
        }

        [RelayCommand]
        private void ToggleProfileFlyout()
        {
            IsProfileFlyoutOpen = !IsProfileFlyoutOpen;
            if (IsProfileFlyoutOpen)
            {
                // User info is reloaded on every open, fire-and-forget; closing the flyout loads
                // nothing.
                _ = UserProfile.LoadUserInfoCommand.ExecuteAsync(null);
            }
        }

        [RelayCommand]
        private void CloseProfileFlyout()
        {
            IsProfileFlyoutOpen = false;
        }

        [ObservableProperty]
        private bool _isProfileFlyoutOpen;

        [ObservableProperty]
        private SettingsSection _selectedSettingsSection;

        /// <summary>
        /// The CAD install used for launching; null until LoadInstalledCads finds one, and reset to
        /// null when loading fails.
        /// </summary>
        [ObservableProperty]
        private CadVersionInfo? _homeCad;

        /// <summary>
        /// Shows the install's name when one is chosen, otherwise a text based on the detection
        /// state; Ready with no HomeCad falls into the default branch.
        /// </summary>
        public string HomeCadDisplayName => HomeCad?.DisplayName ?? CadEnvironmentStatus switch
        {
            CadEnvironmentState.Error => "检测失败",
            CadEnvironmentState.Empty => "未配置",
            CadEnvironmentState.Loading => "检测中…",
            _ => "未配置"
        };

        [ObservableProperty]
        private bool _hasAnyCad;

        [ObservableProperty]
        private CadEnvironmentState _cadEnvironmentStatus;

        public ObservableCollection<CadVersionInfo> AllCadVersions { get; } = new ObservableCollection<CadVersionInfo>();

        public string CadEnvironmentStatusText => CadEnvironmentStatus switch
        {
            CadEnvironmentState.Loading => "正在检测 CAD 环境…",
            CadEnvironmentState.Ready => "CAD 已就绪",
            CadEnvironmentState.Empty => "未检测到支持的 CAD",
            CadEnvironmentState.Error => "CAD 环境检测失败",
            _ => "等待检测 CAD 环境"
        };

        /// <summary>
        /// The Ready text embeds AllCadVersions.Count; LoadInstalledCads fills the collection
        /// before switching to Ready, so the notification sees the full count.
        /// </summary>
        public string CadEnvironmentStatusDescription => CadEnvironmentStatus switch
        {
            CadEnvironmentState.Loading => "正在读取本机 AutoCAD 与中望 CAD 安装信息。",
            CadEnvironmentState.Ready => $"已检测到 {AllCadVersions.Count} 个支持的 CAD 版本。",
            CadEnvironmentState.Empty => "本机未发现 AutoCAD 2019–2027 或中望 CAD 2022+。安装完成后请重新启动客户端再次检测。",
            CadEnvironmentState.Error => "读取本机 CAD 安装信息失败，本次结果不代表未安装 CAD。请重新启动客户端；如仍失败，请在“高级与诊断”中打开运维管理。",
            _ => "客户端启动后将自动检测本机 CAD 环境。"
        };

        public bool IsCadEnvironmentEmpty => CadEnvironmentStatus == CadEnvironmentState.Empty;

        public bool IsCadEnvironmentError => CadEnvironmentStatus == CadEnvironmentState.Error;

        /// <summary>
        /// This default is replaced in the constructor by the channel that ClientUpdateService
        /// reports.
        /// </summary>
        [ObservableProperty]
        private string _selectedUpdateChannel = "stable";

        [ObservableProperty]
        private ClientUpdateStatus _updateStatus;

        [ObservableProperty]
        private bool _isUpdateAvailable;

        [ObservableProperty]
        private string _latestVersion = string.Empty;

        [ObservableProperty]
        private bool _isBackgroundDownloadEnabled;

        private bool _isServerOnline;

        public bool IsServerOnline
        {
            get => _isServerOnline;
            private set
            {
                // ServerStatusText is notified only when the online flag actually changes.
                if (!SetProperty(ref _isServerOnline, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(ServerStatusText));
            }
        }

        public string ServerStatusText => IsServerOnline ? "服务器已连接" : "服务器未连接";

        public string LicenseStatusText => "授权信息请见「个人中心」";

        /// <summary>
        /// Rereads the login source and resets navigation to Launch with the flyout closed. If the
        /// current page is PublicLibrary and a guard is set, this navigation still goes through
        /// that guard, while _lastHomePage is set to Launch directly.
        /// </summary>
        public void RefreshLoginState()
        {
            IsQQLogin = _userSettings.CurrentLoginSource == LoginSource.QQ;
            IsEmailLogin = _userSettings.CurrentLoginSource == LoginSource.Email;

            SelectedPage = ClientPage.Launch;
            _lastHomePage = ClientPage.Launch;
            IsProfileFlyoutOpen = false;

            // The periodic refresh runs only for IsQQLogin; any other login source stops an
            // existing timer.
            if (IsQQLogin)
            {
                StartLocalLoginRefresh();
            }
            else
            {
                StopLocalLoginRefresh();
            }
        }

        [ObservableProperty]
        private bool _isQQLogin;

        [ObservableProperty]
        private bool _isEmailLogin;

        [ObservableProperty]
        private bool _isDebugModeEnabled;

        [ObservableProperty]
        private bool _isAdvancedDiagnosticsUnlocked;

        [ObservableProperty]
        private ThemeMode _selectedThemeMode;

        [ObservableProperty]
        private CloseBehavior _selectedCloseBehavior;

        public bool IsStableUpdateChannel => string.Equals(SelectedUpdateChannel, "stable", StringComparison.Ordinal);

        public bool IsPreviewUpdateChannel => string.Equals(SelectedUpdateChannel, "preview", StringComparison.Ordinal);

        /// <summary>
        /// Channel switching is blocked while a check, preparation or install is in progress, so a
        /// switch cannot happen in the middle of an update.
        /// </summary>
        public bool IsUpdateChannelSelectionEnabled => UpdateStatus is not (ClientUpdateStatus.Checking or ClientUpdateStatus.Preparing or ClientUpdateStatus.InProgress);

        [RelayCommand]
        private void SelectStableUpdateChannel() => SelectUpdateChannel("stable");

        [RelayCommand]
        private void SelectPreviewUpdateChannel() => SelectUpdateChannel("preview");

        [RelayCommand]
        private void OpenUpdateSettings()
        {
            // The settings section is chosen before navigating, so Settings opens on the Updates
            // section.
            SelectedSettingsSection = SettingsSection.Updates;
            SelectedPage = ClientPage.Settings;
        }

        [RelayCommand]
        private void OpenCadSettings()
        {
            SelectedSettingsSection = SettingsSection.CadIntegration;
            SelectedPage = ClientPage.Settings;
        }

        [RelayCommand]
        private void ShowWorkbenchInfo(string? productName)
        {
            // A null or blank product name gets a generic title; the domain text depends on an
            // exact, case-sensitive match against two product names, and any other name gets the
            // generic wording.
            var workbenchName = string.IsNullOrWhiteSpace(productName) ? "该产品" : productName;
            var domain = productName switch
            {
                "Revit" => "BIM 围护建模与信息管理",
                "Rhino" => "异形围护的参数化建模与深化",
                _ => "围护设计"
            };

            MessageBox.Show(
                $"{workbenchName} 工作台正在开发内测，面向{domain}。\n\n本客户端暂未接入该工作台的安装和启动入口。",
                $"{workbenchName} 工作台",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void SelectUpdateChannel(string channel)
        {
            // A no-op while updating is busy or when the requested channel is already active.
            if (!IsUpdateChannelSelectionEnabled || string.Equals(SelectedUpdateChannel, channel, StringComparison.Ordinal))
            {
                return;
            }

            var previewSelected = string.Equals(channel, "preview", StringComparison.Ordinal);
            var message = previewSelected
                ? "抢先体验版本会更早发布，可能存在尚未发现的问题。您可以随时切回稳定通道，但已安装版本不会自动降级。\n\n是否加入抢先体验并立即检查更新？"
                : "切回稳定通道只会改变后续更新来源，当前已安装版本不会自动降级。\n\n是否切换并立即检查更新？";
            var title = previewSelected ? "加入抢先体验" : "切换到稳定通道";

            if (MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                // The user cancelled; re-raising the two channel flags makes bound toggles the
                // user clicked snap back to the real channel.
                RefreshUpdateChannelSelection();
                return;
            }

            try
            {
                // The service switches first, so if it throws, the local channel and update state
                // stay unchanged and the catch only re-syncs the toggles.
                ClientUpdateService.SelectChannel(channel);
                SelectedUpdateChannel = channel;
                // Results from the old channel are cleared before a fresh check is started on the
                // new one.
                LatestVersion = string.Empty;
                IsUpdateAvailable = false;
                UpdateStatus = ClientUpdateStatus.Unknown;
                ClientUpdateService.ManualCheckUpdate();
            }
            catch (Exception ex)
            {
                RefreshUpdateChannelSelection();
                _logger.Error(ex, "切换更新通道失败: {Channel}", channel);
                MessageBox.Show("切换更新通道失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshUpdateChannelSelection()
        {
            OnPropertyChanged(nameof(IsStableUpdateChannel));
            OnPropertyChanged(nameof(IsPreviewUpdateChannel));
        }

        [RelayCommand]
        private void UnlockAdvancedDiagnostics()
        {
            if (IsAdvancedDiagnosticsUnlocked)
            {
                return;
            }

            _advancedDiagnosticsClickCount++;
            // E.g. the fifth click unlocks diagnostics; after that the early return ignores
            // further clicks.
            if (_advancedDiagnosticsClickCount >= 5)
            {
                IsAdvancedDiagnosticsUnlocked = true;
                _logger.Information("客户端高级诊断设置已解锁");
            }
        }

        [RelayCommand]
        private void Loaded()
        {
            try
            {
                _heartbeatService.Start();
            }
            catch (Exception ex)
            {
                // A heartbeat start failure is only logged, so CAD detection below still runs.
                _logger.Error(ex, "启动服务端心跳检测失败");
            }

            // 加载已安装的 CAD 列表
            LoadInstalledCads();
        }

        /// <summary>内网本地账号登录的客户端需要定期检查会话权限和单设备归属。</summary>
        private void StartLocalLoginRefresh()
        {
            // Checked again here because this method has its own guard and does not rely on the
            // caller having checked.
            if (!IsQQLogin)
            {
                return;
            }

            try
            {
                // An existing timer is stopped first, so repeated calls replace the timer instead
                // of running two.
                StopLocalLoginRefresh();
                var credential = Infrastructure.Config.LocalLoginCredentialStore.Load();
                // The refresh starts only with a stored credential whose source counts as a local
                // credential source; otherwise a warning is logged and no timer runs.
                if (credential == null || !Infrastructure.Config.LoginSources.IsLocalCredentialSource(credential.LoginSource))
                {
                    _logger.Warning("本地登录状态刷新未启动：缺少有效的本地登录凭证");
                    return;
                }

                _localLoginRefreshTimer = new System.Timers.Timer(60 * 1000) { AutoReset = true };
                // Elapsed fires on a thread-pool thread every 60 s; the lambda captures the
                // credential loaded here, so a credential stored later is not used until the
                // refresh is restarted.
                _localLoginRefreshTimer.Elapsed += (_, _) => Infrastructure.Config.LocalLoginCredentialStore.Refresh(credential);
                _localLoginRefreshTimer.Start();
                _logger.Information("本地登录状态定期刷新已启动：{LoginSource}（间隔 60 秒）", credential.LoginSource);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "启动本地登录状态定期刷新失败");
            }
        }

        private void StopLocalLoginRefresh()
        {
            if (_localLoginRefreshTimer != null)
            {
                _localLoginRefreshTimer.Stop();
                _localLoginRefreshTimer.Dispose();
                _localLoginRefreshTimer = null;
                _logger.Information("本地登录状态定期刷新已停止");
            }
        }

        /// <summary>
        /// 加载已安装的 CAD 列表。
        /// </summary>
        private void LoadInstalledCads()
        {
            // Detection state moves to Loading and earlier results are cleared before the service
            // is queried.
            CadEnvironmentStatus = CadEnvironmentState.Loading;
            AllCadVersions.Clear();
            HomeCad = null;

            try
            {
                var allCads = _cadService.LoadAllCadVersions();

                foreach (var cad in allCads)
                {
                    AllCadVersions.Add(cad);
                }

                HasAnyCad = AllCadVersions.Any();
                CadEnvironmentStatus = HasAnyCad ? CadEnvironmentState.Ready : CadEnvironmentState.Empty;

                if (HasAnyCad)
                {
                    // Matches the saved version code case-insensitively; when the saved product
                    // type is empty, the first entry with that version code matches regardless of
                    // product.
                    if (!string.IsNullOrEmpty(_userSettings.HomeCadVersionCode))
                    {
                        var savedCad = AllCadVersions.FirstOrDefault(c =>
                            string.Equals(c.VersionCode, _userSettings.HomeCadVersionCode, StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrEmpty(_userSettings.HomeCadProductType) ||
                             string.Equals(c.ProductType.ToString(), _userSettings.HomeCadProductType, StringComparison.OrdinalIgnoreCase)));

                        if (savedCad != null)
                        {
                            savedCad.IsHomeCad = true;
                            HomeCad = savedCad;
                        }
                    }

                    // Nothing saved, or the saved install is gone: the first detected install
                    // becomes HomeCad and is saved so later starts match it.
                    if (HomeCad == null)
                    {
                        var defaultCad = AllCadVersions.First();
                        defaultCad.IsHomeCad = true;
                        HomeCad = defaultCad;
                        SaveHomeCad();
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure everything is cleared and the state is Error, which the texts present
                // differently from Empty, where nothing was found.
                AllCadVersions.Clear();
                HasAnyCad = false;
                HomeCad = null;
                CadEnvironmentStatus = CadEnvironmentState.Error;
                _logger.Error(ex, "读取本机 CAD 安装信息失败");
            }
        }

        private void HeartbeatService_OnlineStatusChanged(bool isOnline)
        {
            // Invoke blocks the raising thread until the UI thread has applied the new state.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsServerOnline = isOnline;
            });
        }

        /// <summary>
        /// 保存常用引擎设置。
        /// </summary>
        private void SaveHomeCad()
        {
            // A null HomeCad clears both saved fields, so the next load falls back to the first
            // detected install.
            if (HomeCad != null)
            {
                _userSettings.HomeCadVersionCode = HomeCad.VersionCode;
                _userSettings.HomeCadProductType = HomeCad.ProductType.ToString();
            }
            else
            {
                _userSettings.HomeCadVersionCode = string.Empty;
                _userSettings.HomeCadProductType = string.Empty;
            }
            _userSettings.Save();
        }

        /// <summary>
        /// 设置为常用 CAD。
        /// </summary>
        [RelayCommand]
        private void SetAsHomeCad(CadVersionInfo? cadInfo)
        {
            if (cadInfo == null) return;

            // Every listed entry is unflagged before the new one is marked, so at most one listed
            // entry has IsHomeCad; if cadInfo is not in AllCadVersions, none of the listed entries
            // stays flagged.
            foreach (var cad in AllCadVersions)
            {
                cad.IsHomeCad = false;
            }
            cadInfo.IsHomeCad = true;
            HomeCad = cadInfo;
            SaveHomeCad();
        }

        /// <summary>
        /// 切换 CAD 加载注册状态（点击开关时触发）。
        /// </summary>
        [RelayCommand]
        private void ToggleCadRegistration(CadVersionInfo? cadInfo)
        {
            if (cadInfo == null) return;

            // IsSelected is read as the wanted registration state; if registration throws, it is
            // flipped to the opposite value and an error is shown. Other product types make no
            // registration call.
            var newState = cadInfo.IsSelected;
            try
            {
                switch (cadInfo.ProductType)
                {
                    case CadProductType.AutoCAD:
                        CadRegistrationService.SetAutoCADDll(cadInfo.VersionCode, newState);
                        break;

                    case CadProductType.ZWCAD:
                        CadRegistrationService.SetZWCADDll(cadInfo.VersionCode, newState);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"设置失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                cadInfo.IsSelected = !newState;
            }
        }

        [RelayCommand]
        private void LaunchCad()
        {
            LaunchCadCore();
        }

        /// <summary>
        /// Checks the chosen install, the executable and the drawing, then first asks a running CAD
        /// to open the drawing; only if that is not a hard failure does it start a new CAD process
        /// with the drawing.
        /// </summary>
        public async Task<CadDrawingLaunchResult> LaunchDrawingAsync(string drawingPath)
        {
            if (HomeCad == null)
            {
                MessageBox.Show("未检测到可用的 CAD 版本，请在设置中配置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return CadDrawingLaunchResult.Failed;
            }

            if (!File.Exists(HomeCad.InstallPath))
            {
                MessageBox.Show("未找到 CAD 可执行文件: " + HomeCad.InstallPath, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return CadDrawingLaunchResult.Failed;
            }

            if (string.IsNullOrWhiteSpace(drawingPath) || !File.Exists(drawingPath))
            {
                MessageBox.Show("图纸不存在或暂不可访问: " + drawingPath, "无法打开图纸", MessageBoxButton.OK, MessageBoxImage.Warning);
                return CadDrawingLaunchResult.Failed;
            }

            // Opening a specific drawing is supported for only two product types; others are
            // refused before any process work.
            if (HomeCad.ProductType is not (CadProductType.AutoCAD or CadProductType.ZWCAD))
            {
                MessageBox.Show("当前 CAD 类型尚未支持从客户端指定图纸打开，请在 CAD 中手动打开该图纸。", "暂不支持指定图纸", MessageBoxButton.OK, MessageBoxImage.Information);
                return CadDrawingLaunchResult.Failed;
            }

            var dispatchResult = await _cadHostOpenService.TryOpenDrawingAsync(HomeCad, drawingPath);
            if (dispatchResult.Success)
            {
                _logger.Information("运行中的 CAD 已处理打开图纸请求: {ProcessId} {DrawingPath} {Kind}", dispatchResult.ProcessId, drawingPath, dispatchResult.Kind);
                // Activated means an existing window was brought forward; any other successful
                // kind counts as the request being passed to the running process.
                return dispatchResult.Kind == CadHostDispatchKind.Activated
                    ? CadDrawingLaunchResult.ActivatedExisting
                    : CadDrawingLaunchResult.DispatchedExisting;
            }

            // An explicit failure from the running CAD stops here; any other unsuccessful kind
            // falls through to starting a new process.
            if (dispatchResult.Kind == CadHostDispatchKind.Failed)
            {
                MessageBox.Show(dispatchResult.Message ?? "运行中的 CAD 未能打开图纸。", "无法打开图纸", MessageBoxButton.OK, MessageBoxImage.Warning);
                return CadDrawingLaunchResult.Failed;
            }

            return LaunchCadCore(drawingPath)
                ? CadDrawingLaunchResult.StartedNew
                : CadDrawingLaunchResult.Failed;
        }

        /// <summary>
        /// Shared by LaunchCad (no drawing) and LaunchDrawingAsync. It repeats the checks because
        /// LaunchCad calls it directly, then tries to fix plugin paths and build a load script, and
        /// starts CAD even when either of those steps fails. It returns true only once a process
        /// has started.
        /// </summary>
        private bool LaunchCadCore(string? drawingPath = null)
        {
            if (HomeCad == null)
            {
                MessageBox.Show("未检测到可用的 CAD 版本，请在设置中配置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            try
            {
                if (!File.Exists(HomeCad.InstallPath))
                {
                    MessageBox.Show("未找到 CAD 可执行文件: " + HomeCad.InstallPath, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(drawingPath) && !File.Exists(drawingPath))
                {
                    MessageBox.Show("图纸不存在或暂不可访问: " + drawingPath, "无法打开图纸", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(drawingPath) && HomeCad.ProductType is not (CadProductType.AutoCAD or CadProductType.ZWCAD))
                {
                    MessageBox.Show("当前 CAD 类型尚未支持从客户端指定图纸打开，请在 CAD 中手动打开该图纸。", "暂不支持指定图纸", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // 加载前确保 CAD 路径配置正确
                try
                {
                    // Stays null for product types without a path step, and a null result takes
                    // the final else branch.
                    CadPathEnsureResult? pathResult = null;

                    switch (HomeCad.ProductType)
                    {
                        case CadProductType.AutoCAD:
                            pathResult = CadRegistrationService.EnsureAutoCADPaths(HomeCad.VersionCode);
                            break;
                        case CadProductType.ZWCAD:
                            pathResult = CadRegistrationService.EnsureZWCADPaths(HomeCad.VersionCode);
                            break;
                        case CadProductType.GStarCAD:
                            _logger?.Information("GStarCAD 路径修复暂未支持，跳过: {Version}", HomeCad.VersionCode);
                            break;
                    }

                    // A failed path fix warns the user but does not stop the launch; a skip for a
                    // missing plugin is only logged.
                    if (pathResult?.Status == CadPathEnsureStatus.Failed)
                    {
                        _logger?.Warning("CAD 路径修复失败，继续启动: {CadType} {Version} {Message}", HomeCad.ProductType, HomeCad.VersionCode, pathResult.Message);
                        MessageBox.Show("插件加载路径修复失败，可能影响随 CAD 加载。CAD 将继续启动。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (pathResult?.Status == CadPathEnsureStatus.SkippedMissingPlugin)
                    {
                        _logger?.Warning("CAD 路径修复已跳过: {CadType} {Version} {Message}", HomeCad.ProductType, HomeCad.VersionCode, pathResult.Message);
                    }
                    else
                    {
                        _logger?.Information("已确保 CAD 路径配置: {CadType} {Version}", HomeCad.ProductType, HomeCad.VersionCode);
                    }
                }
                catch (Exception pathEx)
                {
                    // Exceptions while fixing paths are also tolerated, so the process start below
                    // still runs.
                    _logger?.Warning(pathEx, "配置 CAD 路径时出错，继续启动");
                }

                string? scriptPath = null;
                try
                {
                    scriptPath = Utils.CadScriptHelper.CreatePluginLoadScript(HomeCad.ProductType.ToString(), HomeCad.VersionCode);
                    // A null or empty script path means CAD starts without loading the plugin; the
                    // builder below gets that value as it is.
                    if (string.IsNullOrEmpty(scriptPath))
                    {
                        _logger?.Warning("创建脚本文件失败，将不加载插件");
                        MessageBox.Show("创建插件加载脚本失败，CAD 将在不加载插件的情况下启动。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception scriptEx)
                {
                    _logger?.Error(scriptEx, "创建脚本文件失败");
                    MessageBox.Show($"创建插件加载脚本失败: {scriptEx.Message}\nCAD 将在不加载插件的情况下启动。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = HomeCad.InstallPath,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(HomeCad.InstallPath)
                };

                psi.Arguments = Utils.CadLaunchArgumentBuilder.Build(HomeCad.ProductType, scriptPath, drawingPath);
                _logger?.Information("启动参数: {Arguments}", psi.Arguments);

                var process = System.Diagnostics.Process.Start(psi);
                // A null process is turned into an exception so the outer catch shows a single
                // error and returns false.
                if (process == null)
                {
                    throw new InvalidOperationException("CAD 进程未启动。");
                }

                _logger?.Information("已启动 CAD: {CadName}，脚本路径: {ScriptPath}，图纸: {DrawingPath}", HomeCad.DisplayName, scriptPath ?? "无", drawingPath ?? "无");

                return true;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "启动 CAD 失败");
                MessageBox.Show("启动失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// 打开运维工具（OpsTools）客户端。
        /// </summary>
        [RelayCommand]
        private void OpenOpsTools()
        {
            try
            {
                // Looks next to the running client first, then in the runtime install folder; the
                // not-found message shows the last path tried.
                var opsToolsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpsTools.exe");
                if (!File.Exists(opsToolsPath))
                {
                    opsToolsPath = Path.Combine(Infrastructure.FsAppShared.InstallerPath.RuntimePath, "OpsTools.exe");
                }

                if (!File.Exists(opsToolsPath))
                {
                    _logger?.Warning("OpsTools 运维工具未找到: {Path}", opsToolsPath);
                    MessageBox.Show($"未找到运维工具。\n路径: {opsToolsPath}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = opsToolsPath,
                    Arguments = "--product-name \"闪电围护\"",
                    UseShellExecute = true
                });
                _logger?.Information("已启动 OpsTools 运维工具: {Path}", opsToolsPath);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "启动 OpsTools 运维工具失败");
                MessageBox.Show($"启动运维工具失败。\n错误信息: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void ShowMainWindow(Window? window)
        {
            try
            {
                // With no window passed in, the application's main window is used, and nothing
                // happens if there is none.
                window ??= System.Windows.Application.Current.MainWindow;
                if (window == null)
                {
                    return;
                }

                // A minimized window is restored first, then it is shown if hidden or just
                // activated if already visible.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                if (window.Visibility != Visibility.Visible)
                {
                    window.Show();
                }
                else
                {
                    window.Activate();
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("显示主窗口异常：{@Exception}", ex);
            }
        }

        [RelayCommand]
        private async Task ExitAppAsync()
        {
            // Exiting goes through the same public-library leave check as navigation; a refusal
            // cancels the exit.
            if (!await App.TryLeavePublicLibraryAsync())
            {
                return;
            }

            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            System.Windows.Application.Current.Shutdown();
        }

        public string UpdateStatusText
        {
            get
            {
                // E.g. status Ready on the preview channel gets the preview prefix added in front
                // of the formatted text; on the stable channel the text is used as it is.
                var statusText = Utils.ClientUpdateStatusFormatter.Format(UpdateStatus, AppVersion, LatestVersion);
                return IsPreviewUpdateChannel ? "抢先体验 · " + statusText : statusText;
            }
        }

        partial void OnHomeCadChanged(CadVersionInfo? value)
        {
            OnPropertyChanged(nameof(HomeCadDisplayName));
        }

        partial void OnCadEnvironmentStatusChanged(CadEnvironmentState value)
        {
            // Every display property derived from the detection state is refreshed, including
            // HomeCadDisplayName, whose fallback text depends on it.
            OnPropertyChanged(nameof(CadEnvironmentStatusText));
            OnPropertyChanged(nameof(CadEnvironmentStatusDescription));
            OnPropertyChanged(nameof(HomeCadDisplayName));
            OnPropertyChanged(nameof(IsCadEnvironmentEmpty));
            OnPropertyChanged(nameof(IsCadEnvironmentError));
        }

        partial void OnIsDebugModeEnabledChanged(bool value)
        {
            // Each change is saved right away.
            _userSettings.IsDebugModeEnabled = value;
            _userSettings.Save();
        }

        partial void OnSelectedThemeModeChanged(ThemeMode value)
        {
            // The theme is applied only; it is not written back to _userSettings here.
            _themeService.ApplyTheme(value);
        }

        partial void OnSelectedCloseBehaviorChanged(CloseBehavior value)
        {
            // Stored as an int, matching the cast used when reading it in the constructor.
            _userSettings.CloseBehavior = (int)value;
            _userSettings.Save();
        }

        partial void OnSelectedUpdateChannelChanged(string value)
        {
            // Keeps the channel toggles and the preview prefix in UpdateStatusText in step with
            // the channel.
            RefreshUpdateChannelSelection();
            OnPropertyChanged(nameof(UpdateStatusText));
        }

        partial void OnUpdateStatusChanged(ClientUpdateStatus value)
        {
            OnPropertyChanged(nameof(UpdateStatusText));
            // Busy states disable channel selection, so that flag is refreshed with the status.
            OnPropertyChanged(nameof(IsUpdateChannelSelectionEnabled));
        }

        partial void OnLatestVersionChanged(string value)
        {
            OnPropertyChanged(nameof(UpdateStatusText));
        }

        partial void OnIsBackgroundDownloadEnabledChanged(bool value)
        {
            try
            {
                // A save failure is only logged; the property keeps the new value.
                ClientUpdateService.SetBackgroundDownloadEnabled(value);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "保存后台下载设置失败");
            }
        }

        private void OnUpdateStatusChanged(ClientUpdateStatus status, string latestVersion)
        {
            // Runs nothing when there is no current Application; Invoke blocks the service's
            // thread until the UI applies the update.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                LatestVersion = latestVersion ?? string.Empty;
                UpdateStatus = status;
                // An update counts as available from Available through Preparing to Ready; other
                // states clear the flag.
                IsUpdateAvailable = status is ClientUpdateStatus.Available or ClientUpdateStatus.Preparing or ClientUpdateStatus.Ready;
            });
        }

        [RelayCommand]
        private void CheckUpdate()
        {
            try
            {
                // Errors thrown by the check are logged and shown to the user.
                ClientUpdateService.ManualCheckUpdate();
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "手工检查更新失败");
                MessageBox.Show("检查更新失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
