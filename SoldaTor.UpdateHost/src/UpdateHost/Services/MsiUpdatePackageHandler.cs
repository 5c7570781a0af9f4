/*
 * Prepares and installs MSI update packages. PrepareAsync first tries to reuse a verified cache
 * entry. Otherwise it downloads and verifies the install manifest, picks the source matching the
 * selected id, downloads the MSI and publishes it to the cache. ApplyAsync holds the prepared MSI
 * open with read-only sharing while it rehashes it, installs the desktop runtime when the check
 * says the package needs it, and runs msiexec for install or repair. The selected source id is
 * instance state, changed by the Select methods and read on each PrepareAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Deployment;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;
using SoldaTor.UpdateHost.Infrastructure;

namespace SoldaTor.UpdateHost.Services
{
    internal sealed class MsiUpdatePackageHandler : IUpdatePackageHandler, IDisposable
    {
        private readonly IDownloadService _downloadService;
        private readonly IMsiRunner _msiRunner;
        private readonly UpdateLog _log;
        private readonly VerifiedPackageCache _cache;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly Action<VerifiedPackageCacheEntry> _afterCacheTryGet;
        private readonly Func<IProgress<UpdateProgress>, CancellationToken, Task> _ensureRuntime;
        private readonly Func<string, bool> _requiresDesktopRuntime;
        /// <summary>
        /// Starts as "cloudflare". PrepareAsync throws UpdateValidationException when no source in
        /// the package has this id.
        /// </summary>
        private string _selectedSourceId = "cloudflare";

        /// <summary>
        /// Wires real implementations and the default cache. The cache hook stays null, so no hook
        /// runs.
        /// </summary>
        public MsiUpdatePackageHandler(UpdateLog log)
        {
            _log = log;
            _downloadService = new DownloadService(log);
            _msiRunner = new MsiRunner();
            _cache = VerifiedPackageCache.CreateDefault();
            _delay = (duration, token) => Task.Delay(duration, token);
            _ensureRuntime = EnsureRuntimeAsync;
            _requiresDesktopRuntime = MsiClientRuntime.RequiresDesktopRuntime;
        }

        internal MsiUpdatePackageHandler(
            UpdateLog log,
            IDownloadService downloadService,
            IMsiRunner msiRunner,
            VerifiedPackageCache cache = null,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            Action<VerifiedPackageCacheEntry> afterCacheTryGet = null,
            Func<IProgress<UpdateProgress>, CancellationToken, Task> ensureRuntime = null,
            Func<string, bool> requiresDesktopRuntime = null)
        {
            _log = log;
            _downloadService = downloadService;
            _msiRunner = msiRunner;
            // Unlike the other optional arguments, a null cache has no default. It disables both
            // reuse and publishing in PrepareAsync.
            _cache = cache;
            _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
            _afterCacheTryGet = afterCacheTryGet;
            _ensureRuntime = ensureRuntime ?? EnsureRuntimeAsync;
            _requiresDesktopRuntime = requiresDesktopRuntime ?? MsiClientRuntime.RequiresDesktopRuntime;
        }

        public string Kind
        {
            get { return "msi"; }
        }

        /// <summary>
        /// Turns the installer's (message, percentage) callback into Preparing-phase progress with
        /// an empty detail.
        /// </summary>
        private static Task EnsureRuntimeAsync(IProgress<UpdateProgress> progress, CancellationToken token)
        {
            DesktopRuntimeInstaller installer = new DesktopRuntimeInstaller();
            return installer.EnsureAsync((message, percentage) =>
                progress.Report(new UpdateProgress(message, string.Empty, percentage)), token);
        }

        /// <summary>
        /// Only the kind is compared, ordinally and case-sensitively. sourceVersion is not
        /// consulted.
        /// </summary>
        public bool CanHandle(UpdatePackageDescriptor package, string sourceVersion)
        {
            return string.Equals(package.Kind, Kind, StringComparison.Ordinal);
        }

        public async Task<PreparedUpdatePackage> PrepareAsync(
            UpdateReleaseDescriptor release,
            UpdatePackageDescriptor package,
            string operationDirectory,
            string installationRoot,
            IProgress<UpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            string manifestPath = Path.Combine(operationDirectory, "install-manifest.json");
            VerifiedPackageCacheEntry cached;
            // A cache hit is not trusted as-is. The manifest is copied into the operation
            // directory, rehashed against the descriptor and revalidated before the package file
            // is reused.
            if (_cache != null && _cache.TryGet(release, package, out cached) && cached != null)
            {
                try
                {
                    // The hook runs after the lookup but before any file is copied from the entry.
                    if (_afterCacheTryGet != null) _afterCacheTryGet(cached);
                    File.Copy(cached.ManifestPath, manifestPath, true);
                    InstallManifest cachedManifest = JsonFile.ReadVerified<InstallManifest>(
                        manifestPath, package.InstallManifestSha256);
                    UpdateContractValidator.ValidateInstallManifest(
                        cachedManifest, release, package, installationRoot);
                    string cachedPackagePath = Path.Combine(operationDirectory, cachedManifest.Package.FileName);
                    File.Copy(cached.PackagePath, cachedPackagePath, true);
                    _log.Info("Reusing verified package cache: " + cached.DirectoryPath);
                    return new PreparedUpdatePackage(
                        release, package, cachedManifest, manifestPath, cachedPackagePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                           ex is InvalidDataException || ex is SerializationException ||
                                           ex is UpdateValidationException || ex is ArgumentException)
                {
                    // The filtered exception types cover copy, parsing, hashing and validation
                    // failures. They only log and fall through to a full download; any other
                    // exception propagates.
                    _log.Error("Could not reuse verified package cache at '" +
                               cached.DirectoryPath + "'; continuing with normal download: " + ex.Message);
                }
            }

            // Only HTTPS URLs are accepted for the manifest.
            Uri manifestUri = UpdateContractValidator.RequireHttpsUri(
                package.InstallManifestUrl, "install manifest URL");
            await _downloadService.DownloadManifestAsync(
                manifestUri, manifestPath, package.InstallManifestSha256, progress, cancellationToken)
                .ConfigureAwait(false);
            // The manifest is read back from disk and checked against the same hash the downloader
            // was given. It is then validated against release, package and installation root
            // before any package is downloaded.
            InstallManifest manifest = JsonFile.ReadVerified<InstallManifest>(
                manifestPath, package.InstallManifestSha256);
            UpdateContractValidator.ValidateInstallManifest(manifest, release, package, installationRoot);

            // The source is chosen by exact, case-sensitive id match; the first match wins.
            UpdatePackageSourceDescriptor selectedSource = package.Sources.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, _selectedSourceId, StringComparison.Ordinal)) ??
                throw new UpdateValidationException("The package source '" + _selectedSourceId + "' is not available.");
            Uri packageUri = UpdateContractValidator.RequireHttpsUri(
                selectedSource.Url, selectedSource.Id + " MSI package URL");
            // The local file name comes from the validated manifest, not from the download URL.
            string packagePath = Path.Combine(operationDirectory, manifest.Package.FileName);
            // Only the cloudflare source gets retries. Any other source gets a single attempt, and
            // its failure propagates.
            if (string.Equals(selectedSource.Id, "cloudflare", StringComparison.Ordinal))
            {
                await DownloadCloudflareWithRetryAsync(
                    packageUri, packagePath, package.Size, package.Sha256, progress, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await _downloadService.DownloadPackageAsync(
                    packageUri, packagePath, package.Size, package.Sha256, progress, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Publishing happens only after the download call returned without error. IO and
            // access errors are logged and ignored, so a cache failure does not fail preparation.
            if (_cache != null)
            {
                try
                {
                    _cache.StoreVerified(release, package, manifestPath, packagePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    _log.Error("Could not publish the verified package cache: " + ex.Message);
                }
            }

            return new PreparedUpdatePackage(release, package, manifest, manifestPath, packagePath);
        }

        /// <summary>
        /// Takes effect on the next PrepareAsync call; a preparation already past source selection
        /// is unaffected.
        /// </summary>
        internal void SelectManualOssSource()
        {
            _selectedSourceId = "oss";
        }

        internal void SelectCloudflareSource()
        {
            _selectedSourceId = "cloudflare";
        }

        /// <summary>
        /// Makes up to three attempts. It waits 3 s before the second and 10 s before the third
        /// through the injectable delay, which also observes the token. Cancellation propagates at
        /// once. Other failures, except out-of-memory and stack overflow, are logged, the partial
        /// file is deleted, and the loop continues. After the third failure, a
        /// CloudflareDownloadException wraps the last error.
        /// </summary>
        private async Task DownloadCloudflareWithRetryAsync(
            Uri packageUri,
            string packagePath,
            long expectedLength,
            string expectedSha256,
            IProgress<UpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            Exception lastError = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                if (attempt > 1)
                {
                    // Attempt 1 does not wait; attempt 2 waits 3 s; attempt 3 waits 10 s.
                    TimeSpan delay = attempt == 2 ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(10);
                    await _delay(delay, cancellationToken).ConfigureAwait(false);
                }
                try
                {
                    await _downloadService.DownloadPackageAsync(
                        packageUri, packagePath, expectedLength, expectedSha256, progress, cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException)
                {
                    // This handler comes before the general filter, so a cancelled download is
                    // never retried.
                    throw;
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
                {
                    lastError = ex;
                    _log.Error(string.Format(CultureInfo.InvariantCulture,
                        "Cloudflare MSI download attempt {0}/3 failed: {1}", attempt, ex.Message));
                    // Removes any partial file so the next attempt starts from nothing.
                    TryDelete(packagePath);
                }
            }

            // The inner exception is the third attempt's error.
            throw new CloudflareDownloadException("Cloudflare 下载已重试三次仍未成功。", lastError);
        }

        /// <summary>
        /// Only IO and access errors are swallowed here. Cleanup trouble therefore does not replace
        /// the download error being handled.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public async Task<PackageApplyResult> ApplyAsync(
            PreparedUpdatePackage preparedPackage,
            string operationDirectory,
            bool manualRetry,
            int attempt,
            IProgress<UpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            // The FileShare.Read handle stays open until the method returns. That keeps other
            // processes from writing or deleting the MSI from the size check through the msiexec
            // run.
            using (FileStream packageLock = new FileStream(
                preparedPackage.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                // The cheap size comparison rejects a changed file before the full hash.
                if (packageLock.Length != preparedPackage.Descriptor.Size)
                {
                    throw new InvalidDataException("The verified MSI is missing or its size changed before installation.");
                }
                progress.Report(new UpdateProgress("正在验证安装包", Path.GetFileName(preparedPackage.PackagePath)));
                // Hashing runs on the thread pool over the held handle itself. The token only
                // prevents the task from starting; it cannot stop a hash already running.
                string packageSha = await Task.Run(() => HashUtility.ComputeSha256(packageLock), cancellationToken)
                    .ConfigureAwait(false);
                if (!HashUtility.EqualsSha256(preparedPackage.Descriptor.Sha256, packageSha))
                {
                    throw new InvalidDataException("The verified MSI changed before installation.");
                }
                // The runtime step runs only after the hash matched.
                if (_requiresDesktopRuntime(preparedPackage.PackagePath))
                {
                    await _ensureRuntime(progress, cancellationToken).ConfigureAwait(false);
                }
                // This is the last cancellation check before msiexec starts. From then on the
                // runner receives the token.
                cancellationToken.ThrowIfCancellationRequested();
                // Repair is used only when this is a manual retry and the runner reports the
                // package as already registered; otherwise a normal install runs.
                bool repair = manualRetry && _msiRunner.IsPackageRegistered(preparedPackage.PackagePath);
                // Attempt 0 writes msi-install.log; attempt 2 writes msi-install-retry-2.log. The
                // log line below shows the attempt one-based (attempt + 1).
                string msiLogPath = Path.Combine(
                    operationDirectory,
                    attempt == 0 ? "msi-install.log" : string.Format(CultureInfo.InvariantCulture, "msi-install-retry-{0}.log", attempt));
                _log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Starting msiexec ({0}, attempt {1}). Log: {2}", repair ? "repair" : "install", attempt + 1, msiLogPath));
                progress.Report(new UpdateProgress(
                    UpdatePhase.Installing,
                    repair ? "正在修复闪电围护" : "正在安装闪电围护",
                    "正在等待 Windows Installer 完成",
                    null));
                PackageApplyResult msiResult = await _msiRunner.RunAsync(
                    new MsiRunRequest(preparedPackage.PackagePath, msiLogPath, repair), cancellationToken)
                    .ConfigureAwait(false);
                // A cancelled result is returned unchanged, without exit-code logging.
                if (msiResult.Cancelled)
                {
                    _log.Info("The user cancelled the elevation prompt.");
                    return msiResult;
                }
                // Any exit code is logged and returned unchanged. An error message is logged only
                // when there is no exit code.
                if (msiResult.ExitCode.HasValue)
                {
                    _log.Info(string.Format(CultureInfo.InvariantCulture,
                        "msiexec exited with code {0}.", msiResult.ExitCode.Value));
                }
                else if (!string.IsNullOrWhiteSpace(msiResult.ErrorMessage))
                {
                    _log.Error("msiexec failed" + (msiResult.Started ? " after it started" : " before it started") +
                               ": " + msiResult.ErrorMessage);
                }
                return msiResult;
            }
        }

        /// <summary>
        /// Only the download service is disposed.
        /// </summary>
        public void Dispose()
        {
            _downloadService.Dispose();
        }
    }

    /// <summary>
    /// Thrown only when all three cloudflare attempts have failed. This separates that case from
    /// other preparation errors.
    /// </summary>
    internal sealed class CloudflareDownloadException : Exception
    {
        public CloudflareDownloadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
