/*
 * Keeps a library of per-resource folders on disk and changes it through journaled transactions,
 * all under one exclusive lock file. Open checks the root, takes the lock in the metadata
 * directory, and first finishes or reverses any interrupted transactions. It then returns a
 * session, and every read, save, baseline acceptance and restore goes through that session while
 * the lock is held. Save stages new metadata and asset copies, rechecks the live tree, writes a
 * "prepared" journal, swaps each resource directory in through backup moves, and then marks the
 * journal "committed". Restore replaces whole kind folders from a verified candidate library under
 * a separate reset journal, and the next Open replays or reverses both journal types.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

/// <summary>Core and its embedding hosts must consume these exact resource contracts.</summary>
public sealed class ResourceStore
{
    /// <summary>
    /// Private directory under the source root that holds resources.lock, the transactions and
    /// recovery areas, and baseline.json.
    /// </summary>
    public const string MetadataDirectoryName = ".soldator";
    /// <summary>
    /// How long AcquireLock keeps retrying a lock held by another process before giving up; five
    /// seconds when the constructor receives null.
    /// </summary>
    private readonly TimeSpan _lockTimeout;
    private readonly Action<string> _validateRoot;
    /// <summary>
    /// Optional callback that receives stage labels such as "prepared", "backed-up:&lt;id&gt;",
    /// "installed:&lt;id&gt;" and "committed", plus "restore-" variants. Labels raised inside the
    /// commit try blocks cause a rollback if the callback throws. The "committed" and
    /// "restore-committed" labels come after those blocks, so a throw there leaves a committed
    /// journal for Recover to finish.
    /// </summary>
    private readonly Action<string>? _commitCheckpoint;
    public ResourceStore(TimeSpan? lockTimeout = null, Action<string>? commitCheckpoint = null, Action<string>? validateRoot = null)
    {
        _lockTimeout = lockTimeout ?? TimeSpan.FromSeconds(5);
        _commitCheckpoint = commitCheckpoint;
        // Without an explicit validator, every source, candidate and recovery root is checked by
        // the library isolation rule.
        _validateRoot = validateRoot ?? LibraryProductIsolation.ValidateLightningDirectory;
    }

    /// <summary>
    /// A missing source root yields an empty catalog here, whereas Open throws for the same case.
    /// An existing root is locked only for the duration of this one read.
    /// </summary>
    public ResourceCatalog Read(string sourceId, string sourceRoot)
    {
        var root = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(root)) return new ResourceCatalog();
        using var session = Open(sourceId, root);
        return session.Read();
    }

    /// <summary>
    /// One-shot save: the session opened here runs recovery, performs the batch, and releases the
    /// lock on dispose even when the save throws.
    /// </summary>
    public IReadOnlyList<ResourceRecord> Save(string sourceId, string sourceRoot, IEnumerable<ResourceSaveRequest> saves, IEnumerable<ResourceDeleteRequest>? deletes = null, CloudLibraryBaselineCommit? baseline = null)
    {
        using var session = Open(sourceId, sourceRoot);
        return session.Save(saves, deletes, baseline);
    }

    /// <summary>Reads and saves through one source-lock session, recovering any transaction first.</summary>
    public ResourceSession Open(string sourceId, string sourceRoot)
    {
        var root = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("公共库来源目录不存在。");
        _validateRoot(root);
        // The lock is taken before Recover so that no other process can write journals or move
        // resource folders while interrupted transactions are being replayed.
        var sourceLock = AcquireLock(root);
        try
        {
            var warnings = Recover(root);
            return new ResourceSession(this, sourceId, root, sourceLock, warnings);
        }
        catch
        {
            // If recovery throws, no session exists to own the lock stream, so it must be closed
            // here or the source stays locked until process exit.
            sourceLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Owns the lock stream for its lifetime. Every public member except Dispose calls EnsureOpen
    /// first, and Dispose can be called repeatedly because it nulls the stream.
    /// </summary>
    public sealed class ResourceSession : IDisposable
    {
        private readonly ResourceStore _store;
        /// <summary>
        /// Set to null by Dispose; EnsureOpen uses null as the disposed marker.
        /// </summary>
        private FileStream? _lock;
        internal ResourceSession(ResourceStore store, string sourceId, string root, FileStream sourceLock, IReadOnlyList<string> warnings)
        { _store = store; SourceId = sourceId; RootPath = root; _lock = sourceLock; RecoveryWarnings = warnings; }
        public string SourceId { get; }
        public string RootPath { get; }
        public IReadOnlyList<string> RecoveryWarnings { get; }
        private void EnsureOpen() { if (_lock is null) throw new ObjectDisposedException(nameof(ResourceSession)); }
        /// <summary>
        /// Catalog warnings receive the recovery warnings collected when the session opened, so
        /// callers can see unfinished registration work alongside the resources.
        /// </summary>
        public ResourceCatalog Read() { EnsureOpen(); var result = _store.ReadUnlocked(SourceId, RootPath); result.Warnings.AddRange(RecoveryWarnings); return result; }
        /// <summary>
        /// Any recovery warning means a committed transaction could not activate its baseline, so
        /// the stored baseline may lag the installed resources and comparisons against it are
        /// refused.
        /// </summary>
        public CloudLibraryBaselineSnapshot? LoadBaseline(string spaceId)
        { EnsureOpen(); if (RecoveryWarnings.Count > 0) throw new ResourceContractException("本机资料仍可读取，但同步登记尚待修复，暂不能按旧基线判断差异。"); return CloudLibraryBaselineStore.Load(RootPath, spaceId); }
        public IReadOnlyList<ResourceRecord> Save(IEnumerable<ResourceSaveRequest> saves, IEnumerable<ResourceDeleteRequest>? deletes = null, CloudLibraryBaselineCommit? baseline = null) { EnsureOpen(); return _store.SaveUnlocked(SourceId, RootPath, saves, deletes, baseline); }
        public void AcceptPublishedBaseline(CloudLibraryBaselineSnapshot snapshot)
        {
            // The snapshot is staged first because both activation paths below can only promote
            // what has been staged.
            EnsureOpen();
            CloudLibraryBaselineStore.StageForRestore(RootPath, snapshot);
            // Prefer the durably completed local baseline.  If an interrupted
            // transaction restored the cloud file but left the old local active
            // record behind, reveal the same already-accepted snapshot before
            // recovery can otherwise retry the cloud side forever.
            try { CloudLibraryBaselineStore.Activate(RootPath, snapshot.Manifest.LibraryId, snapshot.Manifest.PublishId); }
            catch (Exception ex) when (IsReadFailure(ex)) { CloudLibraryBaselineStore.ActivateRestored(RootPath, snapshot.Manifest.LibraryId, snapshot.Manifest.PublishId); }
            // Recovery is run again because the newly activated baseline may let committed
            // transactions that were stuck with warnings finish and be archived. The warning list
            // built at open is refilled in place with whatever remains.
            var warnings = _store.Recover(RootPath);
            if (RecoveryWarnings is List<string> current) { current.Clear(); current.AddRange(warnings); }
        }
        public void Dispose() { _lock?.Dispose(); _lock = null; }
        /// <summary>
        /// The returned value is meant to be passed back as expectedFingerprint to
        /// RestoreToPublished; any change to a kind folder or to baseline.json in between makes the
        /// restore abort.
        /// </summary>
        public string CaptureRestoreFingerprint() { EnsureOpen(); return ResourceStore.RestoreFingerprint(RootPath); }
        public string RestoreToPublished(string candidateRoot, string recoveryRoot, CloudLibraryBaselineSnapshot snapshot, string expectedFingerprint)
        {
            EnsureOpen();
            // A restore is refused while the publication store still holds an entry for this
            // source.
            if (new CloudLibraryPublicationStore(this).Load(SourceId) is not null) throw new ResourceContractException("还有待复核的发布，请先复核原结果，再安全恢复。");
            var previous = _store.RestoreUnlocked(SourceId, RootPath, candidateRoot, recoveryRoot, snapshot, expectedFingerprint);
            // A successful restore archives every other resource transaction in FinishReset, so
            // earlier warnings no longer apply.
            if (RecoveryWarnings is List<string> current) current.Clear();
            return previous;
        }
    }
    /// <summary>
    /// Checks the whole batch against the current catalog and against the planned final library
    /// before touching disk, then commits through a journal. Saves are handled before deletes, and
    /// each kind/id may appear only once across both lists. Returns the re-read records in request
    /// order, or the existing records when nothing changed.
    /// </summary>
    private IReadOnlyList<ResourceRecord> SaveUnlocked(string sourceId, string root, IEnumerable<ResourceSaveRequest> saves, IEnumerable<ResourceDeleteRequest>? deletes, CloudLibraryBaselineCommit? baseline)
    {
        var changedRequests = saves.ToList();
        var changedDeletes = (deletes ?? []).ToList();
        // A saved or cancelled review must not roll a publication back after
        // the explanation has been shown.
        if (baseline is not null) CloudLibraryBaselineStore.CheckExpected(root, baseline);
        // Unreadable folders or files block any save. Per-record business problems do not, because
        // only StructuralErrors is checked.
        var catalog = ReadUnlocked(sourceId, root);
        if (catalog.StructuralErrors.Count > 0) throw new ResourceContractException("公共库含无法读取的资料，请先修复：" + string.Join("；", catalog.StructuralErrors));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // byId maps "kind/id" to the current record. desired starts as the full current resource
        // set and is edited to describe the library after the batch, for the validator.
        var byId = catalog.Resources.ToDictionary(Identity, StringComparer.Ordinal);
        var desired = byId.ToDictionary(pair => pair.Key, pair => pair.Value.Resource, StringComparer.Ordinal);
        var operations = new List<JournalChange>();
        var preparedAssets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var request in changedRequests)
        {
            var id = Identity(request.Resource);
            if (!seen.Add(id)) throw new ResourceContractException("同一批操作不能重复修改一个资源。");
            byId.TryGetValue(id, out var previous);
            // A new resource must arrive with a null expected fingerprint, and an existing one
            // must match the current fingerprint exactly. Sending a fingerprint for a resource
            // that has disappeared, or null for one that now exists, throws.
            CheckExpected(previous, request.ExpectedFingerprint, request.Resource.Code ?? request.Resource.Name);
            // Host 协作写资料时，core 不能因为没有读到本机专属属性，就把已有
            // 属性从新 JSON 里永久删除。缺失的属性只从已登记内容重新填回；
            // host 显式删除时必须通过显式删除参数传入，不能静默丢失。
            if (previous is not null)
                foreach (var existing in previous.Resource.Representations)
                    if (!request.Resource.Representations.ContainsKey(existing.Key) && !request.RemovedHosts.Contains(existing.Key))
                        request.Resource.Representations.Add(existing.Key, ResourceJson.Clone(previous.Resource).Representations[existing.Key]);
            // Validation runs after the host representations have been merged back, so the checked
            // object is the one that will be written.
            ResourceJson.Validate(request.Resource);
            if (request.MetadataBytes is not null)
            {
                // Raw downloaded JSON is stored verbatim in place of a reserialization. It is
                // accepted only up to 1 MiB and only when parsing it gives the same business hash
                // as the resource object.
                if (request.MetadataBytes.Length > 1024 * 1024 || ResourceJson.BusinessHash(ResourceJson.Parse(Utf8.GetString(request.MetadataBytes), request.Resource.Kind, request.Resource.Id)) != ResourceJson.BusinessHash(request.Resource))
                    throw new ResourceContractException("下载的原始 JSON 与资源内容不一致。");
            }
            var assets = new Dictionary<string, string>(StringComparer.Ordinal);
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var representation in request.Resource.Representations)
            {
                // An explicitly supplied file wins; otherwise the previously installed file for
                // that host is reused. Either way the file must exist and its SHA-256 must equal
                // the representation's declared Sha256.
                var source = request.AssetSources.TryGetValue(representation.Key, out var requested)
                    ? requested
                    : previous is not null && previous.Assets.TryGetValue(representation.Key, out var copy) ? copy.Path : null;
                if (source is null || !File.Exists(source)) throw new ResourceContractException($"已登记的宿主资产没有可保存的文件：{representation.Key}。");
                var actual = FileHash(source);
                if (actual != representation.Value.Sha256) throw new ResourceChangedException($"宿主资产与登记摘要不符，请重新附加文件：{representation.Key}。");
                assets.Add(representation.Key, source);
                hashes.Add(representation.Key, actual);
            }
            preparedAssets.Add(id, assets);
            desired[id] = request.Resource;
            // The fingerprint covers the resource plus the actual asset hashes. A request whose
            // fingerprint and raw metadata are unchanged produces no operation but still counts as
            // seen.
            var newFingerprint = Fingerprint(request.Resource, hashes);
            var metadataChanged = request.MetadataBytes is not null &&
                                  previous?.MetadataHash != ResourceJson.Sha256(request.MetadataBytes);
            // For a new resource, previous is null, so previous?.Fingerprint is null and never
            // equals the new value, which yields an insert with HadOriginal false.
            if (previous?.Fingerprint != newFingerprint || metadataChanged)
                operations.Add(new JournalChange
                {
                    Kind = request.Resource.Kind,
                    Id = request.Resource.Id,
                    HadOriginal = previous is not null,
                    OldFingerprint = previous?.Fingerprint,
                    NewFingerprint = newFingerprint
                });
        }
        foreach (var request in changedDeletes)
        {
            // Delete identities are built from the request fields in the same "kind/id" form that
            // Identity uses, so a save and a delete of one resource collide in seen.
            var id = request.Kind + "/" + request.Id;
            if (!seen.Add(id)) throw new ResourceContractException("同一批操作不能重复修改一个资源。");
            byId.TryGetValue(id, out var previous);
            CheckExpected(previous, request.ExpectedFingerprint, request.Id);
            // Unlike saves, a delete needs an existing record; a delete with a null expected
            // fingerprint for a missing resource passes CheckExpected and is rejected here.
            if (previous is null) throw new ResourceChangedException("准备删除的资源已不存在。");
            desired.Remove(id);
            operations.Add(new JournalChange { Kind = request.Kind, Id = request.Id, HadOriginal = true, Delete = true, OldFingerprint = previous.Fingerprint });
        }
        // The planned file set starts with every current file of untouched resources; files of
        // touched resources are rebuilt below from the requests.
        var plannedPaths = catalog.FilePaths
            .Where(path => { var parsed = ResourceLayout.ParseFilePath(path); return !seen.Contains(parsed.Kind + "/" + parsed.Id); })
            .ToList();
        var plannedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Planned hashes are kept only for untouched assets whose file was readable at scan time
        // (ActualHash not null).
        foreach (var untouched in catalog.Resources.Where(record => !seen.Contains(Identity(record.Resource))))
            foreach (var asset in untouched.Assets.Values)
                if (asset.ActualHash != null) plannedHashes[ResourceLayout.RepresentationPath(untouched.Key.Kind, untouched.Key.Id, asset.Host)] = asset.ActualHash;
        foreach (var request in changedRequests)
        {
            // Each saved resource contributes its metadata path and one path per prepared asset.
            plannedPaths.Add(ResourceLayout.MetadataPath(request.Resource.Kind, request.Resource.Id));
            // Files in the old folder that neither the old nor the new representations claim are
            // also added to the planned paths given to the validator.
            if (byId.TryGetValue(Identity(request.Resource), out var previous))
                foreach (var path in catalog.FilePaths.Where(file =>
                {
                    var parsed = ResourceLayout.ParseFilePath(file);
                    return parsed.Kind == previous.Key.Kind && parsed.Id == previous.Key.Id && !parsed.IsMetadata &&
                           !previous.Resource.Representations.ContainsKey(parsed.Host) &&
                           !request.Resource.Representations.ContainsKey(parsed.Host);
                }))
                    plannedPaths.Add(path);
            foreach (var asset in preparedAssets[Identity(request.Resource)])
            {
                var target = ResourceLayout.RepresentationPath(request.Resource.Kind, request.Resource.Id, asset.Key);
                plannedPaths.Add(target);
                // The hash is taken from the source file again rather than reused, so the
                // validator sees the content as of this moment.
                plannedHashes[target] = FileHash(asset.Value);
            }
        }
        // The validator receives the desired resources together with the planned paths and hashes,
        // as a description of the whole library after the batch.
        ResourceCatalogValidator.Validate(desired.Values, plannedPaths, plannedHashes);
        // When nothing changed and no baseline is involved, nothing is written, and the caller
        // receives the existing records.
        if (operations.Count == 0 && baseline is null) return changedRequests.Select(r => byId[Identity(r.Resource)]).ToList();
        // The baseline is staged before the transaction so that the later Activate call, or
        // Recover after a crash, has something to promote.
        if (baseline is not null) CloudLibraryBaselineStore.Stage(root, baseline.Snapshot);
        // The "N" format gives 32 hex digits with no dashes; this value is both the transaction
        // folder name and the journal Id that ValidateJournal compares.
        var transactionId = Guid.NewGuid().ToString("N");
        var transaction = InternalPath(root, "transactions", transactionId);
        Directory.CreateDirectory(transaction);
        var journal = new ResourceJournal { Id = transactionId, Changes = operations, BaselineId = baseline?.Snapshot.Manifest.PublishId, LibraryId = baseline?.Snapshot.Manifest.LibraryId };
        try
        {
            // Only requests that produced an operation are staged; unchanged resources keep their
            // live folders untouched.
            foreach (var request in changedRequests.Where(r => operations.Any(o => o.Kind == r.Resource.Kind && o.Id == r.Resource.Id)))
            {
                var staged = TransactionAssetPath(root, transactionId, "staged", request.Resource.Kind, request.Resource.Id);
                Directory.CreateDirectory(staged);
                WriteDurable(Path.Combine(staged, "resource.json"), request.MetadataBytes ?? Utf8.GetBytes(ResourceJson.Serialize(request.Resource, indent: true)));
                var acceptedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var asset in preparedAssets[Identity(request.Resource)])
                {
                    var target = Path.Combine(staged, ResourceHosts.FileName(asset.Key));
                    // CopyDurable refuses an existing target. The copy is hashed again and the
                    // fingerprint recomputed, so a source file changed after the earlier hash
                    // check is caught here.
                    CopyDurable(asset.Value, target);
                    acceptedHashes.Add(asset.Key, FileHash(target));
                }
                var expected = operations.Single(o => o.Kind == request.Resource.Kind && o.Id == request.Resource.Id).NewFingerprint;
                if (Fingerprint(request.Resource, acceptedHashes) != expected) throw new ResourceChangedException("暂存期间宿主资产已变化，请重新读取后保存。");
            }
            // Before any journal exists, the live tree is re-read and compared with the first
            // read: the sorted file paths, the record count, and each record's metadata hash and
            // fingerprint. Any difference aborts while the live folders are still untouched.
            var rechecked = ReadUnlocked(sourceId, root);
            if (rechecked.StructuralErrors.Count > 0 ||
                !catalog.FilePaths.OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(rechecked.FilePaths.OrderBy(p => p, StringComparer.Ordinal)) ||
                catalog.Resources.Count != rechecked.Resources.Count ||
                catalog.Resources.Any(existing => !rechecked.Resources.Any(record =>
                    record.Key.Equals(existing.Key) &&
                    record.MetadataHash == existing.MetadataHash &&
                    record.Fingerprint == existing.Fingerprint)))
                throw new ResourceChangedException("准备提交时资料被其他程序修改，请重新读取后保存。");
            // The journal is written with its default "prepared" state; from this point a crash is
            // reversed by Rollback during the next Recover.
            WriteJournal(root, journal);
            _commitCheckpoint?.Invoke("prepared");
            // For each resource the live folder is moved into backup when it existed, then the
            // staged folder is moved into place unless the operation is a delete. Moves within one
            // volume keep each swap small.
            foreach (var operation in operations)
            {
                var live = AssetPath(root, operation.Kind, operation.Id);
                var backup = TransactionAssetPath(root, transactionId, "backup", operation.Kind, operation.Id);
                if (operation.HadOriginal)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    EnsureNoReparsePoint(live, root);
                    Directory.Move(live, backup);
                }
                _commitCheckpoint?.Invoke("backed-up:" + operation.Id);
                if (!operation.Delete)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                    Directory.Move(TransactionAssetPath(root, transactionId, "staged", operation.Kind, operation.Id), live);
                }
                _commitCheckpoint?.Invoke("installed:" + operation.Id);
            }
            // Once "committed" is durable, Recover keeps the new content and only finishes
            // baseline activation and archiving.
            journal.State = "committed";
            WriteJournal(root, journal);
        }
        catch (Exception original)
        {
            // Rollback runs only when the journal was written; earlier failures have touched only
            // the staging area, which is left in the transaction folder.
            if (File.Exists(Path.Combine(transaction, "journal.json")))
            {
                try { Rollback(root, journal); }
                catch (Exception rollbackFailure) { throw new ResourceContractException("资料保存失败且尚未完全恢复，请保留恢复目录：" + transaction + "。", new AggregateException(original, rollbackFailure)); }
            }
            // After a successful rollback the original exception is rethrown unchanged.
            throw;
        }
        _commitCheckpoint?.Invoke("committed");
        // The resource transaction is authoritative.  If the host fails before this
        // second commit point, a later session reads the already-updated resources and
        // recreates the same baseline in Recover before it becomes authoritative.
        if (journal.BaselineId is not null) CloudLibraryBaselineStore.Activate(root, journal.LibraryId!, journal.BaselineId);
        // Archiving failures are ignored; the committed journal stays under transactions and the
        // next Recover archives it.
        TryArchiveTransaction(root, transactionId);
        var updated = ReadUnlocked(sourceId, root);
        // Single requires every requested resource to be present exactly once in the re-read
        // catalog.
        return changedRequests.Select(request => updated.Resources.Single(r => Identity(r.Resource) == Identity(request.Resource))).ToList();
    }

    /// <summary>
    /// Returns lowercase hex with 64 characters, the same form that IsHash accepts for journal
    /// fingerprints.
    /// </summary>
    public static string FileHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }

    public static string AssetPath(string root, string kind, string id)
        => ContainedPath(root, ResourceLayout.DirectoryPath(kind, id));

    /// <summary>
    /// Scans each kind folder in ordinal order. A failure inside one resource folder records an
    /// error and skips only that folder, while a failure at kind level skips the whole kind.
    /// Duplicate codes and missing edges are then added as per-record problems. Read failures go to
    /// StructuralErrors before record problems are added to Errors, so StructuralErrors holds only
    /// unreadable items.
    /// </summary>
    private ResourceCatalog ReadUnlocked(string sourceId, string root)
    {
        var catalog = new ResourceCatalog();
        foreach (var kind in ResourceLayout.Kinds)
        {
            var kindRoot = ContainedPath(root, ResourceLayout.Root(kind));
            if (!Directory.Exists(kindRoot)) continue;
            try
            {
                EnsureNoReparsePoint(kindRoot, root);
                // Loose files directly under a kind folder are errors unless they look transient.
                foreach (var stray in Directory.EnumerateFiles(kindRoot)) if (!IsTransient(stray)) catalog.Errors.Add("资源目录含未转换或不支持的文件：" + stray);
                foreach (var directory in Directory.EnumerateDirectories(kindRoot).OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        var id = Path.GetFileName(directory);
                        // Called for its check of the folder name; the returned path is not used
                        // here.
                        ResourceLayout.DirectoryPath(kind, id);
                        EnsureNoReparsePoint(directory, root);
                        foreach (var file in Directory.EnumerateFiles(directory).Where(f => !IsTransient(f)))
                        {
                            EnsureNoReparsePoint(file, root);
                            var logical = ResourceLayout.DirectoryPath(kind, id) + "/" + Path.GetFileName(file);
                            // Each file name is checked by ParseFilePath before its logical path
                            // is recorded.
                            ResourceLayout.ParseFilePath(logical); catalog.FilePaths.Add(logical);
                        }
                        if (Directory.EnumerateDirectories(directory).Any()) throw new ResourceContractException("资源文件夹不能包含子目录。");
                        var metadataPath = Path.Combine(directory, "resource.json");
                        var metadataBytes = ReadMetadataBytes(metadataPath);
                        var resource = ResourceJson.Parse(Utf8.GetString(metadataBytes), kind, id);
                        // A representation whose file is missing gets a null hash instead of
                        // failing the read.
                        var assetHashes = resource.Representations.ToDictionary(pair => pair.Key, pair =>
                        {
                            var source = Path.Combine(directory, pair.Value.FileName);
                            return File.Exists(source) ? FileHash(source) : null;
                        });
                        var record = new ResourceRecord(new ResourceKey(sourceId, kind, id), root, resource, metadataPath, ResourceJson.Sha256(metadataBytes), assetHashes);
                        // Any non-transient file that is neither resource.json nor a registered
                        // asset path becomes an integrity problem on the record.
                        foreach (var file in Directory.EnumerateFiles(directory).Where(f => !IsTransient(f)))
                            if (Path.GetFileName(file) != "resource.json" && !record.Assets.Values.Any(asset => asset.Path == file))
                                record.IntegrityProblems.Add("文件没有宿主资产登记：" + Path.GetFileName(file) + "。");
                        catalog.Resources.Add(record);
                    }
                    catch (Exception ex) when (IsReadFailure(ex)) { catalog.Errors.Add(directory + ": " + ex.Message); }
                }
            }
            catch (Exception ex) when (IsReadFailure(ex)) { catalog.Errors.Add(kindRoot + ": " + ex.Message); }
        }
        // Codes are compared per kind and ignoring case, panels excluded; for example "edge/AB1"
        // and "edge/ab1" both receive the duplicate problem.
        foreach (var duplicate in catalog.Resources.Where(r => r.Key.Kind != "panel")
            .GroupBy(r => r.Key.Kind + "/" + r.Resource.Code, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1))
            foreach (var record in duplicate) record.Problems.Add("同源业务编号重复。");
        // A node is flagged for each edge id it lists that is not a business-valid edge resource
        // in this same source.
        var validEdges = new HashSet<string>(catalog.Resources
            .Where(r => r.Resource is EdgeResource && r.IsBusinessValid)
            .Select(r => r.Key.Id), StringComparer.Ordinal);
        foreach (var node in catalog.Resources)
            if (node.Resource is NodeResource nodeResource)
                foreach (var edgeId in nodeResource.Data.EdgeIds)
                    if (!validEdges.Contains(edgeId))
                        node.Problems.Add("缺少有效的同源收边：" + edgeId);
        catalog.StructuralErrors.AddRange(catalog.Errors);
        foreach (var record in catalog.Resources) foreach (var problem in record.Problems.Concat(record.AssetProblems)) catalog.Errors.Add(record.MetadataPath + ": " + problem);
        return catalog;
    }

    /// <summary>
    /// Opens resources.lock with FileShare.None and keeps the stream open for the session. Each
    /// IOException is retried after 25 ms until the time since the first attempt reaches
    /// _lockTimeout; with the default of 5 s that allows roughly 200 attempts. The next failure is
    /// then wrapped in a contract exception.
    /// </summary>
    private FileStream AcquireLock(string root)
    {
        var internalRoot = InternalPath(root);
        Directory.CreateDirectory(internalRoot); EnsureNoReparsePoint(internalRoot, root);
        var path = Path.Combine(internalRoot, "resources.lock"); var deadline = DateTime.UtcNow;
        while (true)
        {
            try
            { if (File.Exists(path)) EnsureNoReparsePoint(path, root); return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow - deadline < _lockTimeout) { Thread.Sleep(25); continue; }
            catch (IOException ex) { throw new ResourceContractException("其他窗口正在操作公共库，请稍后重试。", ex); }
        }
    }

    /// <summary>
    /// Reset journals are handled first, then resource journals. Folders without journal.json are
    /// skipped, which covers reset transactions and staging left by failures before the journal was
    /// written. Prepared journals are rolled back. Committed ones with a baseline are activated or
    /// kept with a warning, and the rest are archived. An unknown state throws, which makes Open
    /// fail.
    /// </summary>
    private List<string> Recover(string root)
    {
        var warnings = new List<string>();
        RecoverResets(root, warnings);
        var transactions = InternalPath(root, "transactions");
        if (!Directory.Exists(transactions)) return warnings;
        // A prior baseline or cleanup move is only a publication marker; never
        // interpret it as cancellation or advancement ahead of its own journal.
        EnsureNoReparsePoint(transactions, root);
        // The list is materialized because archiving moves directories out of the folder being
        // enumerated.
        foreach (var directory in Directory.EnumerateDirectories(transactions).ToList())
        {
            EnsureNoReparsePoint(directory, root);
            var journalPath = Path.Combine(directory, "journal.json"); if (!File.Exists(journalPath)) continue;
            // The journal is decoded with strict UTF-8, so invalid bytes throw instead of being
            // replaced.
            var journal = JsonSerializer.Deserialize<ResourceJournal>(File.ReadAllText(journalPath, Utf8), JournalOptions) ?? throw new ResourceContractException("资源事务记录为空：" + directory);
            ValidateJournal(journal, Path.GetFileName(directory));
            if (journal.State == "prepared") Rollback(root, journal);
            else if (journal.State is "committed" or "rolledBack")
            {
                // Resource recovery and sync-reset recovery share the source
                // lock, so one Recover method cannot interleave them.  If the
                // committed resource side still lacks its advertised baseline
                // because of an old host crash, rebuild it from the installed
                // files before accepting that transaction as complete.
                if (journal.State == "committed" && journal.BaselineId is not null)
                {
                    try { CloudLibraryBaselineStore.Activate(root, journal.LibraryId!, journal.BaselineId); }
                    catch (Exception ex) when (ex is ResourceContractException or IOException or UnauthorizedAccessException)
                    {
                        warnings.Add("资料已提交，同步登记尚待修复；事务与备份保留：" + directory + "。" + ex.Message);
                        continue;
                    }
                }
                TryArchiveTransaction(root, journal.Id);
            }
            else throw new ResourceContractException("资源事务状态无效：" + directory);
        }
        return warnings;
    }

    /// <summary>
    /// Undoes operations in reverse order. With a backup, any installed folder is first moved
    /// aside, then the backup is restored. Without a backup, a folder installed for a new resource
    /// is moved aside. An original that was never moved is left as it is. A missing original with
    /// no backup throws and leaves the journal in place.
    /// </summary>
    private static void Rollback(string root, ResourceJournal journal)
    {
        ValidateJournal(journal, journal.Id);
        foreach (var operation in journal.Changes.AsEnumerable().Reverse())
        {
            var live = AssetPath(root, operation.Kind, operation.Id);
            var backup = TransactionAssetPath(root, journal.Id, "backup", operation.Kind, operation.Id);
            if (Directory.Exists(backup))
            {
                if (Directory.Exists(live)) MoveInstalledToRecovery(root, journal, operation, live);
                Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                EnsureNoReparsePoint(backup, root);
                Directory.Move(backup, live);
            }
            else if (!operation.HadOriginal && Directory.Exists(live))
                MoveInstalledToRecovery(root, journal, operation, live);
            else if (operation.HadOriginal && !Directory.Exists(live))
                throw new ResourceContractException("原资料与备份均缺失，不能自动恢复：" + live);
        }
        // Marking and archiving happen only after every operation has been undone, so a throw
        // above leaves a "prepared" journal for another attempt.
        journal.State = "rolledBack";
        WriteJournal(root, journal);
        TryArchiveTransaction(root, journal.Id);
    }

    private static void TryArchiveTransaction(string root, string transactionId)
    {
        try { ArchiveTransaction(root, transactionId); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Moves an installed folder into the transaction's failed area only when its content still
    /// matches the journal's NewFingerprint. A delete never installs anything, so a live folder
    /// found for a delete is treated as an outside change and throws.
    /// </summary>
    private static void MoveInstalledToRecovery(string root, ResourceJournal journal, JournalChange operation, string live)
    {
        EnsureNoReparsePoint(live, root);
        var metadataPath = Path.Combine(live, "resource.json");
        var resource = ResourceJson.Parse(Utf8.GetString(ReadMetadataBytes(metadataPath)), operation.Kind, operation.Id);
        var hashes = resource.Representations.ToDictionary(pair => pair.Key, pair =>
        {
            var source = Path.Combine(live, pair.Value.FileName);
            return File.Exists(source) ? FileHash(source) : null;
        });
        if (operation.Delete || Fingerprint(resource, hashes) != operation.NewFingerprint)
            throw new ResourceChangedException("恢复期间发现其他程序修改，请保留事务目录并人工核实：" + live);
        var failed = TransactionAssetPath(root, journal.Id, "failed", operation.Kind, operation.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(failed)!);
        Directory.Move(live, failed);
    }

    /// <summary>
    /// Moves transactions/&lt;id&gt; to recovery/&lt;id&gt;, keeping backups and failed folders. A
    /// source that has already gone is a no-op.
    /// </summary>
    private static void ArchiveTransaction(string root, string transactionId)
    {
        var source = InternalPath(root, "transactions", transactionId);
        if (!Directory.Exists(source)) return;
        var destination = InternalPath(root, "recovery", transactionId);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        EnsureNoReparsePoint(source, root);
        EnsureNoReparsePoint(Path.GetDirectoryName(destination)!, root);
        Directory.Move(source, destination);
    }

    /// <summary>
    /// Writes to a .tmp file with a flush, then replaces or moves it over journal.json, so a reader
    /// sees either the old or the new journal in full.
    /// </summary>
    private static void WriteJournal(string root, ResourceJournal journal)
    {
        ValidateJournal(journal, journal.Id);
        var path = Path.Combine(InternalPath(root, "transactions", journal.Id), "journal.json");
        var temp = path + ".tmp"; WriteDurable(temp, Utf8.GetBytes(JsonSerializer.Serialize(journal, JournalOptions)));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }

    /// <summary>
    /// Changes may be empty only when a baseline is present, which is a baseline-only save. Each
    /// resource may appear once, and deletes must have had an original. Every non-delete needs a
    /// 64-hex NewFingerprint, and every change with an original needs a 64-hex OldFingerprint.
    /// </summary>
    private static void ValidateJournal(ResourceJournal journal, string directoryId)
    {
        if (journal.Version != 1 || journal.Id != directoryId || !ResourceLayout.IsValidId(journal.Id) ||
            journal.Changes is null || journal.Changes.Count == 0 && journal.BaselineId is null ||
            journal.BaselineId is not null && (!ResourceLayout.IsValidId(journal.BaselineId) || string.IsNullOrWhiteSpace(journal.LibraryId)))
            throw new ResourceContractException("资源事务记录无效。");
        var resources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var operation in journal.Changes)
        {
            var directory = ResourceLayout.DirectoryPath(operation.Kind, operation.Id);
            if (!resources.Add(directory) || operation.Delete && !operation.HadOriginal)
                throw new ResourceContractException("资源事务包含无效操作。");
            if (!operation.Delete && !IsHash(operation.NewFingerprint) || operation.HadOriginal && !IsHash(operation.OldFingerprint))
                throw new ResourceContractException("资源事务摘要无效。");
        }
    }

    /// <summary>
    /// Throws when exactly one of current and expected is null, or when both exist and differ. Both
    /// null, a new resource, passes.
    /// </summary>
    private static void CheckExpected(ResourceRecord? current, string? expected, string label)
    {
        if ((current is null) != (expected is null) || current is not null && current.Fingerprint != expected)
            throw new ResourceChangedException("资源 " + label + " 已被其他窗口修改或已存在，请重新读取。");
    }

    /// <summary>
    /// Serialized in camelCase. State moves from "prepared" to "committed" or "rolledBack".
    /// </summary>
    private sealed class ResourceJournal
    {
        public int Version { get; set; } = 1;
        public string Id { get; set; } = string.Empty;
        public string State { get; set; } = "prepared";
        public List<JournalChange> Changes { get; set; } = [];
        public string? BaselineId { get; set; }
        public string? LibraryId { get; set; }
    }

    /// <summary>
    /// One entry per resource folder touched by a save; Delete entries carry no NewFingerprint.
    /// </summary>
    private sealed class JournalChange
    {
        public string Kind { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public bool HadOriginal { get; set; }
        public bool Delete { get; set; }
        public string? OldFingerprint { get; set; }
        public string? NewFingerprint { get; set; }
    }

    /// <summary>
    /// One per restore. Folders holds one entry per kind, and PreviousCopyPath is where the old
    /// kind trees and registration files were copied.
    /// </summary>
    private sealed class ResetJournal
    {
        public int Version { get; set; } = 1;
        public string Id { get; set; } = string.Empty;
        public string State { get; set; } = "prepared";
        public string LibraryId { get; set; } = string.Empty;
        public string BaselineId { get; set; } = string.Empty;
        public string PreviousCopyPath { get; set; } = string.Empty;
        public List<ResetFolder> Folders { get; set; } = [];
    }
    /// <summary>
    /// OldHash is null when the kind folder was absent before the restore; NewHash is the tree hash
    /// of the staged folder.
    /// </summary>
    private sealed class ResetFolder
    {
        public string Kind { get; set; } = string.Empty;
        public string? OldHash { get; set; }
        public string NewHash { get; set; } = string.Empty;
    }

    /// <summary>
    /// Accepts only 64 lowercase hex digits, matching FileHash and TreeHash output.
    /// </summary>
    private static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Failures of these types are treated as unreadable data: they become catalog errors, recovery
    /// warnings, or a fallback path, rather than aborting the caller.
    /// </summary>
    private static bool IsReadFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or ResourceContractException or DecoderFallbackException or JsonException;
    private static string Identity(LibraryResource resource) => resource.Kind + "/" + resource.Id;
    private static string Fingerprint(LibraryResource resource, IReadOnlyDictionary<string, string?> hashes) => ResourceRecord.CalculateFingerprint(resource, hashes);

    /// <summary>
    /// Names starting with "~$" or ending in .tmp, .bak or .sv$ (any case) are ignored; for example
    /// "~$a.json" and "x.TMP" are skipped.
    /// </summary>
    private static bool IsTransient(string path)
        => Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal) ||
           new[] { ".tmp", ".bak", ".sv$" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Layout: .soldator/transactions/&lt;tx&gt;/&lt;area&gt;/&lt;kind root&gt;/&lt;id&gt;, where
    /// area is limited to staged, backup or failed.
    /// </summary>
    private static string TransactionAssetPath(string root, string transactionId, string area, string kind, string id)
    {
        if (!ResourceLayout.IsValidId(transactionId) || !new[] { "staged", "backup", "failed" }.Contains(area))
            throw new ResourceContractException("资源事务路径无效。");
        return InternalPath(root, "transactions", transactionId, area, ResourceLayout.Root(kind), id);
    }

    /// <summary>
    /// With no segments this returns the .soldator directory itself.
    /// </summary>
    private static string InternalPath(string root, params string[] segments)
        => ContainedPath(root, MetadataDirectoryName + (segments.Length == 0 ? string.Empty : "/" + string.Join("/", segments)));

    /// <summary>
    /// The prefix ends with a separator, so a root "/lib" does not accept "/lib2/x". A relative
    /// path such as "../x" resolves outside the prefix and throws. The comparison ignores case.
    /// </summary>
    private static string ContainedPath(string root, string relative)
    {
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(prefix, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new ResourceContractException("资源路径越过来源目录。");
        return full;
    }

    /// <summary>
    /// Containment is checked first. Then each existing component from the path up to, but not
    /// including, the root is tested for the reparse-point attribute. Components that do not exist
    /// yet are skipped.
    /// </summary>
    private static void EnsureNoReparsePoint(string path, string root)
    {
        var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var current = Path.GetFullPath(path);
        if (current != rootPath) ContainedPath(root, current.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar));
        while (!string.Equals(current, rootPath, StringComparison.OrdinalIgnoreCase))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new ResourceContractException("资源或恢复路径不能经过符号链接或目录联接：" + current);
            current = Path.GetDirectoryName(current) ?? throw new ResourceContractException("资源路径无效。");
        }
    }

    /// <summary>
    /// The length is checked up front and again while reading, so a file that grows during the read
    /// still cannot exceed 1 MiB in memory.
    /// </summary>
    private static byte[] ReadMetadataBytes(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > 1024 * 1024) throw new ResourceContractException("资源 JSON 超过 1 MiB。");
        using var output = new MemoryStream(); var buffer = new byte[8192];
        while (true)
        {
            var count = input.Read(buffer, 0, buffer.Length); if (count == 0) break;
            if (output.Length + count > 1024 * 1024) throw new ResourceContractException("资源 JSON 超过 1 MiB。");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Flush(true) asks the OS to write through to disk before the journal or staging step that
    /// depends on this file. FileMode.Create truncates any existing file.
    /// </summary>
    private static void WriteDurable(string path, byte[] bytes)
    { using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }

    /// <summary>
    /// CreateNew makes the copy fail if the target already exists instead of overwriting it.
    /// </summary>
    private static void CopyDurable(string source, string target)
    { using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read); using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None); input.CopyTo(output); output.Flush(true); }

    /// <summary>
    /// Joins the tree hash of each kind folder with ":" and appends the baseline file hash or
    /// "missing". An absent kind folder contributes an empty string; with two absent kinds and no
    /// baseline the hashed text would be "::missing".
    /// </summary>
    private static string RestoreFingerprint(string root)
    {
        var parts = ResourceLayout.Kinds.Select(kind => TreeHash(ContainedPath(root, ResourceLayout.Root(kind))));
        var baseline = ResourceStorageFiles.PathUnder(root, ".soldator/baseline.json");
        return ResourceJson.Sha256(Utf8.GetBytes(string.Join(":", parts) + ":" + (File.Exists(baseline) ? FileHash(baseline) : "missing")));
    }

    /// <summary>
    /// Checks roots, snapshot, identity, restore version and the live fingerprint before doing
    /// anything. It then verifies that the candidate's files exactly match the manifest and copies
    /// old and new kind trees. Each kind folder is swapped under a reset journal, and the recovery
    /// copy path is returned.
    /// </summary>
    private string RestoreUnlocked(string sourceId, string root, string candidateRoot, string recoveryRoot, CloudLibraryBaselineSnapshot snapshot, string expectedFingerprint)
    {
        _validateRoot(candidateRoot); _validateRoot(recoveryRoot);
        LibraryProductIsolation.ValidateConversionTarget(root, candidateRoot);
        LibraryProductIsolation.ValidateConversionTarget(root, recoveryRoot);
        PhysicalLibraryPath.RejectLinkedAncestors(root);
        PhysicalLibraryPath.RejectLinkedAncestors(candidateRoot);
        PhysicalLibraryPath.RejectLinkedAncestors(recoveryRoot);
        CloudLibraryBaselineStore.Validate(snapshot);
        if (snapshot.Manifest.LibraryId != sourceId) throw new ResourceContractException("恢复资料与来源身份不一致。");
        CloudLibraryBaselineStore.CheckRestoreVersion(root, snapshot.Manifest);
        if (RestoreFingerprint(root) != expectedFingerprint) throw new ResourceChangedException("下载期间本机资料已变化，请重新读取后再安全恢复。");
        var candidate = ReadUnlocked(sourceId, candidateRoot);
        if (!candidate.IsValid) throw new ResourceContractException("恢复候选库无效：" + string.Join("；", candidate.Errors));
        // Candidate paths sorted ordinally must equal the manifest's file list in the manifest's
        // own order, with no extra or missing files.
        if (!candidate.FilePaths.OrderBy(p => p, StringComparer.Ordinal).ToList().SequenceEqual(snapshot.Manifest.Files.Select(f => f.Path))) throw new ResourceContractException("恢复候选文件集合不一致。");
        foreach (var expected in snapshot.Manifest.Files)
        {
            var path = ResourceStorageFiles.PathUnder(candidateRoot, expected.Path);
            if (new FileInfo(path).Length != expected.Size || FileHash(path) != expected.Sha256) throw new ResourceChangedException("恢复候选文件已变化：" + expected.Path);
        }
        var transactionId = Guid.NewGuid().ToString("N");
        var transaction = InternalPath(root, "transactions", transactionId);
        // The old data copy is named by UTC timestamp plus transaction id, so it sorts by time and
        // cannot collide with an earlier restore.
        var previous = ResourceStorageFiles.PathUnder(recoveryRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + transactionId);
        Directory.CreateDirectory(transaction); Directory.CreateDirectory(previous);
        var journal = new ResetJournal { Id = transactionId, LibraryId = sourceId, BaselineId = snapshot.Manifest.PublishId, PreviousCopyPath = previous };
        // Snapshot and exact-verify every aspect before replacing anything.  If
        // an external program changes a live tree inside the short operation, the
        // restore fails before any member has been installed.
        foreach (var kind in ResourceLayout.Kinds)
        {
            var relative = ResourceLayout.Root(kind);
            var live = ContainedPath(root, relative); var candidateFolder = ContainedPath(candidateRoot, relative);
            // A null hash means the folder is absent: nothing is copied for a missing live folder,
            // and an empty staged folder is created for a missing candidate folder.
            var oldHash = TreeHash(live); var newHash = TreeHash(candidateFolder);
            if (oldHash is not null) CopyTree(live, ResourceStorageFiles.PathUnder(previous, relative));
            var staged = ResetFolderPath(root, transactionId, "staged", kind);
            if (newHash is null) Directory.CreateDirectory(staged);
            else CopyTree(candidateFolder, staged);
            // For a missing candidate folder, the empty staged folder's hash becomes NewHash, so
            // after the restore the kind exists as an empty folder.
            newHash ??= TreeHash(staged);
            // Both copies are re-hashed against the hashes taken before copying, so a tree
            // changing mid-copy aborts before any journal exists.
            if (TreeHash(staged) != newHash || (oldHash is not null && TreeHash(ResourceStorageFiles.PathUnder(previous, relative)) != oldHash))
                throw new ResourceChangedException("安全恢复暂存期间资料发生变化。");
            journal.Folders.Add(new ResetFolder { Kind = kind, OldHash = oldHash, NewHash = newHash });
        }
        // Registration files are copied last, and the fingerprint is then checked again, so the
        // old-data copy matches the state the caller captured.
        CopyRegistration(root, previous);
        if (RestoreFingerprint(root) != expectedFingerprint) throw new ResourceChangedException("备份期间本机资料已变化，已保留备份，请重新读取后再恢复。");
        CloudLibraryBaselineStore.StageForRestore(root, snapshot);
        try
        {
            WriteResetJournal(root, journal);
            _commitCheckpoint?.Invoke("restore-prepared");
            // A kind that existed must still match OldHash and is moved to backup. A kind that did
            // not exist must still be absent. The staged folder then becomes live.
            foreach (var folder in journal.Folders)
            {
                var live = ContainedPath(root, ResourceLayout.Root(folder.Kind));
                if (folder.OldHash is not null)
                {
                    var backup = ResetFolderPath(root, transactionId, "backup", folder.Kind);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    if (TreeHash(live) != folder.OldHash) throw new ResourceChangedException("安全恢复提交前资料已变化。");
                    Directory.Move(live, backup);
                }
                else if (Directory.Exists(live) || File.Exists(live)) throw new ResourceChangedException("安全恢复提交前目录已变化。");
                Directory.Move(ResetFolderPath(root, transactionId, "staged", folder.Kind), live);
                _commitCheckpoint?.Invoke("restore-installed:" + folder.Kind);
            }
            journal.State = "committed";
            WriteResetJournal(root, journal);
        }
        catch (Exception original)
        {
            // Only failures after reset.json was written need RollbackReset; earlier ones have
            // changed no live folder.
            if (File.Exists(Path.Combine(transaction, "reset.json")))
            {
                try { RollbackReset(root, journal); }
                catch (Exception rollback) { throw new ResourceContractException("安全恢复尚未完全回退，请保留事务与旧资料备份：" + previous, new AggregateException(original, rollback)); }
            }
            throw;
        }
        _commitCheckpoint?.Invoke("restore-committed");
        // FinishReset archives other resource transactions and activates the restored baseline
        // before the copy path is returned.
        FinishReset(root, journal);
        return previous;
    }

    /// <summary>
    /// Copies everything in .soldator except the transactions area and lock files, since the held
    /// lock file cannot be part of the copy.
    /// </summary>
    private static void CopyRegistration(string root, string previous)
    {
        var privateRoot = InternalPath(root);
        foreach (var path in Directory.EnumerateFileSystemEntries(privateRoot).OrderBy(path => path, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(path);
            if (name.Equals("transactions", StringComparison.OrdinalIgnoreCase)) continue;
            // The current process holds the source lock while it audits.  Its
            // lock file is operational state, not registration data; forcing the
            // Save to close itself would prevent the intended non-destructive copy.
            if (!Directory.Exists(path) && name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) continue;
            var destination = ResourceStorageFiles.PathUnder(previous, MetadataDirectoryName + "/" + name);
            if (Directory.Exists(path)) CopyTree(path, destination);
            else { PhysicalLibraryPath.RejectLinkedAncestors(path); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); CopyDurable(path, destination); }
        }
    }

    /// <summary>
    /// Walks depth-first with a stack and lazily yields each entry in ordinal order within its
    /// directory. A directory is pushed after it is yielded. The 100000 cap counts entries across
    /// the whole walk.
    /// </summary>
    private static IEnumerable<string> TreeEntries(string root)
    {
        // Enumerate only contained entries, following the same reparse-point
        // refusal as every other library transaction.  A junction in or under
        // the source is an error rather than a silent cycle or external copy.
        PhysicalLibraryPath.RejectLinkedAncestors(root);
        var pending = new Stack<string>(); pending.Push(root); var seen = 0;
        while (pending.Count > 0)
            foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop()).OrderBy(p => p, StringComparer.Ordinal))
            {
                PhysicalLibraryPath.RejectLinkedAncestors(path);
                if (++seen > 100000) throw new ResourceContractException("公共库目录超过 100000 项，暂不能安全恢复。");
                yield return path;
                if (Directory.Exists(path)) pending.Push(path);
            }
    }

    /// <summary>
    /// Builds a list of relative "/" paths, each paired with "directory" or its file hash, sorts
    /// it, serializes it to JSON and hashes it. An empty folder hashes the text "[]", while a
    /// missing folder returns null.
    /// </summary>
    private static string? TreeHash(string root)
    {
        if (File.Exists(root)) throw new ResourceContractException("资源根目录指向文件：" + root);
        if (!Directory.Exists(root)) return null;
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var entries = TreeEntries(root)
            .Select(path => new
            {
                Path = path.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar, '/'),
                Value = Directory.Exists(path) ? "directory" : FileHash(path)
            })
            .OrderBy(e => e.Path, StringComparer.Ordinal)
            .ToArray();
        return ResourceJson.Sha256(JsonSerializer.SerializeToUtf8Bytes(entries));
    }

    /// <summary>
    /// The target must not exist, so a leftover staging or backup folder stops the copy instead of
    /// being merged.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        if (Directory.Exists(target) || File.Exists(target)) throw new ResourceContractException("备份或暂存目录已存在。");
        PhysicalLibraryPath.RejectLinkedAncestors(source); PhysicalLibraryPath.RejectLinkedAncestors(target);
        Directory.CreateDirectory(target);
        var sourcePrefix = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var path in TreeEntries(source))
        {
            var destination = ResourceStorageFiles.PathUnder(target, path.Substring(sourcePrefix.Length));
            if (Directory.Exists(path)) Directory.CreateDirectory(destination);
            else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); CopyDurable(path, destination); }
        }
    }

    /// <summary>
    /// A prepared reset is rolled back and a rolled-back one archived. Any other state passed
    /// validation as committed and is finished; read failures during finishing become warnings.
    /// </summary>
    private void RecoverResets(string root, List<string> warnings)
    {
        var transactions = InternalPath(root, "transactions");
        if (!Directory.Exists(transactions)) return;
        foreach (var directory in Directory.EnumerateDirectories(transactions).ToList())
        {
            PhysicalLibraryPath.RejectLinkedAncestors(directory);
            var journalPath = ResourceStorageFiles.PathUnder(directory, "reset.json");
            if (!File.Exists(journalPath)) continue;
            // Reset journals are read with a 64 KiB cap before deserializing.
            var journal = JsonSerializer.Deserialize<ResetJournal>(ResourceStorageFiles.ReadBounded(journalPath, 64 * 1024), JournalOptions) ?? throw new ResourceContractException("安全恢复事务为空。");
            ValidateResetJournal(journal, Path.GetFileName(directory));
            if (journal.State == "prepared") RollbackReset(root, journal);
            else if (journal.State == "rolledBack") TryArchiveTransaction(root, journal.Id);
            else
            {
                try { FinishReset(root, journal); }
                catch (Exception ex) when (IsReadFailure(ex)) { warnings.Add("新资料已提交，同步登记尚待修复；旧资料与事务保留：" + journal.PreviousCopyPath + "。" + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Before activating the restored baseline, every other resource transaction with a journal is
    /// archived, and a prepared one blocks it. Recover handles resets before resource journals, so
    /// a prepared save from the same crash throws here; RecoverResets records that as a warning.
    /// </summary>
    private static void FinishReset(string root, ResetJournal journal)
    {
        foreach (var directory in Directory.EnumerateDirectories(InternalPath(root, "transactions")).ToList())
            if (Path.GetFileName(directory) != journal.Id)
            {
                var other = ResourceStorageFiles.PathUnder(directory, "journal.json");
                if (File.Exists(other))
                {
                    var value = JsonSerializer.Deserialize<ResourceJournal>(ResourceStorageFiles.ReadBounded(other, 1024 * 1024), JournalOptions) ?? throw new ResourceContractException("原同步事务为空。");
                    ValidateJournal(value, Path.GetFileName(directory));
                    if (value.State == "prepared") throw new ResourceContractException("原资源事务尚未回退，暂不能登记恢复版本。");
                    ArchiveTransaction(root, value.Id);
                }
            }
        CloudLibraryBaselineStore.ActivateRestored(root, journal.LibraryId, journal.BaselineId);
        TryArchiveTransaction(root, journal.Id);
    }

    /// <summary>
    /// Works through folders in reverse order. A present backup must still match OldHash, and a
    /// present live folder must match NewHash before it is moved to failed. A kind that had a
    /// folder but has no backup must still hold its old content.
    /// </summary>
    private static void RollbackReset(string root, ResetJournal journal)
    {
        foreach (var folder in journal.Folders.AsEnumerable().Reverse())
        {
            var live = ContainedPath(root, ResourceLayout.Root(folder.Kind));
            var backup = ResetFolderPath(root, journal.Id, "backup", folder.Kind);
            if (Directory.Exists(backup) || folder.OldHash is null)
            {
                if (Directory.Exists(backup) && TreeHash(backup) != folder.OldHash) throw new ResourceChangedException("旧资料备份被外部程序修改，不能自动恢复：" + backup);
                if (Directory.Exists(live))
                {
                    if (TreeHash(live) != folder.NewHash) throw new ResourceChangedException("恢复中发现外部程序修改，请保留事务和旧资料备份并人工核实：" + live);
                    var failed = ResetFolderPath(root, journal.Id, "failed", folder.Kind);
                    Directory.CreateDirectory(Path.GetDirectoryName(failed)!); Directory.Move(live, failed);
                }
                if (Directory.Exists(backup)) Directory.Move(backup, live);
            }
            else if (TreeHash(live) != folder.OldHash) throw new ResourceChangedException("原目录与备份不一致，不能自动恢复：" + live);
        }
        // The state is recorded only after every folder is back, so a throw above leaves a
        // "prepared" reset journal for the next Recover.
        journal.State = "rolledBack"; WriteResetJournal(root, journal); TryArchiveTransaction(root, journal.Id);
    }

    private static string ResetFolderPath(string root, string id, string area, string kind)
        => ResourceStorageFiles.PathUnder(root, MetadataDirectoryName + "/transactions/" + id + "/" + area + "/" + ResourceLayout.Root(kind));

    private static void WriteResetJournal(string root, ResetJournal journal)
    {
        ValidateResetJournal(journal, journal.Id);
        ResourceStorageFiles.WriteAtomic(ResourceStorageFiles.PathUnder(root, MetadataDirectoryName + "/transactions/" + journal.Id + "/reset.json"), JsonSerializer.SerializeToUtf8Bytes(journal, JournalOptions));
    }

    /// <summary>
    /// Folders must name each kind exactly once, compared as sorted sequences. NewHash must be a
    /// 64-hex hash, and OldHash must be null or a 64-hex hash.
    /// </summary>
    private static void ValidateResetJournal(ResetJournal journal, string id)
    {
        if (journal.Version != 1 || journal.Id != id || !ResourceLayout.IsValidId(id) || !ResourceLayout.IsValidId(journal.BaselineId) || string.IsNullOrWhiteSpace(journal.LibraryId) || journal.State is not ("prepared" or "committed" or "rolledBack") || journal.Folders is null || !journal.Folders.Select(f => f.Kind).OrderBy(k => k).SequenceEqual(ResourceLayout.Kinds.OrderBy(k => k)) || journal.Folders.Any(f => !IsHash(f.NewHash) || (f.OldHash is not null && !IsHash(f.OldHash))))
            throw new ResourceContractException("安全恢复事务记录无效。");
    }

    /// <summary>
    /// Emits no byte-order mark and throws on invalid bytes when decoding.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Journals use camelCase property names on disk for both the resource and the reset journal.
    /// </summary>
    private static readonly JsonSerializerOptions JournalOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
