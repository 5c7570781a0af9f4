/*
 * Coordinates the client side of the cloud public libraries. Every network call is gated on an
 * email login that holds an access token. It fetches the server's space list and per-space
 * manifests and keeps a locally stored list of spaces in step with them. It drives downloads,
 * restores, local change detection and pending-publication review. Most public operations follow
 * the same order: resolve the space from LoadState (so RefreshSpacesAsync must already have
 * recorded it), call PrepareClient, check the remote format, fetch the manifest, then call
 * EnsureSameGeneration. After a successful download or publish, the state is reloaded and the
 * synchronized generation is saved. Upload eligibility is kept in a private
 * CloudLibraryUploadAccess, which RefreshSpacesAsync and RecordAccessFailure feed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alrato.Core.FsSettings;
using SoldaTor.HttpApi;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Serilog;

namespace SoldaTor.Client.Services.CloudLibraries
{
    /// <summary>
    /// 客户端云端公共库入口。它只表达客户端状态，不另设客户端权限。
    /// </summary>
    public sealed class CloudLibraryManagementService
    {
        /// <summary>
        /// ValidateSpaces rejects any server list whose size differs from this, so the client only
        /// proceeds with exactly two spaces.
        /// </summary>
        private const int ExpectedMvpSpaceCount = 2;
        private readonly UserSettings _userSettings;
        private readonly ILtClientApiClient _apiClient;
        private readonly CloudLibraryClientStateStore _stateStore;
        private readonly CloudLibraryWorkingCopyService _workingCopyService;
        private readonly CloudLibraryPublicationService _publication;
        /// <summary>
        /// Created here rather than injected, so the eligibility records are owned by this
        /// instance. Server lists and access failures reach it only through the methods below.
        /// </summary>
        private readonly CloudLibraryUploadAccess _uploadAccess = new CloudLibraryUploadAccess();
        private readonly ILogger _logger;

        public CloudLibraryManagementService(
            UserSettings userSettings,
            ILtClientApiClient apiClient,
            CloudLibraryClientStateStore stateStore,
            CloudLibraryWorkingCopyService workingCopyService,
            ICloudLibraryFileUploader fileUploader,
            ILogger logger,
            ICloudLibraryFileDownloader fileDownloader = null)
        {
            _userSettings = userSettings ?? throw new ArgumentNullException(nameof(userSettings));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
            _workingCopyService = workingCopyService ?? throw new ArgumentNullException(nameof(workingCopyService));
            // The uploader is required, but the downloader is passed through as given. Its
            // parameter defaults to null, so it may be absent.
            _publication = new CloudLibraryPublicationService(fileUploader ?? throw new ArgumentNullException(nameof(fileUploader)), null, fileDownloader);
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>只有官网账号登录且持有访问令牌时才能访问云端公共库。</summary>
        public bool CanAccessCloudService =>
            _userSettings.CurrentLoginSource == LoginSource.Email &&
            !string.IsNullOrWhiteSpace(_userSettings.AccessToken);

        /// <summary>
        /// Unlike CanAccessCloudService, this does not itself require a non-blank token. It hands
        /// the login kind, the raw token and the space id to the access record, which decides.
        /// </summary>
        public CloudLibraryUploadAvailability GetUploadAvailability(string spaceId)
        {
            return _uploadAccess.Get(
                _userSettings.CurrentLoginSource == LoginSource.Email,
                _userSettings.AccessToken,
                spaceId);
        }

        /// <summary>只有当前登录用户的 401/403 记录为待确认；普通鉴权边界不会使本机无资格。</summary>
        public void RecordAccessFailure(string spaceId, HttpApiClientException exception)
        {
            // Only 401 and 403 are recorded and logged. Any other status falls through with no
            // effect, so ordinary server errors never change eligibility.
            if (exception.StatusCode is 401 or 403)
            {
                // A null token is passed as an empty string.
                _uploadAccess.RecordFailure(_userSettings.AccessToken ?? string.Empty, spaceId, exception.StatusCode);
                _logger.Warning(
                    "公共库接口鉴权失败: SpaceId={SpaceId}, StatusCode={StatusCode}, LoginSource={LoginSource}",
                    spaceId,
                    exception.StatusCode,
                    _userSettings.CurrentLoginSource);
            }
        }

        public CloudLibraryClientState LoadState()
        {
            // Each stored space gets its working copy path reset to the computed default. A path
            // saved in the state file is therefore never used directly.
            var state = _stateStore.Load();
            foreach (var space in state.Spaces)
            {
                space.WorkingCopyPath = _stateStore.GetDefaultWorkingCopyPath(space.Id);
            }

            // Folders under the workspace's Cloud directory whose names are valid space ids are
            // added as spaces even if the server never listed them. The folder name serves as both
            // id and display name, and the folder itself is the working copy path.
            var cloudRoot = Path.Combine(new PublicLibraryWorkspaceStore().GetRootPath(), "Cloud");
            // Without a Cloud folder, only the stored spaces are returned.
            if (!Directory.Exists(cloudRoot)) return state;
            foreach (var directory in Directory.GetDirectories(cloudRoot))
            {
                var id = Path.GetFileName(directory);
                if (!CloudLibraryPath.IsValidSpaceId(id)) continue;
                // The match ignores case, so a folder differing from a stored id only in letter
                // case is not added a second time.
                if (state.Spaces.Any(space => string.Equals(space.Id, id, StringComparison.OrdinalIgnoreCase))) continue;
                state.Spaces.Add(new CloudLibrarySpaceState { Id = id, DisplayName = id, WorkingCopyPath = directory });
            }
            return state;
        }

        /// <summary>同步读取服务端列表，并按 space 独立联网刷新 manifest 登记。</summary>
        public async Task<CloudLibraryClientState> RefreshSpacesAsync(CancellationToken cancellationToken = default)
        {
            // This throws before any request when the login cannot reach the cloud service.
            var client = PrepareClient();
            // The token is read once, so every eligibility record and log entry in this refresh
            // uses the same token.
            var accessToken = _userSettings.AccessToken;
            var stopwatch = Stopwatch.StartNew();
            _logger.Information(
                "公共库上传资格查询开始: LoginSource={LoginSource}, HasAccessToken={HasAccessToken}",
                _userSettings.CurrentLoginSource,
                !string.IsNullOrWhiteSpace(accessToken));
            List<CloudLibrarySpaceInfo> spaces;
            try
            {
                spaces = await client.GetCloudLibrarySpacesAsync(cancellationToken).ConfigureAwait(false);
                // Validation runs before RecordSpaces, so an empty, wrongly sized or duplicated
                // list never reaches the eligibility record.
                ValidateSpaces(spaces);
                _uploadAccess.RecordSpaces(accessToken, spaces);
                foreach (var space in spaces)
                {
                    _logger.Information(
                        "公共库上传资格查询完成: SpaceId={SpaceId}, CanPublish={CanPublish}, Availability={Availability}, ElapsedMs={ElapsedMs}",
                        space.Id,
                        space.CanPublish,
                        _uploadAccess.Get(true, accessToken, space.Id),
                        stopwatch.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including validation errors, is recorded with no space id. The
                // status is recorded only for HTTP failures and is null otherwise. The exception
                // is then rethrown unchanged, so no state is saved.
                var statusCode = (ex as HttpApiClientException)?.StatusCode;
                _uploadAccess.RecordFailure(accessToken, null, statusCode);
                _logger.Warning("公共库上传资格查询失败: StatusCode={StatusCode}, ExceptionType={ExceptionType}, ElapsedMs={ElapsedMs}", statusCode, ex.GetType().Name, stopwatch.ElapsedMilliseconds);
                throw;
            }

            CloudLibraryClientState state;
            // A corrupted local record (a contract or JSON error) is logged and replaced by an
            // empty state, which the server list then rebuilds. Other exceptions propagate.
            try { state = LoadState(); }
            catch (Exception ex) when (ex is CloudLibraryContractException or System.Text.Json.JsonException)
            {
                _logger.Warning(ex, "本机云端库登记损坏，按服务端列表重新建立登记");
                state = new CloudLibraryClientState();
            }
            // Remembered entries are keyed ignoring case. Two stored ids differing only in case
            // would make ToDictionary throw here.
            var remembered = state.Spaces.ToDictionary(space => space.Id, StringComparer.OrdinalIgnoreCase);
            // The saved list becomes exactly the server list, in server order. Locally discovered
            // or previously stored spaces the server no longer lists are dropped. Display name and
            // CanPublish always come from the server, while synchronization and version-check
            // history carry over from a matching old entry.
            state.Spaces = spaces.Select(space =>
            {
                if (remembered.TryGetValue(space.Id, out var old))
                {
                    return new CloudLibrarySpaceState
                    {
                        Id = space.Id,
                        DisplayName = space.DisplayName,
                        WorkingCopyPath = _stateStore.GetDefaultWorkingCopyPath(space.Id),
                        LastSynchronizedGeneration = old.LastSynchronizedGeneration,
                        LastSynchronizedAtUtc = old.LastSynchronizedAtUtc,
                        LastKnownCloudGeneration = old.LastKnownCloudGeneration,
                        LastKnownCloudPublishedAtUtc = old.LastKnownCloudPublishedAtUtc,
                        LastCloudVersionCheckAtUtc = old.LastCloudVersionCheckAtUtc,
                        LastCloudVersionCheckFailed = old.LastCloudVersionCheckFailed,
                        CanPublish = space.CanPublish
                    };
                }
                // A space not seen before starts with no synchronization or version-check history.
                return new CloudLibrarySpaceState
                {
                    Id = space.Id,
                    DisplayName = space.DisplayName,
                    WorkingCopyPath = _stateStore.GetDefaultWorkingCopyPath(space.Id),
                    CanPublish = space.CanPublish
                };
            }).ToList();

            // Each space's check fetches the format status first, then the manifest.
            // EnsureSameGeneration rejects a manifest that changed between the two requests.
            // Failures come back as space-id and exception pairs instead of being thrown from
            // here.
            var versionFailures = await CloudLibraryVersionCheckService.CheckAsync(state.Spaces, async (id, token) =>
            {
                var status = await EnsureSupportedFormatAsync(client, id, token).ConfigureAwait(false);
                var manifest = await client.GetCloudLibraryManifestAsync(id, token).ConfigureAwait(false);
                EnsureSameGeneration(status, manifest);
                return manifest;
            }, cancellationToken).ConfigureAwait(false);
            foreach (var failure in versionFailures)
            {
                // HTTP failures go through RecordAccessFailure, so only 401 or 403 from a version
                // check affects upload eligibility.
                if (failure.Value is HttpApiClientException apiFailure) RecordAccessFailure(failure.Key, apiFailure);
                _logger.Warning(failure.Value, "云端公共库版本检查失败: SpaceId={LibrarySpaceId}", failure.Key);
            }
            // The merged state is saved even when some checks failed, so the new space list
            // persists before a format mismatch is thrown.
            _stateStore.Save(state);
            // Only the first format mismatch is rethrown. Other per-space failures are just
            // logged, and the state is still returned.
            var formatMismatch = versionFailures.Values.OfType<CloudLibraryFormatMismatchException>().FirstOrDefault();
            if (formatMismatch != null) throw formatMismatch;
            return state;
        }

        /// <summary>
        /// 远端格式检查共用此边界：旧服务或新资料格式拒绝新下载/上传，但本机副本保持不变。
        /// </summary>
        private static async Task<CloudLibraryFormatStatus> EnsureSupportedFormatAsync(ILtClientApiClient client, string spaceId, CancellationToken cancellationToken)
        {
            var status = await client.GetCloudLibraryFormatStatusAsync(spaceId, cancellationToken).ConfigureAwait(false);
            // The compatibility failure is converted to the private mismatch type so
            // RefreshSpacesAsync can pick it out among the failures. Only the message is kept.
            try { CloudLibraryFormatCompatibility.RequireCurrent(status, spaceId); }
            catch (ResourceContractException ex) { throw new CloudLibraryFormatMismatchException(ex.Message); }
            return status;
        }

        private static void EnsureSameGeneration(CloudLibraryFormatStatus status, CloudLibraryManifest manifest)
        {
            // All four values must agree: generation, manifest schema version, resource schema
            // version read from the manifest, and space id. For example, a status at generation 7
            // with a manifest at generation 8 throws, leaving local files untouched.
            if (status.Generation != manifest.Generation ||
                status.ManifestSchemaVersion != manifest.SchemaVersion ||
                status.ResourceSchemaVersion != ManifestJson.GetResourceSchemaVersion(manifest) ||
                status.LibrarySpaceId != manifest.LibraryId)
                throw new CloudLibraryContractException("云端公共库在格式检查后已更新，请重新检查；本机资料未改变。");
        }

        /// <summary>
        /// Order: resolve the remembered space, confirm the caller's path, check the format, fetch
        /// and validate the manifest, and confirm it matches the status. Only then does the working
        /// copy refresh run.
        /// </summary>
        public async Task<CloudLibraryRefreshResult> RefreshWorkingCopyAsync(string librarySpaceId, string expectedWorkingCopyPath, CancellationToken cancellationToken = default)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            // The caller's path must equal the freshly computed path, ignoring case, or this
            // throws before any network call.
            var paths = GetValidatedCloudDownloadPaths(space.Id, expectedWorkingCopyPath);
            var workingCopyPath = paths.WorkingCopyPath;
            var client = PrepareClient();
            var format = await EnsureSupportedFormatAsync(client, space.Id, cancellationToken).ConfigureAwait(false);
            var manifest = await client.GetCloudLibraryManifestAsync(space.Id, cancellationToken).ConfigureAwait(false);
            ManifestJson.Validate(manifest, space.Id);
            EnsureSameGeneration(format, manifest);
            // The ticket provider is bound to this manifest's generation, so any URL batch issued
            // for another generation fails the refresh.
            var result = await _workingCopyService.RefreshAsync(
                space.Id,
                workingCopyPath,
                manifest,
                CreateDownloadTicketProvider(client, space.Id, manifest.Generation),
                cancellationToken).ConfigureAwait(false);
            // The adopted generation is recorded only if the stored space still points at the same
            // working copy path.
            RecordDownloadState(space.Id, workingCopyPath, manifest);
            _logger.Information(
                "云端公共库刷新完成: SpaceId={LibrarySpaceId}, Generation={Generation}, Downloaded={Downloaded}, Removed={Removed}",
                space.Id,
                result.Generation,
                result.DownloadedFileCount,
                result.RemovedFileCount);
            return result;
        }

        /// <summary>
        /// “校正到服务器”是高风险本地修复；调用方必须在 UI 中先列出不可退回影响。
        /// </summary>
        public async Task<CloudLibraryRestoreResult> SafeRestoreWorkingCopyAsync(string librarySpaceId, string expectedWorkingCopyPath, CancellationToken cancellationToken = default)
        {
            // This uses the same preflight as RefreshWorkingCopyAsync but also hands over the
            // recovery root. No source fingerprint or publish id is passed, unlike
            // DownloadWithBackupAsync, which uses the ones captured by its preview.
            var space = ResolveRememberedSpace(librarySpaceId);
            var paths = GetValidatedCloudDownloadPaths(space.Id, expectedWorkingCopyPath);
            var workingCopyPath = paths.WorkingCopyPath;
            var client = PrepareClient();
            var format = await EnsureSupportedFormatAsync(client, space.Id, cancellationToken).ConfigureAwait(false);
            var manifest = await client.GetCloudLibraryManifestAsync(space.Id, cancellationToken).ConfigureAwait(false);
            ManifestJson.Validate(manifest, space.Id);
            EnsureSameGeneration(format, manifest);
            var result = await _workingCopyService.SafeRestoreAsync(
                space.Id,
                workingCopyPath,
                paths.RecoveryRoot,
                manifest,
                CreateDownloadTicketProvider(client, space.Id, manifest.Generation),
                cancellationToken,
                null).ConfigureAwait(false);
            RecordDownloadState(space.Id, workingCopyPath, manifest);
            return result;
        }

        public async Task<CloudLibraryLocalChangeSet> DetectLocalChangesAsync(string librarySpaceId, CancellationToken cancellationToken = default)
        {
            // This makes no network call and no login check. It uses the stored path, which
            // LoadState always resets to the default.
            var space = ResolveRememberedSpace(librarySpaceId);
            return await _workingCopyService.DetectLocalChangesAsync(
                space.Id,
                space.WorkingCopyPath,
                cancellationToken).ConfigureAwait(false);
        }

        public (ResourceCatalog Catalog, CloudLibraryBaselineSnapshot Baseline) ReadUploadCatalog(string librarySpaceId)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            using var store = new ResourceStore().Open(space.Id, space.WorkingCopyPath);
            // A missing baseline means this space was never downloaded into the copy, so uploading
            // is refused until it is.
            var baseline = store.LoadBaseline(space.Id) ?? throw new CloudLibraryContractException("请先下载此库，再选择需要上传的资料。");
            return (store.Read(), baseline);
        }

        /// <summary>返回上传对话框需要展示的服务器覆盖范围，不读取本机上传密钥。</summary>
        public async Task<string> DescribeServerReplacementAsync(string librarySpaceId, CloudLibraryPublishPlan plan)
        {
            var client = PrepareClient();
            // This runs without a remembered-space lookup or a generation match and cannot be
            // cancelled. The text describes whatever manifest the server returns now.
            await EnsureSupportedFormatAsync(client, librarySpaceId, CancellationToken.None).ConfigureAwait(false);
            var manifest = await client.GetCloudLibraryManifestAsync(librarySpaceId, CancellationToken.None).ConfigureAwait(false);
            var selected = new HashSet<string>(plan.ResourceIds, StringComparer.Ordinal);
            // Old assets are the server's non-metadata files belonging to the selected resources.
            // New assets are the plan's non-metadata files. Duplicate paths on either side would
            // make ToDictionary throw.
            var oldAssets = manifest.Files
                .Where(file => selected.Contains(ResourcePublishRules.Identity(file)) && !ResourceLayout.ParseFilePath(file.Path).IsMetadata)
                .ToDictionary(file => file.Path, StringComparer.Ordinal);
            var newAssets = plan.Files
                .Where(file => !ResourceLayout.ParseFilePath(file.Path).IsMetadata)
                .ToDictionary(file => file.Path, StringComparer.Ordinal);
            // Worked example: old {a:h1, b:h2} and new {a:h3, c:h4} give added 1 (c), replaced 1
            // (a, hash changed) and removed 1 (b). A path present on both sides with an equal hash
            // counts nowhere.
            var added = newAssets.Keys.Count(path => !oldAssets.ContainsKey(path));
            var replaced = newAssets.Count(pair => oldAssets.TryGetValue(pair.Key, out var old) && old.Sha256 != pair.Value.Sha256);
            var removed = oldAssets.Keys.Count(path => !newAssets.ContainsKey(path));
            // The resource count uses plan.ResourceIds as given, while the selection set above
            // collapses repeated ids.
            return $"服务器当前内容版本 {manifest.Generation}。本次覆盖 {plan.ResourceIds.Count} 项资料，资产新增 {added}、替换 {replaced}、移除 {removed}。" +
                "\n所选资料以本次完整内容为准；其他云端资料与未选中的本机修改保持不变。";
        }

        public CloudLibraryPendingPublication GetPendingPublication(string librarySpaceId)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            // A missing working copy folder yields null rather than opening a store.
            if (!Directory.Exists(space.WorkingCopyPath)) return null;
            using var store = new ResourceStore(TimeSpan.Zero).Open(space.Id, space.WorkingCopyPath);
            return new CloudLibraryPublicationStore(store).Load(space.Id);
        }

        public IReadOnlyList<CloudLibraryPublicationFileChange> GetPendingPublicationChanges(string librarySpaceId, string expectedPublishId)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            using var store = new ResourceStore().Open(space.Id, space.WorkingCopyPath);
            var publications = new CloudLibraryPublicationStore(store);
            // No pending record throws. A different publish id throws ResourceChangedException, so
            // the returned changes always belong to the plan the caller reviewed.
            var pending = publications.Load(space.Id) ?? throw new CloudLibraryContractException("原上传已经结束。请点击“重读本机”确认当前状态。");
            if (pending.PublishId != expectedPublishId) throw new ResourceChangedException("原上传计划已变化，请重新复核。");
            return publications.Describe(pending);
        }

        public CloudLibraryBaselineSnapshot ReadWorkingCopyBaseline(string librarySpaceId)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            // This returns null when the folder is missing, or when LoadBaseline finds no
            // baseline.
            if (!Directory.Exists(space.WorkingCopyPath)) return null;
            using var store = new ResourceStore(TimeSpan.Zero).Open(space.Id, space.WorkingCopyPath);
            return store.LoadBaseline(space.Id);
        }

        public async Task<CloudLibraryPublishStatusResult> ReviewPendingPublicationAsync(string librarySpaceId, CancellationToken cancellationToken = default)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            var client = PrepareClient();
            // The publication service gets a callback that queries a publish result by id. It also
            // gets a factory for ticket providers pinned to a returned manifest's generation and
            // publish id. State is recorded only when a result carries one.
            var result = await _publication.ReviewAsync(space.Id, space.WorkingCopyPath, (id, token) => client.GetCloudLibraryPublishResultAsync(space.Id, id, token), cancellationToken, manifest => CreateDownloadTicketProvider(client, space.Id, manifest.Generation, manifest.PublishId)).ConfigureAwait(false);
            if (result?.Result != null) RecordUploadedState(space.Id, result.Result.Manifest);
            return result;
        }

        public async Task<CloudLibraryPublishStatusResult> EndPendingPublicationAsync(string librarySpaceId, string expectedPublishId, CancellationToken cancellationToken = default)
        {
            var space = ResolveRememberedSpace(librarySpaceId);
            var client = PrepareClient();
            var result = await _publication.EndUncommittedAsync(space.Id, space.WorkingCopyPath, expectedPublishId, (id, token) => client.GetCloudLibraryPublishResultAsync(space.Id, id, token), cancellationToken, manifest => CreateDownloadTicketProvider(client, space.Id, manifest.Generation, manifest.PublishId)).ConfigureAwait(false);
            // Unlike the review path, this dereferences the result without a null check, so
            // EndUncommittedAsync must return a non-null result.
            if (result.Result != null) RecordUploadedState(space.Id, result.Result.Manifest);
            return result;
        }

        private void RecordUploadedState(string spaceId, CloudLibraryManifest manifest)
        {
            // A recording failure here comes after the upload has already succeeded. It is logged
            // and rethrown with a message saying so, with the original message appended.
            try { RecordPublished(spaceId, manifest); }
            catch (Exception ex)
            {
                _logger.Error(ex, "公共库已上传并登记本机基线，但客户端状态记录失败: SpaceId={SpaceId}, PublishId={PublishId}", spaceId, manifest.PublishId);
                throw new CloudLibraryContractException("资料已上传并登记本机基线。客户端显示状态记录失败，请点击“重读本机”确认本次结果后再处理其他修改。" + ex.Message);
            }
        }

        private void RecordPublished(string spaceId, CloudLibraryManifest manifest)
        {
            var state = LoadState();
            // Single throws if the space is missing from the reloaded state. RecordUploadedState
            // catches and wraps that.
            var space = state.Spaces.Single(s => s.Id == spaceId);
            using var store = new ResourceStore().Open(spaceId, space.WorkingCopyPath);
            // The working copy's baseline manifest takes precedence. The published manifest is
            // used only when no baseline exists, so the recorded generation follows what the local
            // copy holds.
            var baselineManifest = store.LoadBaseline(spaceId)?.Manifest ?? manifest;
            space.LastSynchronizedGeneration = baselineManifest.Generation;
            space.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
            CloudLibraryVersionCheckService.RecordManifest(space, baselineManifest);
            _stateStore.Save(state);
        }

        private ILtClientApiClient PrepareClient()
        {
            // Every network operation passes through this gate and throws the same contract error
            // when the login cannot reach the cloud.
            if (!CanAccessCloudService)
            {
                throw new CloudLibraryContractException("当前登录方式不能访问云端公共库，请使用 LightningWeb 邮箱账号登录。");
            }

            // The default server URL and the current token are registered on each call, so a token
            // changed in settings applies to the next operation.
            return _apiClient
                .RegisterBaseUrl(SoldaTor.Infrastructure.Config.LtServerConfig.DefaultServerUrl)
                .RegisterToken(_userSettings.AccessToken);
        }

        private CloudLibrarySpaceState ResolveRememberedSpace(string librarySpaceId)
        {
            // The match here is ordinal and exact, while LoadState discovery and the refresh merge
            // ignore case. An id given in a different letter case is not found and throws.
            return LoadState().Spaces.SingleOrDefault(candidate => string.Equals(candidate.Id, librarySpaceId, StringComparison.Ordinal))
                ?? throw new CloudLibraryContractException("请先刷新云端库列表。");
        }

        private static CloudLibraryDownloadTicketProvider CreateDownloadTicketProvider(ILtClientApiClient client, string librarySpaceId, long generation, string snapshotPublishId = null)
        {
            // For each batch of files, URLs are requested by path, optionally pinned to a publish
            // snapshot id. The batch is rejected if its space id differs, its generation differs,
            // or its expiry is now or already past.
            return new CloudLibraryDownloadTicketProvider(async (files, token) =>
            {
                var batch = await client.CreateCloudLibraryDownloadUrlsAsync(
                    librarySpaceId,
                    files.Select(file => file.Path).ToList(),
                    token,
                    snapshotPublishId).ConfigureAwait(false);
                if (!string.Equals(batch.LibrarySpaceId, librarySpaceId, StringComparison.Ordinal) ||
                    batch.Generation != generation ||
                    batch.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                    throw new CloudLibraryContractException("下载地址与当前云端库清单不一致或已过期。");
                return batch.Files;
            });
        }

        private static void ValidateSpaces(IReadOnlyCollection<CloudLibrarySpaceInfo> spaces)
        {
            // Null and empty lists get one message, and any other count than two gets another.
            if (spaces == null || spaces.Count == 0)
                throw new CloudLibraryContractException("服务端未返回云端库。请重试，或联系管理员检查云端库配置。");
            if (spaces.Count != ExpectedMvpSpaceCount)
                throw new CloudLibraryContractException($"服务端返回了 {spaces.Count} 个云端库，应为 {ExpectedMvpSpaceCount} 个。请联系管理员。");

            var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var space in spaces)
            {
                // Each space needs a valid id and a non-blank display name, and ids must be unique
                // ignoring case. For example, "Lib" and "lib" together are rejected as duplicates.
                if (!CloudLibraryPath.IsValidSpaceId(space.Id) || string.IsNullOrWhiteSpace(space.DisplayName) || !identifiers.Add(space.Id))
                {
                    throw new CloudLibraryContractException("服务端返回了无效或重复的云端库空间。");
                }
            }
        }

        /// <summary>显示确认框与执行下载使用同一方案：本次检测不被后续检测替换。</summary>
        public async Task<CloudLibraryDownloadOverwritePlan> PreviewDownloadOverwriteAsync(string spaceId, string expectedWorkingCopyPath, CancellationToken token = default)
        {
            var space = ResolveRememberedSpace(spaceId);
            var (workingCopyPath, recoveryRoot) = GetValidatedCloudDownloadPaths(space.Id, expectedWorkingCopyPath);
            var client = PrepareClient();
            var format = await EnsureSupportedFormatAsync(client, space.Id, token).ConfigureAwait(false);
            var manifest = await client.GetCloudLibraryManifestAsync(space.Id, token).ConfigureAwait(false);
            ManifestJson.Validate(manifest, space.Id);
            EnsureSameGeneration(format, manifest);
            // The plan carries the manifest, paths and local fingerprint gathered here.
            // DownloadWithBackupAsync then acts on exactly what the confirmation showed.
            var (fingerprint, change) = await _workingCopyService.InspectDownloadImpactAsync(space.Id, workingCopyPath, token).ConfigureAwait(false);
            return new CloudLibraryDownloadOverwritePlan(space.Id, workingCopyPath, fingerprint, manifest, change, recoveryRoot);
        }

        public async Task<CloudLibraryRestoreResult> DownloadWithBackupAsync(CloudLibraryDownloadOverwritePlan plan, CancellationToken token = default)
        {
            var space = ResolveRememberedSpace(plan.LibrarySpaceId);
            // Both the working copy path and the recovery root from the plan must still match the
            // computed paths. No format check or manifest fetch repeats here.
            var (workingCopyPath, recoveryRoot) = GetValidatedCloudDownloadPaths(space.Id, plan.SourceRoot, plan.RecoveryRoot);
            var client = PrepareClient();
            // The plan's fingerprint is passed so the restore can compare the source against what
            // the preview inspected. The provider is pinned to the plan's generation and publish
            // id.
            var result = await _workingCopyService.SafeRestoreAsync(space.Id, workingCopyPath, recoveryRoot, plan.Manifest,
                CreateDownloadTicketProvider(client, space.Id, plan.Manifest.Generation, plan.Manifest.PublishId),
                token, plan.SourceFingerprint).ConfigureAwait(false);
            // Download and backup have already finished here, so a state failure is rethrown with
            // the previous copy's location for the user.
            try
            {
                RecordDownloadState(space.Id, workingCopyPath, plan.Manifest);
            }
            catch (Exception stateFailure)
            {
                throw new CloudLibraryContractException("已完成下载和备份，但客户端状态记录失败。请点击“重读本机”查看结果。旧副本位于 " + result.PreviousCopyPath + "。" + stateFailure.Message);
            }
            return result;
        }

        private static (string WorkingCopyPath, string RecoveryRoot) GetValidatedCloudDownloadPaths(string spaceId, string expectedWorkingCopyPath, string expectedRecoveryRoot = null)
        {
            // Recomputed paths are compared ignoring case. The recovery root is compared only when
            // the caller supplies one.
            var actual = new PublicLibraryWorkspaceStore().GetCloudPaths(spaceId);
            if (!string.Equals(actual.WorkingCopyPath, expectedWorkingCopyPath, StringComparison.OrdinalIgnoreCase) ||
                (expectedRecoveryRoot != null && !string.Equals(actual.RecoveryRoot, expectedRecoveryRoot, StringComparison.OrdinalIgnoreCase)))
            {
                throw new CloudLibraryContractException("公共库位置已变更。请点击“重读本机”后再下载。");
            }
            // The write-location check is applied to the working copy's grandparent folder.
            DefaultPublicLibraryInitializer.ValidateCloudWriteLocation(Path.GetDirectoryName(Path.GetDirectoryName(actual.WorkingCopyPath)));
            return actual;
        }

        /// <summary>下载成功只登记被采用的服务端代际；冲突不把本地修改伪装为已下载。</summary>
        private void RecordDownloadState(string spaceId, string workingCopyPath, CloudLibraryManifest manifest)
        {
            // A missing space or a changed path is skipped without error. This keeps a download to
            // an old location from marking the current copy as synchronized.
            var state = LoadState();
            var space = state.Spaces.Find(space => string.Equals(space.Id, spaceId, StringComparison.Ordinal));
            if (space == null || !string.Equals(space.WorkingCopyPath, workingCopyPath, StringComparison.OrdinalIgnoreCase)) return;
            space.LastSynchronizedGeneration = manifest.Generation;
            space.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
            CloudLibraryVersionCheckService.RecordManifest(space, manifest);
            _stateStore.Save(state);
        }

        /// <summary>远程格式不兼容时禁止下载/上传，但只读浏览本机副本可继续。</summary>
        private sealed class CloudLibraryFormatMismatchException : CloudLibraryContractException
        {
            /// <summary>
            /// This type only marks format mismatches, so RefreshSpacesAsync can find and rethrow
            /// them among per-space failures.
            /// </summary>
            public CloudLibraryFormatMismatchException(string message) : base(message) { }
        }
    }
}
