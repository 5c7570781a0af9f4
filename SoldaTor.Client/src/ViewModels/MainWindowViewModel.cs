/*
 * Backs the client's main window. It tracks which page is shown and remembers the last home page,
 * so that Settings and Profile can return to it. It detects installed CAD versions off the UI
 * thread, picks and saves a home CAD, and uses that CAD to launch or to open drawings. It writes
 * user preferences, keeps a retry action when a save fails, and mirrors the update service's
 * current presentation into many derived bindable properties. The constructor subscribes to
 * heartbeat and update events and seeds their current values. LoadedAsync then starts the
 * heartbeat and runs CAD detection once. LaunchDrawingAsync first offers a drawing to a running
 * CAD and only falls back to LaunchCadCore when that dispatch neither succeeded nor failed
 * outright.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using SoldaTor.Client.Models;
using SoldaTor.Client.Services;
using SoldaTor.Client.Utils;
using SoldaTor.Update.Core;
using Serilog;
using Serilog.Events;

namespace SoldaTor.Client.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly UserSettings _userSettings;
    private readonly CadService _cadService;
    private readonly CadHostOpenService _cadHostOpenService;
    private readonly ThemeService _themeService;
    private readonly HeartbeatService _heartbeatService;
    private readonly ILogger _logger;
    /// <summary>
    /// Counts clicks toward unlocking advanced diagnostics. UnlockAdvancedDiagnostics unlocks at
    /// five clicks, and nothing in this class resets the count.
    /// </summary>
    private int _advancedDiagnosticsClickCount;
    /// <summary>
    /// Set before detection is awaited, so a second Loaded event cannot start a second CAD scan,
    /// even while the first is still running.
    /// </summary>
    private bool _cadDetectionStarted;
    /// <summary>
    /// Only ever holds Launch, PublicLibrary or MyCloud. OpenSettings, ReturnToHome and
    /// SelectedHomePage use it as the page to go back to.
    /// </summary>
    private ClientPage _lastHomePage = ClientPage.Launch;
    /// <summary>
    /// Changed only through SetProperty in SelectPageAsync and RefreshLoginState's property write,
    /// so page-change notifications always follow a real change.
    /// </summary>
    private ClientPage _selectedPage = ClientPage.Launch;

    public static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.1";

    [ObservableProperty]
    private bool _isProfileFlyoutOpen;

    [ObservableProperty]
    private SettingsSection _selectedSettingsSection;

    [ObservableProperty]
    private CadVersionInfo? _homeCad;

    [ObservableProperty]
    private bool _hasAnyCad;

    [ObservableProperty]
    private CadEnvironmentState _cadEnvironmentStatus;

    /// <summary>
    /// Filled on the UI thread by LoadInstalledCadsAsync. It is cleared at the start of each scan
    /// and again when a scan throws.
    /// </summary>
    public ObservableCollection<CadVersionInfo> AllCadVersions { get; } = [];

    /// <summary>
    /// Backing field for IsServerOnline. It is written through the private setter so that
    /// ServerStatusText is notified together with it.
    /// </summary>
    private bool _isServerOnline;

    [ObservableProperty]
    private bool _isInternalTrialLogin;

    [ObservableProperty]
    private bool _isEmailLogin;

    /// <summary>
    /// An empty string means there is no pending preference error. HasPreferenceSaveError derives
    /// from the length, and ClearPreferenceSaveError resets it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreferenceSaveError))]
    private string _preferenceSaveError = string.Empty;

    public UserProfileViewModel UserProfile { get; }

    // ==================== 导航相关 ====================

    public MainWindowViewModel(
        UserSettings userSettings,
        CadService cadService,
        CadHostOpenService cadHostOpenService,
        ThemeService themeService,
        HeartbeatService heartbeatService,
        UserProfileViewModel userProfile,
        ILogger logger)
    {
        _userSettings = userSettings;
        _cadService = cadService;
        _cadHostOpenService = cadHostOpenService;
        _themeService = themeService;
        _heartbeatService = heartbeatService;
        UserProfile = userProfile;
        _logger = logger;

        // 初始化调试模式
        _isDebugModeEnabled = _userSettings.IsDebugModeEnabled;
        // These backing fields are set directly rather than through the generated properties or
        // custom setters. This means startup neither writes settings back nor reapplies the theme,
        // and the OnChanged hooks do not run.
        _selectedThemeMode = (ThemeMode)_userSettings.ThemeMode;
        _selectedCloseBehavior = (CloseBehavior)_userSettings.CloseBehavior;
        // 读取当前已选通道
        _selectedUpdateChannel = ClientUpdateService.SelectedChannel;
        // Reads the background-download flag from the update service into the field, again without
        // triggering OnIsBackgroundDownloadEnabledChanged, which would write it back.
        _isBackgroundDownloadEnabled = ClientUpdateService.BackgroundDownloadEnabled;

        // 心跳检测：监听服务端可达性变化
        IsServerOnline = _heartbeatService.IsOnline;
        // The current online state is copied first, so the home page shows a status before the
        // first change event arrives. The handler marshals later changes onto the UI thread.
        _heartbeatService.OnlineStatusChanged += HeartbeatService_OnlineStatusChanged;

        // 初始化登录来源标志
        IsInternalTrialLogin = _userSettings.CurrentLoginSource == LoginSource.InternalTrial;
        // Both flags are recomputed from the stored login source by RefreshLoginState after a new
        // login.
        IsEmailLogin = _userSettings.CurrentLoginSource == LoginSource.Email;

        // Subscribes to update status changes, then calls the handler once with the current
        // status. Without that initial call, the update card, banner and commands would stay at
        // defaults until the service next reports.
        ClientUpdateService.StatusChanged += OnUpdateStatusChanged;
        OnUpdateStatusChanged(ClientUpdateService.GetCurrentStatus());
    }

    /// <summary>
    /// Assigned from outside. It is consulted only when leaving PublicLibrary for another page, and
    /// a false result keeps the user on PublicLibrary.
    /// </summary>
    public Func<Task<bool>>? CanLeavePublicLibrary { get; set; }

    /// <summary>
    /// Set while a CanLeavePublicLibrary confirmation is awaited, so that further navigation
    /// requests during that wait are dropped instead of stacking confirmations.
    /// </summary>
    private bool _leavingPublicLibrary;

    /// <summary>离开公共图库前先确认编辑器是否可离开。</summary>
    public ClientPage SelectedPage
    {
        get => _selectedPage;
        set
        {
            if (value == _selectedPage) return;
            // The setter returns before the page changes when a confirmation is needed. The getter
            // keeps reporting the old page until SelectPageAsync completes.
            _ = SelectPageAsync(value);
        }
    }

    private async Task SelectPageAsync(ClientPage value)
    {
        // The leave check applies only when moving from PublicLibrary to a different page and a
        // callback is set. Every other move goes straight to SetProperty.
        if (_selectedPage == ClientPage.PublicLibrary && value != ClientPage.PublicLibrary
            && CanLeavePublicLibrary is not null)
        {
            if (_leavingPublicLibrary)
            {
                // A request arriving during a pending confirmation is ignored. Re-raising
                // SelectedHomePage makes the bound home selector read back the page that is still
                // current.
                OnPropertyChanged(nameof(SelectedHomePage));
                return;
            }
            _leavingPublicLibrary = true;
            try
            {
                if (!await CanLeavePublicLibrary())
                {
                    // The editor refused to leave. Both properties are re-raised so that two-way
                    // bound controls, which already show the requested page, snap back to the
                    // unchanged value.
                    OnPropertyChanged(nameof(SelectedPage));
                    OnPropertyChanged(nameof(SelectedHomePage));
                    return;
                }
            }
            finally { _leavingPublicLibrary = false; }
        }
        // SetProperty raises SelectedPage itself. OnSelectedPageChanged then refreshes the
        // properties and the command that are derived from the page.
        if (SetProperty(ref _selectedPage, value)) OnSelectedPageChanged(value);
    }

    private void OnSelectedPageChanged(ClientPage value)
    {
        // Only home pages are remembered, so leaving Settings or Profile can never return to
        // Settings or Profile.
        if (value is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyCloud)
            _lastHomePage = value;
        OnPropertyChanged(nameof(IsHomePage));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(ShowUpdateShortcut));
        OnPropertyChanged(nameof(IsUpdateReadyBannerVisible));
        OnPropertyChanged(nameof(IsProfileActive));
        OnPropertyChanged(nameof(SelectedHomePage));
        // ReturnToHome is enabled only on Settings or Profile, so its CanExecute must be
        // re-evaluated on every page change.
        ReturnToHomeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// ShowUpdateShortcut and the ready banner depend on which settings section is open, not only
    /// on the page.
    /// </summary>
    partial void OnSelectedSettingsSectionChanged(SettingsSection value)
    {
        OnPropertyChanged(nameof(ShowUpdateShortcut));
        OnPropertyChanged(nameof(IsUpdateReadyBannerVisible));
    }

    /// <summary>是否在主页面</summary>
    public bool IsHomePage => SelectedPage is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyCloud;

    /// <summary>是否在设置页面</summary>
    public bool IsSettingsActive => SelectedPage == ClientPage.Settings;
    /// <summary>
    /// Used together with IsSettingsActive by CanReturnToHome.
    /// </summary>
    public bool IsProfileActive => SelectedPage == ClientPage.Profile;

    /// <summary>
    /// While Settings or Profile is shown, the getter returns the remembered home page so the home
    /// tab selector keeps its tab. For example, going from MyCloud to Settings still reads MyCloud.
    /// The setter ignores non-home values.
    /// </summary>
    public ClientPage SelectedHomePage
    {
        get => IsHomePage ? SelectedPage : _lastHomePage;
        set
        {
            if (value is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyCloud)
                SelectedPage = value;
        }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        // Acts as a toggle. A second click while on Settings returns to the home page that was
        // open before.
        if (SelectedPage != ClientPage.Settings)
        {
            SelectedPage = ClientPage.Settings;
        }
        else
        {
            SelectedPage = _lastHomePage;
        }
    }

    /// <summary>设置页和个人中心共用返回入口；只能返回进入前的主页。</summary>
    private bool CanReturnToHome() => IsSettingsActive || IsProfileActive;

    [RelayCommand(CanExecute = nameof(CanReturnToHome))]
    private void ReturnToHome()
    {
        // Goes back to the remembered home page, and uses Launch if the field holds any other
        // value.
        SelectedPage = _lastHomePage is ClientPage.Launch or ClientPage.PublicLibrary or ClientPage.MyCloud
            ? _lastHomePage : ClientPage.Launch;
    }


    /// <summary>打开完整个人中心</summary>
    [RelayCommand]
    private void OpenProfilePage()
    {
        // The flyout is closed first, so it does not stay open over the full profile page.
        IsProfileFlyoutOpen = false;
        SelectedPage = ClientPage.Profile;
    }

    [RelayCommand]
    private void OpenHelp() => Utils.HelpDocumentLauncher.OpenHelp(_logger);

    /// <summary>打开或关闭头像浮层</summary>
    [RelayCommand]
    private void ToggleProfileFlyout()
    {
        // User info is reloaded each time the flyout opens. The load task is not awaited, so the
        // flyout shows immediately and fills in when loading completes.
        IsProfileFlyoutOpen = !IsProfileFlyoutOpen;
        if (IsProfileFlyoutOpen)
        {
            _ = UserProfile.LoadUserInfoCommand.ExecuteAsync(null);
        }
    }

    /// <summary>关闭头像浮层</summary>
    [RelayCommand]
    private void CloseProfileFlyout()
    {
        IsProfileFlyoutOpen = false;
    }

    // ==================== 主页相关 ====================

    partial void OnHomeCadChanged(CadVersionInfo? value) => OnPropertyChanged(nameof(HomeCadDisplayName));

    /// <summary>
    /// The status text, description, empty and error flags, and the home CAD display name all
    /// derive from the environment state, so each is re-raised here.
    /// </summary>
    partial void OnCadEnvironmentStatusChanged(CadEnvironmentState value)
    {
        OnPropertyChanged(nameof(CadEnvironmentStatusText));
        OnPropertyChanged(nameof(CadEnvironmentStatusDescription));
        OnPropertyChanged(nameof(HomeCadDisplayName));
        OnPropertyChanged(nameof(IsCadEnvironmentEmpty));
        OnPropertyChanged(nameof(IsCadEnvironmentError));
    }

    /// <summary>主页 CAD 显示名称</summary>
    public string HomeCadDisplayName => HomeCad?.DisplayName ?? CadEnvironmentStatus switch
    {
        CadEnvironmentState.Error => "检测失败",
        CadEnvironmentState.Empty => "未配置",
        CadEnvironmentState.NotChecked or CadEnvironmentState.Loading => "检测中…",
        _ => "未配置"
    };

    /// <summary>
    /// Any state not listed here, such as NotChecked, shows the waiting text.
    /// </summary>
    public string CadEnvironmentStatusText => CadEnvironmentStatus switch
    {
        CadEnvironmentState.Loading => "正在检测 CAD 环境…",
        CadEnvironmentState.Ready => "CAD 已就绪",
        CadEnvironmentState.Empty => "未检测到支持的 CAD",
        CadEnvironmentState.Error => "CAD 环境检测失败",
        _ => "等待检测 CAD 环境"
    };

    /// <summary>
    /// The Ready text counts AllCadVersions when it is read. Ready is set only after the collection
    /// is filled, so three detected versions read as 3.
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

    /// <summary>服务端是否可达（心跳检测结果）</summary>
    public bool IsServerOnline
    {
        get => _isServerOnline;
        private set
        {
            // ServerStatusText is raised only when the online value actually changed.
            if (SetProperty(ref _isServerOnline, value))
            {
                OnPropertyChanged(nameof(ServerStatusText));
            }
        }
    }

    /// <summary>登录成功后首页显示的服务端连接状态。</summary>
    public string ServerStatusText => IsServerOnline ? "服务器已连接" : "服务器未连接";

    /// <summary>首页不编造授权状态；授权事实以个人中心的真实认证快照为准。</summary>
    public string LicenseStatusText => "授权信息请见「个人中心」";

    /// <summary>刷新登录状态，包括本地登录、公开卡片显示和 Logo 点击跳转。</summary>
    public void RefreshLoginState()
    {
        // Recomputes the login-source flags and resets navigation to Launch. Because SelectedPage
        // goes through SelectPageAsync, leaving PublicLibrary can still wait for, or be refused
        // by, CanLeavePublicLibrary, while _lastHomePage is set to Launch regardless.
        IsInternalTrialLogin = _userSettings.CurrentLoginSource == LoginSource.InternalTrial;
        IsEmailLogin = _userSettings.CurrentLoginSource == LoginSource.Email;
        SelectedPage = ClientPage.Launch;
        _lastHomePage = ClientPage.Launch;
        IsProfileFlyoutOpen = false;

        // Only internal-trial logins start the periodic local login refresh. Email and other
        // sources skip it.
        if (IsInternalTrialLogin)
        {
            // 启动本地登录状态刷新（内测模式使用本地登录）
            StartLocalLoginRefresh();
        }
    }

    // ==================== 设置相关 ====================

    [ObservableProperty]
    private bool _isDebugModeEnabled;

    /// <summary>
    /// Set to true by UnlockAdvancedDiagnostics after enough clicks.
    /// </summary>
    [ObservableProperty]
    private bool _isAdvancedDiagnosticsUnlocked;

    private ThemeMode _selectedThemeMode;
    private CloseBehavior _selectedCloseBehavior;
    /// <summary>
    /// Holds the setter call whose save failed. RetryPreferenceSaveCommand re-runs it, and
    /// ClearPreferenceSaveError drops it after a later success.
    /// </summary>
    private Action? _retryPreferenceSave;

    /// <summary>
    /// Each toggle is written to the user settings and saved immediately.
    /// </summary>
    partial void OnIsDebugModeEnabledChanged(bool value)
    {
        _userSettings.IsDebugModeEnabled = value;
        _userSettings.Save();
    }

    public ThemeMode SelectedThemeMode
    {
        get => _selectedThemeMode;
        set
        {
            // Applies the theme before storing the value. If ApplyTheme throws, the field keeps
            // the old theme and the retry re-enters this setter with the same requested value.
            // This setter does not itself write _userSettings.ThemeMode.
            if (value == _selectedThemeMode) return;
            try
            {
                _themeService.ApplyTheme(value);
                SetProperty(ref _selectedThemeMode, value);
                ClearPreferenceSaveError();
            }
            catch (Exception ex)
            {
                ReportPreferenceSaveError("主题", ex, () => SelectedThemeMode = value);
            }
        }
    }

    public CloseBehavior SelectedCloseBehavior
    {
        get => _selectedCloseBehavior;
        set
        {
            if (value == _selectedCloseBehavior) return;
            // Keeps the stored int value, so a failed Save can put the in-memory setting back to
            // match the selection, which is unchanged.
            var previousValue = _userSettings.CloseBehavior;
            try
            {
                _userSettings.CloseBehavior = (int)value;
                _userSettings.Save();
                // The field changes only after Save succeeds, so a failure leaves the displayed
                // choice on the last saved value.
                SetProperty(ref _selectedCloseBehavior, value);
                ClearPreferenceSaveError();
            }
            catch (Exception ex)
            {
                // 保存失败仅恢复内存中的选择。
                _userSettings.CloseBehavior = previousValue;
                ReportPreferenceSaveError("关闭行为", ex, () => SelectedCloseBehavior = value);
            }
        }
    }

    public bool HasPreferenceSaveError => PreferenceSaveError.Length > 0;
    /// <summary>
    /// Drives the retry command's CanExecute. It is true only after a failed save and until a later
    /// successful save clears it.
    /// </summary>
    private bool CanRetryPreferenceSave => _retryPreferenceSave is not null;

    [RelayCommand(CanExecute = nameof(CanRetryPreferenceSave))]
    private void RetryPreferenceSave() => _retryPreferenceSave?.Invoke();

    private void ClearPreferenceSaveError()
    {
        _retryPreferenceSave = null;
        PreferenceSaveError = string.Empty;
        // Disables the retry button now that no failed action is stored.
        RetryPreferenceSaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Logs the failure, stores the retry, and builds the message shown to the user, including the
    /// exception text. It then re-notifies both preference selections so the combo boxes show the
    /// value that is actually kept.
    /// </summary>
    private void ReportPreferenceSaveError(string setting, Exception error, Action retry)
    {
        _logger.Error(error, "客户端偏好保存失败: {Setting}", setting);
        _retryPreferenceSave = retry;
        PreferenceSaveError = $"{setting}设置未保存，已恢复上次保存的值。请重试。\n原因：{error.Message}";
        RetryPreferenceSaveCommand.NotifyCanExecuteChanged();
        void RefreshSelection()
        {
            OnPropertyChanged(nameof(SelectedThemeMode));
            OnPropertyChanged(nameof(SelectedCloseBehavior));
        }
        // PropertyChanged 发生在 setter 中，此时 ComboBox 的 TwoWay 绑定可能尚未完成写回。
        // 延后到绑定刷新之后重新通知绑定值，确保复选标记始终指向已保存的选项。
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            // DataBind priority runs the refresh after the pending binding write-back. Notifying
            // synchronously could be overwritten by that write-back, leaving the combo box on the
            // unsaved choice.
            dispatcher.BeginInvoke((Action)RefreshSelection,
                System.Windows.Threading.DispatcherPriority.DataBind);
            return;
        }
        // With no dispatcher available, for example when no WPF Application exists, the
        // notification is raised right away.
        RefreshSelection();
    }

    /// <summary>
    /// The update service's latest presentation. Replacing it raises every dependent display
    /// property and re-evaluates the check, install and review commands through the attributes
    /// above.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(UpdateStatusText),
        nameof(UpdateCardTitle),
        nameof(UpdateCardDetail),
        nameof(HasUpdateCardDetail),
        nameof(IsUpdateReadyBannerVisible),
        nameof(IsUpdateChannelSelectionEnabled))]
    [NotifyPropertyChangedFor(
        nameof(ShowPrimaryUpdateCheck),
        nameof(ShowSecondaryUpdateCheck),
        nameof(ShowUpdateReview),
        nameof(UpdateCheckLabel),
        nameof(UpdateInstallLabel),
        nameof(HasUpdateNotes),
        nameof(UpdateDownloadPercent),
        nameof(IsUpdateProgressIndeterminate),
        nameof(UpdateDownloadText),
        nameof(HasUpdateDownloadText),
        nameof(HasUpdateIssue),
        nameof(CanOpenUpdateDownloadPage))]
    [NotifyCanExecuteChangedFor(nameof(CheckUpdateCommand), nameof(ApplyReadyUpdateCommand), nameof(ReviewUpdateCommand))]
    private ClientUpdatePresentation _update;

    /// <summary>
    /// The default is replaced in the constructor by the channel the update service reports as
    /// selected.
    /// </summary>
    [ObservableProperty] private string _selectedUpdateChannel = "stable";
    /// <summary>
    /// The version and channel of a ready banner the user dismissed. The banner stays hidden for
    /// exactly that pair until either the version or the channel differs.
    /// </summary>
    private string? _dismissedReadyVersion;
    private string? _dismissedReadyChannel;
    /// <summary>
    /// Computed in OnUpdateStatusChanged and cleared on dismissal. It is one of the conditions of
    /// IsUpdateReadyBannerVisible.
    /// </summary>
    private bool _readyBannerAllowed;

    public bool IsStableUpdateChannel => string.Equals(SelectedUpdateChannel, "stable", StringComparison.Ordinal);
    public bool IsPreviewUpdateChannel => string.Equals(SelectedUpdateChannel, "preview", StringComparison.Ordinal);
    /// <summary>
    /// Channel switching is blocked while the update service reports it is busy.
    /// SelectUpdateChannel checks this too.
    /// </summary>
    public bool IsUpdateChannelSelectionEnabled => !Update.IsBusy;

    /// <summary>
    /// The radio-style channel flags, the channel name and the status prefix all depend on the
    /// selected channel.
    /// </summary>
    partial void OnSelectedUpdateChannelChanged(string value)
    {
        RefreshUpdateChannelSelection();
        OnPropertyChanged(nameof(UpdateChannelName));
        OnPropertyChanged(nameof(UpdateStatusText));
    }

    /// <summary>
    /// When this flag is on, the manual review action is hidden and disabled, because downloads run
    /// in the background.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateReview))]
    [NotifyCanExecuteChangedFor(nameof(ReviewUpdateCommand))]
    private bool _isBackgroundDownloadEnabled;

    /// <summary>
    /// The new value is pushed to the update service, which stores it.
    /// </summary>
    partial void OnIsBackgroundDownloadEnabledChanged(bool oldValue, bool newValue)
    {
        try
        {
            ClientUpdateService.SetBackgroundDownloadEnabled(newValue);
        }
        catch (Exception ex)
        {
            // Writing the backing field restores the old value without re-entering this hook.
            _isBackgroundDownloadEnabled = oldValue;
            _logger.Error(ex, "保存后台下载设置失败");
            MessageBox.Show("无法保存后台下载设置。请稍后重试。", "闪电围护", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both commands share SelectUpdateChannel, which asks for confirmation and then triggers an
    /// update check.
    /// </summary>
    [RelayCommand] private void SelectStableUpdateChannel() => SelectUpdateChannel("stable");
    [RelayCommand] private void SelectPreviewUpdateChannel() => SelectUpdateChannel("preview");

    [RelayCommand]
    private void OpenUpdateSettings()
    {
        // The section is set before the page, so the settings page opens on Updates and
        // ShowUpdateShortcut is evaluated with that section.
        SelectedSettingsSection = SettingsSection.Updates;
        SelectedPage = ClientPage.Settings;
    }

    [RelayCommand]
    private void OpenCadSettings()
    {
        // Same order as OpenUpdateSettings, opening the CAD integration section.
        SelectedSettingsSection = SettingsSection.CadIntegration;
        SelectedPage = ClientPage.Settings;
    }

    [RelayCommand]
    private void ShowWorkbenchInfo(string? productName)
    {
        // A null or blank product name falls back to a generic name. The scenario text is chosen
        // by exact, case-sensitive match on the parameter.
        var name = string.IsNullOrWhiteSpace(productName) ? "该产品" : productName;
        var scenario = productName switch
        {
            "Revit" => "BIM 围护建模与信息管理",
            "Rhino" => "异形围护的参数化建模与深化",
            _ => "围护设计"
        };

        MessageBox.Show($"{name} 工作台正在开发内测，面向{scenario}。\n\n本客户端暂未接入该工作台的安装和启动入口。",
            $"{name} 工作台", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SelectUpdateChannel(string channel)
    {
        // Returns silently while the update service is busy or when the requested channel is
        // already selected.
        if (!IsUpdateChannelSelectionEnabled || string.Equals(SelectedUpdateChannel, channel, StringComparison.Ordinal)) return;
        var preview = string.Equals(channel, "preview", StringComparison.Ordinal);
        var message = preview
            ? "抢先体验版本会更早发布，可能存在尚未发现的问题。您可以随时切回稳定通道，但已安装版本不会自动降级。\n\n是否加入抢先体验并立即检查更新？"
            : "切回稳定通道只会改变后续更新来源，当前已安装版本不会自动降级。\n\n是否切换并立即检查更新？";
        var title = preview ? "加入抢先体验" : "切换到稳定通道";
        if (MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            // On cancel, the two channel flags are re-raised so the option the user clicked
            // returns to the current channel.
            RefreshUpdateChannelSelection();
            return;
        }
        try
        {
            // The service switches first, then the property, then a manual check runs. If the
            // check throws after the switch, SelectedUpdateChannel already holds the new channel
            // when the catch re-raises the flags.
            ClientUpdateService.SelectChannel(channel);
            SelectedUpdateChannel = channel;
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
        // Once unlocked, further clicks do nothing. Until then, for example, the fifth click sets
        // the flag and logs the unlock.
        if (IsAdvancedDiagnosticsUnlocked) return;

        _advancedDiagnosticsClickCount++;
        if (_advancedDiagnosticsClickCount >= 5)
        {
            IsAdvancedDiagnosticsUnlocked = true;
            _logger.Information("客户端高级诊断设置已解锁");
        }
    }

    // ==================== 命令处理 ====================

    [RelayCommand]
    private async Task LoadedAsync()
    {
        // A failure to start the heartbeat is only logged, so CAD detection below still runs.
        try
        {
            _heartbeatService.Start();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "启动服务端心跳检测失败");
        }

        // The flag is set before the await, so a second Loaded event during detection skips the
        // scan.
        if (!_cadDetectionStarted)
        {
            _cadDetectionStarted = true;
            await LoadInstalledCadsAsync();
        }
    }

    /// <summary>启动本地登录状态刷新（内测模式）</summary>
    private void StartLocalLoginRefresh()
    {
        try
        {
            // A false result means no valid local credentials exist, which is logged as a warning
            // rather than thrown.
            if (Utils.LoginCredentialManager.StartInternalTrialRefresh())
                _logger.Information("内测本地登录状态定期刷新已启动");
            else
                _logger.Warning("本地登录状态刷新未启动：缺少有效的本地登录凭证");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "启动本地登录状态定期刷新失败");
        }
    }

    private async Task LoadInstalledCadsAsync()
    {
        // Resets state first, so the UI shows Loading and an empty list, with no home CAD, while
        // the scan runs.
        CadEnvironmentStatus = CadEnvironmentState.Loading;
        AllCadVersions.Clear();
        HomeCad = null;

        try
        {
            List<CadVersionInfo> installedCads;
            using (StartupTiming.Measure("检测 CAD 环境"))
            {
                // Detection runs on the thread pool, and the await resumes on the captured UI
                // context, so the collection and properties below are updated on the UI thread.
                // The timing scope covers only the scan.
                installedCads = await Task.Run(_cadService.LoadAllCadVersions);
            }
            // Stops without touching bindings if the application began shutting down during the
            // scan.
            if (Application.Current?.Dispatcher.HasShutdownStarted == true) return;

            foreach (var cad in installedCads)
            {
                AllCadVersions.Add(cad);
            }

            HasAnyCad = AllCadVersions.Any();
            // Ready and Empty are chosen from the final collection count.
            CadEnvironmentStatus = HasAnyCad ? CadEnvironmentState.Ready : CadEnvironmentState.Empty;
            if (HasAnyCad)
            {
                // Looks for the saved home CAD. The version code is compared case-insensitively,
                // and the product type must also match unless none was saved. With an empty saved
                // type, the first entry with that version code wins, in list order.
                if (!string.IsNullOrEmpty(_userSettings.HomeCadVersionCode))
                {
                    var homeCad = AllCadVersions.FirstOrDefault(c =>
                        string.Equals(c.VersionCode, _userSettings.HomeCadVersionCode, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(_userSettings.HomeCadProductType)
                        || string.Equals(c.ProductType.ToString(), _userSettings.HomeCadProductType, StringComparison.OrdinalIgnoreCase)));
                    if (homeCad is not null)
                    {
                        homeCad.IsHomeCad = true;
                        HomeCad = homeCad;
                    }
                }
                // If nothing was saved or the saved CAD is no longer installed, the first detected
                // entry becomes the home CAD and is saved, replacing the stale setting.
                if (HomeCad is null)
                {
                    var first = AllCadVersions.First();
                    first.IsHomeCad = true;
                    HomeCad = first;
                    SaveHomeCad();
                }
            }
        }
        catch (Exception ex)
        {
            // A failed scan clears any partial results, so the Error state never appears alongside
            // a half-filled list.
            AllCadVersions.Clear();
            HasAnyCad = false;
            HomeCad = null;
            CadEnvironmentStatus = CadEnvironmentState.Error;
            _logger.Error(ex, "读取本机 CAD 安装信息失败");
        }
    }

    /// <summary>
    /// The heartbeat can raise this event off the UI thread. Invoke blocks the raising thread until
    /// the UI thread has applied the change.
    /// </summary>
    private void HeartbeatService_OnlineStatusChanged(bool isOnline)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            IsServerOnline = isOnline;
        });
    }

    /// <summary>
    /// Stores both the version code and the product type, because loading matches on the pair. A
    /// null home CAD is stored as empty strings, which loading treats as having no saved home CAD.
    /// </summary>
    private void SaveHomeCad()
    {
        if (HomeCad is not null)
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

    [RelayCommand]
    private void SetAsHomeCad(CadVersionInfo cadInfo)
    {
        // Clears the flag on every listed CAD first, so exactly one entry in the collection is
        // marked as home.
        if (cadInfo is null) return;

        foreach (var cad in AllCadVersions)
        {
            cad.IsHomeCad = false;
        }

        cadInfo.IsHomeCad = true;
        HomeCad = cadInfo;
        SaveHomeCad();
    }

    [RelayCommand]
    private void ToggleCadRegistration(CadVersionInfo cadInfo)
    {
        if (cadInfo is null) return;

        // The IsSelected value read on entry is passed to the registration call. On any failure,
        // IsSelected is set to the opposite of that value. Product types other than the two
        // handled here make no registration call.
        var previousState = cadInfo.IsSelected;
        try
        {
            switch (cadInfo.ProductType)
            {
                case CadProductType.AutoCAD:
                    CadRegistrationService.SetAutoCADDll(cadInfo.VersionCode, previousState);
                    break;

                case CadProductType.ZWCAD:
                    CadRegistrationService.SetZWCADDll(cadInfo.VersionCode, previousState);
                    break;
            }
        }
        catch (FileNotFoundException ex)
        {
            // A missing plugin file shows an informational message rather than the generic error.
            MessageBox.Show($"{ex.Message}\n无法启用随 CAD 自动加载。", "未加载插件", MessageBoxButton.OK, MessageBoxImage.Information);
            cadInfo.IsSelected = !previousState;
        }
        catch (Exception ex)
        {
            MessageBox.Show("设置失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            cadInfo.IsSelected = !previousState;
        }
    }

    [RelayCommand]
    private void LaunchCad() => LaunchCadCore(drawingPath: null);

    /// <summary>打开指定 .dwg 图纸；优先交给运行中的 CAD，否则启动主页配置的 CAD。</summary>
    public async Task<CadDrawingLaunchResult> LaunchDrawingAsync(string drawingPath)
    {
        // The home CAD is copied to a local variable, so the checks and the dispatch below all use
        // the same CAD even if HomeCad changes during the await.
        var cad = HomeCad;
        if (cad is null)
        {
            _logger.Warning("打开图纸请求被拦截: Reason={Reason}", "NoConfiguredCad");
            MessageBox.Show("未检测到可用的 CAD 版本，请在设置中配置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return CadDrawingLaunchResult.Failed;
        }

        // Checks run in order: a configured CAD, its executable, a readable drawing, then a
        // product type that supports opening a given drawing. The first failing check shows its
        // message and returns Failed.
        if (!File.Exists(cad.InstallPath))
        {
            _logger.Warning("打开图纸请求被拦截: Reason={Reason}, Version={Version}", "MissingExecutable", cad.VersionCode);
            MessageBox.Show($"未找到 CAD 可执行文件: {cad.InstallPath}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return CadDrawingLaunchResult.Failed;
        }

        if (string.IsNullOrWhiteSpace(drawingPath) || !File.Exists(drawingPath))
        {
            _logger.Warning("打开图纸请求被拦截: Reason={Reason}, Version={Version}", "DrawingUnavailable", cad.VersionCode);
            MessageBox.Show($"图纸不存在或暂不可访问: {drawingPath}", "无法打开图纸", MessageBoxButton.OK, MessageBoxImage.Warning);
            return CadDrawingLaunchResult.Failed;
        }

        if (cad.ProductType is not (CadProductType.AutoCAD or CadProductType.ZWCAD))
        {
            _logger.Warning("打开图纸请求被拦截: Reason={Reason}, CadType={CadType}", "UnsupportedCad", cad.ProductType);
            MessageBox.Show("当前 CAD 类型尚未支持从客户端指定图纸打开，请在 CAD 中手动打开该图纸。", "暂不支持指定图纸", MessageBoxButton.OK, MessageBoxImage.Information);
            return CadDrawingLaunchResult.Failed;
        }

        var dispatchTimer = Stopwatch.StartNew();
        // Offers the drawing to a CAD process that is already running. The elapsed time is logged,
        // at Warning level only when the dispatch failed.
        var dispatchResult = await _cadHostOpenService.TryOpenDrawingAsync(cad, drawingPath);
        _logger.Write(dispatchResult.Kind == CadHostDispatchKind.Failed ? LogEventLevel.Warning : LogEventLevel.Information,
            "运行中 CAD 图纸派发结束: Version={Version}, ProcessId={ProcessId}, Outcome={Outcome}, DurationMs={DurationMs}",
            cad.VersionCode, dispatchResult.ProcessId, dispatchResult.Kind, dispatchTimer.ElapsedMilliseconds);

        // A successful dispatch maps to Activated when the running CAD was brought forward, and to
        // HandedOff for any other successful kind.
        if (dispatchResult.Success)
            return dispatchResult.Kind == CadHostDispatchKind.Activated
                ? CadDrawingLaunchResult.Activated
                : CadDrawingLaunchResult.HandedOff;

        // An explicit failure from a running CAD is reported without starting another instance.
        // The service message is used when present.
        if (dispatchResult.Kind == CadHostDispatchKind.Failed)
        {
            MessageBox.Show(dispatchResult.Message ?? "运行中的 CAD 未能打开图纸。", "无法打开图纸", MessageBoxButton.OK, MessageBoxImage.Warning);
            return CadDrawingLaunchResult.Failed;
        }

        // The remaining case is a dispatch that neither succeeded nor failed, and it starts a new
        // CAD with the drawing. LaunchCadCore repeats the file checks, because time has passed
        // since the first ones.
        return LaunchCadCore(drawingPath) ? CadDrawingLaunchResult.Started : CadDrawingLaunchResult.Failed;
    }

    /// <summary>启动主页配置的 CAD；可在 CAD 启动后指定要打开的图纸。</summary>
    private bool LaunchCadCore(string? drawingPath)
    {
        // Returns true only after a process has started. Every blocked or failed path shows a
        // message and returns false. A null drawing path launches the CAD with no drawing.
        if (HomeCad is null)
        {
            _logger.Warning("启动 CAD 请求被拦截: Reason={Reason}", "NoConfiguredCad");
            MessageBox.Show("未检测到可用的 CAD 版本，请在设置中配置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var launchTimer = Stopwatch.StartNew();
        // Records the launch phase, so the catch below can log which phase threw.
        var stage = "Validate";
        try
        {
            if (!File.Exists(HomeCad.InstallPath))
            {
                _logger.Warning("启动 CAD 请求被拦截: Reason={Reason}, Version={Version}", "MissingExecutable", HomeCad.VersionCode);
                MessageBox.Show($"未找到 CAD 可执行文件: {HomeCad.InstallPath}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // The drawing checks apply only when a drawing is given. A plain launch accepts any
            // product type.
            if (!string.IsNullOrWhiteSpace(drawingPath) && !File.Exists(drawingPath))
            {
                _logger.Warning("启动 CAD 请求被拦截: Reason={Reason}, Version={Version}", "DrawingUnavailable", HomeCad.VersionCode);
                MessageBox.Show($"图纸不存在或暂不可访问: {drawingPath}", "无法打开图纸", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(drawingPath) && HomeCad.ProductType is not (CadProductType.AutoCAD or CadProductType.ZWCAD))
            {
                _logger.Warning("启动 CAD 请求被拦截: Reason={Reason}, CadType={CadType}", "UnsupportedCad", HomeCad.ProductType);
                MessageBox.Show("当前 CAD 类型尚未支持从客户端指定图纸打开，请在 CAD 中手动打开该图纸。", "暂不支持指定图纸", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            stage = "PreparePlugin";
            string? scriptFullPath = null;
            var availability = CadRegistrationService.GetPluginAvailability(HomeCad.ProductType.ToString(), HomeCad.VersionCode);
            // Without a plugin file for this CAD, path repair and script creation are skipped and
            // the CAD starts with no plugin script argument.
            if (!availability.IsAvailable)
            {
                _logger?.Information("当前安装缺少插件，直接启动 CAD: {CadType} {Version} {PluginPath}", HomeCad.ProductType, HomeCad.VersionCode, availability.PluginPath);
                MessageBox.Show("当前安装包未包含此 CAD 对应的插件文件。\nCAD 将继续启动，但不会加载闪电围护。", "未加载插件", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
            // 在启动 CAD 前确保路径配置正确
            try
            {
                CadPathEnsureResult? pathResult = null;

                // Path repair exists for two product types. The third type is logged and skipped,
                // and any other type leaves pathResult null.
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

                // A failed repair warns the user but still continues to launch. A skipped repair
                // is only logged.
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
            catch (Exception ex)
            {
                // Repair exceptions are caught here, so they never reach the outer catch or stop
                // the launch.
                _logger?.Warning(ex, "配置 CAD 路径时出错，继续启动");
            }

            // 创建启动后加载插件的脚本文件
            try
            {
                var productTypeStr = HomeCad.ProductType.ToString();
                scriptFullPath = Utils.CadScriptHelper.CreatePluginLoadScript(productTypeStr, HomeCad.VersionCode);
                // A null or empty script path means the launch arguments carry no plugin script.
                // The user is warned and the launch continues.
                if (string.IsNullOrEmpty(scriptFullPath))
                {
                    _logger?.Warning("创建脚本文件失败，将不加载插件");
                    MessageBox.Show("创建插件加载脚本失败，CAD 将在不加载插件的情况下启动。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "创建脚本文件失败");
                MessageBox.Show($"创建插件加载脚本失败: {ex.Message}\nCAD 将在不加载插件的情况下启动。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            }

            stage = "StartProcess";
            // The working directory is the executable's folder, and the arguments combine the
            // product type, the optional script and the optional drawing. A null process result is
            // turned into an exception, so the catch logs it with the StartProcess phase.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = HomeCad.InstallPath,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(HomeCad.InstallPath)!,
                Arguments = Utils.CadLaunchArgumentBuilder.Build(
                    HomeCad.ProductType, scriptFullPath, drawingPath)
            }) ?? throw new InvalidOperationException("CAD 进程未启动。");

            _logger.Information("已请求启动 CAD: CadType={CadType}, Version={Version}, ProcessId={ProcessId}, HasPluginScript={HasPluginScript}, HasDrawing={HasDrawing}, DurationMs={DurationMs}",
                HomeCad.ProductType, HomeCad.VersionCode, process.Id, !string.IsNullOrWhiteSpace(scriptFullPath),
                !string.IsNullOrWhiteSpace(drawingPath), launchTimer.ElapsedMilliseconds);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "启动 CAD 失败: Stage={Stage}, Version={Version}, DurationMs={DurationMs}", stage, HomeCad?.VersionCode, launchTimer.ElapsedMilliseconds);
            MessageBox.Show($"启动失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    [RelayCommand]
    private void OpenSupportTool()
    {
        Utils.SupportToolLauncher.Open(_logger);
    }

    [RelayCommand]
    private void ShowMainWindow(Window? window)
    {
        try
        {
            // Uses the application's main window when no window is passed, and does nothing if
            // neither exists.
            window ??= Application.Current.MainWindow;
            if (window is null) return;

            // A minimized window is restored first. A hidden window is then shown, and a visible
            // one is only activated.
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
            _logger.Error(ex, "显示客户端主窗口失败");
        }
    }

    [RelayCommand]
    private async Task ExitAppAsync()
    {
        // Exiting is abandoned when leaving the public library is refused, so unsaved library
        // edits keep the app open.
        if (!await App.TryLeavePublicLibraryAsync())
            return;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Application.Current.Shutdown();
    }

    public string UpdateChannelName => IsPreviewUpdateChannel ? "抢先体验" : "稳定通道";
    public string UpdateCardTitle => ClientUpdateStatusFormatter.Format(Update);
    public string UpdateCardDetail => ClientUpdateStatusFormatter.Describe(Update);
    public bool HasUpdateCardDetail => UpdateCardDetail.Length > 0;
    public string UpdateStatusText => IsPreviewUpdateChannel ? $"抢先体验 · {UpdateCardTitle}" : UpdateCardTitle;
    /// <summary>
    /// Hidden only while the Updates section of Settings is open, because that section already
    /// shows the full update state.
    /// </summary>
    public bool ShowUpdateShortcut => !IsSettingsActive || SelectedSettingsSection != SettingsSection.Updates;
    /// <summary>
    /// The banner needs the shortcut to be visible, a ready update the user has not dismissed or
    /// had suppressed, and no issue at the Handoff stage.
    /// </summary>
    public bool IsUpdateReadyBannerVisible => ShowUpdateShortcut && Update.IsReady && _readyBannerAllowed
        && Update.Issue?.Stage != ClientUpdateIssueStage.Handoff;
    /// <summary>
    /// The primary check button shows when nothing is ready and the status is idle, checking, up to
    /// date or failed. The secondary check appears once an update is ready or available.
    /// </summary>
    public bool ShowPrimaryUpdateCheck => !Update.IsReady && Update.Status is ClientUpdateStatus.Idle or ClientUpdateStatus.Checking or ClientUpdateStatus.UpToDate or ClientUpdateStatus.Failed;
    public bool ShowSecondaryUpdateCheck => Update.IsReady || Update.Status == ClientUpdateStatus.Available;
    public bool ShowUpdateReview => Update.IsAvailable && !IsBackgroundDownloadEnabled;
    /// <summary>
    /// Checking takes precedence. Otherwise, a Preparation-stage issue turns the button into a
    /// download retry.
    /// </summary>
    public string UpdateCheckLabel => Update.IsChecking ? "正在检查…" : Update.Issue?.Stage == ClientUpdateIssueStage.Preparation ? "重试下载" : "检查更新";
    public string UpdateInstallLabel => Update.Issue?.Stage == ClientUpdateIssueStage.Handoff ? "重试安装" : "安装更新";

    public bool HasUpdateNotes => (Update.IsReady || Update.IsPreparing || Update.Status == ClientUpdateStatus.Available)
        && !string.IsNullOrEmpty(Update.ChangelogUrl);
    public bool HasUpdateIssue => Update.Issue is not null;
    public bool CanOpenUpdateDownloadPage => Update.Issue?.Stage == ClientUpdateIssueStage.Check;
    public string UpdateDownloadText => ClientUpdateStatusFormatter.FormatDownloadBytes(Update.Download);
    public bool HasUpdateDownloadText => Update.IsPreparing && UpdateDownloadText.Length > 0;
    public bool IsUpdateProgressIndeterminate
    {
        get
        {
            // The bar is determinate only while downloading with a known total above zero. A
            // missing download, another stage, or an unknown or zero total is shown as
            // indeterminate.
            return Update.Download is not { Stage: VerifiedDownloadStage.Downloading, TotalBytes: > 0 };
        }
    }
    /// <summary>
    /// The null-forgiving reads hold because the determinate case guarantees a download with a
    /// positive total. For example, 30 MB read of 120 MB gives 25, and over-reads are capped at
    /// 100.
    /// </summary>
    public double UpdateDownloadPercent => IsUpdateProgressIndeterminate
        ? 0
        : Math.Min(100, 100.0 * Update.Download!.BytesRead / Update.Download.TotalBytes!.Value);

    /// <summary>
    /// Called from the update service's thread as well as from the constructor. Off the UI thread,
    /// it re-runs itself through a blocking Invoke, so all state below changes on the UI thread.
    /// </summary>
    private void OnUpdateStatusChanged(ClientUpdatePresentation presentation)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => OnUpdateStatusChanged(presentation));
            return;
        }
        var readyVersion = presentation.ReadyVersion;
        // Allowed only when an update is ready, the ready version or the channel differs from the
        // dismissed pair, and the service does not suppress the prompt. For example, dismissing
        // version 2.1.0 on stable hides a later 2.1.0 on stable, but not 2.2.0.
        _readyBannerAllowed = presentation.IsReady
            && (!string.Equals(_dismissedReadyVersion, readyVersion, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_dismissedReadyChannel, SelectedUpdateChannel, StringComparison.Ordinal))
            && !ClientUpdateService.IsReadyPromptSuppressed(SelectedUpdateChannel, readyVersion);
        // The flag is computed before Update changes, so notifications raised by the Update setter
        // already see the new flag.
        Update = presentation;
        // If the new presentation equals the old one, the Update setter raises nothing, so the
        // banner is re-raised here explicitly to pick up flag changes.
        OnPropertyChanged(nameof(IsUpdateReadyBannerVisible));
    }

    [RelayCommand]
    private void DismissUpdateReadyBanner()
    {
        // Remembers the dismissed version and channel, so OnUpdateStatusChanged keeps the banner
        // hidden for that pair.
        _dismissedReadyVersion = Update.ReadyVersion;
        _dismissedReadyChannel = SelectedUpdateChannel;
        _readyBannerAllowed = false;
        OnPropertyChanged(nameof(IsUpdateReadyBannerVisible));
    }
    private bool CanApplyReadyUpdate() => Update.CanInstall;
    /// <summary>
    /// Review is unavailable while background download is on. This matches ShowUpdateReview.
    /// </summary>
    private bool CanReviewUpdate() => Update.CanReview && !IsBackgroundDownloadEnabled;
    private bool CanCheckUpdate() => !Update.IsBusy && !Update.IsPreparing;

    [RelayCommand(CanExecute = nameof(CanApplyReadyUpdate))]
    private Task ApplyReadyUpdateAsync() => RunUpdateActionAsync(confirm: false);
    [RelayCommand(CanExecute = nameof(CanReviewUpdate))]
    private Task ReviewUpdateAsync() => RunUpdateActionAsync(confirm: true);
    /// <summary>
    /// Install skips confirmation, and review asks for it. After the service returns, a
    /// Handoff-stage issue opens the update settings, unless the app is shutting down.
    /// </summary>
    private async Task RunUpdateActionAsync(bool confirm)
    {
        await ClientUpdateService.ApplyUpdateAsync(confirm);
        if (Update.Issue?.Stage == ClientUpdateIssueStage.Handoff && Application.Current?.Dispatcher.HasShutdownStarted == false)
            OpenUpdateSettings();
    }
    /// <summary>
    /// Falls back to a fixed changelog page when the presentation carries no changelog address.
    /// </summary>
    [RelayCommand] private void OpenUpdateChangelog() => Utils.BrowserHelper.OpenExternalUrl(
        Update.ChangelogUrl ?? "https://vendor.example/download#changelog", "更新日志", "打开更新日志失败", true, _logger);
    [RelayCommand] private void OpenUpdateDownloadPage() => Utils.BrowserHelper.OpenExternalUrl(
        "https://vendor.example/download", "官网下载页", "打开官网下载页失败", true, _logger);
    /// <summary>
    /// Disabled while the service is busy or preparing a download, through the attribute on Update.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckUpdate))] private void CheckUpdate() => ClientUpdateService.ManualCheckUpdate();
}
