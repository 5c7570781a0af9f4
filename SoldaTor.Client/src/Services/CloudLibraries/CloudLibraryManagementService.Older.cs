/*
 * Connects three things: the client's remembered list of cloud library spaces, the server API, and
 * the working copy folders on disk. Every server-facing operation goes through PrepareClient. A
 * typical operation then reads the format status and the manifest, validates the manifest, and
 * confirms that both describe the same generation before the working copy or publication service
 * touches disk. After a refresh, restore, download or completed publication, the state is reloaded
 * from the store, its synchronization fields are updated, and it is saved. Upload eligibility is
 * fed into a local CloudLibraryUploadAccess from the space listing and from 401/403 failures.
 */
using Alrato.Core.FsSettings;
using SoldaTor.HttpApi;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.Infrastructure.Config;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SoldaTor.Client.Services.CloudLibraries;

/// <summary>
/// 个人公共库员工端云端业务层。鉴权、格式和清单严格校验成功后才改变客户端状态或本机工作副本。
/// </summary>
public sealed class CloudLibraryManagementService
{
    /// <summary>
    /// The space listing must contain exactly this many entries. ValidateSpaces rejects any other
    /// count, so a server returning one or three spaces fails RefreshSpacesAsync before any state
    /// is saved.
    /// </summary>
    private const int ExpectedMvpSpaceCount = 2;
    private readonly UserSettings _userSettings;
    private readonly ILtClientApiClient _apiClient;
    private readonly CloudLibraryClientStateStore _stateStore;
    private readonly CloudLibraryWorkingCopyService _workingCopyService;
    private readonly CloudLibraryPublicationService _publication;
    /// <summary>
    /// Created here rather than injected, so recorded eligibility exists only for the lifetime of
    /// this service instance.
    /// </summary>
    private readonly CloudLibraryUploadAccess _uploadAccess = new();
    private readonly ILogger _logger;

