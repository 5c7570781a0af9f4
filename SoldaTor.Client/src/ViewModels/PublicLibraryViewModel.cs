using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.Client.Services.CloudLibraries;
using SoldaTor.Client.Views;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Wpf;
using Serilog;

namespace SoldaTor.Client.ViewModels;

/// <summary>
/// The public library page: the local library and the cloud copies, their download state, and
/// the maintenance editor opened on one of them.
/// </summary>
public partial class PublicLibraryViewModel : ObservableObject
{
    private readonly CloudLibraryManagementService _cloud;
    private readonly PublicLibraryWorkspaceStore _workspaceStore;
    private readonly ILogger _logger;

    public PublicLibraryViewModel(CloudLibraryManagementService cloud, PublicLibraryWorkspaceStore workspaceStore, ILogger logger)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _workspaceStore = workspaceStore ?? throw new ArgumentNullException(nameof(workspaceStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public ObservableCollection<PublicLibrarySourceItem> Sources { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReloadCommand), nameof(CheckCloudUpdatesCommand), nameof(DownloadCommand), nameof(OpenMaintenanceCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>The folder holding the local library and the cloud copies.</summary>
    [ObservableProperty]
    private string _workspaceDirectory = string.Empty;

    /// <summary>The editor of the open maintenance window; null while none is open.</summary>
    public ResourceManagerViewModel? WorkspaceEditor { get; private set; }

    /// <summary>Set by the view: the window that owns the editor's dialogs.</summary>
    public Func<Window?>? MaintenanceWindowOwner { get; set; }

    /// <summary>Raised when WorkspaceEditor should be shown in a maintenance window.</summary>
    public event EventHandler? MaintenanceRequested;

    /// <summary>Raised when the open maintenance window may close without asking again.</summary>
    public event EventHandler? MaintenanceClosing;

    public bool CanAccessCloud => _cloud.CanAccessCloudService;

    /// <summary>
    /// True when nothing is being edited, or the editor agreed to close; then the maintenance
    /// window is asked to close.
    /// </summary>
    public async Task<bool> CanLeaveWorkspaceAsync()
    {
        var editor = WorkspaceEditor;
        if (editor is null) return true;
        if (!await editor.CanCloseAsync()) return false;
        MaintenanceClosing?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Called by the view once the maintenance window of <paramref name="editor"/> has closed.</summary>
    public void MaintenanceWindowClosed(ResourceManagerViewModel editor)
    {
        if (!ReferenceEquals(editor, WorkspaceEditor)) return;
        WorkspaceEditor = null;
        OnPropertyChanged(nameof(WorkspaceEditor));
        editor.Dispose();
        LoadLocalState();
    }

    private bool CanRun() => !IsBusy;

    /// <summary>Reads the local state; nothing goes to the server.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private void Reload() => LoadLocalState();

    /// <summary>Reads the server's library list and each library's newest version.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task CheckCloudUpdatesAsync()
    {
        if (!_cloud.CanAccessCloudService)
        {
            StatusMessage = "当前登录方式不能访问云端公共库，请使用邮箱账号登录。";
            return;
        }

        await RunAsync("正在检查云端更新…", async () =>
        {
            var state = await _cloud.RefreshSpacesAsync();
            ShowState(state);
            StatusMessage = "已检查云端更新。";
        });
    }

    /// <summary>
    /// Downloads the newest cloud version of a library. Local changes that the download would
    /// replace are listed first, and on confirmation kept in a backup copy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task DownloadAsync(PublicLibrarySourceItem? item)
    {
        if (item is null || !item.IsCloud) return;
        await RunAsync("正在下载“" + item.DisplayName + "”…", async () =>
        {
            // A first download has no local copy to compare with.
            var plan = Directory.Exists(item.WorkingCopyPath)
                ? await _cloud.PreviewDownloadOverwriteAsync(item.LibrarySpaceId, item.WorkingCopyPath)
                : null;
            if (plan is not null && (plan.Changes.Changes.Count > 0 || plan.Changes.ValidationErrors.Count > 0))
            {
                var confirmation = new PublicLibraryDownloadConfirmationWindow(new PublicLibraryDownloadImpactViewModel(item.DisplayName, plan))
                {
                    Owner = MaintenanceWindowOwner?.Invoke()
                };
                if (confirmation.ShowDialog() != true)
                {
                    StatusMessage = "已取消下载。";
                    return;
                }

                var restored = await _cloud.DownloadWithBackupAsync(plan);
                StatusMessage = $"已下载云端版本 {restored.Generation}，旧副本位于 {restored.PreviousCopyPath}。";
            }
            else
            {
                var refreshed = await _cloud.RefreshWorkingCopyAsync(item.LibrarySpaceId, item.WorkingCopyPath);
                StatusMessage = $"已更新到云端版本 {refreshed.Generation}：下载 {refreshed.DownloadedFileCount} 个文件，移除 {refreshed.RemovedFileCount} 个。";
            }

            LoadLocalState();
        });
    }

    /// <summary>Opens the maintenance editor on a library that has been read successfully.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task OpenMaintenanceAsync(PublicLibrarySourceItem? item)
    {
        if (item is null) return;
        if (WorkspaceEditor is not null)
        {
            MaintenanceRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!item.CanInspect)
        {
            StatusMessage = string.IsNullOrEmpty(item.InspectUnavailableReason) ? "请先下载资料。" : item.InspectUnavailableReason;
            return;
        }

        await RunAsync("正在读取“" + item.DisplayName + "”…", async () =>
        {
            var source = new ResourceEditorSource(item.IsCloud ? item.LibrarySpaceId : "local", item.DisplayName, item.WorkingCopyPath, item.IsCloud);
            var editor = new ResourceManagerViewModel(
                source,
                new ResourceEditorDialogs(() => MaintenanceWindowOwner?.Invoke()),
                (message, exception) => _logger.Warning(exception, "{Message}", message));
            // The editor lease comes first; taking it upgrades a schema-1 local library before it is read.
            if (!editor.TryAcquireEditor())
            {
                StatusMessage = editor.ErrorMessage;
                editor.Dispose();
                return;
            }

            if (!await editor.ReloadAsync())
            {
                editor.Dispose();
                StatusMessage = "资料读取失败，请检查本机资料后重试。";
                return;
            }

            WorkspaceEditor = editor;
            OnPropertyChanged(nameof(WorkspaceEditor));
            StatusMessage = string.Empty;
            MaintenanceRequested?.Invoke(this, EventArgs.Empty);
        });
    }

    [RelayCommand]
    private void OpenFolder(PublicLibrarySourceItem? item)
    {
        if (item is null || !Directory.Exists(item.WorkingCopyPath)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = item.WorkingCopyPath, UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "打开公共库目录失败: {Path}", item.WorkingCopyPath);
            StatusMessage = "无法打开目录：" + ex.Message;
        }
    }

    private void LoadLocalState()
    {
        try
        {
            ShowState(_cloud.LoadState());
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "读取本机公共库登记失败");
            StatusMessage = "读取本机公共库失败：" + ex.Message;
        }
    }

    private void ShowState(CloudLibraryClientState state)
    {
        WorkspaceDirectory = _workspaceStore.GetRootPath();
        Sources.Clear();
        var localPath = _workspaceStore.GetLocalPath();
        var hasLocal = Directory.Exists(localPath);
        Sources.Add(new PublicLibrarySourceItem
        {
            SourceKind = CloudLibrarySourceKind.Local,
            DisplayName = "本地库",
            TypeLabel = "本地库",
            WorkingCopyPath = localPath,
            WorkingCopyPathDisplay = localPath,
            IsReady = hasLocal,
            CanOpenFolder = hasLocal,
            CanInspect = hasLocal,
            InspectUnavailableReason = hasLocal ? string.Empty : "本地库目录不存在。"
        });

        var canAccessCloud = _cloud.CanAccessCloudService;
        foreach (var space in state.Spaces)
        {
            var exists = Directory.Exists(space.WorkingCopyPath);
            var downloaded = exists && space.LastSynchronizedGeneration.HasValue;
            var behind = space.LastKnownCloudGeneration > space.LastSynchronizedGeneration;
            Sources.Add(new PublicLibrarySourceItem
            {
                SourceKind = CloudLibrarySourceKind.Cloud,
                LibrarySpaceId = space.Id,
                DisplayName = space.DisplayName,
                TypeLabel = "云端副本",
                WorkingCopyPath = space.WorkingCopyPath,
                WorkingCopyPathDisplay = space.WorkingCopyPath,
                HasDownloadedCopy = downloaded,
                IsReady = downloaded,
                CanOpenFolder = exists,
                CanInspect = downloaded,
                CanRefresh = canAccessCloud,
                CanPublish = space.CanPublish,
                InspectUnavailableReason = downloaded ? string.Empty : "请先下载资料。",
                SyncDetail = space.LastSynchronizedAtUtc is { } synced
                    ? $"本机版本 {space.LastSynchronizedGeneration}，下载于 {synced.ToLocalTime():yyyy-MM-dd HH:mm}"
                    : "尚未下载",
                VersionSummary = space.LastKnownCloudGeneration is { } cloudGeneration
                    ? behind ? $"云端有新版本 {cloudGeneration}" : $"云端版本 {cloudGeneration}"
                    : "云端版本未检查",
                VersionCheckDetail = space.LastCloudVersionCheckFailed
                    ? "上次检查云端版本失败。"
                    : space.LastCloudVersionCheckAtUtc is { } checkedAt ? $"检查于 {checkedAt.ToLocalTime():yyyy-MM-dd HH:mm}" : string.Empty
            });
        }
    }

    private async Task RunAsync(string busyMessage, Func<Task> action)
    {
        IsBusy = true;
        StatusMessage = busyMessage;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "公共库操作失败");
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
