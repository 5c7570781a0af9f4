/*
 * Finds client updates by downloading one channel's release descriptor over HTTPS and validating
 * it strictly. Depending on the trigger and settings, it then prefetches the single MSI package
 * into a verified cache in the background, or prompts the user. On "update now" it copies the
 * separate update host into a per-operation directory, writes the descriptor and a request file
 * there, starts the host and shuts the client down once the host signals a named event. CheckGate
 * lets one check run at a time, PackageDownloadGate lets one prefetch download run at a time, and
 * PackagePreparations shares one prefetch task per release key. _handoffStarted allows a single
 * handoff, and BackgroundDownloadShutdown cancels background work. At startup, operation
 * directories that are old or finished are deleted or compacted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SoldaTor.Client.Models;
using SoldaTor.Client.Utils;
using SoldaTor.Client.Views;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;
using Serilog;

namespace SoldaTor.Client.Services;

/// <summary>
/// 客户端仅负责发现更新和启动独立更新程序，不承载下载、替换或恢复逻辑。
/// </summary>
internal static class ClientUpdateService
{
    private const string UpdateTitle = "闪电围护更新";
    private const string HostDirectoryName = "UpdateHost";
    private const string HostExecutableName = "LightningCAD.UpdateHost.exe";
    /// <summary>
    /// One MiB (1,048,576 bytes) is the descriptor size cap. It is checked against Content-Length
    /// before reading, passed to the bounded reader, and checked again on the bytes actually read.
    /// </summary>
    private const int MaxReleaseDescriptorBytes = 1024 * 1024;
    /// <summary>
    /// Number of cleanup passes. With CleanupRetryDelay of one second and no delay after the last
    /// pass, cleanup waits at most about four seconds in total.
    /// </summary>
    private const int CleanupAttemptCount = 5;
    /// <summary>
    /// Host that every package URL from the first ("cloudflare") source must match exactly,
    /// together with a path built from channel, version and file name.
    /// </summary>
    private const string CloudflarePackageHost = "packages.example";
    /// <summary>
    /// Host that changelog, manifest and second-source ("oss") package URLs must match exactly,
    /// together with a path built from channel and file name.
    /// </summary>
    private const string OssAssetHost = "assets.example";
    /// <summary>
    /// How long the client waits for the host to set the ready event. The timeout message
    /// hard-codes the same 15 seconds, so change both together.
    /// </summary>
    private static readonly TimeSpan HostReadyTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Operation directories whose last write is older than this are deleted whole at startup,
    /// whatever their result file says.
    /// </summary>
    private static readonly TimeSpan OperationRetention = TimeSpan.FromDays(7);
    private static readonly TimeSpan CleanupRetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Passed to ShouldRunAutomaticCheck so that Automatic triggers are throttled per channel.
    /// Manual and background-preparation checks skip this throttle.
    /// </summary>
    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Serializes whole update checks. Automatic and manual checks give up at once if it is taken,
    /// while background-preparation checks queue for it.
    /// </summary>
    private static readonly SemaphoreSlim CheckGate = new(1, 1);
    /// <summary>
    /// Serializes prefetch downloads across all keys, so two different releases are never
    /// downloaded into the cache at the same time.
    /// </summary>
    private static readonly SemaphoreSlim PackageDownloadGate = new(1, 1);
    /// <summary>
    /// Keyed by BuildPackagePreparationKey, so repeated checks for the same channel, version and
    /// hashes can share one prefetch task.
    /// </summary>
    private static readonly PackagePreparationCoordinator PackagePreparations = new();
    /// <summary>
    /// Cancelled once by ShutdownBackgroundWork and never recreated. After that, every prefetch and
    /// every background-preparation gate wait that uses its token ends with
    /// OperationCanceledException.
    /// </summary>
    private static readonly CancellationTokenSource BackgroundDownloadShutdown = new();
    /// <summary>
    /// One shared client for descriptor downloads, with a 30-second timeout and a fixed User-Agent.
    /// Package bytes go through VerifiedDownloader instead.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    private static readonly VerifiedDownloadEngine VerifiedDownloader = new(null, null);
    /// <summary>
    /// Holds verified packages. Prefetch checks it before downloading and writes into it through
    /// VerifiedDownloader.
    /// </summary>
    private static readonly VerifiedPackageCache PackageCache = VerifiedPackageCache.CreateDefault();
    private static readonly ClientUpdateStateStore UpdateStateStore = ClientUpdateStateStore.CreateDefault();
    private static readonly ClientUpdateChannelStore UpdateChannelStore = ClientUpdateChannelStore.CreateDefault();
    /// <summary>
    /// 0 or 1, changed only through Interlocked. It is set when a handoff begins and reset to 0 in
    /// HandOffToUpdateHostAsync's finally block whenever the handoff does not complete.
    /// </summary>
    private static int _handoffStarted;
    /// <summary>
    /// Set once per process by StartupCleanup and never reset, so cleanup runs at most once.
    /// </summary>
    private static int _cleanupStarted;

    /// <summary>
    /// Raised through NotifyStatus, which logs and swallows subscriber exceptions. Prefetch raises
    /// it from thread-pool threads, so handlers may run off the UI thread.
    /// </summary>
    public static event Action<ClientUpdateStatus, string?>? StatusChanged;

    public static string SelectedChannel => UpdateChannelStore.GetSelectedChannel();

    public static bool BackgroundDownloadEnabled => UpdateStateStore.GetBackgroundDownloadEnabled();

    /// <summary>
    /// Persists the setting. Enabling it starts a background-preparation check at once. Disabling
    /// it does not cancel a prefetch that is already running.
    /// </summary>
    public static void SetBackgroundDownloadEnabled(bool enabled)
    {
        UpdateStateStore.SetBackgroundDownloadEnabled(enabled);
        if (enabled)
        {
            StartCheck(UpdateCheckTrigger.BackgroundPreparation);
        }
    }

    /// <summary>
    /// Only persists the channel. A prefetch still running for the previous channel keeps
    /// downloading, but NotifyPreparationStatus stops reporting its status.
    /// </summary>
    public static void SelectChannel(string channel)
    {
        UpdateChannelStore.SetSelectedChannel(channel);
    }

    public static void ShutdownBackgroundWork()
    {
        // One-way cancellation, meant for application exit. No later background work can use the
        // token again.
        BackgroundDownloadShutdown.Cancel();
    }

    public static void CheckUpdate()
    {
        StartCheck(UpdateCheckTrigger.Automatic);
    }

    public static void ManualCheckUpdate()
    {
        StartCheck(UpdateCheckTrigger.Manual);
    }

    public static void StartupCleanup()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and starts cleanup.
        // Later calls return at once.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0)
        {
            return;
        }

        // Fire-and-forget on the thread pool. CleanupUpdateOperationsAsync catches and logs its
        // own failures, so the discarded task never faults unobserved.
        _ = Task.Run(CleanupUpdateOperationsAsync);
    }

    private static void StartCheck(UpdateCheckTrigger trigger)
    {
        var application = Application.Current;
        // The check shows message boxes and a modal window, so it must start on the WPF dispatcher
        // thread. Calls from other threads are re-queued there with BeginInvoke and return
        // immediately. Without an Application instance, the check runs on the calling thread.
        if (application?.Dispatcher != null && !application.Dispatcher.CheckAccess())
        {
            application.Dispatcher.BeginInvoke(new Action(() => StartCheck(trigger)));
            return;
        }

        // The task is discarded. CheckForUpdatesAsync catches every exception itself, reports
        // through StatusChanged and, where allowed, a message box.
        _ = CheckForUpdatesAsync(trigger);
    }

    /// <summary>
    /// Flow: take the gate, apply the throttle, download and validate the descriptor, and compare
    /// versions. Then either start a prefetch and return, or show the prompt. On "update now" it
    /// waits for a matching prefetch, waits for CAD to close, and hands off to the host. Each
    /// failure ends the check with a status, and the gate is released in finally.
    /// </summary>
    private static async Task CheckForUpdatesAsync(UpdateCheckTrigger trigger)
    {
        // Only manual checks show the "already checking", "up to date" and error boxes. Other
        // triggers show a box only for handoff failures or when an update is already in progress.
        bool interactiveMessages = trigger == UpdateCheckTrigger.Manual;
        bool gateAcquired = false;

        try
        {
            if (trigger == UpdateCheckTrigger.BackgroundPreparation)
            {
                // Background preparation queues behind a running check instead of being dropped.
                // The wait aborts if the application is shutting down.
                await CheckGate.WaitAsync(BackgroundDownloadShutdown.Token);
                gateAcquired = true;
                // Read again after waiting, because the user may have turned background download
                // off while this check was queued.
                if (!UpdateStateStore.GetBackgroundDownloadEnabled())
                {
                    return;
                }
            }
            else
            {
                // A zero timeout makes this a non-blocking try. false means another check holds
                // the gate, and this one ends without releasing anything.
                gateAcquired = await CheckGate.WaitAsync(0);
                if (!gateAcquired)
                {
                    if (interactiveMessages)
                    {
                        MessageBox.Show(
                            "正在检查更新，请稍候。",
                            UpdateTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }

                    return;
                }
            }

            Log.Information("开始检查客户端更新，触发方式: {Trigger}", trigger);
            // Resolves the stored channel name into a selection that carries the channel name and
            // its release descriptor URL.
            var channel = UpdateChannelResolver.Resolve(UpdateChannelStore.GetSelectedChannel());
            var checkStartedUtc = DateTimeOffset.UtcNow;
            // Only Automatic triggers are throttled. ShouldRunAutomaticCheck is given the channel,
            // the start time and the four-hour interval.
            if (trigger == UpdateCheckTrigger.Automatic
                && !UpdateStateStore.ShouldRunAutomaticCheck(
                    channel.Channel,
                    checkStartedUtc,
                    AutomaticCheckInterval))
            {
                Log.Information("跳过四小时窗口内的自动更新检查，通道: {Channel}", channel.Channel);
                return;
            }

            NotifyStatus(ClientUpdateStatus.Checking);
            // The attempt is recorded before the download, so a non-manual check whose download or
            // validation later fails still counts as an attempt for this channel.
            if (trigger != UpdateCheckTrigger.Manual)
            {
                TrySaveState(() => UpdateStateStore.MarkAutomaticCheckAttempt(channel.Channel, checkStartedUtc));
            }
            // Throws on network errors, non-HTTPS redirects and size violations. The generic catch
            // turns these into Failed.
            var downloadedRelease = await DownloadReleaseDescriptorAsync(channel);
            var release = downloadedRelease.Descriptor;
            var installedVersion = GetInstalledVersion();
            // Throws InvalidDataException on any rule break, so an invalid descriptor never
            // reaches the version comparison or the prompt.
            var targetVersion = ValidateReleaseDescriptor(release, channel);
            // Three components, for example 2.5.1. This string is used for status, suppression,
            // skip state and the preparation key.
            var normalizedTargetVersion = targetVersion.ToString(3);
            // Equal or older target versions end the check as UpToDate. Only manual checks
            // announce this to the user.
            if (!ClientUpdateVersion.IsNewerThan(targetVersion, installedVersion))
            {
                Log.Information("客户端已是最新版本: {InstalledVersion}", installedVersion.ToString(3));
                NotifyStatus(ClientUpdateStatus.UpToDate);
                if (interactiveMessages)
                {
                    MessageBox.Show(
                        "当前已是最新版本。",
                        UpdateTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            Log.Information(
                "检测到客户端更新: {InstalledVersion} -> {TargetVersion}, 强制更新: {Mandatory}",
                installedVersion.ToString(3),
                normalizedTargetVersion,
                release.Mandatory);
            NotifyStatus(ClientUpdateStatus.Available, normalizedTargetVersion);

            // With background download on, automatic and background-preparation checks start a
            // prefetch for non-mandatory releases and return without prompting. For such releases,
            // only manual checks, or checks run with background download off, reach the prompt.
            if (trigger != UpdateCheckTrigger.Manual
                && !release.Mandatory
                && UpdateStateStore.GetBackgroundDownloadEnabled())
            {
                NotifyStatus(ClientUpdateStatus.Preparing, normalizedTargetVersion);
                // The returned task is not awaited here. Prefetch handles its own failures, and
                // WaitForMatchingPackagePreparationAsync later finds the task again by key.
                GetOrStartPackagePreparation(
                    release,
                    channel.Channel,
                    normalizedTargetVersion,
                    BackgroundDownloadShutdown.Token);
                return;
            }

            // Reached by background preparation only when the release is mandatory or the setting
            // has just been turned off. This trigger never shows the prompt.
            if (trigger == UpdateCheckTrigger.BackgroundPreparation)
            {
                Log.Information(
                    "后台准备检查不弹出更新确认，通道: {Channel}, 版本: {Version}, 强制更新: {Mandatory}",
                    channel.Channel,
                    normalizedTargetVersion,
                    release.Mandatory);
                return;
            }

            // Only automatic checks get here with interactiveMessages false. "Remind later" and
            // "skip version" state never suppresses mandatory releases or manual checks.
            if (!interactiveMessages
                && !release.Mandatory
                && UpdateStateStore.ShouldSuppressPrompt(channel.Channel, normalizedTargetVersion, DateTimeOffset.UtcNow))
            {
                Log.Information("本次静默检查受稍后提醒或跳过版本设置抑制: {TargetVersion}", normalizedTargetVersion);
                return;
            }

            // Blocks on a modal dialog until the user chooses. The chosen value decides whether
            // the flow continues to the handoff.
            var choice = ShowUpdatePrompt(
                installedVersion.ToString(3),
                normalizedTargetVersion,
                release,
                channel.Channel);

            switch (choice)
            {
                case UpdatePromptChoice.RemindLater:
                    TrySaveState(() => UpdateStateStore.RemindLater(
                        channel.Channel,
                        normalizedTargetVersion,
                        DateTimeOffset.UtcNow));
                    return;
                case UpdatePromptChoice.SkipVersion:
                    TrySaveState(() => UpdateStateStore.SkipVersion(channel.Channel, normalizedTargetVersion));
                    return;
                // The application shuts down only if TryLeavePublicLibraryAsync succeeds.
                // Otherwise the check just ends and the client keeps running.
                case UpdatePromptChoice.Exit:
                    if (await App.TryLeavePublicLibraryAsync())
                    {
                        Application.Current?.Shutdown();
                    }
                    return;
                case UpdatePromptChoice.UpdateNow:
                    // Clears saved remind/skip state for this version before the handoff steps, so
                    // the prompt is not suppressed if the update fails.
                    TrySaveState(() => UpdateStateStore.ClearForVersion(channel.Channel, normalizedTargetVersion));
                    break;
                // Any other choice value ends the check without saving state or updating.
                default:
                    return;
            }

            // If a prefetch for the same key is running, this waits for it so the host does not
            // start while the client is still writing the same package. false only when background
            // work was cancelled by shutdown.
            if (!await WaitForMatchingPackagePreparationAsync(release, channel.Channel, normalizedTargetVersion))
            {
                return;
            }

            // false means the user cancelled while CAD was running. For mandatory releases, that
            // path may already have shut the application down.
            if (!await WaitForCadProcessesToExitAsync(release.Mandatory))
            {
                return;
            }

            try
            {
                // The raw descriptor bytes are passed on, so the host receives exactly the bytes
                // that were validated here.
                await HandOffToUpdateHostAsync(downloadedRelease, installedVersion.ToString(3));
            }
            catch (UpdateAlreadyInProgressException)
            {
                // Rethrown unwrapped so that the dedicated handler below shows the "in progress"
                // message instead of a failure.
                throw;
            }
            catch (Exception exception)
            {
                // Wrapping lets the generic handler show the "cannot start updater" box even for
                // non-manual checks, which otherwise fail silently.
                throw new UpdateHandoffException(exception.Message, exception);
            }
        }
        catch (OperationCanceledException)
            when (trigger == UpdateCheckTrigger.BackgroundPreparation
                  && BackgroundDownloadShutdown.IsCancellationRequested)
        {
            Log.Information("应用退出，取消开启后台下载时触发的更新检查");
        }
        catch (UpdateAlreadyInProgressException exception)
        {
            Log.Information(exception, "已有独立更新程序正在运行");
            NotifyStatus(ClientUpdateStatus.InProgress);
            // Shown for every trigger, including automatic ones, because the user cannot start
            // another update until the running host finishes.
            MessageBox.Show(
                "更新正在进行，请等待当前任务完成。",
                UpdateTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "客户端更新检查或交接失败");
            NotifyStatus(ClientUpdateStatus.Failed);
            if (interactiveMessages)
            {
                MessageBox.Show(
                    "检查更新失败：" + exception.Message,
                    UpdateTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else if (exception is UpdateHandoffException)
            {
                MessageBox.Show(
                    "无法启动更新程序，客户端将继续运行。\n\n" + exception.Message,
                    UpdateTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            // gateAcquired is false when the non-blocking try failed, so a gate owned by another
            // check is never released here.
            if (gateAcquired)
            {
                CheckGate.Release();
            }
        }
    }

    private static async Task<DownloadedRelease> DownloadReleaseDescriptorAsync(
        UpdateChannelSelection channel)
    {
        // The descriptor URL must pass the same HTTPS rules as every other URL: default port, and
        // no user info, query or fragment.
        var releaseUri = RequireHttpsUri(channel.ReleaseUrl, "更新描述地址");
        using var request = new HttpRequestMessage(HttpMethod.Get, releaseUri);

        // Asks caches and proxies not to serve a stale copy, so a new release shows up on the next
        // check.
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true
        };

        // ResponseHeadersRead lets the status and headers be checked before any body is read. The
        // body is then streamed through the bounded reader instead of being buffered whole.
        using var response = await HttpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // After automatic redirects, RequestMessage.RequestUri holds the final address. An HTTPS
        // start URL that ends at an HTTP address is rejected.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri == null
            || !string.Equals(finalUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新描述地址重定向到了非 HTTPS 地址。");
        }

        // A declared length of 0 or above 1 MiB is rejected before reading. A missing
        // Content-Length passes here and relies on the bounded read.
        if (response.Content.Headers.ContentLength is { } contentLength
            && (contentLength <= 0 || contentLength > MaxReleaseDescriptorBytes))
        {
            throw new InvalidDataException("更新描述文件大小无效。");
        }

        using var responseStream = await response.Content.ReadAsStreamAsync();
        // Reads at most MaxReleaseDescriptorBytes. It is not cancellable, so the read is bounded
        // only by size and the HTTP stack's own limits.
        var rawBytes = await BoundedStreamReader.ReadAllBytesAsync(
                responseStream,
                MaxReleaseDescriptorBytes,
                CancellationToken.None);
        // Catches an empty body when no Content-Length was sent, and guards the limit regardless
        // of how the bounded reader treats an exact-size body.
        if (rawBytes.Length == 0 || rawBytes.Length > MaxReleaseDescriptorBytes)
        {
            throw new InvalidDataException("更新描述文件为空或超出大小限制。");
        }

        var descriptor = UpdateJsonSerializer.Deserialize<UpdateReleaseDescriptor>(rawBytes);
        // The parsed descriptor is used for validation, and the exact raw bytes are later written
        // to release.json and hashed for the host request.
        return new DownloadedRelease(descriptor, rawBytes);
    }

    private static Version ValidateReleaseDescriptor(
        UpdateReleaseDescriptor release,
        UpdateChannelSelection channel)
    {
        // Only descriptor schema 2 is accepted. Any other number is rejected before the other
        // fields are checked.
        if (release.SchemaVersion != 2)
        {
            throw new InvalidDataException($"不支持的更新描述版本: {release.SchemaVersion}");
        }

        // An ordinal, case-sensitive match stops a descriptor published for one channel from being
        // accepted on another.
        if (!string.Equals(release.Channel, channel.Channel, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新通道无效: " + release.Channel);
        }

        if (!ClientUpdateVersion.TryParse(release.Version, out var targetVersion))
        {
            throw new InvalidDataException("更新版本号无效: " + release.Version);
        }

        // The parsed timestamp is discarded. Only its format is enforced, read as UTC when no
        // offset is given.
        if (!DateTimeOffset.TryParse(
                release.PublishedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out _))
        {
            throw new InvalidDataException("更新发布时间无效。");
        }

        var changelogUri = RequireHttpsUri(release.ChangelogUrl, "更新日志地址");
        var changelogFileName = GetSourceFileName(release.ChangelogUrl, "更新日志地址");
        // The changelog must sit on the asset host at the canonical path for the descriptor's
        // channel and its own file name.
        RequireCanonicalOssAssetUri(changelogUri, release.Channel, changelogFileName, "更新日志地址");

        if (release.Packages == null || release.Packages.Count == 0)
        {
            throw new InvalidDataException("更新描述中没有可用的安装包。");
        }

        // This runs before the Kind filter below. That filter dereferences each package, so a null
        // entry would otherwise throw NullReferenceException instead of a clear error.
        if (release.Packages.Any(package => package == null))
        {
            throw new InvalidDataException("更新描述包含空的安装包项。");
        }

        // Exactly one "msi" package is required, for example one msi plus any number of "delta-v1"
        // entries. Zero or two msi entries are rejected. BuildPackagePreparationKey relies on this
        // through Single.
        if (release.Packages.Where(package => string.Equals(
                    package.Kind,
                    "msi",
                    StringComparison.Ordinal))
                .ToList()
                .Count
            != 1)
        {
            throw new InvalidDataException("更新描述必须且只能包含一个完整 MSI 安装包。");
        }

        foreach (var package in release.Packages)
        {
            // Each package is checked against the descriptor's raw channel and version strings,
            // which form part of the canonical package path.
            ValidatePackage(package, release.Channel, release.Version);
        }

        return targetVersion;
    }

    /// <summary>
    /// Enforces the layout of each package entry. Kind must be msi or delta-v1, and a delta needs a
    /// parseable FromVersion. Size must be positive. There must be exactly two sources, the
    /// automatic "cloudflare" first and the non-automatic "oss" second, sharing one file name at
    /// canonical URLs. The manifest must be a .json asset, and both hashes must be 64 hex
    /// characters.
    /// </summary>
    private static void ValidatePackage(
        UpdatePackageDescriptor package,
        string channel,
        string version)
    {
        bool isCompletePackage = string.Equals(
            package.Kind,
            "msi",
            StringComparison.Ordinal);
        bool isDeltaPackage = string.Equals(
            package.Kind,
            "delta-v1",
            StringComparison.Ordinal);
        if (!isCompletePackage && !isDeltaPackage)
        {
            throw new InvalidDataException("不支持的更新包类型: " + package.Kind);
        }

        if (isDeltaPackage && !ClientUpdateVersion.TryParse(package.FromVersion, out _))
        {
            throw new InvalidDataException("增量更新包缺少有效的来源版本。");
        }

        if (package.Size <= 0)
        {
            throw new InvalidDataException(package.Kind + " 更新包大小无效。");
        }

        // Sources are read by position below, so both the count and the order are fixed at two.
        if (package.Sources == null || package.Sources.Count != 2)
        {
            throw new InvalidDataException(package.Kind + " 更新包缺少完整来源列表。");
        }

        var cloudflareSource = package.Sources[0];
        var ossSource = package.Sources[1];
        if (cloudflareSource == null || ossSource == null)
        {
            throw new InvalidDataException(package.Kind + " 更新包来源列表包含空项。");
        }

        if (!string.Equals(cloudflareSource.Id, "cloudflare", StringComparison.Ordinal)
            || !cloudflareSource.Automatic
            || !string.Equals(ossSource.Id, "oss", StringComparison.Ordinal)
            || ossSource.Automatic)
        {
            throw new InvalidDataException(package.Kind + " 更新包来源顺序或自动下载策略无效。");
        }

        var packageUri = RequireHttpsUri(cloudflareSource.Url, package.Kind + " Cloudflare 更新包地址");
        var ossUri = RequireHttpsUri(ossSource.Url, package.Kind + " OSS 更新包地址");
        // The two URLs must differ, compared case-insensitively. Since their file names must then
        // match, in practice they differ in host and path prefix.
        if (string.Equals(cloudflareSource.Url, ossSource.Url, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(package.Kind + " 更新包的 Cloudflare 与 OSS 地址不能相同。");
        }

        var packageFileName = GetSourceFileName(
            cloudflareSource.Url,
            package.Kind + " Cloudflare 更新包地址");
        var ossFileName = GetSourceFileName(
            ossSource.Url,
            package.Kind + " OSS 更新包地址");
        if (!string.Equals(packageFileName, ossFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(package.Kind + " 更新包的 Cloudflare 与 OSS 文件名必须一致。");
        }

        // Only the complete package must end in .msi. Delta file names are limited only by the
        // simple-name and canonical-path rules.
        if (isCompletePackage
            && !string.Equals(
                Path.GetExtension(packageFileName),
                ".msi",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("完整 MSI 更新包地址必须以 .msi 文件名结尾。");
        }

        // The first source's path depends on channel, version and file name. A descriptor for
        // 2.5.1 cannot point at a file stored under another version's path.
        RequireCanonicalCloudflarePackageUri(packageUri, channel, version, packageFileName);
        RequireCanonicalOssAssetUri(
            ossUri,
            channel,
            ossFileName,
            package.Kind + " OSS 更新包地址");

        var manifestUri = RequireHttpsUri(
            package.InstallManifestUrl,
            package.Kind + " 安装清单地址");
        var manifestFileName = GetSourceFileName(
            package.InstallManifestUrl,
            package.Kind + " 安装清单地址");
        if (!string.Equals(
                Path.GetExtension(manifestFileName),
                ".json",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(package.Kind + " 安装清单地址必须以 .json 文件名结尾。");
        }

        RequireCanonicalOssAssetUri(
            manifestUri,
            channel,
            manifestFileName,
            package.Kind + " 安装清单地址");
        // Only the format is checked here. Comparing the hashes with the real bytes is left to the
        // download and cache code and to the host.
        RequireSha256(package.Sha256, package.Kind + " 更新包哈希");
        RequireSha256(package.InstallManifestSha256, package.Kind + " 安装清单哈希");
    }

    /// <summary>
    /// Builds the modal prompt and returns the user's choice once the window closes.
    /// </summary>
    private static UpdatePromptChoice ShowUpdatePrompt(
        string installedVersion,
        string targetVersion,
        UpdateReleaseDescriptor release,
        string channel)
    {
        var prompt = new UpdatePromptWindow(
            installedVersion,
            targetVersion,
            release.ChangelogUrl,
            release.Mandatory,
            channel);
        var owner = Application.Current?.MainWindow;
        // WPF throws if Owner is set to a window that has not been shown, so the main window
        // becomes the owner only when it is loaded and visible.
        if (owner != null && owner.IsLoaded && owner.IsVisible)
        {
            prompt.Owner = owner;
        }

        prompt.ShowDialog();
        return prompt.Choice;
    }

    /// <summary>
    /// Repeats the detection until no CAD process is found or the user cancels. Each "OK" simply
    /// checks again.
    /// </summary>
    private static async Task<bool> WaitForCadProcessesToExitAsync(bool mandatory)
    {
        while (CadInstancesService.IsCadRunning())
        {
            var action = mandatory ? "退出客户端" : "取消本次更新";
            var result = MessageBox.Show(
                "检测到 CAD 正在运行。请保存工作并关闭所有 AutoCAD 和中望 CAD，然后点击“确定”重新检查；点击“取消”将" + action + "。",
                UpdateTitle,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Exclamation);

            if (result != MessageBoxResult.OK)
            {
                // For a mandatory release, cancelling tries to leave the library and shut down.
                // false is returned either way, so the handoff does not happen.
                if (mandatory && await App.TryLeavePublicLibraryAsync())
                {
                    Application.Current?.Shutdown();
                }

                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs the handoff in a fixed order: leave the library, claim the handoff flag, probe for
    /// another host, then disable the main window. Next it builds the operation directory, creates
    /// the ready event before starting the host, and waits for readiness. Only a confirmed ready
    /// signal shuts the client down.
    /// </summary>
    private static async Task HandOffToUpdateHostAsync(
        DownloadedRelease downloadedRelease,
        string installedVersion)
    {
        var application = Application.Current
            ?? throw new InvalidOperationException("无法获取客户端应用程序实例。");

        // If leaving the library fails, the handoff is abandoned quietly. No flag has been set and
        // no directory created yet, so nothing needs undoing.
        if (!await App.TryLeavePublicLibraryAsync())
        {
            return;
        }
        // Claims the flag only if it was 0. A second concurrent handoff throws, and the caller
        // wraps that error as a handoff failure.
        if (Interlocked.CompareExchange(ref _handoffStarted, 1, 0) != 0)
        {
            throw new InvalidOperationException("更新程序已经启动。");
        }

        // An already running host becomes UpdateAlreadyInProgressException. This is thrown before
        // the try block, so the finally block that resets _handoffStarted does not run for it.
        if (UpdateHostInstanceProbe.IsAnotherHostRunning())
        {
            throw new UpdateAlreadyInProgressException();
        }

        string? operationDirectory = null;
        Process? hostProcess = null;
        bool hostStarted = false;
        bool handoffCompleted = false;
        bool hostAlreadyRunning = false;
        var owner = application.MainWindow;
        // The previous enabled state is remembered so that a failed handoff restores it instead of
        // forcing the window to enabled.
        var ownerWasEnabled = owner?.IsEnabled ?? false;
        if (owner != null)
        {
            owner.IsEnabled = false;
        }

        try
        {
            // The host source folder sits under the application base directory and must contain
            // the host executable before anything is copied.
            var sourceHostDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HostDirectoryName);
            var sourceHostExecutable = Path.Combine(sourceHostDirectory, HostExecutableName);
            if (!File.Exists(sourceHostExecutable))
            {
                throw new FileNotFoundException("未找到独立更新程序。", sourceHostExecutable);
            }

            // The "N" format gives 32 hex digits with no hyphens. Startup cleanup only considers
            // directories whose name parses as a Guid.
            var operationId = Guid.NewGuid().ToString("N");
            operationDirectory = Path.Combine(UpdateStateStore.UpdatesRoot, operationId);
            var hostDirectory = Path.Combine(operationDirectory, "host");
            Directory.CreateDirectory(operationDirectory);
            // The host is started from this copy inside the operation directory, not from the
            // application base directory.
            CopyDirectory(sourceHostDirectory, hostDirectory);

            var releasePath = Path.Combine(operationDirectory, "release.json");
            // CreateNew fails if release.json already exists, so the file the host reads is always
            // the one written by this operation.
            WriteNewFileAndFlush(releasePath, downloadedRelease.RawBytes);

            using var currentProcess = Process.GetCurrentProcess();
            var clientExecutablePath = GetCurrentExecutablePath(currentProcess);
            var readyEventName = UpdateContractConstants.BuildReadyEventName(operationId);
            // The descriptor hash lets the host check release.json against the bytes validated
            // here. The process ID together with the start-time ticks identifies this exact client
            // process instance.
            var request = new UpdateApplyRequest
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
            WriteNewFileAndFlush(requestPath, UpdateJsonSerializer.Serialize(request));

            var hostExecutable = Path.Combine(hostDirectory, HostExecutableName);
            if (!File.Exists(hostExecutable))
            {
                throw new FileNotFoundException("复制独立更新程序失败。", hostExecutable);
            }

            // The event is created before the host starts, so the host can open it and signal it.
            // It starts unsignalled, and ManualReset keeps it set once signalled.
            using var readyEvent = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                readyEventName,
                out var createdNew);
            // createdNew is false when an event with this name already exists. The handoff is
            // refused rather than trusting a signal this client did not create.
            if (!createdNew)
            {
                throw new InvalidOperationException("更新交接事件名称发生冲突。");
            }

            // The host is started directly, without the shell, with the request path as a single
            // quoted argument. A null result is treated as failure to start.
            hostProcess = Process.Start(new ProcessStartInfo
            {
                FileName = hostExecutable,
                Arguments = "apply --request " + QuoteArgument(requestPath),
                WorkingDirectory = hostDirectory,
                UseShellExecute = false,
            }) ?? throw new InvalidOperationException("无法启动独立更新程序。");
            // Set only after a successful start. From here on the finally block keeps the
            // operation directory, so a started host's files are not deleted underneath it.
            hostStarted = true;

            Log.Information("等待独立更新程序接管，操作 ID: {OperationId}", operationId);
            // false means timeout, host exit or an unreadable process state. An exit code that the
            // classifier marks as "already running" becomes the in-progress error, and the
            // directory is deleted. Otherwise the host is killed and a timeout is thrown.
            if (!await WaitForHostReadyAsync(readyEvent, hostProcess, HostReadyTimeout))
            {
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
            Log.Information("独立更新程序已接管，客户端开始正常退出，操作 ID: {OperationId}", operationId);
            // Set just before the explicit Shutdown call that ends the client after a confirmed
            // handoff.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            application.Shutdown();
        }
        finally
        {
            // Disposing the Process object only releases the handle. It does not stop the host,
            // which keeps running after a successful handoff.
            hostProcess?.Dispose();
            if (!handoffCompleted)
            {
                if (owner != null)
                {
                    owner.IsEnabled = ownerWasEnabled;
                }

                Interlocked.Exchange(ref _handoffStarted, 0);
                // The directory is deleted only when no host ran or the host reported another
                // instance. After a timeout it is kept, and startup cleanup removes it once it
                // expires or records success.
                if ((!hostStarted || hostAlreadyRunning) && operationDirectory != null)
                {
                    TryDeleteDirectory(operationDirectory);
                }
            }
        }
    }

    /// <summary>
    /// Returns the exit code only for a host that has already exited. It returns null while the
    /// host is still running or when the process state cannot be read.
    /// </summary>
    private static int? TryGetExitedProcessCode(Process process)
    {
        try
        {
            return process.HasExited ? process.ExitCode : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls in 200 ms slices on a thread-pool thread, so the UI thread stays free. Between slices
    /// it stops early if the host has exited. With 15 seconds that is at most about 75 waits.
    /// </summary>
    private static async Task<bool> WaitForHostReadyAsync(
        EventWaitHandle readyEvent,
        Process hostProcess,
        TimeSpan timeout)
    {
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

    /// <summary>
    /// Scans the updates root once. It keeps top-level directories named like a Guid that are not
    /// reparse points. Directories older than seven days are marked for full deletion. Newer ones
    /// are marked for compaction only if result.json is schema 1 with state "success" or
    /// "restart-required". It then retries the pending items for up to five passes.
    /// </summary>
    private static async Task CleanupUpdateOperationsAsync()
    {
        try
        {
            var root = UpdateStateStore.UpdatesRoot;
            if (!Directory.Exists(root))
            {
                return;
            }

            var pending = new List<PendingOperationCleanup>();
            foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new DirectoryInfo(directory);
                // Reparse points are skipped, so a link under the updates root is never followed
                // into another location and deleted.
                if (!Guid.TryParse(info.Name, out _) || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                var expired = DateTime.UtcNow - info.LastWriteTimeUtc > OperationRetention;
                var resultSucceeded = false;
                var resultPath = Path.Combine(directory, "result.json");
                // Expired directories skip the result check entirely. An unreadable or malformed
                // result.json leaves a non-expired directory untouched.
                if (!expired && File.Exists(resultPath))
                {
                    try
                    {
                        var result = UpdateJsonSerializer.Deserialize<UpdateApplyResult>(File.ReadAllBytes(resultPath));
                        resultSucceeded = result.SchemaVersion == 1
                            && (string.Equals(result.State, "success", StringComparison.Ordinal)
                                || string.Equals(
                                    result.State,
                                    "restart-required",
                                    StringComparison.Ordinal));
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception, "读取更新结果失败，暂不清理: {ResultPath}", resultPath);
                    }
                }

                if (expired || resultSucceeded)
                {
                    pending.Add(new PendingOperationCleanup(directory, deleteEntireDirectory: expired));
                }
            }

            for (var attempt = 0; attempt < CleanupAttemptCount && pending.Count > 0; attempt++)
            {
                // Walks backwards so that RemoveAt does not shift the items still to be visited in
                // this pass.
                for (var index = pending.Count - 1; index >= 0; index--)
                {
                    if (TryCleanOperationDirectory(pending[index]))
                    {
                        pending.RemoveAt(index);
                    }
                }

                // Waits only between passes and never after the last one. Example: five failing
                // passes wait four times.
                if (pending.Count > 0 && attempt + 1 < CleanupAttemptCount)
                {
                    await Task.Delay(CleanupRetryDelay).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "清理客户端更新操作目录失败");
        }
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LightningCAD-Client-Updater/1.0");
        return client;
    }

    /// <summary>
    /// Builds the release key and asks PackagePreparations for the task tied to it. The factory
    /// wraps the prefetch in Task.Run, so the prefetch body starts on the thread pool instead of
    /// the caller's dispatcher thread.
    /// </summary>
    private static Task GetOrStartPackagePreparation(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion,
        CancellationToken cancellationToken)
    {
        var key = BuildPackagePreparationKey(release, channel, targetVersion);
        return PackagePreparations.GetOrStart(
            key,
            () => Task.Run(
                () => PrefetchPackageAsync(release, channel, targetVersion, cancellationToken)));
    }

    private static async Task<bool> WaitForMatchingPackagePreparationAsync(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion)
    {
        var key = BuildPackagePreparationKey(release, channel, targetVersion);
        // With no active prefetch for this exact key, the handoff goes ahead immediately.
        if (!PackagePreparations.TryGetActive(key, out var activePreparation)
            || activePreparation == null)
        {
            return true;
        }

        Log.Information(
            "立即更新等待同版本后台预取完成: {Channel}/{Version}",
            channel,
            targetVersion);
        NotifyStatus(ClientUpdateStatus.Preparing, targetVersion);

        try
        {
            // Waits for the shared prefetch task. PrefetchPackageAsync lets only cancellation
            // escape, so the failure path below is mainly for cancellation not caused by shutdown.
            await activePreparation;
            return true;
        }
        catch (OperationCanceledException) when (BackgroundDownloadShutdown.IsCancellationRequested)
        {
            Log.Information(
                "应用退出，停止等待后台预取: {Channel}/{Version}",
                channel,
                targetVersion);
            return false;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            Log.Warning(
                exception,
                "等待后台预取失败，将交给 UpdateHost 继续处理: {Channel}/{Version}",
                channel,
                targetVersion);
            return true;
        }
    }

    /// <summary>
    /// Builds the key from the channel, the target version and the MSI entry's two hashes, for
    /// example "stable|2.5.1|&lt;64 hex&gt;|&lt;64 hex&gt;". The same version with different hashes
    /// gets a separate key. Single throws unless exactly one msi entry exists, which validation
    /// already guarantees.
    /// </summary>
    private static string BuildPackagePreparationKey(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion)
    {
        var packageDescriptor = release.Packages.Single(candidate => string.Equals(
            candidate.Kind,
            "msi",
            StringComparison.Ordinal));
        return string.Join(
            "|",
            channel,
            targetVersion,
            packageDescriptor.Sha256,
            packageDescriptor.InstallManifestSha256);
    }

    /// <summary>
    /// Reports Preparing, then waits for the download gate. A verified cache entry reports Ready
    /// without downloading. Otherwise it downloads from the automatic "cloudflare" source into the
    /// cache. Cancellation is rethrown, while other failures only log and report Available. The
    /// gate is released only if it was acquired.
    /// </summary>
    private static async Task PrefetchPackageAsync(
        UpdateReleaseDescriptor release,
        string channel,
        string targetVersion,
        CancellationToken cancellationToken)
    {
        bool gateAcquired = false;
        try
        {
            // Reported before the gate wait, so a prefetch queued behind another download already
            // shows as preparing.
            NotifyPreparationStatus(channel, ClientUpdateStatus.Preparing, targetVersion);
            await PackageDownloadGate
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            gateAcquired = true;
            var packageDescriptor = release.Packages.FirstOrDefault(candidate =>
                string.Equals(candidate.Kind, "msi", StringComparison.Ordinal));
            if (packageDescriptor == null)
            {
                Log.Warning("后台预取跳过：发布 {Channel}/{Version} 没有 MSI 包", channel, targetVersion);
                return;
            }

            if (PackageCache.TryGet(release, packageDescriptor, out _))
            {
                Log.Information("后台预取复用已验证缓存: {Channel}/{Version}", channel, targetVersion);
                NotifyPreparationStatus(channel, ClientUpdateStatus.Ready, targetVersion);
                return;
            }

            // First throws if no automatic "cloudflare" source exists. Validation guarantees it at
            // index 0. The second, non-automatic source is never used by prefetch.
            var source = packageDescriptor.Sources.First(candidate =>
                string.Equals(candidate.Id, "cloudflare", StringComparison.Ordinal)
                && candidate.Automatic);
            await PackageCache.DownloadAsync(
                    release,
                    packageDescriptor,
                    source,
                    VerifiedDownloader,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
            Log.Information("后台预取完成并写入可信缓存: {Channel}/{Version}", channel, targetVersion);
            NotifyPreparationStatus(channel, ClientUpdateStatus.Ready, targetVersion);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Log.Information("应用退出，取消后台预取: {Channel}/{Version}", channel, targetVersion);
            // Rethrown so that anyone awaiting the shared task, such as
            // WaitForMatchingPackagePreparationAsync, sees the shutdown cancellation.
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            Log.Warning(exception, "后台预取失败，等待下一次自动检查重试: {Channel}/{Version}", channel, targetVersion);
            // The status falls back to Available, and the package stays uncached until a later
            // check starts a new prefetch.
            NotifyPreparationStatus(channel, ClientUpdateStatus.Available, targetVersion);
        }
        finally
        {
            if (gateAcquired)
            {
                PackageDownloadGate.Release();
            }
        }
    }

    private static void NotifyPreparationStatus(string channel, ClientUpdateStatus status, string targetVersion)
    {
        // Status from a prefetch for a channel that is no longer selected is dropped, so the UI
        // only reflects the current channel.
        if (string.Equals(UpdateChannelStore.GetSelectedChannel(), channel, StringComparison.Ordinal))
        {
            NotifyStatus(status, targetVersion);
        }
    }

    private static Version GetInstalledVersion()
    {
        // Uses the entry assembly's version first, then the executing assembly's, then 0.0.0, so a
        // missing version treats any valid release as newer.
        var version = Assembly.GetEntryAssembly()?.GetName().Version
            ?? Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(0, 0, 0);
        return ClientUpdateVersion.Normalize(version);
    }

    private static Uri RequireHttpsUri(string value, string fieldName)
    {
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

    private static void RequireSha256(string value, string fieldName)
    {
        // Requires exactly 64 characters, all hex digits in either case. Null is rejected before
        // Length is read.
        if (value == null || value.Length != 64 || value.Any(character => !IsHexCharacter(character)))
        {
            throw new InvalidDataException(fieldName + "不是有效的 SHA-256。");
        }
    }

    private static string GetSourceFileName(string value, string fieldName)
    {
        var uri = RequireHttpsUri(value, fieldName);
        // Takes the last path segment and unescapes it. A trailing slash gives an empty name,
        // which is rejected.
        var fileName = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        // An escaped separator such as %2F becomes '/' after unescaping, so the name no longer
        // equals its own Path.GetFileName and is rejected. Control and other invalid characters
        // are rejected too.
        if (string.IsNullOrWhiteSpace(fileName)
            || !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal)
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException(fieldName + "必须以简单文件名结尾。");
        }

        return fileName;
    }

    private static void RequireCanonicalCloudflarePackageUri(
        Uri uri,
        string channel,
        string version,
        string fileName)
    {
        // The expected path comes from UpdateSourcePolicy. The error message includes the full
        // expected URL for the descriptor author.
        var expectedPath = UpdateSourcePolicy.GetCloudflarePackagePath(channel, version, fileName);
        if (!UpdateSourcePolicy.MatchesCanonicalHttpsUri(
                uri,
                CloudflarePackageHost,
                expectedPath))
        {
            throw new InvalidDataException(
                "Cloudflare 更新包地址必须使用 https://"
                + CloudflarePackageHost
                + expectedPath
                + "。");
        }
    }

    private static void RequireCanonicalOssAssetUri(
        Uri uri,
        string channel,
        string fileName,
        string fieldName)
    {
        // The asset path depends only on channel and file name, unlike package paths on the other
        // host, which also include the version.
        var expectedPath = UpdateSourcePolicy.GetOssAssetPath(channel, fileName);
        if (!UpdateSourcePolicy.MatchesCanonicalHttpsUri(
                uri,
                OssAssetHost,
                expectedPath))
        {
            throw new InvalidDataException(
                fieldName
                + "必须使用 https://"
                + OssAssetHost
                + expectedPath
                + "。");
        }
    }

    private static bool IsHexCharacter(char value)
    {
        // Accepts ASCII hex digits only. Full-width digits and other Unicode digits are rejected.
        return value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
    }

    private static string ComputeSha256(byte[] bytes)
    {
        using var sha256 = SHA256.Create();
        // Lowercase hex, 64 characters for the 32-byte digest, in the same format RequireSha256
        // accepts.
        return string.Concat(sha256.ComputeHash(bytes).Select(value => value.ToString("x2")));
    }

    private static string GetCurrentExecutablePath(Process currentProcess)
    {
        string? path = null;
        try
        {
            // MainModule can throw for some process states, so a failure is logged and the path
            // falls back to the entry assembly location.
            path = currentProcess.MainModule?.FileName;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "读取客户端进程路径失败，将使用当前宿主路径");
        }

        path ??= Assembly.GetEntryAssembly()?.Location;
        // Whichever source supplied the path, it must be rooted and exist. The host receives the
        // normalized full path.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("无法确定当前客户端可执行文件路径。");
        }

        return Path.GetFullPath(path);
    }

    private static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException("独立更新程序目录不存在: " + sourceDirectory);
        }

        foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // The relative path is cut from each enumerated file's full path and leading
            // separators are trimmed, so subfolders are recreated under the target.
            var relative = sourceFile.Substring(sourceDirectory.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.Combine(targetDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)
                ?? throw new InvalidOperationException("无法确定更新程序目标目录。"));
            // overwrite: false makes the copy throw if a target file exists. A freshly created
            // operation directory has none.
            File.Copy(sourceFile, target, overwrite: false);
        }
    }

    private static void WriteNewFileAndFlush(string path, byte[] bytes)
    {
        // CreateNew refuses an existing file, and FileShare.None keeps other readers out until the
        // write is finished.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        // Flush(true) asks the OS to write through to disk before the host is started and reads
        // the file.
        stream.Flush(true);
    }

    private static string QuoteArgument(string value)
    {
        // A double quote inside the path would end the quoted argument early, so such a path is
        // rejected instead of escaped.
        if (value.IndexOf('"') >= 0)
        {
            throw new InvalidOperationException("更新请求路径包含无效字符。");
        }

        return "\"" + value + "\"";
    }

    /// <summary>
    /// Persistence failures are only logged. The check or prompt flow continues with the state
    /// unsaved.
    /// </summary>
    private static void TrySaveState(Action saveAction)
    {
        try
        {
            saveAction();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "保存客户端更新提醒状态失败");
        }
    }

    private static void TryStopHost(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kills the host that failed to signal readiness and waits up to 3000 ms for it to
                // exit. Errors are logged, not thrown.
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "终止未完成交接的独立更新程序失败");
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception)
        {
            // Logged at debug level. The directory stays until a later startup cleanup removes it.
            Log.Debug(exception, "暂时无法清理更新目录: {Directory}", directory);
        }
    }

    /// <summary>
    /// One directory awaiting cleanup. DeleteEntireDirectory is true for expired directories and
    /// false for finished ones that are compacted instead.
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
    /// Opening .host.lock with FileShare.None fails while another process holds it, and that
    /// IOException means "try again later". Expired directories take the lock briefly and then
    /// delete everything. Finished ones hold the lock while UpdateOperationArchive compacts them.
    /// Exceptions other than IO and access errors end the whole cleanup.
    /// </summary>
    private static bool TryCleanOperationDirectory(PendingOperationCleanup pendingOperation)
    {
        var directory = pendingOperation.Directory;
        var operationLockPath = Path.Combine(directory, ".host.lock");

        try
        {
            if (pendingOperation.DeleteEntireDirectory)
            {
                // The lock handle is closed before the delete, because the lock file lives inside
                // the directory and an open handle would make the recursive delete fail.
                using (new FileStream(
                    operationLockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                }

                Directory.Delete(directory, recursive: true);
            }
            else
            {
                // Held for the whole compaction, so a host cannot take the lock partway through
                // and the directory is compacted while this process owns it.
                using var operationLock = new FileStream(
                    operationLockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                UpdateOperationArchive.Compact(directory);
            }

            return true;
        }
        catch (IOException exception)
        {
            Log.Debug(exception, "更新操作仍在运行或目录暂不可清理: {Directory}", directory);
            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            Log.Debug(exception, "更新操作目录暂不可清理: {Directory}", directory);
            return false;
        }
    }

    /// <summary>
    /// Shields the caller from subscriber exceptions, so a faulty handler cannot abort a check or a
    /// prefetch.
    /// </summary>
    private static void NotifyStatus(ClientUpdateStatus status, string? latestVersion = null)
    {
        try
        {
            StatusChanged?.Invoke(status, latestVersion);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "更新状态事件订阅方异常");
        }
    }

    /// <summary>
    /// Automatic and Manual come from the public check methods. BackgroundPreparation comes from
    /// enabling background download.
    /// </summary>
    private enum UpdateCheckTrigger
    {
        Automatic,
        Manual,
        BackgroundPreparation
    }

    /// <summary>
    /// Pairs the parsed descriptor with its exact bytes. The bytes are written to release.json and
    /// hashed, so what the host reads matches what was validated.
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
    /// Marks failures raised after the user chose to update, so that automatic checks still show an
    /// error box.
    /// </summary>
    private sealed class UpdateHandoffException : Exception
    {
        public UpdateHandoffException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Raised when another host is detected before or during the handoff. It is shown as an
    /// informational message, not a failure.
    /// </summary>
    private sealed class UpdateAlreadyInProgressException : Exception
    {
        public UpdateAlreadyInProgressException() : base("已有更新任务正在运行。")
        {
        }
    }
}