    /// <summary>
    /// Every dependency except the downloader is required. The publication service is built here
    /// from the uploader and the optional downloader, so callers cannot supply their own.
    /// </summary>
    public CloudLibraryManagementService(UserSettings userSettings, ILtClientApiClient apiClient,
        CloudLibraryClientStateStore stateStore, CloudLibraryWorkingCopyService workingCopyService,
        ICloudLibraryFileUploader fileUploader, ILogger logger, ICloudLibraryFileDownloader? fileDownloader = null)
    {
        _userSettings = userSettings ?? throw new ArgumentNullException(nameof(userSettings));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _workingCopyService = workingCopyService ?? throw new ArgumentNullException(nameof(workingCopyService));
        _publication = new CloudLibraryPublicationService(fileUploader ?? throw new ArgumentNullException(nameof(fileUploader)),
            fileDownloader: fileDownloader);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Needs both the expected login source and a non-blank token. PrepareClient throws when this
    /// is false, so every server call in this class is gated on it.
    /// </summary>
    public bool CanAccessCloudService => _userSettings.CurrentLoginSource == LoginSource.LightningWeb &&
        !string.IsNullOrWhiteSpace(_userSettings.AccessToken);

    /// <summary>
    /// Passes the login-source check and the raw token through. Unlike CanAccessCloudService, a
    /// blank token is not filtered here, so the upload access object decides how that case is
    /// reported.
    /// </summary>
    public CloudLibraryUploadAvailability GetUploadAvailability(string spaceId)
    {
        return _uploadAccess.Get(
            _userSettings.CurrentLoginSource == LoginSource.LightningWeb,
            _userSettings.AccessToken,
            spaceId);
    }

    /// <summary>
    /// Only 401 and 403 are recorded; any other status is ignored. A null token is recorded as an
    /// empty string.
    /// </summary>
    public void RecordAccessFailure(string spaceId, HttpApiClientException exception)
    {
        if (exception.StatusCode is 401 or 403)
        {
            _uploadAccess.RecordFailure(_userSettings.AccessToken ?? string.Empty, spaceId, exception.StatusCode);
            _logger.Warning("公共库接口鉴权失败: SpaceId={SpaceId}, StatusCode={StatusCode}, LoginSource={LoginSource}",
                spaceId, exception.StatusCode, _userSettings.CurrentLoginSource);
        }
    }

    public CloudLibraryClientState LoadState()
    {
        // The working copy path is always replaced with the store's default path, so any path
        // saved for a remembered space is never used.
        var state = _stateStore.Load();
        foreach (var space in state.Spaces)
        {
            space.WorkingCopyPath = _stateStore.GetDefaultWorkingCopyPath(space.Id);
        }

        // Folders under the workspace's Cloud directory are also considered. A folder with a valid
        // space id that is absent from state is added, using the folder name as display name and
        // the folder itself as working copy, so a copy left on disk stays reachable. Matching is
        // case-insensitive: folder "ABC" is skipped when state holds "abc".
        var cloudRoot = Path.Combine(new PublicLibraryWorkspaceStore().GetRootPath(), "Cloud");
        if (Directory.Exists(cloudRoot))
        {
            foreach (var directory in Directory.GetDirectories(cloudRoot))
            {
                var id = Path.GetFileName(directory);
                if (!CloudLibraryPath.IsValidSpaceId(id) || state.Spaces.Any(space =>
                        string.Equals(space.Id, id, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                state.Spaces.Add(new CloudLibrarySpaceState
                {
                    Id = id,
                    DisplayName = id,
                    WorkingCopyPath = directory,
                });
            }
        }

        return state;
    }

    public async Task<CloudLibraryClientState> RefreshSpacesAsync(CancellationToken cancellationToken = default)
    {
        var client = PrepareClient();
        _logger.Information("公共库上传资格查询开始: LoginSource={LoginSource}, HasAccessToken={HasAccessToken}",
            _userSettings.CurrentLoginSource, !string.IsNullOrWhiteSpace(_userSettings.AccessToken));
        // The token is captured once, so eligibility recorded after the await belongs to the token
        // actually sent, even if settings change meanwhile.
        var accessToken = _userSettings.AccessToken;
        var timer = Stopwatch.StartNew();
        List<CloudLibrarySpaceInfo> spaces;
        try
        {
            spaces = await client.GetCloudLibrarySpacesAsync(cancellationToken).ConfigureAwait(false);
            // Validation runs before RecordSpaces, so an invalid listing is never recorded as
            // eligibility and goes through the catch below instead.
            ValidateSpaces(spaces);
            _uploadAccess.RecordSpaces(accessToken, spaces);
            foreach (var space in spaces)
            {
                _logger.Information("公共库上传资格查询完成: SpaceId={SpaceId}, CanPublish={CanPublish}, Availability={Availability}, ElapsedMs={ElapsedMs}",
                    space.Id, space.CanPublish, _uploadAccess.Get(true, accessToken, space.Id), timer.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            // Failures that are not HTTP errors, including validation errors, are recorded with a
            // null status and a null space id, then rethrown unchanged.
            var statusCode = (ex as HttpApiClientException)?.StatusCode;
            _uploadAccess.RecordFailure(accessToken, null, statusCode);
            _logger.Warning("公共库上传资格查询失败: StatusCode={StatusCode}, ExceptionType={ExceptionType}, ElapsedMs={ElapsedMs}",
                statusCode, ex.GetType().Name, timer.ElapsedMilliseconds);
            throw;
        }

        CloudLibraryClientState state;
        // Only a corrupt registry (contract or JSON error) is rebuilt from the server list; any
        // other exception from LoadState propagates.
        try { state = LoadState(); }
        catch (Exception ex) when (ex is CloudLibraryContractException or JsonException)
        {
            _logger.Warning(ex, "本机云端库登记损坏，按服务端列表重新建立登记");
            state = new CloudLibraryClientState();
        }
        // ToDictionary throws if two remembered spaces share an id ignoring case.
        var remembered = state.Spaces.ToDictionary(space => space.Id, StringComparer.OrdinalIgnoreCase);
        // The result holds only the server's spaces, in server order. Sync and version-check
        // fields carry over by case-insensitive id, while display name, path and CanPublish come
        // fresh from the server. Locally known spaces the server did not return are dropped from
        // the saved state, though LoadState re-adds their folders on the next read.
        state.Spaces = spaces.Select(space => remembered.TryGetValue(space.Id, out var known)
            ? new CloudLibrarySpaceState
            {
                Id = space.Id,
                DisplayName = space.DisplayName,
                WorkingCopyPath = _stateStore.GetDefaultWorkingCopyPath(space.Id),
                LastSynchronizedGeneration = known.LastSynchronizedGeneration,
                LastSynchronizedAtUtc = known.LastSynchronizedAtUtc,
                LastKnownCloudGeneration = known.LastKnownCloudGeneration,
                LastKnownCloudPublishedAtUtc = known.LastKnownCloudPublishedAtUtc,
                LastCloudVersionCheckAtUtc = known.LastCloudVersionCheckAtUtc,
                LastCloudVersionCheckFailed = known.LastCloudVersionCheckFailed,
                CanPublish = space.CanPublish,
            }
            : new CloudLibrarySpaceState
            {
                Id = space.Id,
                DisplayName = space.DisplayName,
                WorkingCopyPath = _stateStore.GetDefaultWorkingCopyPath(space.Id),
                CanPublish = space.CanPublish,
            }).ToList();

        // Handed to the version check. It performs the same format, manifest and generation check
        // as the other operations but does not run the manifest validator.
        async Task<CloudLibraryManifest> GetManifestAsync(string id, CancellationToken token)
        {
            var status = await EnsureSupportedFormatAsync(client, id, token).ConfigureAwait(false);
            var manifest = await client.GetCloudLibraryManifestAsync(id, token).ConfigureAwait(false);
            EnsureSameGeneration(status, manifest);
            return manifest;
        }

        // Per-space failures are collected by space id rather than thrown, so one failing space
        // stops neither the others nor the save below.
        var failures = await CloudLibraryVersionCheckService.CheckAsync(state.Spaces, GetManifestAsync,
            cancellationToken).ConfigureAwait(false);
        foreach (var failure in failures)
        {
            if (failure.Value is HttpApiClientException apiFailure)
            {
                RecordAccessFailure(failure.Key, apiFailure);
            }

            _logger.Warning(failure.Value, "云端公共库版本检查失败: SpaceId={LibrarySpaceId}", failure.Key);
        }

        // State is saved before any format mismatch is thrown, so the new space list and the
        // version-check results persist even when the method ends with an exception. Only the
        // first mismatch is rethrown; every other failure is only logged.
        _stateStore.Save(state);
        var formatMismatch = failures.Values.OfType<CloudLibraryFormatMismatchException>().FirstOrDefault();
        if (formatMismatch != null)
        {
            throw formatMismatch;
        }
        return state;
    }

    /// <summary>
    /// The space must already be in state, matched ordinally (case-sensitive), unlike the
    /// case-insensitive merge in RefreshSpacesAsync. The order is format status, manifest,
    /// validation, generation match, then download; a failure before RefreshAsync leaves both disk
    /// and state untouched.
    /// </summary>
    public async Task<CloudLibraryRefreshResult> RefreshWorkingCopyAsync(string librarySpaceId,
        CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        var space = state.Spaces.SingleOrDefault(candidate =>
            string.Equals(candidate.Id, librarySpaceId, StringComparison.Ordinal))
            ?? throw new CloudLibraryContractException("请先刷新云端库列表。");

        var client = PrepareClient();
        var format = await EnsureSupportedFormatAsync(client, space.Id, cancellationToken).ConfigureAwait(false);
        var manifest = await client.GetCloudLibraryManifestAsync(space.Id, cancellationToken).ConfigureAwait(false);
        CloudLibraryManifestValidator.Validate(manifest, space.Id);
        EnsureSameGeneration(format, manifest);
        // Tickets are bound to the manifest's generation. If the server moves to a new generation
        // mid-download, the provider throws rather than mixing files from two generations.
        var downloadTickets = CreateDownloadTicketProvider(client, space.Id, manifest.Generation);
        var result = await _workingCopyService.RefreshAsync(space.Id, space.WorkingCopyPath, manifest, downloadTickets,
            cancellationToken).ConfigureAwait(false);

        // State is reloaded after the long download instead of reusing the earlier copy, so
        // anything saved meanwhile is not overwritten with stale data. Single throws if the space
        // disappeared in between.
        state = LoadState();
        space = state.Spaces.Single(candidate => string.Equals(candidate.Id, librarySpaceId, StringComparison.Ordinal));
        space.LastSynchronizedGeneration = result.Generation;
        space.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
        CloudLibraryVersionCheckService.RecordManifest(space, manifest);
        _stateStore.Save(state);
        _logger.Information("云端公共库刷新完成: SpaceId={LibrarySpaceId}, Generation={Generation}, Downloaded={Downloaded}, Removed={Removed}",
            space.Id, result.Generation, result.DownloadedFileCount, result.RemovedFileCount);
        return result;
    }

    /// <summary>
    /// Same checks as RefreshWorkingCopyAsync. The restore receives a recovery path from the
    /// workspace store, and the ticket provider gets no snapshot publish id.
    /// </summary>
    public async Task<CloudLibraryRestoreResult> SafeRestoreWorkingCopyAsync(string librarySpaceId,
        CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        var space = state.Spaces.SingleOrDefault(candidate => string.Equals(candidate.Id, librarySpaceId, StringComparison.Ordinal))
            ?? throw new CloudLibraryContractException("请先刷新云端库列表。");

        var client = PrepareClient();
        var format = await EnsureSupportedFormatAsync(client, space.Id, cancellationToken).ConfigureAwait(false);
        var manifest = await client.GetCloudLibraryManifestAsync(space.Id, cancellationToken).ConfigureAwait(false);
        CloudLibraryManifestValidator.Validate(manifest, space.Id);
        EnsureSameGeneration(format, manifest);
        var result = await _workingCopyService.SafeRestoreAsync(space.Id, space.WorkingCopyPath,
            new PublicLibraryWorkspaceStore().GetRecoveryPath(space.Id), manifest,
            CreateDownloadTicketProvider(client, space.Id, manifest.Generation), cancellationToken).ConfigureAwait(false);
        // Reloaded for the same reason as after RefreshAsync.
        state = LoadState();
        space = state.Spaces.Single(candidate => string.Equals(candidate.Id, librarySpaceId, StringComparison.Ordinal));
        space.LastSynchronizedGeneration = result.Generation;
        space.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
        CloudLibraryVersionCheckService.RecordManifest(space, manifest);
        _stateStore.Save(state);
        return result;
    }

    /// <summary>
    /// Purely local: no login check and no server call, only the remembered path.
    /// </summary>
    public async Task<CloudLibraryLocalChangeSet> DetectLocalChangesAsync(string librarySpaceId, CancellationToken cancellationToken = default)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        return await _workingCopyService.DetectLocalChangesAsync(space.Id, space.WorkingCopyPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing baseline means the library was never downloaded, so upload selection is refused.
    /// Catalog and baseline are both read from the same open store before it is disposed.
    /// </summary>
    public (ResourceCatalog Current, CloudLibraryBaselineSnapshot Baseline) ReadUploadCatalog(string librarySpaceId)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        using var store = new ResourceStore().Open(space.Id, space.WorkingCopyPath);
        var baseline = store.LoadBaseline(space.Id) ?? throw new CloudLibraryContractException("请先下载此库，再选择需要上传的资料。");
        return (store.Read(), baseline);
    }

    /// <summary>
    /// Builds the confirmation text. It uses CancellationToken.None and skips the validator and
    /// generation check, counting only non-metadata asset files. Example: old assets a and b; plan
    /// files b (new hash) and c. That gives added 1 (c), replaced 1 (b), removed 1 (a).
    /// </summary>
    public async Task<string> DescribeServerReplacementAsync(string librarySpaceId, CloudLibraryPublishPlan plan)
    {
        var client = PrepareClient();
        await EnsureSupportedFormatAsync(client, librarySpaceId, CancellationToken.None).ConfigureAwait(false);
        var manifest = await client.GetCloudLibraryManifestAsync(librarySpaceId, CancellationToken.None).ConfigureAwait(false);
        var selected = new HashSet<string>(plan.ResourceIds, StringComparer.Ordinal);
        // Old assets are limited to the resources selected in the plan, so assets of unselected
        // resources never count as removed. ToDictionary throws if a path appears twice.
        var oldAssets = manifest.Files.Where(file =>
            selected.Contains(ResourcePublishRules.Identity(file)) && !ResourceLayout.ParseFilePath(file.Path).IsMetadata)
            .ToDictionary(file => file.Path, StringComparer.Ordinal);
        var newAssets = plan.Files.Where(file => !ResourceLayout.ParseFilePath(file.Path).IsMetadata)
            .ToDictionary(file => file.Path, StringComparer.Ordinal);
        var added = newAssets.Keys.Count(path => !oldAssets.ContainsKey(path));
        // A path present on both sides with an equal hash counts as neither added nor replaced.
        var replaced = newAssets.Count(pair => oldAssets.TryGetValue(pair.Key, out var old)
            && old.Sha256 != pair.Value.Sha256);
        var removed = oldAssets.Keys.Count(path => !newAssets.ContainsKey(path));
        return $"服务器当前内容版本 {manifest.Generation}。本次覆盖 {plan.ResourceIds.Count} 项资料，资产新增 {added}、替换 {replaced}、移除 {removed}。" +
            "\n所选资料以本次完整内容为准；其他云端资料与未选中的本机修改保持不变。";
    }

    /// <summary>
    /// When the folder is missing, returns null without opening a store, so a never-downloaded
    /// space reads as having no pending upload. The store is opened with TimeSpan.Zero, unlike the
    /// default constructor used elsewhere.
    /// </summary>
    public SoldaTor.PublicLibrary.Core.CloudLibraryPendingPublication? GetPendingPublication(string librarySpaceId)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        if (!Directory.Exists(space.WorkingCopyPath))
        {
            return null;
        }
        using var store = new ResourceStore(TimeSpan.Zero).Open(space.Id, space.WorkingCopyPath);
        return new CloudLibraryPublicationStore(store).Load(space.Id);
    }

    /// <summary>
    /// Throws if nothing is pending or if the pending id differs from the one the caller reviewed,
    /// so the changes described always belong to the plan the user confirmed.
    /// </summary>
    public IReadOnlyList<CloudLibraryPublicationFileChange> GetPendingPublicationChanges(string librarySpaceId, string expectedPublishId)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        using var store = new ResourceStore().Open(space.Id, space.WorkingCopyPath);
        var publication = new CloudLibraryPublicationStore(store);
        var pending = publication.Load(space.Id) ?? throw new CloudLibraryContractException("原上传已经结束，请重新读取。");
        if (pending.PublishId != expectedPublishId)
        {
            throw new ResourceChangedException("原上传计划已变化，请重新复核。");
        }
        return publication.Describe(pending);
    }

    /// <summary>
    /// Handles a missing folder and opens the store the same way as GetPendingPublication.
    /// </summary>
    public SoldaTor.PublicLibrary.Core.CloudLibraryBaselineSnapshot? ReadWorkingCopyBaseline(string librarySpaceId)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        if (!Directory.Exists(space.WorkingCopyPath))
        {
            return null;
        }
        using var store = new ResourceStore(TimeSpan.Zero).Open(space.Id, space.WorkingCopyPath);
        return store.LoadBaseline(space.Id);
    }

    /// <summary>
    /// Delegates to the publication service with two callbacks: a publish-result lookup, and ticket
    /// creation pinned to the returned manifest's generation and publish id. Client state is
    /// updated only when a result comes back.
    /// </summary>
    public async Task<CloudLibraryPublishStatusResult?> ReviewPendingPublicationAsync(string librarySpaceId,
        CancellationToken cancellationToken = default)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        var client = PrepareClient();
        var result = await _publication.ReviewAsync(space.Id, space.WorkingCopyPath,
            (id, token) => client.GetCloudLibraryPublishResultAsync(space.Id, id, token),
            cancellationToken, manifest => CreateDownloadTicketProvider(
                client, space.Id, manifest.Generation, manifest.PublishId)).ConfigureAwait(false);
        if (result?.Result is not null)
        {
            RecordUploadedState(space.Id, result.Result.Manifest);
        }

        return result;
    }

    /// <summary>
    /// Same as review, but ends only the publication whose id matches expectedPublishId.
    /// </summary>
    public async Task<CloudLibraryPublishStatusResult?> EndPendingPublicationAsync(string librarySpaceId,
        string expectedPublishId, CancellationToken cancellationToken = default)
    {
        var space = ResolveRememberedSpace(librarySpaceId);
        var client = PrepareClient();
        var result = await _publication.EndUncommittedAsync(space.Id, space.WorkingCopyPath, expectedPublishId,
            (id, token) => client.GetCloudLibraryPublishResultAsync(space.Id, id, token), cancellationToken,
            manifest => CreateDownloadTicketProvider(
                client, space.Id, manifest.Generation, manifest.PublishId)).ConfigureAwait(false);
        if (result.Result is not null)
        {
            RecordUploadedState(space.Id, result.Result.Manifest);
        }

        return result;
    }

    /// <summary>
    /// Wraps RecordPublished. If saving state fails after a completed upload, a contract exception
    /// is thrown that tells the user not to upload again, with the original message appended.
    /// </summary>
    private void RecordUploadedState(string spaceId, CloudLibraryManifest manifest)
    {
        try
        {
            RecordPublished(spaceId, manifest);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "公共库已上传并登记本机基线，但客户端状态记录失败: SpaceId={SpaceId}, PublishId={PublishId}",
                spaceId, manifest.PublishId);
            throw new CloudLibraryContractException("资料已上传并完成本机基线登记，但客户端显示状态记录失败。请重新读取本机资料；不要重复上传。" + ex.Message);
        }
    }

    /// <summary>
    /// Prefers the baseline manifest already recorded in the working copy and falls back to the
    /// passed manifest only when no baseline exists. Single throws if the space is not in state.
    /// </summary>
    private void RecordPublished(string spaceId, CloudLibraryManifest manifest)
    {
        var state = LoadState();
        var space = state.Spaces.Single(s => s.Id == spaceId);
        using var store = new ResourceStore().Open(spaceId, space.WorkingCopyPath);
        var recorded = store.LoadBaseline(spaceId)?.Manifest ?? manifest;
        space.LastSynchronizedGeneration = recorded.Generation;
        space.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
        CloudLibraryVersionCheckService.RecordManifest(space, recorded);
        _stateStore.Save(state);
    }

    /// <summary>
    /// Throws before any request when cloud access is unavailable. Otherwise registers the default
    /// server URL and the current token, reading the token on every call, and returns the resulting
    /// client.
    /// </summary>
    private ILtClientApiClient PrepareClient()
    {
        if (!CanAccessCloudService)
        {
            throw new CloudLibraryContractException("当前登录方式不能访问云端公共库，请使用 LightningWeb 邮箱账号登录。");
        }

        return _apiClient.RegisterBaseUrl(LtServerConfig.DefaultServerUrl)
            .RegisterToken(_userSettings.AccessToken);
    }

    /// <summary>
    /// A ResourceContractException from the compatibility check becomes the private mismatch type,
    /// which RefreshSpacesAsync picks out of collected failures to rethrow. Other exceptions pass
    /// through unchanged.
    /// </summary>
    private static async Task<CloudLibraryFormatStatus> EnsureSupportedFormatAsync(ILtClientApiClient client, string spaceId,
        CancellationToken cancellationToken)
    {
        var status = await client.GetCloudLibraryFormatStatusAsync(spaceId, cancellationToken).ConfigureAwait(false);
        try
        {
            CloudLibraryFormatCompatibility.RequireCurrent(status, spaceId);
        }
        catch (ResourceContractException ex)
        {
            throw new CloudLibraryFormatMismatchException(ex.Message);
        }

        return status;
    }

    /// <summary>
    /// Private, so code outside this class can only catch it as CloudLibraryContractException.
    /// </summary>
    private sealed class CloudLibraryFormatMismatchException : CloudLibraryContractException
    {
        public CloudLibraryFormatMismatchException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Status and manifest come from two separate requests. Generation, manifest schema, resource
    /// schema and space id must all match. Example: status generation 7 with manifest generation 8
    /// throws, and since callers run this before downloading, nothing local has changed.
    /// </summary>
    private static void EnsureSameGeneration(CloudLibraryFormatStatus status, CloudLibraryManifest manifest)
    {
        if (status.Generation != manifest.Generation || status.ManifestSchemaVersion != manifest.SchemaVersion
            || status.ResourceSchemaVersion != ManifestJson.GetResourceSchemaVersion(manifest) || status.LibrarySpaceId != manifest.LibraryId)
        {
            throw new CloudLibraryContractException("云端公共库在格式检查后已更新，请重新检查；本机资料未改变。");
        }
    }

    /// <summary>
    /// Rereads the state store on every call and matches ids ordinally, including folders
    /// discovered on disk.
    /// </summary>
    private CloudLibrarySpaceState ResolveRememberedSpace(string librarySpaceId)
    {
        return LoadState().Spaces.SingleOrDefault(candidate => string.Equals(candidate.Id, librarySpaceId, StringComparison.Ordinal))
            ?? throw new CloudLibraryContractException("请先刷新云端库列表。");
    }

    /// <summary>
    /// Returns a delegate that the working copy or publication services call later. Each call
    /// requests a fresh batch of URLs for just the given paths.
    /// </summary>
    private static CloudLibraryDownloadTicketProvider CreateDownloadTicketProvider(ILtClientApiClient client,
        string librarySpaceId, long generation, string? snapshotPublishId = null)
    {
        return async (files, token) =>
        {
            var batch = await client.CreateCloudLibraryDownloadUrlsAsync(librarySpaceId,
                files.Select(file => file.Path).ToList(), token, snapshotPublishId).ConfigureAwait(false);
            // Rejects a batch for another space, for another generation, or one already expired on
            // arrival. An expiry equal to now counts as expired.
            if (!string.Equals(batch.LibrarySpaceId, librarySpaceId, StringComparison.Ordinal)
                || batch.Generation != generation || batch.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                throw new CloudLibraryContractException("下载地址与当前云端库清单不一致或已过期。");
            }

            return batch.Files;
        };
    }

    /// <summary>
    /// Also requires each id to pass the space-id check, a non-blank display name, and no duplicate
    /// ids ignoring case.
    /// </summary>
    private static void ValidateSpaces(IReadOnlyCollection<CloudLibrarySpaceInfo> spaces)
    {
        if (spaces == null || spaces.Count != ExpectedMvpSpaceCount)
        {
            throw new CloudLibraryContractException($"MVP-0 必须由服务端预配置 {ExpectedMvpSpaceCount} 个云端库空间。");
        }

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var space in spaces)
        {
            if (!CloudLibraryPath.IsValidSpaceId(space.Id) || string.IsNullOrWhiteSpace(space.DisplayName) || !ids.Add(space.Id))
            {
                throw new CloudLibraryContractException("服务端返回了无效或重复的云端库空间。");
            }
        }
    }

    /// <summary>
    /// Nothing on disk changes here. The plan captures the full working copy path, the fingerprint
    /// of the current copy, the impact report, the validated manifest and the recovery path, all
    /// for DownloadWithBackupAsync.
    /// </summary>
    public async Task<CloudLibraryDownloadOverwritePlan> PreviewDownloadOverwriteAsync(string spaceId, CancellationToken token = default)
    {
        var space = ResolveRememberedSpace(spaceId);
        var client = PrepareClient();
        var format = await EnsureSupportedFormatAsync(client, space.Id, token).ConfigureAwait(false);
        var manifest = await client.GetCloudLibraryManifestAsync(space.Id, token).ConfigureAwait(false);
        CloudLibraryManifestValidator.Validate(manifest, space.Id);
        EnsureSameGeneration(format, manifest);
        var (sourceFingerprint, report) = await _workingCopyService.InspectDownloadImpactAsync(space.Id, space.WorkingCopyPath, token).ConfigureAwait(false);
        return new CloudLibraryDownloadOverwritePlan(space.Id, Path.GetFullPath(space.WorkingCopyPath), sourceFingerprint, manifest,
            report, new PublicLibraryWorkspaceStore().GetRecoveryPath(space.Id));
    }
    /// <summary>
    /// Refuses if the remembered working copy's full path no longer matches the plan (ignoring
    /// case). Format and manifest are not rechecked; the plan's manifest is used with tickets
    /// pinned to its generation and publish id, and the preview fingerprint goes to the restore.
    /// </summary>
    public async Task<CloudLibraryRestoreResult> DownloadWithBackupAsync(CloudLibraryDownloadOverwritePlan plan, CancellationToken token = default)
    {
        var space = ResolveRememberedSpace(plan.LibrarySpaceId);
        if (!string.Equals(Path.GetFullPath(space.WorkingCopyPath), plan.SourceRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new CloudLibraryContractException("工作区位置在确认后发生变化，请重新读取并确认下载范围。");
        }
        var client = PrepareClient();
        var result = await _workingCopyService.SafeRestoreAsync(space.Id, plan.SourceRoot, plan.RecoveryRoot, plan.Manifest,
            CreateDownloadTicketProvider(client, space.Id, plan.Manifest.Generation, plan.Manifest.PublishId), token, plan.SourceFingerprint).ConfigureAwait(false);
        // If recording state fails after the restore, the error includes the previous copy's path
        // so the backup can still be found.
        try
        {
            RecordPublished(space.Id, plan.Manifest);
        }
        catch (Exception ex)
        {
            throw new CloudLibraryContractException("已完成下载和备份，但客户端状态记录失败；请重新读取本机。旧副本位于 " + result.PreviousCopyPath + "。" + ex.Message);
        }
        return result;
    }

}
