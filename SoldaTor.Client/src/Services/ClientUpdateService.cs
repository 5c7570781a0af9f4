/*
 * Checks the selected release channel for a newer client build, can download and verify its MSI
 * package in the background, and starts a separate update host process that installs the package
 * after the client exits. A check downloads and validates a release descriptor, then builds a
 * TargetRelease keyed by channel, version and the package and manifest hashes. It publishes
 * snapshots through StatusChanged, and a preparation task for that key may later record a
 * ReadyUpdate. Applying runs as one exclusive action that may prompt the user, waits for
 * preparation and for CAD to close, writes request files into a per-operation directory, and waits
 * for the host's ready event. Shared status sits under StatusSyncRoot and retry state under
 * RetrySyncRoot, while _currentTarget and _readyUpdate are volatile references rechecked after
 * each await.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SoldaTor.Client.Models;
using SoldaTor.Client.Utils;
using SoldaTor.Client.Views;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;

namespace SoldaTor.Client.Services;

internal static class ClientUpdateService
{
    private const string UpdateTitle = "闪电围护更新";
    private const string HostDirectoryName = "UpdateHost";
    private const string HostExecutableName = "SoldaTor.UpdateHost.exe";
    /// <summary>
    /// Upper bound on the release descriptor body. It is checked against the Content-Length header
    /// and again against the bytes actually read, so a missing header still cannot let a larger
    /// body through.
    /// </summary>
    private const int MaxReleaseDescriptorBytes = 1024 * 1024;
    /// <summary>
    /// How long the handoff waits for the host's ready event before it kills the host and throws.
    /// The thrown message states the same 15 seconds, so change both together.
    /// </summary>
    private static readonly TimeSpan HostReadyTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Operation directories last written more than this long ago are deleted whole, whether or not
    /// they hold a successful result.
    /// </summary>
    private static readonly TimeSpan OperationRetention = TimeSpan.FromDays(7);
    private static readonly TimeSpan CleanupRetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Startup cleanup makes up to 5 passes over undeletable directories. The 1 second delay falls
    /// only between passes, so there are at most 4 waits.
    /// </summary>
    private const int CleanupAttemptCount = 5;
    /// <summary>
    /// Throttle window handed to the state store for automatic checks. A periodic tick inside this
    /// window is skipped unless a pending background prefetch needs resuming.
    /// </summary>
    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Allows one check at a time. Periodic automatic checks try it without waiting and give up if
    /// it is busy; manual, retry and preparation checks wait for it.
    /// </summary>
    private static readonly SemaphoreSlim CheckGate = new(1, 1);
    /// <summary>
    /// Serializes package downloads, so at most one PrefetchPackageAsync proceeds past its gate at
    /// once, even when preparations for different keys overlap.
    /// </summary>
    private static readonly SemaphoreSlim PackageDownloadGate = new(1, 1);
    private static readonly PackagePreparationCoordinator PackagePreparations = new();
    /// <summary>
    /// Cancelled once by ShutdownBackgroundWork. Descriptor requests, CheckGate waits, the periodic
    /// loop and every preparation check observe it, so no new update work starts after shutdown.
    /// </summary>
    private static readonly CancellationTokenSource BackgroundDownloadShutdown = new();
    private static readonly HttpClient HttpClient = CreateHttpClient();
    private static readonly VerifiedDownloadEngine VerifiedDownloader = new(null, null, null);
    private static readonly VerifiedPackageCache PackageCache = VerifiedPackageCache.CreateDefault();
    private static readonly ClientUpdateStateStore UpdateStateStore = ClientUpdateStateStore.CreateDefault();
    private static readonly ClientUpdateChannelStore UpdateChannelStore = ClientUpdateChannelStore.CreateDefault();
    private static readonly TimeSpan PeriodicCheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan InitialCheckDelay = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Backoff delays for in-process retries after a failed background check or prefetch. The first
    /// retry waits 5 minutes and the second waits 15. After that nothing is scheduled until the
    /// counter is reset.
    /// </summary>
    private static readonly TimeSpan[] InProcessRetryBackoffs = [TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)];
    private static readonly object PeriodicCheckGate = new();
    private static readonly object RetrySyncRoot = new();
    private static readonly object StatusSyncRoot = new();
    private static ClientUpdateStatus _currentStatus = ClientUpdateStatus.Unknown;
    private static string? _currentLatestVersion;
    private static bool _isChecking;
    private static bool _isApplying;
    private static VerifiedDownloadProgress? _preparationProgress;
    private static ClientUpdateIssue? _currentIssue;
    /// <summary>
    /// Set to 1 by Interlocked while a handoff runs. It stays 1 after a completed handoff, so only
    /// one host can be launched per process.
    /// </summary>
    private static int _handoffStarted;
    /// <summary>
    /// Makes StartupCleanup run at most once per process.
    /// </summary>
    private static int _cleanupStarted;
    /// <summary>
    /// Incremented on every channel change. Checks capture it at start and drop their results when
    /// it has moved, so a reply for an old channel never overwrites state for the new one.
    /// </summary>
    private static int _channelRevision;
    /// <summary>
    /// Index into InProcessRetryBackoffs for the next scheduled retry.
    /// </summary>
    private static int _inProcessRetryCount;
    /// <summary>
    /// Non-null while a retry is waiting. A second failure during that wait only updates
    /// _pendingRetryTrigger.
    /// </summary>
    private static CancellationTokenSource? _inProcessRetryCts;
    private static UpdateCheckTrigger _pendingRetryTrigger;
    /// <summary>
    /// Read once into a local wherever it is used, because checks, preparations and the UI replace
    /// these references without a shared lock.
    /// </summary>
    private static volatile TargetRelease? _currentTarget;
    private static volatile ReadyUpdate? _readyUpdate;
    private static Task? _periodicCheckTask;
    private static CancellationTokenSource? _periodicCheckCts;

    public static event Action<ClientUpdatePresentation>? StatusChanged;
    public static event Action<string?>? ReadyTrayNotificationRequested;

    /// <summary>
    /// 当前客户端配置的发布通道。
    /// </summary>
    public static string SelectedChannel => UpdateChannelStore.GetSelectedChannel();

    /// <summary>
    /// 当前后台静默下载/准备开关状态。
    /// </summary>
    public static bool BackgroundDownloadEnabled => UpdateStateStore.GetBackgroundDownloadEnabled();

    /// <summary>
    /// 获取当前更新状态。
    /// </summary>
    public static ClientUpdatePresentation GetCurrentStatus()
    {
        // Takes the snapshot under the lock so that status, version, flags, progress and issue
        // come from one consistent state. The ready version is reported only when the ready update
        // matches the current target's channel and package key.
        lock (StatusSyncRoot)
        {
            var target = _currentTarget;
            return new ClientUpdatePresentation(
                _currentStatus, _currentLatestVersion, GetCurrentReadyUpdate()?.Version, _isChecking, _isApplying,
                target?.Release.Descriptor.ChangelogUrl, target?.Release.Descriptor.Mandatory ?? false,
                _preparationProgress, _currentIssue
            );
        }
    }

    /// <summary>
    /// 当前可见更新目标是否已经就绪且处在跳过或稍后提醒窗口内。
    /// 此判断只使用客户端时钟；强制更新始终不受抑制状态影响。
    /// </summary>
    public static bool IsReadyPromptSuppressed(string channel, string targetVersion)
    {
        // Reads _readyUpdate once. The channel must match exactly and the version matches
        // case-insensitively. A mandatory ready update returns false before the state store is
        // consulted.
        var ready = _readyUpdate;
        return ready is not null
               && !ready.Release.Descriptor.Mandatory
               && string.Equals(ready.Channel, channel, StringComparison.Ordinal)
               && string.Equals(ready.Version, targetVersion, StringComparison.OrdinalIgnoreCase)
               && UpdateStateStore.ShouldSuppressPrompt(channel, targetVersion, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// 设置后台静默下载/准备开关状态。
    /// </summary>
    public static void SetBackgroundDownloadEnabled(bool enabled)
    {
        // Persists the switch first, so that a check started here, or queued on CheckGate, sees
        // the new value when it rechecks BackgroundDownloadEnabled.
        UpdateStateStore.SetBackgroundDownloadEnabled(enabled);
        if (enabled)
        {
            // Enabling starts a BackgroundPreparation check. That check never prompts, and it is
            // dropped if the switch is turned off before it acquires the gate.
            StartCheck(UpdateCheckTrigger.BackgroundPreparation);
        }
        else
        {
            // Disabling stops the running preparation and any waiting retry, and resets the
            // backoff counter.
            PackagePreparations.CancelActive();
            CancelInProcessRetry(resetCounter: true);
            var presentation = GetCurrentStatus();
            var target = _currentTarget;
            // When the UI was showing preparation or a preparation error, it falls back to
            // Available for the same version. Ready and other states are left as they are.
            if (target is not null
                && (presentation.IsPreparing || presentation.Issue?.Stage == ClientUpdateIssueStage.Preparation))
            {
                NotifyStatus(ClientUpdateStatus.Available, target.Version);
            }
        }
    }

    /// <summary>
    /// 选择更新通道。
    /// </summary>
    public static void SelectChannel(string channel)
    {
        // Saves the channel before bumping the revision. A check that rechecks the revision after
        // this point reads the new channel.
        UpdateChannelStore.SetSelectedChannel(channel);
        _channelRevision++;
        PackagePreparations.CancelActive();
        CancelInProcessRetry(resetCounter: true);
        // Forgets the target and the ready package of the old channel. Status returns to Unknown
        // until the next check reports.
        _currentTarget = null;
        _readyUpdate = null;
        NotifyStatus(ClientUpdateStatus.Unknown);
    }

    public static void ShutdownBackgroundWork()
    {
        // Cancelling the shared source also cancels the periodic loop through its linked token.
        // The explicit cancel below additionally covers a loop source replaced later.
        BackgroundDownloadShutdown.Cancel();
        PackagePreparations.CancelActive();
        CancelInProcessRetry(resetCounter: true);
        _periodicCheckCts?.Cancel();
    }

    public static void StartPeriodicChecks()
    {
        // The lock and the null check let only the first call start the loop; later calls return
        // immediately.
        lock (PeriodicCheckGate)
        {
            if (_periodicCheckTask is not null)
            {
                return;
            }

            _periodicCheckCts = CancellationTokenSource.CreateLinkedTokenSource(BackgroundDownloadShutdown.Token);
            var token = _periodicCheckCts.Token;
            // The loop ends through OperationCanceledException thrown by Task.Delay when shutdown
            // or the linked source is cancelled. Any other exception is logged and also ends the
            // loop for the rest of the process.
            _periodicCheckTask = Task.Run(async () =>
            {
                try
                {
                    // The first automatic check runs 60 seconds after start, then one runs every 6
                    // hours.
                    await Task.Delay(InitialCheckDelay, token).ConfigureAwait(false);
                    StartCheck(UpdateCheckTrigger.Automatic);
                    while (!token.IsCancellationRequested)
                    {
                        await Task.Delay(PeriodicCheckInterval, token).ConfigureAwait(false);
                        // Each periodic tick resets the retry counter, so every cycle gets the
                        // full 5- and 15-minute backoff sequence again.
                        CancelInProcessRetry(resetCounter: true);
                        StartCheck(UpdateCheckTrigger.Automatic);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "客户端后台周期性更新检查异常中断");
                }
            }, token);
        }
    }

    public static void ManualCheckUpdate() => StartCheck(UpdateCheckTrigger.Manual);

    public static async Task ApplyUpdateAsync(bool confirm)
    {
        // Marshals to the UI thread, because prompts and window state must be touched there. The
        // double await unwraps the Task returned from the dispatcher and then awaits the inner
        // update task.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            await await dispatcher.InvokeAsync(() => ApplyUpdateAsync(confirm));
            return;
        }

        var target = _currentTarget;
        var presentation = GetCurrentStatus();
        // With confirm the user is prompted, which needs the presentation's CanReview and
        // background download turned off. Without confirm the presentation must allow CanInstall.
        var canRun = confirm ? presentation.CanReview && !BackgroundDownloadEnabled : presentation.CanInstall;
        if (target is null || !canRun)
        {
            return;
        }

        await RunExclusiveUpdateActionAsync(target, GetInstalledVersion(), confirm);
    }

    private static async Task RunExclusiveUpdateActionAsync(
        TargetRelease target,
        Version installedVersion,
        bool confirm
    )
    {
        // A second action started while one is applying, or for a target that has since been
        // replaced, returns without doing anything.
        if (GetCurrentStatus().IsApplying || !IsCurrentTarget(target.Channel, target.PackageKey))
        {
            return;
        }

        // The flag is cleared in finally, so a failed handoff or a thrown prompt never leaves the
        // UI stuck in the applying state.
        SetApplying(true);
        try { await RunUpdateActionAsync(target, installedVersion, confirm); }
        finally { SetApplying(false); }
    }

    /// <summary>
    /// 运行更新动作：需要确认时询问用户；确认后启动交接。
    /// </summary>
    private static async Task RunUpdateActionAsync(
        TargetRelease target,
        Version installedVersion,
        bool confirm)
    {
        try
        {
            var release = target.Release.Descriptor;
            // Validates the stored descriptor again against the channel as resolved now. A changed
            // channel or policy then fails here and takes the handoff error path below.
            ValidateReleaseDescriptor(release, UpdateChannelResolver.Resolve(target.Channel));

            var backgroundEnabled = BackgroundDownloadEnabled;
            if (confirm)
            {
                var choice = ShowUpdatePrompt(
                    installedVersion.ToString(3), target.Version, release, target.Channel,
                    GetMatchingReadyUpdate(target.Channel, target.PackageKey) is not null, backgroundEnabled
                );
                // The modal prompt can stay open across a new check or a channel change, so the
                // choice is ignored if the target was replaced meanwhile.
                if (!IsCurrentTarget(target.Channel, target.PackageKey))
                {
                    return;
                }

                switch (choice)
                {
                    case UpdatePromptChoice.UpdateNow:
                        break;
                    case UpdatePromptChoice.RemindLater:
                        // Remind-later and skip only save the choice and republish status. The
                        // target remains, so the version can still be installed from the UI.
                        TrySaveState(() => UpdateStateStore.RemindLater(target.Channel, target.Version, DateTimeOffset.UtcNow));
                        PublishCurrentStatus();
                        return;
                    case UpdatePromptChoice.SkipVersion:
                        TrySaveState(() => UpdateStateStore.SkipVersion(target.Channel, target.Version));
                        PublishCurrentStatus();
                        return;
                    case UpdatePromptChoice.Exit:
                        // Exit closes the application only when App.TryLeavePublicLibraryAsync
                        // returns true; otherwise the client keeps running.
                        if (await App.TryLeavePublicLibraryAsync())
                        {
                            Application.Current?.Shutdown();
                        }

                        return;
                    default:
                        return;
                }
            }

            if (!IsCurrentTarget(target.Channel, target.PackageKey))
            {
                return;
            }

            // Clears any remind-later or skip record for this version, because the user is
            // installing it now.
            TrySaveState(() => UpdateStateStore.ClearForVersion(target.Channel, target.Version));
            // With background download on, installation needs the verified package. It waits for a
            // running preparation with the same key and stops if nothing is ready or running.
            if (backgroundEnabled && !await WaitForMatchingPackagePreparationAsync(target))
            {
                return;
            }

            if (!IsCurrentTarget(target.Channel, target.PackageKey))
            {
                return;
            }

            // Blocks while CAD processes are running. A refusal stops the action here and, for a
            // mandatory update, may exit the client.
            if (!await WaitForCadProcessesToExitAsync(release.Mandatory))
            {
                return;
            }

            // Rechecked after each wait, because preparation and the CAD dialog can take
            // arbitrarily long.
            if (!IsCurrentTarget(target.Channel, target.PackageKey))
            {
                Serilog.Log.Warning("更新目标已变更，取消本次交接");
                return;
            }

            await HandOffToUpdateHostAsync(target, installedVersion.ToString(3));
        }
        catch (Exception ex)
        {
            // A host that is already running is logged at information level, and every other
            // failure as an error. Both then set a Handoff issue on the current target.
            if (ex is UpdateAlreadyInProgressException)
            {
                Serilog.Log.Information(ex, "已有独立更新程序正在运行");
            }
            else
            {
                Serilog.Log.Error(ex, "启动更新程序失败");
            }

            if (!IsCurrentTarget(target.Channel, target.PackageKey))
            {
                return;
            }

            // Status goes back to Ready when the verified package still matches, otherwise to
            // Available, with the exception message as the Handoff issue.
            NotifyStatus(
                GetMatchingReadyUpdate(target.Channel, target.PackageKey) is null
                    ? ClientUpdateStatus.Available : ClientUpdateStatus.Ready,
                target.Version, new ClientUpdateIssue(ClientUpdateIssueStage.Handoff, ex.Message)
            );
            // The message box appears only when the main window is not a MainWindow; otherwise the
            // error travels only in the published status.
            if (Application.Current?.MainWindow is not MainWindow)
            {
                MessageBox.Show(
                    "无法启动更新程序。客户端仍可使用。\n\n" + ex.Message,
                    UpdateTitle, MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
        }
    }

    private static void SetApplying(bool value)
    {
        lock (StatusSyncRoot)
        {
            // Publishes only when the flag actually changes, so repeated calls do not raise extra
            // StatusChanged events.
            if (_isApplying == value)
            {
                return;
            }

            _isApplying = value;
        }

        PublishCurrentStatus();
    }

    public static void StartupCleanup()
    {
        // The first call flips the flag and starts cleanup on the thread pool; later calls return
        // immediately.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0)
        {
            return;
        }

        _ = Task.Run(CleanupUpdateOperationsAsync);
    }

    private static void StartCheck(UpdateCheckTrigger trigger, bool isRetry = false)
    {
        // Checks always start on the UI thread. Calls from other threads are queued with
        // BeginInvoke and do not wait for the check.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => StartCheck(trigger, isRetry));
            return;
        }

        // Fire-and-forget: the check handles its own exceptions and its own prompting.
        _ = CheckForUpdatesAsync(trigger, isRetry);
    }

    private static async Task CheckForUpdatesAsync(UpdateCheckTrigger trigger, bool isRetry)
    {
        var manual = trigger == UpdateCheckTrigger.Manual;
        // Only a periodic tick counts as an automatic check for gating and throttling. A retry
        // with the Automatic trigger waits for the gate like a manual check.
        var automaticCheck = trigger == UpdateCheckTrigger.Automatic && !isRetry;
        var channelRevision = _channelRevision;
        TargetRelease? promptTarget = null;
        Version? promptInstalledVersion = null;
        var gateAcquired = false;
        try
        {
            // A waiting check may run long after it was requested, so after acquiring the gate it
            // drops itself when the channel changed, or when a retry or preparation check finds
            // background download now off.
            if (!automaticCheck)
            {
                await CheckGate.WaitAsync(BackgroundDownloadShutdown.Token);
                gateAcquired = true;
                if (channelRevision != _channelRevision
                    || ((isRetry || trigger == UpdateCheckTrigger.BackgroundPreparation)
                        && !BackgroundDownloadEnabled))
                {
                    return;
                }
            }
            else if (!(gateAcquired = CheckGate.Wait(0)))
            {
                return;
            }

            Serilog.Log.Information("开始检查客户端更新，触发方式: {Trigger}", trigger);
            var channel = UpdateChannelResolver.Resolve(UpdateChannelStore.GetSelectedChannel());
            var checkStartedUtc = DateTimeOffset.UtcNow;
            // Throttled automatic checks still run when the store reports an unfinished prefetch
            // for this channel and background download is on, so an interrupted download resumes.
            if (automaticCheck && !UpdateStateStore.ShouldRunAutomaticCheck(
                    channel.Channel, checkStartedUtc, AutomaticCheckInterval
                ))
            {
                var backgroundEnabled = UpdateStateStore.GetBackgroundDownloadEnabled();
                var hasPendingPrefetch = backgroundEnabled
                                         && UpdateStateStore.ShouldResumePendingPrefetch(
                                             channel.Channel, checkStartedUtc
                                         );
                if (!hasPendingPrefetch)
                {
                    Serilog.Log.Information(
                        "跳过节流窗口内的自动更新检查，通道: {Channel}", channel.Channel
                    );
                    return;
                }

                Serilog.Log.Information(
                    "检测到未完成的后台预取任务，绕过检查节流恢复续传，通道: {Channel}", channel.Channel
                );
            }

            // Also sets _isChecking, which the finally block clears and republishes whatever path
            // the check takes.
            NotifyStatus(ClientUpdateStatus.Checking);
            if (automaticCheck)
            {
                // The attempt is recorded before the request, so a failing server still counts
                // against the throttle window.
                TrySaveState(() => UpdateStateStore.MarkAutomaticCheckAttempt(channel.Channel, checkStartedUtc));
            }

            var fetchedRelease = await DownloadReleaseDescriptorAsync(channel);
            // Drops the result if the channel changed or shutdown began while the descriptor was
            // downloading.
            if (channelRevision != _channelRevision || BackgroundDownloadShutdown.IsCancellationRequested)
            {
                return;
            }

            var release = fetchedRelease.Descriptor;
            var installedVersion = GetInstalledVersion();
            // Validation errors throw InvalidDataException, which ends up in the general catch
            // below and sets the Check issue.
            var latestVersion = ValidateReleaseDescriptor(release, channel);
            var normalizedTargetVersion = latestVersion.ToString(3);

            // When the release is not newer, every preparation, ready package, pending prefetch
            // record and retry for the channel is cleared before reporting UpToDate.
            if (!ClientUpdateVersion.IsNewerThan(latestVersion, installedVersion))
            {
                Serilog.Log.Information(
                    "客户端已是最新版本: {InstalledVersion}", installedVersion.ToString(3)
                );
                PackagePreparations.CancelActive();
                _currentTarget = null;
                _readyUpdate = null;
                TrySaveState(() => UpdateStateStore.ClearPendingPrefetch(channel.Channel));
                CancelInProcessRetry(resetCounter: true);
                NotifyStatus(ClientUpdateStatus.UpToDate);
                return;
            }

            // The key identifies the exact package, for example channel stable and version 1.2.3
            // joined with the MSI and manifest hashes by '|'. A re-published build with the same
            // version but new hashes therefore gets a new key.
            var packageKey = BuildPackagePreparationKey(
                release, channel.Channel, normalizedTargetVersion
            );
            var target = new TargetRelease(
                fetchedRelease, channel.Channel, normalizedTargetVersion, packageKey
            );
            // A different key makes the old preparation and progress obsolete. A retry keeps its
            // counter, so the next failure uses the next backoff instead of restarting at 5
            // minutes.
            if (!string.Equals(_currentTarget?.PackageKey, packageKey, StringComparison.Ordinal))
            {
                PackagePreparations.CancelActive();
                CancelInProcessRetry(resetCounter: !isRetry);
                lock (StatusSyncRoot) { _preparationProgress = null; }
            }

            _currentTarget = target;
            var ready = _readyUpdate;
            // A ready package recorded for another channel or key no longer applies and is
            // forgotten.
            if (ready is not null
                && (!string.Equals(ready.Channel, channel.Channel, StringComparison.Ordinal)
                    || !string.Equals(ready.PackageKey, packageKey, StringComparison.Ordinal)))
            {
                _readyUpdate = ready = null;
            }
            var msiPackage = release.Packages.FirstOrDefault(candidate =>
                string.Equals(candidate.Kind, "msi", StringComparison.Ordinal));
            var backgroundEnabledForCheck = BackgroundDownloadEnabled;
            // Probes the verified package cache only when nothing is ready and background download
            // is off; with it on, the preparation task does its own cache lookup. TryGet runs on
            // the thread pool to keep the UI thread free.
            var cachedPackageReady = ready is null && msiPackage is not null && !backgroundEnabledForCheck;
            if (cachedPackageReady)
            {
                cachedPackageReady = await Task.Run(() => PackageCache.TryGet(release, msiPackage!, out _));
            }

            // Rechecked after the cache probe, because the target or channel can change during the
            // await.
            if (channelRevision != _channelRevision
                || BackgroundDownloadShutdown.IsCancellationRequested
                || !IsCurrentTarget(channel.Channel, packageKey))
            {
                return;
            }

            var alreadyReady = cachedPackageReady
                               || GetMatchingReadyUpdate(channel.Channel, packageKey) is not null;
            var preparationActive = !alreadyReady
                                    && PackagePreparations.TryGetActive(packageKey, out _);

            Serilog.Log.Information(
                "检测到客户端更新: {InstalledVersion} -> {TargetVersion}, 强制更新: {Mandatory}, 已就绪: {IsReady}",
                installedVersion.ToString(3), normalizedTargetVersion, release.Mandatory, alreadyReady
            );

            // Status selection: background on and not ready starts or reuses a preparation and
            // shows Preparing. Otherwise a ready package shows Ready, a running preparation shows
            // Preparing, and everything else shows Available. Only the first manual attempt may
            // bypass the store's prefetch budget.
            if (BackgroundDownloadEnabled && !alreadyReady)
            {
                NotifyStatus(ClientUpdateStatus.Preparing, normalizedTargetVersion);
                _ = GetOrStartPackagePreparation(release, channel.Channel, normalizedTargetVersion,
                    allowImmediateRetry: manual && !isRetry);
            }
            else if (alreadyReady)
            {
                // Manual checks and mandatory releases suppress the tray notice: a manual check
                // already shows the result, and a mandatory release goes on to the prompt below.
                PublishReady(channel.Channel, normalizedTargetVersion, packageKey, suppressTrayNotification: manual || release.Mandatory);
            }
            else if (preparationActive)
            {
                NotifyStatus(ClientUpdateStatus.Preparing, normalizedTargetVersion);
            }
            else
            {
                NotifyStatus(ClientUpdateStatus.Available, normalizedTargetVersion);
            }

            // Decides whether to prompt. A preparation check never prompts. A non-mandatory
            // release prompts only on an automatic check with background off, unless skipped or
            // deferred. A mandatory release always reaches the prompt.
            if (trigger == UpdateCheckTrigger.BackgroundPreparation
                || (release.Mandatory == false && (manual || BackgroundDownloadEnabled)))
            {
                return;
            }

            if (!release.Mandatory
                && UpdateStateStore.ShouldSuppressPrompt(
                    channel.Channel, normalizedTargetVersion, DateTimeOffset.UtcNow
                ))
            {
                return;
            }

            // The prompt is only recorded here and shown after finally has released CheckGate, so
            // an open dialog does not block later checks.
            promptTarget = target;
            promptInstalledVersion = installedVersion;
        }
        catch (OperationCanceledException) when (BackgroundDownloadShutdown.IsCancellationRequested)
        {
            Serilog.Log.Information("应用退出，取消客户端更新检查");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "读取或校验更新发布描述失败");
            // Failures that belong to an old channel are not reported.
            if (channelRevision != _channelRevision)
            {
                return;
            }

            var ready = GetCurrentReadyUpdate();
            var target = _currentTarget;
            var preparationActive = target is not null
                                    && PackagePreparations.TryGetActive(target.PackageKey, out _);
            // The HttpClient timeout surfaces as an OperationCanceledException without shutdown,
            // and is shown as a timeout message rather than the raw exception text.
            var issue = new ClientUpdateIssue(
                ClientUpdateIssueStage.Check,
                ex is OperationCanceledException ? "读取更新信息超时，请稍后重试。" : ex.Message
            );
            // A failed check does not hide progress already made: a ready package stays Ready and
            // a running preparation stays Preparing, each with the Check issue attached. Only
            // otherwise does status become Failed.
            if (ready is not null)
            {
                NotifyStatus(ClientUpdateStatus.Ready, ready.Version, issue);
            }
            else if (preparationActive)
            {
                NotifyStatus(ClientUpdateStatus.Preparing, target!.Version, issue);
            }
            else
            {
                NotifyStatus(ClientUpdateStatus.Failed, issue: issue);
            }
            // Only non-manual checks with background download on schedule a backoff retry; a
            // manual failure is left to the user.
            if (!manual && UpdateStateStore.GetBackgroundDownloadEnabled())
            {
                ScheduleInProcessRetry(SelectedChannel, trigger);
            }
        }
        finally
        {
            // Only the holder of the gate resets _isChecking. It publishes only when the flag was
            // set, which covers checks that returned before calling NotifyStatus.
            if (gateAcquired)
            {
                bool statusWasChecking;
                lock (StatusSyncRoot)
                {
                    statusWasChecking = _isChecking;
                    _isChecking = false;
                }

                CheckGate.Release();
                if (statusWasChecking)
                {
                    PublishCurrentStatus();
                }
            }
        }

        // The prompt runs after the gate is released and outside the try block, so an exception it
        // raises is not reported as a check failure.
        if (promptTarget is not null && promptInstalledVersion is not null)
        {
            await RunExclusiveUpdateActionAsync(
                promptTarget, promptInstalledVersion, confirm: true);
        }
    }

    private static async Task<DownloadedRelease> DownloadReleaseDescriptorAsync(UpdateChannelSelection channel)
    {
        // The configured release URL must be an HTTPS address on the default port, with no
        // credentials, query or fragment.
        var requestUri = RequireHttpsUri(channel.ReleaseUrl!, "更新描述地址");
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        // no-cache asks intermediaries to revalidate, so a cached older descriptor does not hide a
        // new release.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await HttpClient.SendAsync(
            request, HttpCompletionOption.ResponseContentRead, BackgroundDownloadShutdown.Token);
        response.EnsureSuccessStatusCode();
        // HttpClient follows redirects, so the final request URI is checked as well; a redirect to
        // plain HTTP is rejected.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !string.Equals(finalUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新描述地址重定向到了非 HTTPS 地址。");
        }

        var contentLength = response.Content.Headers.ContentLength;
        // A missing Content-Length passes this test (null matches neither case) and is limited by
        // the bounded read below. Zero or a declared size over 1 MiB fails immediately.
        if (contentLength is <= 0 or > MaxReleaseDescriptorBytes)
        {
            throw new InvalidDataException("更新描述文件大小无效。");
        }

        using var responseStream = await response.Content.ReadAsStreamAsync();
        // Reading stops at the same limit, so a body larger than declared still cannot exceed 1
        // MiB.
        var responseBytes = await BoundedStreamReader.ReadAllBytesAsync(
            responseStream, MaxReleaseDescriptorBytes, default);
        if (responseBytes.Length is 0 or > MaxReleaseDescriptorBytes)
        {
            throw new InvalidDataException("更新描述文件为空或超出大小限制。");
        }
        var descriptor = UpdateJsonSerializer.Deserialize<UpdateReleaseDescriptor>(responseBytes);
        // The raw bytes are kept, because the handoff writes and hashes exactly these bytes for
        // the host.
        return new DownloadedRelease(descriptor, responseBytes);
    }

    private static Version ValidateReleaseDescriptor(
        UpdateReleaseDescriptor release,
        UpdateChannelSelection channel
    )
    {
        // Only schema 3 descriptors are accepted, and the descriptor's channel must equal the
        // requested channel exactly.
        if (release.SchemaVersion != 3)
        {
            throw new InvalidDataException("不支持的更新描述版本: " + release.SchemaVersion);
        }
        if (!string.Equals(release.Channel, channel.Channel, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新通道无效: " + release.Channel);
        }
        if (!ClientUpdateVersion.TryParse(release.Version, out var latestVersion))
        {
            throw new InvalidDataException("更新版本号无效: " + release.Version);
        }

        // The publish time must parse as a UTC timestamp; its value is not used further.
        if (!DateTimeOffset.TryParse(
                release.PublishedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out _
            ))
        {
            throw new InvalidDataException("更新发布时间无效。");
        }

        // The changelog must be the changelog.html asset for this channel and version on the R2
        // host defined by UpdateSourcePolicy.
        if (!UpdateSourcePolicy.MatchesReleaseAssetUri(release.ChangelogUrl, UpdateSourcePolicy.R2Host,
                release.Channel, release.Version, "changelog.html"))
        {
            throw new InvalidDataException("更新日志地址与 R2 发布通道或版本不符。");
        }

        if (release.Packages is null || release.Packages.Count == 0)
        {
            throw new InvalidDataException("更新描述中没有可用的安装包。");
        }

        if (release.Packages.Any(package => package is null))
        {
            throw new InvalidDataException("更新描述包含空的安装包项。");
        }

        // Exactly one MSI is required. BuildPackagePreparationKey and the cache probe depend on
        // this, because Single throws with zero or several MSI entries.
        if (release.Packages.Where(package =>
                string.Equals(package.Kind, "msi", StringComparison.Ordinal)).ToList().Count != 1)
        {
            throw new InvalidDataException("更新描述必须且只能包含一个完整 MSI 安装包。");
        }

        // Every package, MSI and delta alike, must pass the source, manifest and hash rules; one
        // bad entry rejects the whole release.
        foreach (var package in release.Packages)
        {
            ValidatePackage(package, release.Channel, release.Version);
        }

        return latestVersion;
    }

    private static void ValidatePackage(
        UpdatePackageDescriptor package,
        string channel,
        string version
    )
    {
        // Only the kinds "msi" and "delta-v1" are accepted, compared case-sensitively.
        var isMsi = string.Equals(package.Kind, "msi", StringComparison.Ordinal);
        var isDelta = string.Equals(
            package.Kind, "delta-v1", StringComparison.Ordinal
        );

        if (!isMsi && !isDelta)
        {
            throw new InvalidDataException("不支持的更新包类型: " + package.Kind);
        }

        // A delta package must name a parseable version it applies on top of.
        if (isDelta && !ClientUpdateVersion.TryParse(package.FromVersion, out _))
        {
            throw new InvalidDataException("增量更新包缺少有效的来源版本。");
        }

        if (package.Size <= 0)
        {
            throw new InvalidDataException(package.Kind + " 更新包大小无效。");
        }

        // Download sources must match the channel and version as UpdateSourcePolicy expects; the
        // message says R2 first, then Worker, for the same file.
        if (!UpdateSourcePolicy.MatchesPackageSources(package, channel, version))
        {
            throw new InvalidDataException("更新包必须按顺序提供同一文件的 R2 和 Worker 自动下载地址。");
        }

        // The manifest URL must end in the installer manifest name built from the version, for
        // example …_v1.2.3.manifest.json for version 1.2.3.
        if (!UpdateSourcePolicy.MatchesReleaseAssetUri(package.InstallManifestUrl, UpdateSourcePolicy.R2Host, channel, version,
                "LightningCAD_Installer_v" + version + ".manifest.json"))
        {
            throw new InvalidDataException("安装清单地址与 R2 发布通道或版本不符。");
        }

        // Both the package hash and the manifest hash must be 64 hexadecimal characters.
        RequireSha256(package.Sha256, package.Kind + " 更新包哈希");
        RequireSha256(package.InstallManifestSha256, package.Kind + " 安装清单哈希");
    }

    private static UpdatePromptChoice ShowUpdatePrompt(
        string installedVersion,
        string targetVersion,
        UpdateReleaseDescriptor release,
        string channel,
        bool isPackageReady,
        bool prepareInClient
    )
    {
        // isPackageReady and prepareInClient let the window show whether the package is already
        // verified and whether preparation happens inside the client.
        var prompt = new UpdatePromptWindow(
            installedVersion,
            targetVersion,
            release.ChangelogUrl,
            release.Mandatory,
            channel,
            isPackageReady,
            prepareInClient
        );
        // The dialog result is not used; the choice is read from the window after it closes.
        ShowUpdateDialog(prompt);
        return prompt.Choice;
    }

    private static bool? ShowUpdateDialog(Window window)
    {
        // The dialog is owned by the main window only when that window is loaded and visible, for
        // example not while the client sits hidden in the tray.
        if (Application.Current?.MainWindow is { IsLoaded: true, IsVisible: true } owner)
        {
            window.Owner = owner;
        }

        return OwnedWindowFocus.ShowDialog(window);
    }

    private static async Task<bool> WaitForCadProcessesToExitAsync(bool mandatory)
    {
        // Shows the block dialog again after every confirmation until no CAD process is found. Any
        // result other than true cancels the update.
        while (CadInstancesService.IsCadRunning())
        {
            var result = ShowUpdateDialog(new UpdateCadBlockWindow(mandatory));
            if (result != true)
            {
                // Cancelling a mandatory update attempts to exit the client; cancelling an
                // optional one just returns false.
                var exit = mandatory && await App.TryLeavePublicLibraryAsync();
                if (exit)
                {
                    Application.Current?.Shutdown();
                }

                return false;
            }
        }

        return true;
    }

    private static async Task HandOffToUpdateHostAsync(TargetRelease target, string installedVersion)
    {
        var downloadedRelease = target.Release;
        var application = Application.Current
                          ?? throw new InvalidOperationException("无法获取客户端应用程序实例。");
        // Leaving the public library must succeed before the handoff flag is claimed. A refusal
        // returns quietly without error status.
        if (!await App.TryLeavePublicLibraryAsync())
        {
            return;
        }
        // Only one handoff may run at a time; a concurrent attempt throws and takes the caller's
        // failure path.
        if (Interlocked.CompareExchange(ref _handoffStarted, 1, 0) != 0)
        {
            throw new InvalidOperationException("更新程序已经启动。");
        }

        string? operationDirectory = null;
        Process? hostProcess = null;
        var hostStarted = false;
        var handoffCompleted = false;
        var hostAlreadyRunning = false;
        var owner = application.MainWindow;
        var ownerWasEnabled = owner?.IsEnabled == true;
        try
        {
            // If another host instance is already running, the handoff stops before it creates any
            // files.
            if (UpdateHostInstanceProbe.IsAnotherHostRunning())
            {
                throw new UpdateAlreadyInProgressException();
            }

            NotifyStatus(ClientUpdateStatus.InProgress, target.Version);
            if (owner is not null)
            {
                // The main window is disabled during the handoff and restored in finally unless
                // the client is shutting down for the host.
                owner.IsEnabled = false;
            }

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var sourceHostDirectory = Path.Combine(baseDirectory, HostDirectoryName);
            var sourceHostExecutablePath = Path.Combine(sourceHostDirectory, HostExecutableName);
            if (!File.Exists(sourceHostExecutablePath))
            {
                throw new FileNotFoundException(
                    "未找到独立更新程序。",
                    sourceHostExecutablePath
                );
            }

            // The GUID in "N" form names the operation directory. Startup cleanup only considers
            // directories whose names parse as GUIDs.
            var operationId = Guid.NewGuid().ToString("N");
            operationDirectory = Path.Combine(UpdateStateStore.UpdatesRoot, operationId);
            var hostDirectory = Path.Combine(operationDirectory, "host");
            Directory.CreateDirectory(operationDirectory);
            // The host runs from its copy under the operation directory, not from the UpdateHost
            // folder in the application directory.
            CopyDirectory(sourceHostDirectory, hostDirectory);

            var releasePath = Path.Combine(operationDirectory, "release.json");
            // CreateNew fails if the file exists, and the flush reaches the disk before the host
            // starts reading.
            WriteNewFileAndFlush(releasePath, downloadedRelease.RawBytes);

            using var currentProcess = Process.GetCurrentProcess();
            var clientExecutablePath = GetCurrentExecutablePath(currentProcess);
            var readyEventName = UpdateContractConstants.BuildReadyEventName(operationId);
            // The descriptor hash lets the host verify release.json. The process id together with
            // the start time identifies this exact client instance, even if the id is reused
            // later.
            var applyRequest = new UpdateApplyRequest
            {
                SchemaVersion = 1,
                OperationId = operationId,
                SourceVersion = installedVersion,
                ReleaseDescriptorPath = releasePath,
                ReleaseDescriptorSha256 = ComputeSha256(downloadedRelease.RawBytes),
                ClientProcessId = currentProcess.Id,
                ClientProcessStartTimeUtcTicks = currentProcess.StartTime.ToUniversalTime().Ticks,
                ClientExecutablePath = clientExecutablePath,
                ReadyEventName = readyEventName,
                RestartPolicy = "restart-on-success"
            };
            var requestPath = Path.Combine(operationDirectory, "request.json");
            WriteNewFileAndFlush(requestPath, UpdateJsonSerializer.Serialize(applyRequest));

            var hostExecutablePath = Path.Combine(hostDirectory, HostExecutableName);
            if (!File.Exists(hostExecutablePath))
            {
                throw new FileNotFoundException("复制独立更新程序失败。", hostExecutablePath);
            }
            
            // Creates the named ready event before the host starts, so the host can open it. An
            // existing event with that name is treated as a collision and aborts the handoff.
            using var readyEvent = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                readyEventName,
                out var createdNew
            );
            if (!createdNew)
            {
                throw new InvalidOperationException("更新交接事件名称发生冲突。");
            }
            // The request path is quoted and passed as the only argument; QuoteArgument rejects
            // paths that contain a double quote.
            hostProcess = Process.Start(
                new ProcessStartInfo
                {
                    FileName = hostExecutablePath,
                    Arguments = "apply --request " + QuoteArgument(requestPath),
                    WorkingDirectory = hostDirectory,
                    UseShellExecute = false
                }
            );
            if (hostProcess is null)
            {
                throw new InvalidOperationException("无法启动独立更新程序。");
            }

            hostStarted = true;
            Serilog.Log.Information("等待独立更新程序接管，操作 ID: {OperationId}", operationId);
            var ready = await WaitForHostReadyAsync(readyEvent, hostProcess, HostReadyTimeout);
            if (!ready)
            {
                // If the host exited with its "already running" code, this is reported as an
                // update in progress. Otherwise a still-running host is killed and the wait ends
                // as a timeout.
                var exitCode = TryGetExitedProcessCode(hostProcess);
                if (UpdateHostHandoffFailureClassifier.IsAlreadyRunningExitCode(exitCode))
                {
                    hostAlreadyRunning = true;
                    throw new UpdateAlreadyInProgressException();
                }
                TryStopHost(hostProcess);
                throw new TimeoutException("独立更新程序未在 15 秒内完成接管。");
            }

            handoffCompleted = true;
            Serilog.Log.Information(
                "独立更新程序已接管，客户端开始正常退出，操作 ID: {OperationId}", operationId
            );
            // Switching to explicit shutdown before calling Shutdown ensures that closing windows
            // does not end the client in some other way.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            application.Shutdown();
        }
        finally
        {
            hostProcess?.Dispose();
            // On any failure the window state and the handoff flag are restored. The operation
            // directory is deleted only when no host started or the host reported another
            // instance; a host that timed out leaves it to startup cleanup.
            if (!handoffCompleted)
            {
                if (owner is not null)
                {
                    owner.IsEnabled = ownerWasEnabled;
                }

                Interlocked.Exchange(ref _handoffStarted, 0);
                if ((!hostStarted || hostAlreadyRunning) && operationDirectory is not null)
                {
                    TryDeleteDirectory(operationDirectory);
                }
            }
        }
    }

    private static int? TryGetExitedProcessCode(Process process)
    {
        // HasExited throws InvalidOperationException when the process object is no longer
        // associated with a process, which is treated as an unknown exit code.
        try { return process.HasExited ? process.ExitCode : null; }
        catch (InvalidOperationException) { return null; }
    }

    private static async Task<bool> WaitForHostReadyAsync(
        EventWaitHandle readyEvent,
        Process hostProcess,
        TimeSpan timeout
    )
    {
        // Polls on the thread pool in 200 ms slices, so a host that dies is noticed within about
        // 200 ms instead of after the full timeout. A 15 second timeout gives roughly 75 polls.
        return await Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                if (readyEvent.WaitOne(TimeSpan.FromMilliseconds(200)))
                {
                    return true;
                }

                try
                {
                    if (hostProcess.HasExited)
                    {
                        return false;
                    }
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            return false;
        });
    }

    private static async Task CleanupUpdateOperationsAsync()
    {
        try
        {
            var root = UpdateStateStore.UpdatesRoot;
            if (!Directory.Exists(root))
            {
                return;
            }

            var pendingOperations = new System.Collections.Generic.List<PendingOperationCleanup>();
            foreach (var directoryPath in Directory.EnumerateDirectories(
                         root, "*", SearchOption.TopDirectoryOnly))
            {
                var directory = new DirectoryInfo(directoryPath);
                // Skips directories that do not have GUID names and symbolic links or junctions,
                // so deletion never leaves the updates root.
                if (!Guid.TryParse(directory.Name, out _)
                    || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // 忽略非本程序生成的目录
                    continue;
                }

                // A stale directory is deleted whatever its state. A fresh one is only compacted,
                // and only when its result.json reports schema 1 with "success" or
                // "restart-required".
                var stale = DateTime.UtcNow - directory.LastWriteTimeUtc > OperationRetention;
                var successful = false;
                var resultPath = Path.Combine(directoryPath, "result.json");
                if (!stale && File.Exists(resultPath))
                {
                    try
                    {
                        var bytes = File.ReadAllBytes(resultPath);
                        var result = UpdateJsonSerializer.Deserialize<UpdateApplyResult>(bytes);
                        successful = result.SchemaVersion == 1
                                     && (string.Equals(result.State, "success", StringComparison.Ordinal)
                                         || string.Equals(result.State, "restart-required", StringComparison.Ordinal));
                    }
                    catch (Exception ex)
                    {
                        // An unreadable result leaves the directory untouched until it becomes
                        // stale.
                        Serilog.Log.Warning(ex, "读取更新结果失败，暂不清理: {ResultPath}", resultPath);
                    }
                }

                if (!stale && !successful)
                {
                    continue;
                }

                pendingOperations.Add(new PendingOperationCleanup(directoryPath, stale));
            }

            for (var attempt = 0; attempt < CleanupAttemptCount && pendingOperations.Count > 0; attempt++)
            {
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                for (var index = pendingOperations.Count - 1; index >= 0; index--)
                {
                    if (TryCleanOperationDirectory(pendingOperations[index]))
                    {
                        pendingOperations.RemoveAt(index);
                    }
                }

                if (pendingOperations.Count > 0 && attempt + 1 < CleanupAttemptCount)
                {
                    await Task.Delay(CleanupRetryDelay).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "清理客户端更新操作目录失败");
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // The 30 second timeout also ends descriptor requests, which then reach the check failure
        // path as cancellations. The 1 MiB buffer limit matches MaxReleaseDescriptorBytes.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 1024L * 1024L
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LightningCAD-Client-Updater/1.0");
        return client;
    }

    private static Task GetOrStartPackagePreparation(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion,
        bool allowImmediateRetry
    )
    {
        var key = BuildPackagePreparationKey(release, channel, targetVersion);
        // Repeated calls for the same key reuse the running preparation. The coordinator supplies
        // the token that CancelActive cancels.
        return PackagePreparations.GetOrStart(key, cancellationToken => Task.Run(
            () => PrefetchPackageAsync(release, channel, targetVersion, key,
                allowImmediateRetry, cancellationToken)
        ));
    }

    private static async Task<bool> WaitForMatchingPackagePreparationAsync(
        TargetRelease target
    )
    {
        // A matching ready package needs no wait. With neither a ready package nor an active
        // preparation for the key, installation cannot proceed.
        if (GetMatchingReadyUpdate(target.Channel, target.PackageKey) is not null)
        {
            return true;
        }

        if (!PackagePreparations.TryGetActive(target.PackageKey, out var preparation)
            || preparation is null)
        {
            return false;
        }

        Serilog.Log.Information(
            "安装更新前等待同一安装包校验完成: {Channel}/{Version}",
            target.Channel, target.Version);
        try
        {
            // Succeeds only when the finished preparation actually published a ready update for
            // this key; a preparation that stopped early yields false.
            await preparation;
            return GetMatchingReadyUpdate(target.Channel, target.PackageKey) is not null;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException
            && ex is not StackOverflowException)
        {
            Serilog.Log.Warning(ex, "等待后台预取失败: {Channel}/{Version}",
                target.Channel, target.Version);
            if (IsCurrentTarget(target.Channel, target.PackageKey))
            {
                NotifyStatus(
                    ClientUpdateStatus.Available, target.Version,
                    new ClientUpdateIssue(ClientUpdateIssueStage.Preparation, ex.Message)
                );
            }

            return false;
        }
    }

    private static string BuildPackagePreparationKey(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion
    )
    {
        // Single relies on ValidateReleaseDescriptor having enforced exactly one MSI. Example key:
        // "stable|1.2.3|" followed by the MSI hash, then "|" and the manifest hash.
        var package = release.Packages.Single(candidate =>
            string.Equals(candidate.Kind, "msi", StringComparison.Ordinal));
        return string.Join("|", channel, targetVersion, package.Sha256, package.InstallManifestSha256);
    }

    private static async Task PrefetchPackageAsync(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion,
        string packageKey,
        bool allowImmediateRetry,
        CancellationToken cancellationToken
    )
    {
        var gateAcquired = false;
        UpdatePackageDescriptor? package = null;
        try
        {
            // Waits for the download gate; cancellation while waiting ends the preparation without
            // touching the gate.
            await PackageDownloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateAcquired = true;
            // A preparation that waited behind another one checks again that its target is still
            // current before doing any work.
            if (!IsCurrentPreparation(channel, packageKey, cancellationToken))
            {
                return;
            }

            package = release.Packages.FirstOrDefault(candidate =>
                string.Equals(candidate.Kind, "msi", StringComparison.Ordinal));
            if (package is null)
            {
                Serilog.Log.Warning(
                    "后台预取跳过：发布 {Channel}/{Version} 没有 MSI 包",
                    channel,
                    targetVersion
                );
                return;
            }

            // A package already verified in the cache is published as ready without downloading or
            // using the prefetch budget.
            if (PackageCache.TryGet(release, package, out _, cancellationToken))
            {
                Serilog.Log.Information(
                    "后台预取复用已验证缓存: {Channel}/{Version}",
                    channel,
                    targetVersion
                );
                PublishReady(channel, targetVersion, packageKey, cancellationToken: cancellationToken);
                return;
            }

            // The state store decision runs on the UI thread. A false result means the target
            // changed or the store declined a new attempt; allowImmediateRetry is passed to the
            // store unchanged.
            var canStartAttempt = OnUpdateDispatcher(() =>
            {
                if (!IsCurrentPreparation(channel, packageKey, cancellationToken))
                {
                    return false;
                }

                var canStart = true;
                // If saving fails, canStart stays true, so a state store error does not block the
                // download.
                TrySaveState(() =>
                {
                    canStart = UpdateStateStore.TryStartPrefetch(
                        channel, targetVersion, package.Sha256, DateTimeOffset.UtcNow,
                        allowImmediateRetry
                    );
                });
                return canStart;
            });
            if (!canStartAttempt)
            {
                PublishPrefetchUnavailable(
                    channel, targetVersion, packageKey, cancellationToken,
                    "此前多次准备失败，自动下载暂缓。可以立即重试下载。");
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            var progress = new DownloadProgressReporter(update =>
            {
                // Manifest progress is not shown. Updates are dropped once the dispatcher begins
                // shutting down.
                if (update.SourceId == "manifest"
                    || dispatcher is null || dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Progress is applied at background priority and only while status is Checking or
                // Preparing for the same key, so a late update cannot overwrite Ready or an error.
                _ = dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    if (cancellationToken.IsCancellationRequested
                        || !string.Equals(
                            _currentTarget?.PackageKey, packageKey, StringComparison.Ordinal))
                    {
                        return;
                    }

                    lock (StatusSyncRoot)
                    {
                        var status = _currentStatus;
                        if (status is not (ClientUpdateStatus.Checking or ClientUpdateStatus.Preparing))
                        {
                            return;
                        }

                        _preparationProgress = update;
                    }

                    PublishCurrentStatus();
                });
            });
            // Failed source attempts inside the download are only logged; the method throws only
            // when the whole download fails.
            await PackageCache.DownloadAsync(
                    release, package, VerifiedDownloader, progress, cancellationToken,
                    failure => Serilog.Log.Warning(
                        "后台预取下载失败: {Channel}/{Version}, 来源 {Source}, 第 {Attempt} 次, {Error}",
                        channel,
                        targetVersion,
                        failure.SourceId,
                        failure.Attempt,
                        failure.Message
                    )
                ).ConfigureAwait(false);
            Serilog.Log.Information(
                "后台预取完成并写入可信缓存: {Channel}/{Version}",
                channel,
                targetVersion
            );
            PublishReady(channel, targetVersion, packageKey, cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Serilog.Log.Information(
                "已取消后台预取: {Channel}/{Version}",
                channel,
                targetVersion
            );
            // Rethrown so the preparation task ends as cancelled, which
            // WaitForMatchingPackagePreparationAsync treats as "not ready".
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // A failure that races with cancellation is turned into cancellation instead of being
            // reported as a failure.
            cancellationToken.ThrowIfCancellationRequested();
            Serilog.Log.Warning(
                ex,
                "后台预取失败，将安排短退避补试或等待下一次周期检查: {Channel}/{Version}",
                channel,
                targetVersion
            );
            // Records the failure against the package hash when the package was resolved, then
            // schedules a backoff retry and shows Available with the Preparation issue.
            PublishPrefetchUnavailable(channel, targetVersion, packageKey, cancellationToken,
                ex.Message, package?.Sha256, retry: true);
        }
        finally
        {
            // Released only when acquired, so a cancelled wait does not release a slot it never
            // held.
            if (gateAcquired)
            {
                PackageDownloadGate.Release();
            }
        }
    }

    private static void PublishReady(
        string channel,
        string targetVersion,
        string packageKey,
        bool suppressTrayNotification = false,
        CancellationToken cancellationToken = default
    )
    {
        // Runs synchronously on the UI thread, so the ready state, retry reset and status change
        // happen together with the check for the current target.
        var published = OnUpdateDispatcher(() =>
        {
            var target = _currentTarget;
            if (target is null || !IsCurrentPreparation(channel, packageKey, cancellationToken))
            {
                return false;
            }

            TrySaveState(() => UpdateStateStore.ClearPendingPrefetch(channel));
            // The ready record uses the current target's descriptor bytes, which match the key
            // because IsCurrentPreparation has just compared it.
            _readyUpdate = new ReadyUpdate(target.Release, channel, targetVersion, packageKey);
            // A successful preparation clears any waiting retry and restarts the backoff at 5
            // minutes for the next failure.
            CancelInProcessRetry(resetCounter: true);
            NotifyStatus(ClientUpdateStatus.Ready, targetVersion);
            if (!suppressTrayNotification
                && IsCurrentPreparation(channel, packageKey, cancellationToken))
            {
                PublishReadyTrayNotification(
                    channel, targetVersion, target.Release.Descriptor.Mandatory
                );
            }
            return true;
        });
        if (!published)
        {
            Serilog.Log.Information(
                "预取完成但已取消或目标已变更，忽略就绪结果: {Channel}/{Version}",
                channel, targetVersion);
        }
    }

    private static void PublishReadyTrayNotification(
        string channel, string targetVersion, bool isMandatory)
    {
        // 强制更新不受本地跳过/稍后提醒记录影响。
        if (!isMandatory
            && UpdateStateStore.ShouldSuppressPrompt(channel, targetVersion, DateTimeOffset.UtcNow))
        {
            Serilog.Log.Information(
                "更新就绪提示受跳过或稍后提醒抑制，不推送托盘通知: {Channel}/{Version}",
                channel, targetVersion
            );
            return;
        }

        bool alreadyNotified;
        try
        {
            // If the notified state cannot be read, no notice is sent for this ready event.
            alreadyNotified = UpdateStateStore.HasNotifiedReadyVersion(channel, targetVersion);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "读取托盘就绪提醒状态失败，跳过本次提醒");
            return;
        }

        if (alreadyNotified)
        {
            return;
        }

        // The version is marked before the event is raised, so each channel and version is
        // announced at most once, even when a subscriber throws.
        TrySaveState(() => UpdateStateStore.MarkNotifiedReadyVersion(channel, targetVersion));
        try
        {
            ReadyTrayNotificationRequested?.Invoke(targetVersion);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "托盘更新就绪通知订阅方异常");
        }
    }

    private static void ScheduleInProcessRetry(string channel, UpdateCheckTrigger trigger)
    {
        TimeSpan delay;
        CancellationToken token;
        CancellationTokenSource cts;
        lock (RetrySyncRoot)
        {
            // Nothing is scheduled after shutdown, with background download off, or for a channel
            // that is no longer selected.
            if (BackgroundDownloadShutdown.IsCancellationRequested
                || !UpdateStateStore.GetBackgroundDownloadEnabled()
                || !string.Equals(
                    UpdateChannelStore.GetSelectedChannel(), channel, StringComparison.Ordinal))
            {
                return;
            }

            // While a retry is already waiting, a new failure only changes that retry's trigger to
            // Automatic, when the new trigger is Automatic; no second timer starts.
            if (_inProcessRetryCts is not null)
            {
                if (trigger == UpdateCheckTrigger.Automatic)
                {
                    _pendingRetryTrigger = trigger;
                }
                return;
            }

            // The counter caps retries: count 0 waits 5 minutes, count 1 waits 15 minutes, and
            // count 2 schedules nothing until a reset.
            if (_inProcessRetryCount >= InProcessRetryBackoffs.Length)
            {
                return;
            }

            delay = InProcessRetryBackoffs[_inProcessRetryCount++];
            cts = new CancellationTokenSource();
            _inProcessRetryCts = cts;
            _pendingRetryTrigger = trigger;
            token = cts.Token;
        }

        Serilog.Log.Information(
            "已安排后台更新补试，通道: {Channel}, 触发方式: {Trigger}, 延迟: {Delay}",
            channel, trigger, delay);
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation during the wait or dispatcher call ends the retry silently through
                // the catch.
                await Task.Delay(delay, token).ConfigureAwait(false);
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    StartScheduledRetry();
                }
                else
                {
                    await dispatcher.InvokeAsync(
                        StartScheduledRetry, DispatcherPriority.Normal, token).Task.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The yield moves the cleanup off the dispatcher continuation. The field is
                // cleared only if it still holds this source, because a newer retry may already
                // have replaced it.
                await Task.Yield();
                lock (RetrySyncRoot)
                {
                    if (ReferenceEquals(_inProcessRetryCts, cts))
                    {
                        _inProcessRetryCts = null;
                    }
                    cts.Dispose();
                }
            }
        });

        void StartScheduledRetry()
        {
            UpdateCheckTrigger retryTrigger;
            lock (RetrySyncRoot)
            {
                // Runs on the UI thread and starts the check only if this retry is still the
                // current one and nothing was cancelled.
                if (!ReferenceEquals(_inProcessRetryCts, cts)
                    || token.IsCancellationRequested
                    || BackgroundDownloadShutdown.IsCancellationRequested)
                {
                    return;
                }

                retryTrigger = _pendingRetryTrigger;
                // The field is cleared before the check starts, so a failure of that check can
                // schedule the next backoff step.
                _inProcessRetryCts = null;
            }

            StartCheck(retryTrigger, isRetry: true);
        }
    }

    private static void CancelInProcessRetry(bool resetCounter)
    {
        lock (RetrySyncRoot)
        {
            // Cancels the waiting delay; the retry task then disposes its own source.
            _inProcessRetryCts?.Cancel();
            _inProcessRetryCts = null;
            if (resetCounter)
            {
                _inProcessRetryCount = 0;
            }
        }
    }

    private static void PublishPrefetchUnavailable(
        string channel,
        string targetVersion,
        string packageKey,
        CancellationToken cancellationToken,
        string detail,
        string? sha256 = null,
        bool retry = false
    )
    {
        OnUpdateDispatcher(() =>
        {
            // Skips reporting when the preparation is no longer current or the package has become
            // ready in the meantime.
            if (!IsCurrentPreparation(channel, packageKey, cancellationToken)
                || GetMatchingReadyUpdate(channel, packageKey) is not null)
            {
                return false;
            }

            if (sha256 is not null)
            {
                // Failures are recorded only when the package hash is known; the value 3 is passed
                // through to the state store.
                TrySaveState(() => UpdateStateStore.RecordPrefetchFailure(
                    channel, targetVersion, sha256, DateTimeOffset.UtcNow, 3
                ));
            }

            if (retry)
            {
                ScheduleInProcessRetry(channel, UpdateCheckTrigger.BackgroundPreparation);
            }

            NotifyStatus(
                ClientUpdateStatus.Available, targetVersion,
                new ClientUpdateIssue(ClientUpdateIssueStage.Preparation, detail)
            );
            return true;
        });
    }

    private static T OnUpdateDispatcher<T>(Func<T> update)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Invoke blocks the calling thread until the UI thread has run the delegate. Without an
        // application the delegate runs directly on the caller.
        return dispatcher is null || dispatcher.CheckAccess() ? update() : dispatcher.Invoke(update);
    }

    private static ReadyUpdate? GetCurrentReadyUpdate()
    {
        var target = _currentTarget;
        // A ready update is reported only while it matches the current target, so a stale one left
        // after a target change is never shown.
        return target is null ? null : GetMatchingReadyUpdate(target.Channel, target.PackageKey);
    }

    private static ReadyUpdate? GetMatchingReadyUpdate(string channel, string packageKey)
    {
        var ready = _readyUpdate;
        return ready is not null
               && string.Equals(ready.Channel, channel, StringComparison.Ordinal)
               && string.Equals(ready.PackageKey, packageKey, StringComparison.Ordinal)
            ? ready : null;
    }

    private static bool IsCurrentTarget(string channel, string packageKey) =>
        string.Equals(_currentTarget?.PackageKey, packageKey, StringComparison.Ordinal)
        && string.Equals(UpdateChannelStore.GetSelectedChannel(), channel, StringComparison.Ordinal);

    private static bool IsCurrentPreparation(
        string channel, string packageKey, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested
        && !BackgroundDownloadShutdown.IsCancellationRequested
        && IsCurrentTarget(channel, packageKey);

    private static Version GetInstalledVersion()
    {
        // Falls back from the entry assembly to the executing assembly, then to 0.0.0, before
        // normalizing with ClientUpdateVersion.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                      ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                      ?? new Version(0, 0, 0);
        return ClientUpdateVersion.Normalize(version);
    }

    private static Uri RequireHttpsUri(string? value, string fieldName)
    {
        // Requires an absolute HTTPS URI on the default port, with no user info, query or
        // fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException(fieldName + "无效，必须是没有凭据、查询参数或片段的 HTTPS 地址。");
        }

        return uri;
    }

    private static void RequireSha256(string? value, string fieldName)
    {
        // Accepts exactly 64 hexadecimal characters in either case; null fails.
        if (value is null || value.Length != 64 || value.Any(character => !IsHexCharacter(character)))
        {
            throw new InvalidDataException(fieldName + "不是有效的 SHA-256。");
        }
    }

    private static bool IsHexCharacter(char value)
        => value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    private static string ComputeSha256(byte[] bytes)
    {
        using var hasher = SHA256.Create();
        // Produces lowercase hexadecimal, 64 characters for the 32 hash bytes.
        return string.Concat(hasher.ComputeHash(bytes).Select(value => value.ToString("x2")));
    }

    private static string GetCurrentExecutablePath(Process currentProcess)
    {
        string? path = null;
        // MainModule can throw for the current process; the entry assembly location is then used
        // instead. The result must be an absolute path to an existing file.
        try { path = currentProcess.MainModule?.FileName; }
        catch (Exception ex) { Serilog.Log.Warning(ex, "读取客户端进程路径失败，将使用当前宿主路径"); }
        path ??= System.Reflection.Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !File.Exists(path))
            throw new InvalidOperationException("无法确定当前客户端可执行文件路径。");
        return Path.GetFullPath(path);
    }

    private static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException("独立更新程序目录不存在: " + sourceDirectory);
        }

        foreach (var sourcePath in Directory.EnumerateFiles(
                     sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // Relative paths come from cutting the source prefix, so the directory structure is
            // recreated under the target. Existing target files make File.Copy throw.
            var relativePath = sourcePath
                .Substring(sourceDirectory.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var targetPath = Path.Combine(targetDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)
                                      ?? throw new InvalidOperationException(
                                          "无法确定更新程序目标目录。"));
            File.Copy(sourcePath, targetPath, overwrite: false);
        }
    }

    private static void WriteNewFileAndFlush(string path, byte[] bytes)
    {
        // CreateNew refuses to overwrite an existing file. Flush(true) writes through to disk
        // before the host is started.
        using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None
        );
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    private static string QuoteArgument(string value)
    {
        // A double quote would end the quoted argument early, so such paths are rejected instead
        // of being escaped.
        if (value.IndexOf('"') >= 0)
        {
            throw new InvalidOperationException("更新请求路径包含无效字符。");
        }

        return '"' + value + '"';
    }

    private static void TrySaveState(Action saveAction)
    {
        try
        {
            // State store errors are logged and swallowed, so a failed save never interrupts a
            // check, prompt or preparation.
            saveAction();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "保存客户端更新提醒状态失败");
        }
    }

    private static void TryStopHost(Process process)
    {
        try
        {
            // Kills the host and waits up to 3 seconds for it to exit; errors are logged only.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "终止未完成交接的独立更新程序失败");
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                // Failures are logged at debug level; startup cleanup retries the directory on a
                // later run.
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "暂时无法清理更新目录: {Directory}", directory);
        }
    }

    private static bool TryCleanOperationDirectory(
        PendingOperationCleanup pendingOperation)
    {
        var directory = pendingOperation.Directory;
        var lockPath = Path.Combine(directory, ".host.lock");
        try
        {
            // Taking the host lock exclusively proves that no host still holds the operation. If
            // the lock is busy, IOException sends the directory to a later pass.
            if (pendingOperation.DeleteEntireDirectory)
            {
                using (new FileStream(
                           lockPath,
                           FileMode.OpenOrCreate,
                           FileAccess.ReadWrite,
                           FileShare.None
                       ))
                {
                }

                Directory.Delete(directory, recursive: true);
            }
            else
            {
                // For a successful fresh operation, the lock is held while the directory is
                // compacted.
                using var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None
                );
                UpdateOperationArchive.Compact(directory);
            }
            return true;
        }
        catch (IOException ex)
        {
            Serilog.Log.Debug(ex, "更新操作仍在运行或目录暂不可清理: {Directory}", directory);
        }
        catch (UnauthorizedAccessException ex)
        {
            Serilog.Log.Debug(ex, "更新操作目录暂不可清理: {Directory}", directory);
        }

        return false;
    }

    private static void NotifyStatus(
        ClientUpdateStatus status,
        string? latestVersion = null,
        ClientUpdateIssue? issue = null
    )
    {
        lock (StatusSyncRoot)
        {
            // Each call replaces the version and issue as well, so an omitted argument clears them
            // to null.
            _currentStatus = status;
            _currentLatestVersion = latestVersion;
            _currentIssue = issue;
            // Progress survives only in Checking and Preparing. Every other status drops it, so a
            // finished preparation never shows a stale percentage.
            if (status is not (ClientUpdateStatus.Checking or ClientUpdateStatus.Preparing))
            {
                _preparationProgress = null;
            }

            // Only Checking sets _isChecking; it is cleared solely by the finally block of
            // CheckForUpdatesAsync.
            if (status == ClientUpdateStatus.Checking)
            {
                _isChecking = true;
            }
        }

        PublishCurrentStatus();
    }

    private static void PublishCurrentStatus()
    {
        try
        {
            // Subscribers receive a fresh snapshot. Exceptions they throw are logged and do not
            // reach the caller that changed the state.
            StatusChanged?.Invoke(GetCurrentStatus());
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "更新状态事件订阅方异常");
        }
    }

    private enum UpdateCheckTrigger
    {
        Automatic,
        Manual,
        BackgroundPreparation
    }

    /// <summary>
    /// One directory waiting for startup cleanup, and whether it is to be deleted whole (stale) or
    /// only compacted (fresh and successful).
    /// </summary>
    private sealed class PendingOperationCleanup
    {
        public PendingOperationCleanup(string directory, bool deleteEntireDirectory)
        {
            Directory = directory;
            DeleteEntireDirectory = deleteEntireDirectory;
        }

        public string Directory { get; }
        public bool DeleteEntireDirectory { get; }
    }

    /// <summary>
    /// The parsed descriptor together with the exact bytes received. The handoff writes those bytes
    /// to release.json and hashes them for the host.
    /// </summary>
    private sealed class DownloadedRelease
    {
        public DownloadedRelease(UpdateReleaseDescriptor descriptor, byte[] rawBytes)
        {
            Descriptor = descriptor;
            RawBytes = rawBytes;
        }

        public UpdateReleaseDescriptor Descriptor { get; }

        public byte[] RawBytes { get; }
    }

    /// <summary>
    /// The newer release a check found, with its normalized version and package key. Equality of
    /// targets is always judged by PackageKey, never by reference.
    /// </summary>
    private sealed class TargetRelease
    {
        public TargetRelease(
            DownloadedRelease release,
            string channel,
            string version,
            string packageKey
        )
        {
            Release = release;
            Channel = channel;
            Version = version;
            PackageKey = packageKey;
        }

        public DownloadedRelease Release { get; }

        public string Channel { get; }

        public string Version { get; }

        public string PackageKey { get; }
    }

    /// <summary>
    /// A verified package recorded by PublishReady. It counts only while its channel and key match
    /// the current target.
    /// </summary>
    private sealed class ReadyUpdate
    {
        public ReadyUpdate(
            DownloadedRelease release,
            string channel,
            string version,
            string packageKey
        )
        {
            Release = release;
            Channel = channel;
            Version = version;
            PackageKey = packageKey;
        }

        public DownloadedRelease Release { get; }

        public string Channel { get; }

        public string Version { get; }

        public string PackageKey { get; }
    }

    /// <summary>
    /// Marks the case where another host is already running, which is logged at information level
    /// instead of as an error.
    /// </summary>
    private sealed class UpdateAlreadyInProgressException : Exception
    {
        public UpdateAlreadyInProgressException() : base("已有更新任务正在运行。")
        {
        }
    }
}
