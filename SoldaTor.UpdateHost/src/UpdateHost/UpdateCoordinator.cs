/*
 * Runs one update operation from a request file to a final result inside the update host's window.
 * RunAsync validates the request and release descriptor, holds an exclusive lock file in the
 * operation directory, and signals the waiting client. It then waits for the client to exit,
 * clears blocking processes, and picks a package. TryPrepareAndApplyAsync runs download and
 * verification under a user-cancellable token, then ApplyAndVerifyAsync installs and checks the
 * installed files. Every step shares the request, result, log and two flags, and each state change
 * is written to result.json through SetResult. Most failures show a prompt whose choice decides
 * whether to retry, reopen the old client or shut the host down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;
using SoldaTor.UpdateHost.Infrastructure;
using SoldaTor.UpdateHost.Services;

namespace SoldaTor.UpdateHost
{
    /// <summary>
    /// Holds one operation's state in instance fields, so one instance serves a single RunAsync
    /// call; every await keeps its continuation on the captured UI context so the window can be
    /// touched afterwards.
    /// </summary>
    internal sealed class UpdateCoordinator
    {
        /// <summary>
        /// Length of one wait for the client to exit; each timeout asks the user whether to keep
        /// waiting instead of ending the process.
        /// </summary>
        private static readonly TimeSpan ClientExitTimeout = TimeSpan.FromSeconds(60);

        private readonly MainWindow _window;
        private readonly IProcessInspector _processInspector;
        private readonly IInstallManifestVerifier _manifestVerifier;
        private readonly IMsiRunner _msiRunner;
        /// <summary>
        /// A factory is kept instead of a service because the download service needs the operation
        /// log, which exists only once the request has been validated.
        /// </summary>
        private readonly Func<UpdateLog, IDownloadService> _downloadServiceFactory;
        /// <summary>
        /// These fields stay null until RunAsync has validated the request; methods called later
        /// rely on that order and dereference them with the null-forgiving operator.
        /// </summary>
        private UpdateApplyRequest? _request;
        private UpdateApplyResult? _result;
        private UpdateLog? _log;
        private string? _operationDirectory;
        private string? _resultPath;
        private FileStream? _operationLock;
        /// <summary>
        /// Set once the client has exited; together with _msiHasStarted it decides whether
        /// reopening the previous client is offered.
        /// </summary>
        private bool _clientHasExited;
        /// <summary>
        /// Only ever switched on, never back off, so once any install attempt has started,
        /// reopening the old client stays disabled for the rest of the operation.
        /// </summary>
        private bool _msiHasStarted;

        /// <summary>
        /// Builds the coordinator with the concrete process, manifest, installer and download
        /// services.
        /// </summary>
        public UpdateCoordinator(MainWindow window)
            : this(
                  window,
                  new ProcessInspector(),
                  new InstallManifestVerifier(),
                  new MsiRunner(),
                  log => new DownloadService(log))
        {
        }

        /// <summary>
        /// Accepts any implementations of the collaborators; it only stores them, and all work
        /// starts in RunAsync.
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

        /// <summary>
        /// Each outcome ends in ShutdownHost, either here or in a helper it calls, and the lock
        /// file and client handle are released in the finally block. An exception escaping any
        /// stage is logged under the current stage name, recorded as "failed", and prompted.
        /// </summary>
        public async Task RunAsync(string? suppliedRequestPath)
        {
            // Updated before each step so the catch block can report where the failure happened.
            var stage = "ValidateRequest";
            Process? clientProcess = null;
            try
            {
                var requestPath = UpdateContractValidator.ValidateRequestPath(suppliedRequestPath);
                _request = JsonFile.Read<UpdateApplyRequest>(requestPath);
                _operationDirectory = UpdateContractValidator.ValidateRequest(_request, requestPath);
                // The lock is taken before the log and result paths are set up, so a second host
                // for the same operation fails before touching those files.
                _operationLock = AcquireOperationLock(_operationDirectory);
                _resultPath = Path.Combine(_operationDirectory, "result.json");
                _log = new UpdateLog(Path.Combine(_operationDirectory, "update-host.log"));
                // From here on SetResult writes result.json; failures before this point produce no
                // result file.
                _result = new UpdateApplyResult
                {
                    OperationId = _request.OperationId,
                    LogPath = _log.Path
                };

                _log.Info($"Update operation {_request.OperationId} started. Source version: {_request.SourceVersion}.");
                Report("正在验证更新", "正在检查发布描述和客户端进程身份。", UpdatePhase.Preparing);

                stage = "ValidateReleaseAndCaller";
                // The descriptor is read only if its contents match the SHA-256 from the request,
                // and its version is then checked against the running source version.
                var release = JsonFile.ReadVerified<UpdateReleaseDescriptor>(
                    _request.ReleaseDescriptorPath,
                    _request.ReleaseDescriptorSha256);
                UpdateContractValidator.ValidateReleaseDescriptor(release, _request.SourceVersion);
                _result.TargetVersion = release.Version;
                _window.SetVersionTransition(_request.SourceVersion, release.Version);

                // The client handle is opened and checked before the ready event is set, so the
                // client is released to exit only after its identity has been confirmed.
                clientProcess = _processInspector.OpenAndValidateClient(_request);
                SignalReady(_request.ReadyEventName);
                _log.Info("The ready event was signalled; waiting for the client to exit.");

                stage = "WaitForClientExit";
                Report("正在等待闪电围护退出", "客户端正在完成正常退出流程。", UpdatePhase.Preparing);
                // Each pass waits up to 60 seconds. Choosing retry starts another 60-second wait,
                // and any other choice records precondition-failed and exits with code 1.
                while (!await _processInspector.WaitForExitAsync(clientProcess, ClientExitTimeout).ConfigureAwait(true))
                {
                    var retry = await _window.PromptAsync(new UpdatePrompt
                    {
                        Tone = UpdatePromptTone.Warning,
                        Status = "闪电围护仍在运行",
                        Detail = "客户端在 60 秒内没有退出。更新程序不会强制结束该进程。",
                        AllowRetry = true,
                        RetryText = "继续等待",
                        LogPath = _log.Path
                    }).ConfigureAwait(true);
                    if (retry != UpdateUserAction.Retry)
                    {
                        SetResult("precondition-failed", "The client did not exit before installation.");
                        _window.ShutdownHost(1);
                        return;
                    }
                    Report("正在等待闪电围护退出", "客户端正在完成正常退出流程。", UpdatePhase.Preparing);
                }
                // Nulled after disposal so the finally block has nothing left to release for the
                // client.
                clientProcess.Dispose();
                clientProcess = null;
                _clientHasExited = true;
                _log.Info("The requesting client exited normally.");

                // Derived from the client executable path; both preparation and post-install
                // verification check files against this root.
                var installationRoot = UpdateContractValidator.GetInstallationRoot(_request.ClientExecutablePath);
                stage = "CheckBlockingProcesses";
                // A false result means the helper has already shut the host down or reopened the
                // client, so nothing is left to do here.
                if (!await WaitForBlockingProcessesAsync(allowRestartClient: true).ConfigureAwait(true))
                {
                    return;
                }

                // Disposed when RunAsync leaves, which is after preparation and installation have
                // both completed.
                using var msiHandler = new MsiUpdatePackageHandler(
                    _log,
                    _downloadServiceFactory(_log),
                    _msiRunner,
                    VerifiedPackageCache.CreateDefault());
                // Only the MSI handler is offered, so a package is chosen only if that handler
                // accepts it.
                var selection = SelectPackage([msiHandler], release, _request.SourceVersion);
                var handler = selection.Handler;
                var package = selection.Package;
                _log.Info($"Selected package kind '{package.Kind}' for {release.Channel}/{release.Version}.");

                stage = "PrepareVerifiedPackage";
                // False only when the user cancelled during preparation. If preparation returns
                // null because the user chose another prompt action, this still returns true,
                // apply is skipped, and the host has already been shut down by the prompt handler.
                if (!await TryPrepareAndApplyAsync(
                        token => PrepareVerifiedPackageAsync(
                            handler,
                            release,
                            package,
                            installationRoot,
                            token),
                        prepared =>
                        {
                            // Assigned inside the lambda because the lambda captures the local, so
                            // an exception during installation is reported at this stage.
                            stage = "ApplyAndVerify";
                            return ApplyAndVerifyAsync(handler, prepared, installationRoot);
                        }).ConfigureAwait(true))
                {
                    SetResult("cancelled", "The user cancelled package preparation before installation started.");
                    _window.ShutdownHost(1);
                }
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                // The log is null when the request path, request file, validation or lock fails,
                // so the error then goes only to Trace.
                if (_log is null)
                {
                    Trace.TraceError("UpdateHost failed before opening its operation log at {0}: {1}", stage, exception);
                }
                else
                {
                    _log.Error($"Update failed at {stage}.{Environment.NewLine}{exception}");
                }
                // The result exists only once the request has been validated; before that nothing
                // is recorded.
                if (_result is not null)
                {
                    SetResult("failed", exception.Message);
                }

                // Reopening the old client is offered only after it has exited and before Windows
                // Installer has started, because before exit it is still running and afterwards
                // the installation may be half done.
                var action = await _window.PromptAsync(new UpdatePrompt
                {
                    Status = "无法继续更新",
                    Detail = exception.Message,
                    AllowRestartClient = _clientHasExited && !_msiHasStarted,
                    LogPath = _log?.Path
                }).ConfigureAwait(true);

                if (action == UpdateUserAction.RestartClient)
                {
                    await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                    return;
                }

                _window.ShutdownHost(1);
            }
            finally
            {
                // Covers early returns and exceptions before the client handle was released in the
                // normal path.
                clientProcess?.Dispose();
                // Releases the exclusive lock file handle so another host can open the operation
                // directory.
                _operationLock?.Dispose();
            }
        }

        /// <summary>
        /// Runs prepareAsync under a token that the window can cancel, then runs applyAsync outside
        /// that scope, so installation itself cannot be cancelled from the window. Returns false
        /// only when cancellation was requested; other exceptions propagate to the caller.
        /// </summary>
        internal async Task<bool> TryPrepareAndApplyAsync(
            Func<CancellationToken, Task<PreparedUpdatePackage?>> prepareAsync,
            Func<PreparedUpdatePackage, Task> applyAsync)
        {
            PreparedUpdatePackage? prepared;
            using (var preparationCancellation = new CancellationTokenSource())
            {
                // Hands the window the Cancel delegate so its cancel control stops preparation.
                _window.SetPreparationCancellation(preparationCancellation.Cancel);
                try
                {
                    prepared = await prepareAsync(preparationCancellation.Token).ConfigureAwait(true);

                    // Let the final 100% verification frame render before any terminal surface may appear.
                    if (prepared is not null)
                    {
                        await Dispatcher.Yield(DispatcherPriority.Background);
                    }
                    // A cancel that arrives during the yield still counts, so a prepared package
                    // is dropped rather than installed.
                    preparationCancellation.Token.ThrowIfCancellationRequested();
                }
                catch (Exception exception) when (preparationCancellation.IsCancellationRequested && !IsFatal(exception))
                {
                    return false;
                }
                finally
                {
                    // Cleared before the token source is disposed, so the window cannot call
                    // Cancel on a disposed source.
                    _window.SetPreparationCancellation(null);
                }
            }

            // Null means the preparation helper already handled the outcome by shutting down or
            // reopening the client, so there is nothing to apply.
            if (prepared is not null)
            {
                await applyAsync(prepared).ConfigureAwait(true);
            }
            return true;
        }

        /// <summary>
        /// Loops until the package is prepared or the user leaves. Cancellation exceptions skip the
        /// catch filter and reach TryPrepareAndApplyAsync. Any other failure prompts for retry,
        /// reopening the client, or the download page, and leaving returns null. After success the
        /// blockers are checked again, because running processes may have appeared during the
        /// download.
        /// </summary>
        private async Task<PreparedUpdatePackage?> PrepareVerifiedPackageAsync(
            IUpdatePackageHandler handler,
            UpdateReleaseDescriptor release,
            UpdatePackageDescriptor package,
            string installationRoot,
            CancellationToken cancellationToken)
        {
            PreparedUpdatePackage prepared;
            while (true)
            {
                try
                {
                    Report("正在准备安装", "正在检查本地安装包。", UpdatePhase.Preparing);
                    // Runs the handler on a thread pool thread so the window stays responsive; the
                    // token is passed both to Task.Run and to the handler.
                    prepared = await Task.Run(
                        () => handler.PrepareAsync(
                            release,
                            package,
                            _operationDirectory!,
                            installationRoot,
                            _window,
                            cancellationToken),
                        cancellationToken).ConfigureAwait(true);
                    // Covers a cancel that arrived just as the handler finished, so a late package
                    // is not recorded as verified.
                    cancellationToken.ThrowIfCancellationRequested();

                    _result!.PackagePath = prepared.PackagePath;
                    _result.ManifestPath = prepared.ManifestPath;
                    _log!.Info($"Update package verified. Operation={_request!.OperationId}, Version={release.Version}.");
                    break;
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested && !IsFatal(exception))
                {
                    _log!.Error(exception);
                    SetResult("failed", $"The update package could not be downloaded or verified: {exception.Message}");
                    // Only a download failure offers the download page; other preparation errors
                    // do not.
                    var isDownloadFailure = exception is VerifiedDownloadException;
                    var action = await _window.PromptAsync(new UpdatePrompt
                    {
                        Phase = UpdatePhase.Preparing,
                        Status = isDownloadFailure ? "无法下载更新包" : "无法准备安装包",
                        Detail = $"请重新下载，或返回客户端继续使用当前版本。{Environment.NewLine}{exception.Message}",
                        AllowRetry = true,
                        RetryText = "重新下载",
                        AllowRestartClient = true,
                        AllowOpenDownloadPage = isDownloadFailure,
                        LogPath = _log.Path
                    }).ConfigureAwait(true);

                    if (action == UpdateUserAction.Retry)
                    {
                        continue;
                    }

                    if (action == UpdateUserAction.OpenDownloadPage)
                    {
                        OpenOfficialDownloadPage();
                    }

                    // Opening the download page also reopens the previous client, so the user is
                    // not left without a running client.
                    if (action == UpdateUserAction.RestartClient || action == UpdateUserAction.OpenDownloadPage)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        _window.ShutdownHost(1);
                    }
                    return null;
                }
            }

            // A false result means the helper has already ended the host, so null is returned and
            // apply is skipped; the token still lets a cancel abort this wait.
            return await WaitForBlockingProcessesAsync(
                allowRestartClient: true,
                cancellationToken).ConfigureAwait(true) ? prepared : null;
        }

        /// <summary>
        /// Each failure branch records the result, prompts, and on retry increments attempt and
        /// checks blockers again without offering client restart before looping. Leaving the loop
        /// by break means the exit code was 0 or 3010 and the verification found no issues.
        /// </summary>
        private async Task ApplyAndVerifyAsync(
            IUpdatePackageHandler handler,
            PreparedUpdatePackage prepared,
            string installationRoot)
        {
            // Zero for the first install; the handler gets true as the retry flag on every later
            // pass, together with the count.
            var attempt = 0;
            PackageApplyResult applyResult;
            while (true)
            {
                try
                {
                    // Passes CancellationToken.None, so nothing can cancel an install attempt once
                    // it has been requested.
                    applyResult = await handler.ApplyAsync(
                        prepared,
                        _operationDirectory!,
                        attempt > 0,
                        attempt,
                        _window,
                        CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception exception) when (!IsFatal(exception))
                {
                    _log!.Error(exception);
                    // Reached when the handler throws rather than returning a result.
                    SetResult("failed", $"Windows Installer could not be started: {exception.Message}");
                    var action = await _window.PromptAsync(new UpdatePrompt
                    {
                        Phase = UpdatePhase.Preparing,
                        Status = "无法开始安装",
                        Detail = $"请查看错误详情后重试安装。{Environment.NewLine}{exception.Message}",
                        AllowRetry = true,
                        RetryText = "重试安装",
                        AllowRestartClient = !_msiHasStarted,
                        LogPath = _log.Path
                    }).ConfigureAwait(true);

                    if (action == UpdateUserAction.Retry)
                    {
                        attempt++;
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                        return;
                    }

                    if (action == UpdateUserAction.RestartClient && !_msiHasStarted)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                        return;
                    }
                    _window.ShutdownHost(1);
                    return;
                }

                // Combined with |= so a later attempt that does not start cannot clear a flag set
                // by an earlier one.
                _msiHasStarted |= applyResult.Started;
                // Points at the installer log when the installer ran; otherwise the host log is
                // the only record.
                _result!.LogPath = applyResult.Started ? applyResult.LogPath : _log!.Path;
                _result.MsiExitCode = applyResult.ExitCode;

                // The message differs depending on whether any earlier attempt started the
                // installer, because a half-finished installation must then be completed by
                // retrying.
                if (applyResult.Cancelled)
                {
                    SetResult("cancelled", "Administrator approval was cancelled before installation started.");
                    var cancelledAction = await _window.PromptAsync(new UpdatePrompt
                    {
                        Phase = UpdatePhase.Installing,
                        Tone = UpdatePromptTone.Warning,
                        Status = "安装已取消",
                        Detail = _msiHasStarted
                            ? "本次管理员授权已取消。请重试，完成之前未完成的安装。"
                            : "管理员授权已取消，可以重试安装或返回客户端。",
                        AllowRetry = true,
                        RetryText = "重试安装",
                        AllowRestartClient = !_msiHasStarted,
                        LogPath = _log!.Path
                    }).ConfigureAwait(true);

                    if (cancelledAction == UpdateUserAction.Retry)
                    {
                        attempt++;
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                        return;
                    }

                    if (cancelledAction == UpdateUserAction.RestartClient && !_msiHasStarted)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                        return;
                    }
                    _window.ShutdownHost(1);
                    return;
                }

                // Reached for any handler error text or a missing exit code; the next check then
                // only sees runs that produced a code.
                if (!string.IsNullOrWhiteSpace(applyResult.ErrorMessage) || applyResult.ExitCode is null)
                {
                    var failure = applyResult.ErrorMessage ?? "Windows Installer did not return an exit code.";
                    SetResult("failed", failure);
                    var failedAction = await _window.PromptAsync(new UpdatePrompt
                    {
                        Phase = UpdatePhase.Installing,
                        Status = applyResult.Started ? "Windows Installer 异常停止" : "无法启动 Windows Installer",
                        Detail = failure,
                        AllowRetry = true,
                        RetryText = applyResult.Started ? "修复并重试" : "重试安装",
                        AllowRestartClient = !_msiHasStarted,
                        LogPath = applyResult.Started ? applyResult.LogPath : _log!.Path
                    }).ConfigureAwait(true);
                    if (failedAction == UpdateUserAction.Retry)
                    {
                        attempt++;
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                        return;
                    }

                    if (failedAction == UpdateUserAction.RestartClient && !_msiHasStarted)
                    {
                        await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                        return;
                    }
                    _window.ShutdownHost(1);
                    return;
                }

                // Exit codes 0 and 3010 pass; any other code leads here. This prompt does not
                // offer reopening the previous client, so only retry or shutdown remain.
                if (applyResult.ExitCode != 0 && applyResult.ExitCode != 3010)
                {
                    SetResult("failed", $"Windows Installer returned exit code {applyResult.ExitCode}.");
                    var action = await _window.PromptAsync(new UpdatePrompt
                    {
                        Phase = UpdatePhase.Installing,
                        Status = "安装失败",
                        Detail = $"Windows Installer 返回错误代码 {applyResult.ExitCode}。请查看日志，或修复后重试。",
                        AllowRetry = true,
                        RetryText = "修复并重试",
                        LogPath = applyResult.LogPath
                    }).ConfigureAwait(true);

                    if (action == UpdateUserAction.Retry)
                    {
                        attempt++;
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                        return;
                    }
                    _window.ShutdownHost(1);
                    return;
                }

                // Times the manifest check so its duration appears in the log next to the issue
                // count.
                var verificationTimer = Stopwatch.StartNew();
                var validationIssues = await _manifestVerifier.VerifyAsync(
                    prepared.Manifest,
                    installationRoot,
                    _window).ConfigureAwait(true);
                _log!.Info($"Installed files checked. Issues={validationIssues.Count}, DurationMs={verificationTimer.ElapsedMilliseconds}.");
                // Copied into the result even when empty, so a clean check is recorded as an empty
                // list.
                _result!.ValidationErrors = [.. validationIssues];

                if (validationIssues.Count > 0)
                {
                    // The prompt shows at most the first 20 issues; the full count is in the log
                    // line above.
                    var details = "请修复安装并重新校验文件。" + Environment.NewLine +
                                  string.Join(Environment.NewLine, validationIssues.Take(20));
                    SetResult("failed", "Post-install integrity verification failed.");
                    var action = await _window.PromptAsync(new UpdatePrompt
                    {
                        Phase = UpdatePhase.VerifyingFiles,
                        Status = "安装文件校验失败",
                        Detail = details,
                        AllowRetry = true,
                        RetryText = "修复安装",
                        LogPath = applyResult.LogPath
                    }).ConfigureAwait(true);

                    if (action == UpdateUserAction.Retry)
                    {
                        attempt++;
                        if (await WaitForBlockingProcessesAsync(allowRestartClient: false).ConfigureAwait(true))
                        {
                            continue;
                        }
                        return;
                    }
                    _window.ShutdownHost(1);
                    return;
                }

                break;
            }

            // The checks above guarantee that a code is present and is either 0 or 3010, so this
            // never throws. For example, 3010 maps to restart-required and 0 maps to success.
            var resultState = GetVerifiedResultState(applyResult.ExitCode!.Value);
            // After a restart-required result the client is never launched; the host shows a
            // warning and exits with code 0.
            if (string.Equals(resultState, "restart-required", StringComparison.Ordinal))
            {
                _result!.RestartRequired = true;
                SetResult(resultState, "The update was verified. Windows must be restarted before LightningCAD is opened.");
                await _window.ShowTerminalAsync(
                    "需要重启 Windows",
                    "更新已安装并通过完整性验证。请重启 Windows 后再打开闪电围护。",
                    applyResult.LogPath,
                    phase: UpdatePhase.Completed,
                    tone: UpdatePromptTone.Warning).ConfigureAwait(true);
                _window.ShutdownHost(0);
                return;
            }

            SetResult(resultState, "The update was installed and verified successfully.");
            // Only this exact, case-sensitive policy value reopens the updated client; any other
            // value shows the completion screen.
            if (string.Equals(_request!.RestartPolicy, "restart-on-success", StringComparison.Ordinal))
            {
                Report("更新完成", "已完成文件校验，正在重新打开闪电围护。", UpdatePhase.Completed);
                if (!_processInspector.TryStartClient(_request.ClientExecutablePath, out var restartMessage))
                {
                    _log!.Error($"The updated client could not be started: {restartMessage}");
                    // SetResult has already written the file, so the appended text needs a second
                    // write.
                    _result!.Message += $" The updated client could not be started: {restartMessage}";
                    WriteResult();
                    await _window.ShowTerminalAsync(
                        "更新完成，请手动打开客户端",
                        "更新已安装并通过校验。自动打开失败，请从开始菜单打开闪电围护。",
                        applyResult.LogPath,
                        phase: UpdatePhase.Completed,
                        tone: UpdatePromptTone.Warning).ConfigureAwait(true);
                    _window.ShutdownHost(0);
                    return;
                }

                // Keeps the completion status visible for 800 ms before the host closes.
                await Task.Delay(800).ConfigureAwait(true);
                _window.ShutdownHost(0);
                return;
            }

            await _window.ShowTerminalAsync(
                "更新完成",
                "更新已成功安装并通过完整性验证。",
                applyResult.LogPath,
                phase: UpdatePhase.Completed,
                tone: UpdatePromptTone.Normal).ConfigureAwait(true);
            _window.ShutdownHost(0);
        }

        /// <summary>
        /// Returns true only when no blocking processes are found. Otherwise it prompts until the
        /// user retries into a clean check, or it returns false after shutting the host down or
        /// reopening the client. A cancel request ends the loop with OperationCanceledException at
        /// the start of each pass.
        /// </summary>
        private async Task<bool> WaitForBlockingProcessesAsync(
            bool allowRestartClient,
            CancellationToken cancellationToken = default)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var blockers = _processInspector.FindBlockers();
                if (blockers.Count == 0)
                {
                    return true;
                }

                var details = "请关闭以下进程后继续：" + Environment.NewLine +
                              string.Join(Environment.NewLine, blockers.Select(item => "- " + item));
                // Written on each pass that finds blockers; a later SetResult overwrites it once
                // the operation moves on.
                SetResult("precondition-failed", "Processes are blocking the update.");
                // When the client itself is among the blockers, the restart option is hidden,
                // since the client is already running. The name comparison ignores case.
                var restartableClientIsBlocking = blockers.Any(
                    item => string.Equals(item.Name, "SoldaTor.Client", StringComparison.OrdinalIgnoreCase));
                var action = await _window.PromptAsync(new UpdatePrompt
                {
                    Phase = allowRestartClient ? UpdatePhase.Preparing : UpdatePhase.Installing,
                    Tone = UpdatePromptTone.Warning,
                    Status = "仍有程序正在运行",
                    Detail = details,
                    AllowRetry = true,
                    RetryText = "重新检查",
                    AllowRestartClient = allowRestartClient && !restartableClientIsBlocking,
                    LogPath = _log?.Path
                }).ConfigureAwait(true);

                if (action == UpdateUserAction.Retry)
                {
                    continue;
                }

                if (action == UpdateUserAction.RestartClient)
                {
                    await RestartPreviousClientAndExitAsync().ConfigureAwait(true);
                    return false;
                }

                _window.ShutdownHost(1);
                return false;
            }
        }

        /// <summary>
        /// Tries delta-v1 packages that start from exactly the running version first, then every
        /// msi package, in the descriptor's order. The first package that any handler accepts wins.
        /// If none is accepted it throws, and RunAsync reports the failure.
        /// </summary>
        private static (IUpdatePackageHandler Handler, UpdatePackageDescriptor Package) SelectPackage(
            IReadOnlyList<IUpdatePackageHandler> handlers,
            UpdateReleaseDescriptor release,
            string sourceVersion)
        {
            var candidates = release.Packages
                .Where(package => string.Equals(package.Kind, "delta-v1", StringComparison.Ordinal) &&
                                  string.Equals(package.FromVersion, sourceVersion, StringComparison.Ordinal))
                .Concat(release.Packages.Where(package =>
                    string.Equals(package.Kind, "msi", StringComparison.Ordinal)));

            foreach (var package in candidates)
            {
                var handler = handlers.FirstOrDefault(candidate => candidate.CanHandle(package, sourceVersion));
                if (handler is not null)
                {
                    return (handler, package);
                }
            }

            throw new UpdateValidationException("No supported update package is available for the running version.");
        }

        /// <summary>
        /// Maps only the two installer exit codes that this code accepts as success; any other code
        /// throws instead of producing a state.
        /// </summary>
        internal static string GetVerifiedResultState(int msiExitCode)
        {
            return msiExitCode switch
            {
                0 => "success",
                3010 => "restart-required",
                _ => throw new ArgumentOutOfRangeException(nameof(msiExitCode), msiExitCode, "Only successful Windows Installer exit codes can produce a verified result state.")
            };
        }

        /// <summary>
        /// Opens an event that the client must already have created under this name; if it does not
        /// exist, OpenExisting throws and RunAsync reports the failure.
        /// </summary>
        private static void SignalReady(string eventName)
        {
            using var readyEvent = EventWaitHandle.OpenExisting(eventName);
            readyEvent.Set();
        }

        /// <summary>
        /// Opens the lock file with FileShare.None, so while the returned stream is open any other
        /// open of the same file fails with an IOException. That exception is rethrown as a
        /// validation failure. The caller must keep the stream open for the whole operation and
        /// dispose it at the end.
        /// </summary>
        private static FileStream AcquireOperationLock(string operationDirectory)
        {
            var path = Path.Combine(operationDirectory, ".host.lock");
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough);
            }
            catch (IOException exception)
            {
                throw new UpdateValidationException("The update operation is already active or being cleaned up.", exception);
            }
        }

        /// <summary>
        /// Reopens the client that was running before the update and exits with code 1 in every
        /// path, since the update was abandoned. Once the installer has started it only exits,
        /// because the old client may no longer match the files on disk.
        /// </summary>
        private async Task RestartPreviousClientAndExitAsync()
        {
            if (_request is null || _msiHasStarted)
            {
                _window.ShutdownHost(1);
                return;
            }

            if (_processInspector.TryStartClient(_request.ClientExecutablePath, out var message))
            {
                _log?.Info("The previous client was restarted after the update was abandoned.");
                _window.ShutdownHost(1);
                return;
            }

            _log?.Error($"The previous client could not be restarted: {message}");
            // SetResult is not called here, so the appended text needs its own write to reach
            // result.json.
            _result!.Message += $" The previous client could not be restarted: {message}";
            WriteResult();
            await _window.ShowTerminalAsync(
                "无法重新打开闪电围护",
                message ?? "未知错误。",
                _log?.Path,
                tone: UpdatePromptTone.Error).ConfigureAwait(true);
            _window.ShutdownHost(1);
        }

        private const string OfficialDownloadPageUrl = "https://downloads.example/download";

        /// <summary>
        /// UseShellExecute lets the shell open the address with the default handler. A failure is
        /// only logged, so the caller still goes on to reopen the client.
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
                _log?.Info("Opened official download page after automatic MSI download failure.");
            }
            catch (Exception exception)
            {
                _log?.Error($"Could not open official download page: {exception.Message}");
            }
        }

        /// <summary>
        /// Does nothing before the result exists. Otherwise it stamps the time in round-trip "O"
        /// format and writes the file immediately, so result.json follows every state change.
        /// </summary>
        private void SetResult(string state, string message)
        {
            if (_result is null)
            {
                return;
            }

            _result.State = state;
            _result.Message = message;
            _result.CompletedAtUtc = DateTimeOffset.UtcNow.ToString("O");
            WriteResult();
            _log?.Info($"Update outcome: Operation={_result.OperationId}, State={state}, MsiExitCode={_result.MsiExitCode}.");
        }

        /// <summary>
        /// Uses JsonFile.WriteAtomic and logs errors rather than throwing, so a failed write never
        /// interrupts the update flow.
        /// </summary>
        private void WriteResult()
        {
            if (_result is null || string.IsNullOrWhiteSpace(_resultPath))
            {
                return;
            }
            try
            {
                JsonFile.WriteAtomic(_resultPath, _result);
            }
            catch (Exception exception)
            {
                _log?.Error($"Could not write result.json: {exception}");
            }
        }

        /// <summary>
        /// Sends the last argument of the progress update as null.
        /// </summary>
        private void Report(
            string status,
            string detail,
            UpdatePhase phase = UpdatePhase.Preparing) =>
            _window.Report(new UpdateProgress(phase, status, detail, null));

        /// <summary>
        /// These exceptions are excluded from every catch filter in this class, so they always
        /// propagate.
        /// </summary>
        private static bool IsFatal(Exception exception) =>
            exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
    }
}
