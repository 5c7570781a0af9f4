/*
 * Runs one update operation from a request file. It validates the request, takes an exclusive lock
 * file in the operation directory, and checks the release descriptor against its SHA-256. It then
 * signals the waiting client through a named event and waits for that client to exit. Next it
 * checks for blocking processes, prepares a package through a selected handler, and applies it in
 * a retry loop, checking installed files against the manifest after a successful exit code. Every
 * stage writes its state to result.json through SetResult, and each failure asks the user through
 * the window whether to retry, relaunch the old client or shut down with code 1. RunAsync must set
 * the request, result, log and directory fields before the helpers that read them run, and
 * _clientHasExited and _msiHasStarted decide when relaunching the old client is offered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;
using SoldaTor.UpdateHost.Infrastructure;
using SoldaTor.UpdateHost.Services;

namespace SoldaTor.UpdateHost
{
    /// <summary>
    /// RunAsync fills the operation fields once and never clears them, so one instance serves one
    /// operation.
    /// </summary>
    internal sealed class UpdateCoordinator
    {
        /// <summary>
        /// Opened through the shell only when the user picks OpenDownloadPage after a
        /// CloudflareDownloadException; the old client is relaunched afterwards.
        /// </summary>
        private const string OfficialDownloadPageUrl = "https://downloads.example/download";
        private readonly MainWindow _window;
        private readonly IProcessInspector _processInspector;
        private readonly IInstallManifestVerifier _manifestVerifier;
        private readonly IMsiRunner _msiRunner;
        private readonly Func<UpdateLog, IDownloadService> _downloadServiceFactory;
        /// <summary>
        /// Always None, so the prepare, apply and verify calls made here are never cancelled from
        /// this class.
        /// </summary>
        private readonly CancellationToken _cancellationToken = CancellationToken.None;

        /// <summary>
        /// These stay null until RunAsync reaches them in order. The outer catch and the helpers
        /// test _result and _log for null because a failure can come before they are set.
        /// </summary>
        private UpdateApplyRequest _request;
        private UpdateApplyResult _result;
        private UpdateLog _log;
        private string _operationDirectory;
        private string _resultPath;
        private FileStream _operationLock;
        /// <summary>
        /// Set only once the client has exited; until then the old client is still running and
        /// relaunching it is not offered.
        /// </summary>
        private bool _clientHasExited;
        /// <summary>
        /// Only ever turns true, through the |= in ApplyAndVerifyAsync. Once any attempt has
        /// started Windows Installer, the restart-client choice is withheld because the
        /// installation may be partly changed.
        /// </summary>
        private bool _msiHasStarted;
        /// <summary>
        /// Each wait for the client lasts this long before the user is asked. The prompt text names
        /// 60 seconds, so both must change together.
        /// </summary>
        private static readonly TimeSpan ClientExitTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Wires in the default services. The download service comes from a factory because it
        /// needs the UpdateLog, which exists only after the request has been read.
        /// </summary>
        public UpdateCoordinator(MainWindow window)
            : this(window, new ProcessInspector(), new InstallManifestVerifier(), new MsiRunner(),
                log => new DownloadService(log))
        {
        }

        /// <summary>
        /// Lets each service be substituted. The arguments are stored without null checks.
        /// </summary>
        internal UpdateCoordinator(
            MainWindow window,
            IProcessInspector processInspector,
            IInstallManifestVerifier manifestVerifier,
            IMsiRunner msiRunner,
            Func<UpdateLog, IDownloadService> downloadServiceFactory)
        {
            _window = window;
            _processInspector = processInspector;
            _manifestVerifier = manifestVerifier;
            _msiRunner = msiRunner;
            _downloadServiceFactory = downloadServiceFactory;
        }

        public async Task RunAsync(string suppliedRequestPath)
        {
            Process clientProcess = null;
            try
            {
                // The validated path is what gets read, not the supplied string.
                string requestPath = UpdateContractValidator.ValidateRequestPath(suppliedRequestPath);
                _request = JsonFile.Read<UpdateApplyRequest>(requestPath, 16 * 1024 * 1024);
                // Returns the operation directory that holds the lock, result.json and
                // update-host.log.
                _operationDirectory = UpdateContractValidator.ValidateRequest(_request, requestPath);
                // The lock is taken before _result exists. If it fails, SetResult does nothing and
                // the outer catch prompts without a log path.
                _operationLock = AcquireOperationLock(_operationDirectory);
                _resultPath = Path.Combine(_operationDirectory, "result.json");
                _log = new UpdateLog(Path.Combine(_operationDirectory, "update-host.log"));
                // From here on, SetResult and WriteResult persist state to result.json.
                _result = new UpdateApplyResult { OperationId = _request.OperationId, LogPath = _log.Path };
                _log.Info("Update operation " + _request.OperationId + " started. Source version: " +
                          _request.SourceVersion + ".");

                Report("正在验证更新", "正在检查发布描述和客户端进程身份。");
                // The descriptor is read only if its content matches the SHA-256 given in the
                // request.
                UpdateReleaseDescriptor release = JsonFile.ReadVerified<UpdateReleaseDescriptor>(
                    _request.ReleaseDescriptorPath, _request.ReleaseDescriptorSha256, 16 * 1024 * 1024);
                UpdateContractValidator.ValidateReleaseDescriptor(release, _request.SourceVersion);
                _result.TargetVersion = release.Version;
                _window.SetTargetVersion(release.Version);
                // The client's process handle is opened and checked before the ready event is set,
                // so the handle is already held when the client goes on to exit.
                clientProcess = _processInspector.OpenAndValidateClient(_request);
                // EventWaitHandle.OpenExisting throws if no event of that name exists. The outer
                // catch then handles it with _clientHasExited still false, so no restart is
                // offered.
                SignalReady(_request.ReadyEventName);
                _log.Info("The ready event was signalled; waiting for the client to exit.");

                Report("正在等待闪电围护退出", "客户端正在完成正常退出流程。");
                // Each false result means 60 seconds passed without an exit. Retry waits another
                // 60 seconds. Any other answer records precondition-failed and exits with code 1
                // without ending the client.
                while (!await _processInspector.WaitForExitAsync(clientProcess, ClientExitTimeout)
                    .ConfigureAwait(true))
                {
                    UpdateUserAction action = await PromptAsync(new UpdatePrompt
                    {
                        Status = "闪电围护仍在运行",
                        Detail = "客户端在 60 秒内没有退出。更新程序不会强制结束该进程。",
                        AllowRetry = true,
                        RetryText = "继续等待",
                        LogPath = _log.Path
                    }).ConfigureAwait(true);
                    if (action != UpdateUserAction.Retry)
                    {
                        SetResult("precondition-failed", "The client did not exit before installation.");
                        _window.ShutdownHost(1);
                        return;
                    }
                }

                // Nulling the reference keeps the finally block from disposing it a second time.
                clientProcess.Dispose();
                clientProcess = null;
                _clientHasExited = true;
                _log.Info("The requesting client exited normally.");
                // The installation root comes from the client executable's path. It is passed to
                // both package preparation and manifest verification.
                string installationRoot = UpdateContractValidator.GetInstallationRoot(_request.ClientExecutablePath);
                // A false result means the helper has already shut down or relaunched the client,
                // so this method only returns.
                if (!await WaitForBlockingProcessesAsync(allowRestartClient: true).ConfigureAwait(true))
                {
                    return;
                }

                // The list holds only the MSI handler, so a delta-v1 candidate in SelectPackage is
                // chosen only if that handler's CanHandle accepts it. The using block disposes the
                // handler after the apply loop ends.
                using (var msiHandler = new MsiUpdatePackageHandler(_log, _downloadServiceFactory(_log),
                           _msiRunner, VerifiedPackageCache.CreateDefault()))
                {
                    var orderedHandlers = new List<IUpdatePackageHandler> { msiHandler };
                    (IUpdatePackageHandler handler, UpdatePackageDescriptor package) = SelectPackage(
                        orderedHandlers, release, _request.SourceVersion);
                    _log.Info("Selected package kind '" + package.Kind + "' from " +
                        package.Sources.First().Url + ".");
                    PreparedUpdatePackage prepared = null;
                    // Loops until preparation yields a package. Each failure records a failed
                    // state, then the user's answer either retries, switches source or ends the
                    // run.
                    while (prepared == null)
                    {
                        try
                        {
                            prepared = await handler.PrepareAsync(release, package, _operationDirectory,
                                installationRoot, _window, _cancellationToken).ConfigureAwait(true);
                            _result.PackagePath = prepared.PackagePath;
                            _result.ManifestPath = prepared.ManifestPath;
                        }
                        catch (Exception exception) when (!IsFatal(exception))
                        {
                            _log.Error(exception);
                            SetResult("failed", "The update package could not be downloaded or verified: " +
                                                exception.Message);
                            // Only this exception type unlocks the UseOss and OpenDownloadPage
                            // choices.
                            bool cloudflareFailure =
                                exception is CloudflareDownloadException;
                            UpdateUserAction action = await PromptAsync(new UpdatePrompt
                            {
                                Status = "无法准备更新",
                                Detail = exception.Message,
                                AllowRetry = true,
                                RetryText = "重新下载",
                                AllowRestartClient = true,
                                AllowUseOss = cloudflareFailure,
                                AllowOpenDownloadPage = cloudflareFailure,
                                LogPath = _log.Path
                            }).ConfigureAwait(true);
                            if (action == UpdateUserAction.Retry)
                            {
                                continue;
                            }
                            if (action == UpdateUserAction.RestartClient)
                            {
                                await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                                return;
                            }
                            // Switches the handler to its manual source and tries preparation
                            // again.
                            if (action == UpdateUserAction.UseOss)
                            {
                                msiHandler.SelectManualOssSource();
                                continue;
                            }
                            // Opening the download page also relaunches the old client. Closing or
                            // any other answer exits with code 1.
                            if (action == UpdateUserAction.OpenDownloadPage)
                            {
                                OpenOfficialDownloadPage();
                                await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                            }
                            else
                            {
                                _window.ShutdownHost(1);
                            }
                            return;
                        }
                    }

                    // Checked again after preparation, since blocking processes can start while
                    // the package downloads.
                    if (!await WaitForBlockingProcessesAsync(allowRestartClient: true).ConfigureAwait(true))
                    {
                        return;
                    }

                    await ApplyAndVerifyAsync(handler, prepared, installationRoot).ConfigureAwait(true);
                }
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                // _log is null when the failure came before the log was created, such as a bad
                // request path or a held lock.
                _log?.Error(exception);
                if (_result != null)
                {
                    SetResult("failed", exception.Message);
                }
                UpdateUserAction action = await PromptAsync(new UpdatePrompt
                {
                    Status = "无法继续更新",
                    Detail = exception.Message,
                    AllowRestartClient = _clientHasExited && !_msiHasStarted,
                    LogPath = _log?.Path
                }).ConfigureAwait(true);
                if (action == UpdateUserAction.RestartClient)
                {
                    await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                }
                else
                {
                    _window.ShutdownHost(1);
                }
            }
            finally
            {
                // clientProcess is non-null here only if the run left before the client exited.
                // Disposing the lock stream releases the exclusive hold on .host.lock.
                clientProcess?.Dispose();
                _operationLock?.Dispose();
            }
        }

        /// <summary>
        /// Each pass makes one apply attempt and sorts the outcome: exception, cancelled, technical
        /// failure, success code with verification, or other exit code. Every retry first passes
        /// through the blocker check without the restart choice, then continue raises attempt. The
        /// first call gets false and 0, the second true and 1.
        /// </summary>
        private async Task ApplyAndVerifyAsync(IUpdatePackageHandler handler, PreparedUpdatePackage prepared,
            string installationRoot)
        {
            for (int attempt = 0;; attempt++)
            {
                PackageApplyResult applyResult;
                try
                {
                    applyResult = await handler.ApplyAsync(prepared, _operationDirectory,
                        attempt > 0, attempt, _window, _cancellationToken).ConfigureAwait(true);
                }
                catch (Exception exception) when (!IsFatal(exception))
                {
                    _log.Error(exception);
                    SetResult("failed", "Windows Installer could not be started: " + exception.Message);
                    UpdateUserAction start = await PromptAsync(new UpdatePrompt
                    {
                        Status = "无法启动 Windows Installer",
                        Detail = exception.Message,
                        AllowRetry = true,
                        RetryText = "重试安装",
                        AllowRestartClient = !_msiHasStarted,
                        LogPath = _log.Path
                    }).ConfigureAwait(true);
                    // Retry continues only if no blockers remain. Otherwise the blocker helper has
                    // already ended the host, and the return below follows.
                    if (start == UpdateUserAction.Retry)
                    {
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                    }
                    else if (start == UpdateUserAction.RestartClient && !_msiHasStarted)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        _window.ShutdownHost(1);
                    }
                    return;
                }

                _msiHasStarted |= applyResult.Started;
                // The installer's own log is reported only when it actually started; otherwise the
                // host log is used.
                _result.LogPath = applyResult.Started ? applyResult.LogPath : _log.Path;
                _result.MsiExitCode = applyResult.ExitCode;
                // Cancellation is checked before the exit code, so a cancelled attempt never
                // reaches exit-code handling.
                if (applyResult.Cancelled)
                {
                    SetResult("cancelled", "Administrator approval was cancelled before installation started.");
                    UpdateUserAction cancelled = await PromptAsync(new UpdatePrompt
                    {
                        Status = "安装已取消",
                        Detail = "管理员授权已取消，Windows Installer 尚未启动。",
                        AllowRetry = true,
                        RetryText = "重试",
                        AllowRestartClient = !_msiHasStarted,
                        LogPath = _log.Path
                    }).ConfigureAwait(true);
                    if (cancelled == UpdateUserAction.Retry)
                    {
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                    }
                    else if (cancelled == UpdateUserAction.RestartClient && !_msiHasStarted)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        _window.ShutdownHost(1);
                    }
                    return;
                }

                // A missing exit code counts as a technical failure even with no error message.
                if (!string.IsNullOrWhiteSpace(applyResult.ErrorMessage) || !applyResult.ExitCode.HasValue)
                {
                    // The fallback text applies only when ErrorMessage is null. A message made
                    // only of whitespace enters this branch and is shown as it is.
                    string technicalFailure = applyResult.ErrorMessage ??
                        "Windows Installer did not return an exit code.";
                    SetResult("failed", technicalFailure);
                    UpdateUserAction action = await PromptAsync(new UpdatePrompt
                    {
                        Status = applyResult.Started ? "Windows Installer 异常停止" : "无法启动 Windows Installer",
                        Detail = technicalFailure,
                        AllowRetry = true,
                        RetryText = applyResult.Started ? "修复并重试" : "重试安装",
                        AllowRestartClient = !_msiHasStarted,
                        LogPath = applyResult.Started ? applyResult.LogPath : _log.Path
                    }).ConfigureAwait(true);
                    if (action == UpdateUserAction.Retry)
                    {
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                    }
                    else if (action == UpdateUserAction.RestartClient && !_msiHasStarted)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        _window.ShutdownHost(1);
                    }
                    return;
                }

                // Windows Installer uses 0 for success and 3010 for success needing a reboot. Only
                // these two go on to file verification.
                if (applyResult.ExitCode == 0 || applyResult.ExitCode == 3010)
                {
                    IReadOnlyList<string> validationErrors = await _manifestVerifier
                        .VerifyAsync(prepared.Manifest, installationRoot, _window, _cancellationToken)
                        .ConfigureAwait(true);
                    // The result keeps every validation error, but the dialog lists at most the
                    // first 20.
                    _result.ValidationErrors = validationErrors.ToList();
                    if (validationErrors.Count > 0)
                    {
                        string detail = "The installed files did not match the signed release metadata:" +
                                        Environment.NewLine + string.Join(Environment.NewLine,
                                            validationErrors.Take(20));
                        SetResult("failed", "Post-install integrity verification failed.");
                        // No relaunch choice here, because the installer has already changed the
                        // files.
                        UpdateUserAction action = await PromptAsync(new UpdatePrompt
                        {
                            Status = "安装文件不完整",
                            Detail = detail,
                            AllowRetry = true,
                            RetryText = "修复安装",
                            LogPath = applyResult.LogPath
                        }).ConfigureAwait(true);
                        if (action == UpdateUserAction.Retry)
                        {
                            if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            _window.ShutdownHost(1);
                        }
                        return;
                    }

                    // 3010 leads to restart-required: the client is not launched, the user is told
                    // to restart Windows, and the host still exits with code 0.
                    string verifiedResultState = GetVerifiedResultState(applyResult.ExitCode.Value);
                    if (string.Equals(verifiedResultState, "restart-required", StringComparison.Ordinal))
                    {
                        _result.RestartRequired = true;
                        SetResult(verifiedResultState,
                            "The update was verified. Windows must be restarted before LightningCAD is opened.");
                        await _window.ShowTerminalAsync("需要重启 Windows",
                            "更新已安装并通过完整性验证。请重启 Windows 后再打开闪电围护。",
                            applyResult.LogPath).ConfigureAwait(true);
                        _window.ShutdownHost(0);
                        return;
                    }

                    SetResult(verifiedResultState, "The update was installed and verified successfully.");
                    Report("更新完成", "所有安装文件均已通过完整性验证。", 100);
                    // SetResult above has already written the success state. A launch failure is
                    // appended to the message and saved again through WriteResult, with exit code
                    // 0 kept.
                    if (string.Equals(_request.RestartPolicy, "restart-on-success", StringComparison.Ordinal))
                    {
                        if (!_processInspector.TryStartClient(_request.ClientExecutablePath, out string launchError))
                        {
                            _log.Error("The updated client could not be started: " + launchError);
                            _result.Message += " The updated client could not be started: " + launchError;
                            WriteResult();
                            await _window.ShowTerminalAsync("更新完成", _result.Message, applyResult.LogPath)
                                .ConfigureAwait(true);
                            _window.ShutdownHost(0);
                        }
                        else
                        {
                            await Task.Delay(800).ConfigureAwait(true);
                            _window.ShutdownHost(0);
                        }
                        return;
                    }

                    await _window.ShowTerminalAsync("更新完成", "更新已成功安装并通过完整性验证。", applyResult.LogPath)
                        .ConfigureAwait(true);
                    _window.ShutdownHost(0);
                    return;
                }

                // Any other code ends up here, for example 1603 gives "Windows Installer returned
                // exit code 1603.". This prompt also offers no relaunch choice.
                string message = string.Format("Windows Installer returned exit code {0}.", applyResult.ExitCode);
                SetResult("failed", message);
                UpdateUserAction failed = await PromptAsync(new UpdatePrompt
                {
                    Status = "安装失败",
                    Detail = message,
                    AllowRetry = true,
                    RetryText = "修复并重试",
                    LogPath = applyResult.LogPath
                }).ConfigureAwait(true);
                if (failed == UpdateUserAction.Retry)
                {
                    if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                    {
                        continue;
                    }
                }
                else
                {
                    _window.ShutdownHost(1);
                }
                return;
            }
        }

        /// <summary>
        /// Returns true only when FindBlockers reports none. Otherwise it prompts until the user
        /// stops retrying, then ends the host and returns false, so every caller must return at
        /// once. Each scan that finds blockers rewrites precondition-failed, and a later SetResult
        /// overwrites it.
        /// </summary>
        private async Task<bool> WaitForBlockingProcessesAsync(bool allowRestartClient)
        {
            while (true)
            {
                IReadOnlyList<BlockingProcess> blockers = _processInspector.FindBlockers();
                if (blockers.Count == 0)
                {
                    return true;
                }
                string detail = "请关闭以下进程后继续：" + Environment.NewLine +
                    string.Join(Environment.NewLine, blockers.Select(item => "- " + item));
                SetResult("precondition-failed", "Processes are blocking the update.");
                // If the client itself is among the blockers, relaunching it is not offered
                // because it is already running. The name is matched case-insensitively.
                bool clientStillRunning = blockers.Any(item =>
                    string.Equals(item.Name, "SoldaTor.Client", StringComparison.OrdinalIgnoreCase));
                UpdateUserAction action = await PromptAsync(new UpdatePrompt
                {
                    Status = "仍有程序正在运行",
                    Detail = detail,
                    AllowRetry = true,
                    RetryText = "重新检查",
                    AllowRestartClient = allowRestartClient && !clientStillRunning,
                    LogPath = _log?.Path
                }).ConfigureAwait(true);
                if (action == UpdateUserAction.Retry)
                {
                    continue;
                }
                if (action == UpdateUserAction.RestartClient)
                {
                    await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                }
                else
                {
                    _window.ShutdownHost(1);
                }
                return false;
            }
        }

        /// <summary>
        /// Candidates are delta-v1 packages whose FromVersion equals the running version, then
        /// every msi package. The first candidate that some handler accepts wins, with handlers
        /// tried in list order. For example, with source 2.1 and packages [msi, delta from 2.0,
        /// delta from 2.1], the order is [delta from 2.1, msi]. If none fits it throws, and
        /// RunAsync's outer catch reports it.
        /// </summary>
        private static (IUpdatePackageHandler Handler, UpdatePackageDescriptor Package) SelectPackage(
            IReadOnlyList<IUpdatePackageHandler> handlers, UpdateReleaseDescriptor release, string sourceVersion)
        {
            IEnumerable<UpdatePackageDescriptor> candidates = release.Packages
                .Where(package => string.Equals(package.Kind, "delta-v1", StringComparison.Ordinal) &&
                                  string.Equals(package.FromVersion, sourceVersion, StringComparison.Ordinal))
                .Concat(release.Packages.Where(
                    package => string.Equals(package.Kind, "msi", StringComparison.Ordinal)));
            foreach (UpdatePackageDescriptor package in candidates)
            {
                IUpdatePackageHandler handler = handlers.FirstOrDefault(
                    candidate => candidate.CanHandle(package, sourceVersion));
                if (handler != null)
                {
                    return (handler, package);
                }
            }
            throw new UpdateValidationException("No supported update package is available for the running version.");
        }

        /// <summary>
        /// Called only after verification has passed. Any code other than 0 or 3010 throws instead
        /// of mapping to a state.
        /// </summary>
        internal static string GetVerifiedResultState(int msiExitCode)
        {
            switch (msiExitCode)
            {
                case 0:
                    return "success";
                case 3010:
                    return "restart-required";
                default:
                    throw new ArgumentOutOfRangeException(nameof(msiExitCode), msiExitCode,
                        "Only successful Windows Installer exit codes can produce a verified result state.");
            }
        }

        /// <summary>
        /// The event must already exist under that name. The using block closes this process's
        /// handle once it has been set.
        /// </summary>
        private static void SignalReady(string eventName)
        {
            using (var readyEvent = EventWaitHandle.OpenExisting(eventName))
            {
                readyEvent.Set();
            }
        }

        /// <summary>
        /// FileShare.None makes the stream exclusive, so a second host on the same directory gets
        /// an IOException, which becomes an UpdateValidationException. OpenOrCreate lets a leftover
        /// lock file be reused. The file is not deleted, only released when RunAsync disposes the
        /// stream.
        /// </summary>
        private static FileStream AcquireOperationLock(string operationDirectory)
        {
            string lockPath = Path.Combine(operationDirectory, ".host.lock");
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    4096, FileOptions.WriteThrough);
            }
            catch (IOException exception)
            {
                throw new UpdateValidationException("The update operation is already active or being cleaned up.",
                    exception);
            }
        }

        /// <summary>
        /// Every prompt goes through here, so the window's action buttons are hidden after each
        /// answer before the flow continues.
        /// </summary>
        private async Task<UpdateUserAction> PromptAsync(UpdatePrompt prompt)
        {
            UpdateUserAction action = await _window.PromptAsync(prompt).ConfigureAwait(true);
            _window.HideActions();
            return action;
        }

        /// <summary>
        /// The host exits with code 1 even when the relaunch works, because the update was not
        /// applied. With no request there is no executable path, so it only exits.
        /// </summary>
        private async Task RestartPreviousClientAndExitAsync()
        {
            if (_request == null)
            {
                _window.ShutdownHost(1);
                return;
            }
            if (_processInspector.TryStartClient(_request.ClientExecutablePath, out string error))
            {
                _log?.Info("The previous client was restarted after the update was abandoned.");
                _window.ShutdownHost(1);
            }
            else
            {
                // On failure the error is appended to the last message, saved, and shown before
                // exit.
                _log?.Error("The previous client could not be restarted: " + error);
                _result.Message += " The previous client could not be restarted: " + error;
                WriteResult();
                await _window.ShowTerminalAsync("无法重新打开闪电围护", error ?? "未知错误。", _log?.Path)
                    .ConfigureAwait(true);
                _window.ShutdownHost(1);
            }
        }
        /// <summary>
        /// A failure to open the page is only logged, and the caller relaunches the old client
        /// either way.
        /// </summary>
        private void OpenOfficialDownloadPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = OfficialDownloadPageUrl,
                    UseShellExecute = true
                });
                _log?.Info("Opened official download page after Cloudflare download failure.");
            }
            catch (Exception exception)
            {
                _log?.Error("Could not open official download page: " + exception.Message);
            }
        }
        /// <summary>
        /// Does nothing before _result exists. Each call stamps CompletedAtUtc in round-trip "O"
        /// format and rewrites result.json, so the file holds the latest state.
        /// </summary>
        private void SetResult(string state, string message)
        {
            if (_result == null)
            {
                return;
            }
            _result.State = state;
            _result.Message = message;
            _result.CompletedAtUtc = DateTimeOffset.UtcNow.ToString("O");
            WriteResult();
        }

        /// <summary>
        /// Write errors are logged, not thrown, so a failed write of result.json does not change
        /// the update flow.
        /// </summary>
        private void WriteResult()
        {
            if (_result == null || string.IsNullOrWhiteSpace(_resultPath))
            {
                return;
            }
            try
            {
                JsonFile.WriteAtomic(_resultPath, _result);
            }
            catch (Exception exception)
            {
                _log?.Error("Could not write result.json: " + exception);
            }
        }
        /// <summary>
        /// A null percent sends progress without a percentage value.
        /// </summary>
        private void Report(string status, string detail, int? percent = null)
        {
            _window.Report(new UpdateProgress(status, detail, percent));
        }

        /// <summary>
        /// These exception types are kept out of every catch filter in this class, so they are
        /// never turned into prompts.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException ||
                   exception is AccessViolationException;
        }
    }
}
