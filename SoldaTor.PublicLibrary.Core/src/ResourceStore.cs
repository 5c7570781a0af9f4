/*
 * Manages a folder-based resource library whose internal files live in the .soldator folder under
 * each source root. Every operation first opens a session, which takes an exclusive lock file and
 * replays or rolls back any interrupted transactions under .soldator/transactions. Saves stage new
 * resource folders inside a transaction folder, reread the live tree, write journal.json, then
 * swap live folders into a backup area and staged folders into place. Restores copy a candidate
 * library into staging and the old folders into a recovery copy, then swap whole kind folders
 * under reset.json. SHA-256 file hashes and fingerprints are checked before and between these
 * steps to detect edits made by other programs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

/// <summary>
/// Opens one source folder at a time under an exclusive lock file and recovers interrupted save and
/// restore transactions on open. It keeps its own files under the .soldator folder.
/// </summary>
public sealed class ResourceStore
{
    /// <summary>
    /// Internal folder under each source root. InternalPath prefixes it to the lock file,
    /// transaction and recovery paths, and a restore copies its contents, apart from transactions
    /// and lock files, into the recovery copy.
    /// </summary>
    public const string MetadataDirectoryName = ".soldator";
    /// <summary>
    /// How long AcquireLock keeps retrying a lock file held elsewhere before giving up; five
    /// seconds when the constructor receives null.
    /// </summary>
    private readonly TimeSpan _lockTimeout;
    /// <summary>
    /// Full path given to ForApplicationData, or null from the public constructor; passed to
    /// ReadFsHoluLibraryRoots whenever a directory or conversion target is validated.
    /// </summary>
    private readonly string? _applicationDataDirectory;
    /// <summary>
    /// Check run on the root in Open and on all three roots of a restore; defaults to this
    /// instance's ValidateWritableDirectory.
    /// </summary>
    private readonly Action<string> _validateRoot;
    /// <summary>
    /// Optional callback invoked with a stage name between commit steps, such as prepared,
    /// backed-up:&lt;id&gt;, installed:&lt;id&gt;, committed and their restore- forms. An exception
    /// it throws before the journal is marked committed goes through the same rollback path as an
    /// I/O failure at that point; the committed callbacks run after that guard.
    /// </summary>
    private readonly Action<string>? _commitCheckpoint;

    /// <summary>
    /// Serialized as journal.json with camel-case names. State moves from prepared to committed or
    /// rolledBack; Changes holds one entry per resource folder moved, in install order, so Rollback
    /// walks it backwards.
    /// </summary>
    private sealed class ResourceJournal
    {
        public int Version { get; set; } = 1;
        public string Id { get; set; } = string.Empty;
        public string State { get; set; } = "prepared";
        public List<JournalChange> Changes { get; set; } = [];
        /// <summary>
        /// BaselineId and LibraryId are set together when a save also commits a cloud baseline;
        /// ValidateJournal allows an empty change list only when a baseline id is present, and then
        /// demands a library id as well.
        /// </summary>
        public string? BaselineId { get; set; }
        public string? LibraryId { get; set; }
    }

    /// <summary>
    /// One resource folder touched by a save. HadOriginal means a live folder existed and is moved
    /// to backup; Delete means no staged folder is installed. NewFingerprint lets rollback confirm
    /// an installed folder is still the one this transaction wrote.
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
    /// Creates a store whose _applicationDataDirectory is null; that null is what the validation
    /// helpers pass on to ReadFsHoluLibraryRoots.
    /// </summary>
    public ResourceStore(TimeSpan? lockTimeout = null, Action<string>? commitCheckpoint = null, Action<string>? validateRoot = null)
        : this(null, lockTimeout, commitCheckpoint, validateRoot)
    {
    }

    private ResourceStore(string? applicationDataDirectory, TimeSpan? lockTimeout, Action<string>? commitCheckpoint, Action<string>? validateRoot)
    {
        _applicationDataDirectory = applicationDataDirectory;
        _lockTimeout = lockTimeout ?? TimeSpan.FromSeconds(5);
        _commitCheckpoint = commitCheckpoint;
        // Without a custom check, roots are validated against the library roots read for this
        // store.
        _validateRoot = validateRoot ?? ValidateWritableDirectory;
    }

    /// <summary>
    /// Rejects null, empty or whitespace input and stores the full path. The validateRoot argument
    /// is always null here, so stores made this way use the default directory validation.
    /// </summary>
    public static ResourceStore ForApplicationData(
        string applicationDataDirectory,
        TimeSpan? lockTimeout = null,
        Action<string>? commitCheckpoint = null)
    {
        if (string.IsNullOrWhiteSpace(applicationDataDirectory))
            throw new ArgumentException("An application-data directory is required.", nameof(applicationDataDirectory));
        return new ResourceStore(
            Path.GetFullPath(applicationDataDirectory),
            lockTimeout,
            commitCheckpoint,
            null);
    }

    /// <summary>
    /// Public and an instance method so the default _validateRoot delegate can bind to it; it
    /// passes the path and the roots read for this store to LibraryProductIsolation.
    /// </summary>
    public void ValidateWritableDirectory(string path)
    {
        LibraryProductIsolation.ValidateWritableDirectory(
            path,
            LibraryProductIsolation.ReadFsHoluLibraryRoots(_applicationDataDirectory));
    }

    /// <summary>
    /// Used by restores to check that the candidate and recovery folders may be used alongside the
    /// source root.
    /// </summary>
    public void ValidateConversionTarget(string source, string target)
    {
        LibraryProductIsolation.ValidateConversionTarget(
            source,
            target,
            LibraryProductIsolation.ReadFsHoluLibraryRoots(_applicationDataDirectory));
    }

    /// <summary>
    /// Returns an empty catalog without creating the lock or .soldator when the source folder does
    /// not exist. Otherwise the session recovers pending transactions before reading, and the lock
    /// is released when the method returns.
    /// </summary>
    public ResourceCatalog Read(string sourceId, string sourceRoot)
    {
        var root = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(StorageFilePath.ForIo(root))) return new ResourceCatalog();
        using var session = Open(sourceId, root);
        return session.Read();
    }

    public ResourceSaveResult Save(
        string sourceId,
        string sourceRoot,
        IEnumerable<ResourceSaveRequest> saves,
        IEnumerable<ResourceDeleteRequest>? deletes = null,
        CloudLibraryBaselineCommit? baseline = null)
    {
        // One-shot save: the lock is held only for this call, and recovery of earlier interrupted
        // transactions runs first inside Open.
        using var session = Open(sourceId, sourceRoot);
        return session.Save(saves, deletes, baseline);
    }

    /// <summary>
    /// Order matters: the root must exist and pass validation before AcquireLock creates .soldator
    /// and the lock file inside it, and recovery runs only while the lock is held.
    /// </summary>
    public ResourceSession Open(string sourceId, string sourceRoot)
    {
        var root = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(StorageFilePath.ForIo(root)))
            throw new DirectoryNotFoundException("公共库来源目录不存在。");
        _validateRoot(root);
        var sourceLock = AcquireLock(root);
        try
        {
            var warnings = Recover(root);
            return new ResourceSession(this, sourceId, root, sourceLock, warnings);
        }
        catch
        {
            // Recovery failed, so no session exists to own the lock; it is released here before
            // the exception continues.
            sourceLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Holds the lock stream for its lifetime. Every public method except Dispose calls EnsureOpen
    /// first, so a disposed session throws ObjectDisposedException; Dispose can be called
    /// repeatedly.
    /// </summary>
    public sealed class ResourceSession : IDisposable
    {
        private readonly ResourceStore _store;
        /// <summary>
        /// The open lock stream; null after Dispose, which is the state EnsureOpen tests.
        /// </summary>
        private FileStream? _lock;
        /// <summary>
        /// Set by RebuildPresentation, which RestoreToPublished also calls; empty until one of them
        /// runs.
        /// </summary>
        public IReadOnlyList<string> PresentationWarnings { get; private set; } = [];

        internal ResourceSession(ResourceStore store, string sourceId, string root, FileStream sourceLock, IReadOnlyList<string> warnings)
        {
            _store = store;
            SourceId = sourceId;
            RootPath = root;
            _lock = sourceLock;
            RecoveryWarnings = warnings;
        }

        public string SourceId { get; }
        public string RootPath { get; }
        /// <summary>
        /// The List built by Recover at open; AcceptPublishedBaseline and RestoreToPublished
        /// rewrite its contents in place through a List cast.
        /// </summary>
        public IReadOnlyList<string> RecoveryWarnings { get; }

        private void EnsureOpen()
        {
            if (_lock == null) throw new ObjectDisposedException(nameof(ResourceSession));
        }

        public ResourceCatalog Read()
        {
            EnsureOpen();
            var catalog = _store.ReadUnlocked(SourceId, RootPath);
            // Recovery warnings are appended to each catalog so callers see that a committed
            // transaction still awaits baseline activation.
            catalog.Warnings.AddRange(RecoveryWarnings);
            return catalog;
        }

        public CloudLibraryBaselineSnapshot LoadBaseline(string spaceId)
        {
            EnsureOpen();
            // Refuses while any recovery warning remains, because a committed transaction whose
            // baseline could not be activated leaves the stored baseline behind the files on disk.
            if (RecoveryWarnings.Count != 0)
                throw new ResourceContractException("本机资料仍可读取，但同步登记尚待修复，暂不能按旧基线判断差异。");
            return CloudLibraryBaselineStore.Load(RootPath, spaceId);
        }

        public ResourceSaveResult Save(IEnumerable<ResourceSaveRequest> saves, IEnumerable<ResourceDeleteRequest>? deletes = null, CloudLibraryBaselineCommit? baseline = null)
        {
            EnsureOpen();
            return _store.SaveUnlocked(SourceId, RootPath, saves, deletes, baseline);
        }

        public void AcceptPublishedBaseline(CloudLibraryBaselineSnapshot snapshot)
        {
            EnsureOpen();
            // The snapshot is staged first; if Activate fails with a read-type failure,
            // ActivateRestored is tried on the same staged snapshot instead.
            CloudLibraryBaselineStore.StageForRestore(RootPath, snapshot);
            try { CloudLibraryBaselineStore.Activate(RootPath, snapshot.Manifest.LibraryId, snapshot.Manifest.PublishId); }
            catch (Exception ex) when (IsReadFailure(ex))
            { CloudLibraryBaselineStore.ActivateRestored(RootPath, snapshot.Manifest.LibraryId, snapshot.Manifest.PublishId); }
            // Reruns Recover so committed transactions that carried warnings get another baseline
            // activation attempt, then replaces the warning list with the new result.
            var warnings = _store.Recover(RootPath);
            if (RecoveryWarnings is List<string> mutable)
            {
                mutable.Clear();
                mutable.AddRange(warnings);
            }
        }

        public void Dispose()
        {
            _lock?.Dispose();
            _lock = null;
        }

        public IReadOnlyList<string> RebuildPresentation()
        {
            EnsureOpen();
            // Rereads the catalog under the lock and rewrites note files and directory shortcuts,
            // keeping the returned warnings on the session.
            return PresentationWarnings = RefreshPresentation(RootPath, Read());
        }

        /// <summary>
        /// Produces the value a later RestoreToPublished needs as expectedFingerprint; the restore
        /// stops if the kind folders or baseline.json change in between.
        /// </summary>
        public string CaptureRestoreFingerprint()
        {
            EnsureOpen();
            return RestoreFingerprint(RootPath);
        }

        public string RestoreToPublished(
            string candidateRoot,
            string recoveryRoot,
            CloudLibraryBaselineSnapshot snapshot,
            string expectedFingerprint)
        {
            EnsureOpen();
            // A restore is refused while the publication store still returns a pending publication
            // for this source.
            if (new CloudLibraryPublicationStore(this).Load(SourceId) != null)
                throw new ResourceContractException("还有待复核的发布，请先复核原结果，再安全恢复。");
            var previous = _store.RestoreUnlocked(
                SourceId,
                RootPath,
                candidateRoot,
                recoveryRoot,
                snapshot,
                expectedFingerprint);
            // A successful restore leaves the library in its restored state, so earlier recovery
            // warnings no longer apply.
            if (RecoveryWarnings is List<string> warnings) warnings.Clear();
            PresentationWarnings = RebuildPresentation();
            // Path of the folder under recoveryRoot holding the replaced data.
            return previous;
        }
    }

    /// <summary>
    /// Builds a catalog by walking each kind folder. Files lying directly in a kind folder are
    /// errors unless transient or a directory shortcut of a kind with note support; each subfolder
    /// is one resource. Read-type failures are caught per subfolder or per kind folder and recorded
    /// as catalog errors, so one unreadable resource does not stop the rest from loading.
    /// </summary>
    private ResourceCatalog ReadUnlocked(string sourceId, string root)
    {
        var catalog = new ResourceCatalog();
        foreach (var kind in ResourceLayout.Kinds)
        {
            var directory = ContainedPath(root, ResourceLayout.Root(kind));
            if (!Directory.Exists(StorageFilePath.ForIo(directory))) continue;
            try
            {
                // The kind folder is checked for links before anything inside it is enumerated.
                EnsureNoReparsePoint(directory, root);
                foreach (var file in StorageFilePath.Files(directory))
                {
                    EnsureNoReparsePoint(file, root);
                    if (!IsTransient(file) && !IsDirectoryShortcut(kind, file)) catalog.Errors.Add("资源目录含未转换或不支持的文件：" + file);
                }
                // Subfolders are visited in ordinal order so records and errors come out in a
                // stable order.
                foreach (var extraDirectory in StorageFilePath.Directories(directory).OrderBy(static path => path, StringComparer.Ordinal))
                {
                    try
                    {
                        var name = Path.GetFileName(extraDirectory);
                        // The result is discarded; the call is made for the checks DirectoryPath
                        // applies to the kind and folder name, and a read-type exception from it
                        // is recorded against this folder.
                        ResourceLayout.DirectoryPath(kind, name);
                        EnsureNoReparsePoint(extraDirectory, root);
                        // Every non-transient file except recognized notes is recorded as
                        // kind-folder/id/file, resource.json included; ParseFilePath is run on
                        // each entry for its checks.
                        foreach (var file in StorageFilePath.Files(extraDirectory).Where(static f => !IsTransient(f)))
                        {
                            EnsureNoReparsePoint(file, root);
                            if (ResourceNoteFiles.IsRecognizedNote(file, kind, name)) continue;
                            var extra = ResourceLayout.DirectoryPath(kind, name) + "/" + Path.GetFileName(file);
                            ResourceLayout.ParseFilePath(extra);
                            catalog.FilePaths.Add(extra);
                        }
                        // A resource folder must be flat; any subdirectory makes the whole folder
                        // an error.
                        if (StorageFilePath.Directories(extraDirectory).Any()) throw new ResourceContractException("资源文件夹不能包含子目录。");

                        var metadataPath = Path.Combine(extraDirectory, "resource.json");
                        // ReadMetadataBytes caps the file at 1 MiB; the strict UTF-8 decoder
                        // throws on invalid bytes, which becomes a folder error.
                        var metadataBytes = ReadMetadataBytes(metadataPath);
                        var resource = ResourceJson.Parse(Utf8.GetString(metadataBytes), kind, name);
                        // Each declared representation maps to the hash of its file, or to null
                        // when the file is absent, so a missing asset yields null rather than an
                        // exception.
                        var hashes = resource.Representations.ToDictionary(static pair => pair.Key, pair =>
                        {
                            var file = Path.Combine(extraDirectory, pair.Value.FileName);
                            return File.Exists(StorageFilePath.ForIo(file)) ? FileHash(file) : null;
                        });
                        // The record keeps the SHA-256 of the raw metadata bytes, which a save
                        // compares against downloaded JSON to detect byte-level changes.
                        var record = new ResourceRecord(new ResourceKey(sourceId, kind, name), root, resource, metadataPath, ResourceJson.Sha256(metadataBytes), hashes);
                        // Second pass over the folder: any file other than resource.json and
                        // recognized notes that no asset claims becomes an integrity problem of
                        // the record, not a catalog read error.
                        foreach (var file in StorageFilePath.Files(extraDirectory).Where(file => !IsTransient(file)))
                        {
                            if (ResourceNoteFiles.IsRecognizedNote(file, kind, name)) continue;
                            var fileName = Path.GetFileName(file);
                            if (fileName != "resource.json" && !record.Assets.Values.Any(asset => asset.Path == file)) record.IntegrityProblems.Add("文件没有宿主资产登记：" + fileName + "。");
                        }
                        catalog.Resources.Add(record);
                    }
                    catch (Exception ex) when (IsReadFailure(ex)) { catalog.Errors.Add(extraDirectory + ": " + ex.Message); }
                }
            }
            catch (Exception ex) when (IsReadFailure(ex)) { catalog.Errors.Add(directory + ": " + ex.Message); }
        }
        // Business codes must be unique per kind within a source, compared case-insensitively, and
        // panel resources are exempt. Every member of a duplicate group is flagged; for example
        // codes A1 and a1 of the same kind both get the problem.
        foreach (var group in catalog.Resources.Where(r => r.Key.Kind != "panel").GroupBy(r => r.Key.Kind + "/" + r.Resource.Code, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            foreach (var duplicate in group) duplicate.Problems.Add("同源业务编号重复。");
        // Only edges that are business-valid count, so a node pointing at an invalid edge is
        // reported as missing that edge.
        var edgeIds = new HashSet<string>(catalog.Resources.Where(r => r.Resource is EdgeResource && r.IsBusinessValid).Select(r => r.Key.Id));
        foreach (var nodeRecord in catalog.Resources)
            if (nodeRecord.Resource is NodeResource node)
                foreach (var edgeId in node.Data.EdgeIds)
                    if (!edgeIds.Contains(edgeId)) nodeRecord.Problems.Add("缺少有效的同源收边：" + edgeId);
        // StructuralErrors holds only read failures, copied before record problems are appended to
        // Errors; saves refuse the former but still allow resources with business problems to be
        // corrected.
        catalog.StructuralErrors.AddRange(catalog.Errors);
        foreach (var record in catalog.Resources)
            foreach (var problem in record.Problems.Concat(record.AssetProblems)) catalog.Errors.Add(record.MetadataPath + ": " + problem);
        return catalog;
    }

    /// <summary>
    /// Opens .soldator/resources.lock with FileShare.None; the open stream is the lock. An
    /// IOException, as raised while another process holds the file, is retried every 25 ms until
    /// the elapsed time reaches _lockTimeout and then becomes a contract exception. Other exception
    /// types, including the link check, propagate at once.
    /// </summary>
    private FileStream AcquireLock(string root)
    {
        var metadata = InternalPath(root);
        // The internal folder must exist before the lock file can be created, and is checked for
        // links right after.
        Directory.CreateDirectory(StorageFilePath.ForIo(metadata));
        EnsureNoReparsePoint(metadata, root);
        var path = Path.Combine(metadata, "resources.lock");
        // Start time of the wait; the retry filter compares the time elapsed since it with
        // _lockTimeout.
        var deadline = DateTime.UtcNow;
        while (true)
        {
            try
            {
                if (File.Exists(StorageFilePath.ForIo(path))) EnsureNoReparsePoint(path, root);
                return new FileStream(StorageFilePath.ForIo(path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow - deadline < _lockTimeout)
            {
                Thread.Sleep(25);
            }
            catch (IOException ex)
            {
                throw new ResourceContractException("其他窗口正在操作公共库，请稍后重试。", ex);
            }
        }
    }

    /// <summary>
    /// Runs at every open, under the lock. Restore transactions are handled first, then each
    /// transaction folder that has a journal.json: prepared journals are rolled back, committed
    /// ones get their baseline activated and are archived, rolled-back ones are archived. Folders
    /// without a journal.json are skipped; an unreadable or invalid journal throws, which makes
    /// Open fail.
    /// </summary>
    private List<string> Recover(string root)
    {
        var warnings = new List<string>();
        RecoverResets(root, warnings);
        var transactions = InternalPath(root, "transactions");
        if (!Directory.Exists(StorageFilePath.ForIo(transactions))) return warnings;
        EnsureNoReparsePoint(transactions, root);
        // The folder list is materialized first because archiving moves folders out of
        // transactions during the loop.
        foreach (var directory in StorageFilePath.Directories(transactions).ToList())
        {
            EnsureNoReparsePoint(directory, root);
            var journalPath = Path.Combine(directory, "journal.json");
            if (!File.Exists(StorageFilePath.ForIo(journalPath))) continue;
            var journal = System.Text.Json.JsonSerializer.Deserialize<ResourceJournal>(File.ReadAllText(StorageFilePath.ForIo(journalPath), Utf8), JournalOptions) ??
                throw new ResourceContractException("资源事务记录为空：" + directory);
            // The journal id must equal its folder name, so a journal copied into another
            // transaction folder is rejected.
            ValidateJournal(journal, Path.GetFileName(directory));
            if (journal.State == "prepared") Rollback(root, journal);
            else if (journal.State == "committed" || journal.State == "rolledBack")
            {
                // If baseline activation fails, the transaction stays in place with a warning and
                // is not archived; because its state is still committed, the next Recover,
                // including the one in AcceptPublishedBaseline, tries again.
                if (journal.State == "committed" && journal.BaselineId != null)
                {
                    try { CloudLibraryBaselineStore.Activate(root, journal.LibraryId!, journal.BaselineId); }
                    catch (Exception ex) when (ex is ResourceContractException or IOException or UnauthorizedAccessException or DecoderFallbackException)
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
    /// Checks a batch against a fresh read, builds the resulting library in memory and validates it
    /// as a whole, then commits only resources whose fingerprint or raw metadata changed. A batch
    /// with no such changes and no baseline writes nothing and only refreshes presentation files.
    /// </summary>
    private ResourceSaveResult SaveUnlocked(
        string sourceId,
        string root,
        IEnumerable<ResourceSaveRequest> saves,
        IEnumerable<ResourceDeleteRequest>? deletes,
        CloudLibraryBaselineCommit? baseline)
    {
        var saveList = saves.ToList();
        var deleteList = (deletes ?? []).ToList();
        // A baseline commit is checked against the stored baseline before any resource work.
        if (baseline != null) CloudLibraryBaselineStore.CheckExpected(root, baseline);
        var before = ReadUnlocked(sourceId, root);
        if (before.StructuralErrors.Count != 0)
            throw new ResourceContractException("公共库含无法读取的资料，请先修复：" + string.Join("；", before.StructuralErrors));
        // Keys are kind/id; this read has no structural errors, and ToDictionary throws if two
        // records share an identity.
        var byId = before.Resources.ToDictionary(static r => Identity(r.Resource), StringComparer.Ordinal);
        // Starts as the current resources and is edited by saves and deletes to describe the
        // library after commit.
        var resulting = byId.ToDictionary(static pair => pair.Key, static pair => pair.Value.Resource, StringComparer.Ordinal);
        var operations = new List<JournalChange>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var requestedRepresentationHashes = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        foreach (var request in saveList)
        {
            var id = Identity(request.Resource);
            // Saves and deletes share this set, so each kind/id may appear only once in the whole
            // batch.
            if (!seen.Add(id)) throw new ResourceContractException("同一批操作不能重复修改一个资源。");
            byId.TryGetValue(id, out var existing);
            // A new resource needs a null expected fingerprint and an existing one its current
            // fingerprint.
            CheckExpected(existing, request.ExpectedFingerprint, request.Resource.Code ?? request.Resource.Name);
            // Representations that the request neither carries nor lists in RemovedHosts are
            // copied from a clone of the stored resource, so omitting a host keeps its current
            // asset. The request's resource object is changed in place.
            if (existing != null)
                foreach (var representation in existing.Resource.Representations)
                    if (!request.Resource.Representations.ContainsKey(representation.Key) && !request.RemovedHosts.Contains(representation.Key))
                        request.Resource.Representations.Add(representation.Key, ResourceJson.Clone(existing.Resource).Representations[representation.Key]);
            ResourceJson.Validate(request.Resource);
            if (request.MetadataBytes != null)
            {
                // Downloaded raw JSON is accepted only up to 1 MiB and only if it parses to the
                // same business hash as the request's resource; it is then written verbatim
                // instead of reserialized.
                if (request.MetadataBytes.Length > 1048576) throw new ResourceContractException("下载的原始 JSON 与资源内容不一致。");
                var parsed = ResourceJson.Parse(Utf8.GetString(request.MetadataBytes), request.Resource.Kind, request.Resource.Id);
                if (ResourceJson.BusinessHash(parsed) != ResourceJson.BusinessHash(request.Resource))
                    throw new ResourceContractException("下载的原始 JSON 与资源内容不一致。");
            }

            var sources = new Dictionary<string, string>(StringComparer.Ordinal);
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var representation in request.Resource.Representations)
            {
                // Source file for each representation: a newly attached file if given, otherwise
                // the existing live asset; a file that is missing or whose hash differs from the
                // registered Sha256 stops the batch.
                var source = request.AssetSources.TryGetValue(representation.Key, out var added)
                    ? added
                    : existing != null && existing.Assets.TryGetValue(representation.Key, out var asset) ? asset.Path : null;
                if (source == null || !File.Exists(StorageFilePath.ForIo(source))) throw new ResourceContractException("已登记的宿主资产没有可保存的文件：" + representation.Key + "。");
                var hash = FileHash(source);
                if (hash != representation.Value.Sha256) throw new ResourceChangedException("宿主资产与登记摘要不符，请重新附加文件：" + representation.Key + "。");
                sources.Add(representation.Key, source);
                hashes.Add(representation.Key, hash);
            }
            // Source paths per identity, reused for the resulting hash map and for staging.
            requestedRepresentationHashes.Add(id, sources);
            resulting[id] = request.Resource;
            var newFingerprint = Fingerprint(request.Resource, hashes);
            // An unchanged fingerprint plus identical raw bytes means no operation, so resaving an
            // unedited resource writes nothing; a new resource always counts as changed.
            var changed = existing == null || existing.Fingerprint != newFingerprint ||
                (request.MetadataBytes != null && existing.MetadataHash != ResourceJson.Sha256(request.MetadataBytes));
            if (changed) operations.Add(new JournalChange
            {
                Kind = request.Resource.Kind, Id = request.Resource.Id, HadOriginal = existing != null,
                OldFingerprint = existing?.Fingerprint, NewFingerprint = newFingerprint
            });
        }

        foreach (var request in deleteList)
        {
            // Deletes build the identity straight from kind and id and must target an existing
            // record whose fingerprint matches.
            var id = request.Kind + "/" + request.Id;
            if (!seen.Add(id)) throw new ResourceContractException("同一批操作不能重复修改一个资源。");
            byId.TryGetValue(id, out var existing);
            CheckExpected(existing, request.ExpectedFingerprint, request.Id);
            if (existing == null) throw new ResourceChangedException("准备删除的资源已不存在。");
            resulting.Remove(id);
            operations.Add(new JournalChange { Kind = request.Kind, Id = request.Id, HadOriginal = true, Delete = true, OldFingerprint = existing.Fingerprint });
        }

        // Rebuilds the file list the library would have after commit: files of untouched resources
        // stay, then each saved resource adds its resource.json, leftover files neither the old
        // nor the new resource declares as representations, and its representation files.
        var resultingMetadata = before.FilePaths.Where(path => { var f = ResourceLayout.ParseFilePath(path); return !seen.Contains(f.Kind + "/" + f.Id); }).ToList();
        var resultingHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Assets of untouched resources keep their current on-disk hashes; missing files are left
        // out.
        foreach (var record in before.Resources.Where(record => !seen.Contains(Identity(record.Resource))))
            foreach (var asset in record.Assets.Values)
                if (asset.ActualHash != null) resultingHashes[ResourceLayout.RepresentationPath(record.Key.Kind, record.Key.Id, asset.Host)] = asset.ActualHash;
        foreach (var request in saveList)
        {
            byId.TryGetValue(Identity(request.Resource), out var previous);
            resultingMetadata.Add(ResourceLayout.MetadataPath(request.Resource.Kind, request.Resource.Id));
            if (previous != null)
                foreach (var path in before.FilePaths.Where(path =>
                {
                    var f = ResourceLayout.ParseFilePath(path);
                    return f.Kind == previous.Key.Kind && f.Id == previous.Key.Id && !f.IsMetadata && !previous.Resource.Representations.ContainsKey(f.Host) && !request.Resource.Representations.ContainsKey(f.Host);
                })) resultingMetadata.Add(path);
            foreach (var representation in requestedRepresentationHashes[Identity(request.Resource)])
            {
                var updatedPath = ResourceLayout.RepresentationPath(request.Resource.Kind, request.Resource.Id, representation.Key);
                resultingMetadata.Add(updatedPath);
                // Source files are hashed again here to describe the content that staging will
                // copy.
                resultingHashes[updatedPath] = FileHash(representation.Value);
            }
        }
        // Whole-library validation of the post-commit state runs before anything is written.
        ResourceCatalogValidator.Validate(resulting.Values, resultingMetadata, resultingHashes);
        // No-op path: returns the existing records without a transaction. byId has every saved
        // identity here, because a save without an existing record always produces an operation.
        if (operations.Count == 0 && baseline == null)
            return new ResourceSaveResult(saveList.Select(r => byId[Identity(r.Resource)]).ToList(), RefreshPresentation(root, before));

        // The baseline snapshot is staged before the transaction folder exists; activation happens
        // only after commit.
        if (baseline != null) CloudLibraryBaselineStore.Stage(root, baseline.Snapshot);
        // Transaction ids are 32 hex digits without separators and name the folder under
        // .soldator/transactions.
        var transactionId = Guid.NewGuid().ToString("N");
        var transaction = InternalPath(root, "transactions", transactionId);
        Directory.CreateDirectory(StorageFilePath.ForIo(transaction));
        var journal = new ResourceJournal { Id = transactionId, Changes = operations, BaselineId = baseline?.Snapshot.Manifest.PublishId, LibraryId = baseline?.Snapshot.Manifest.LibraryId };
        try
        {
            // Resource bytes are staged first. The live filesystem is untouched
            // until both the staged resulting set and the current resulting set
            // have passed provider-independent validation.
            foreach (var request in saveList.Where(r => operations.Any(o => o.Kind == r.Resource.Kind && o.Id == r.Resource.Id)))
            {
                var stage = TransactionAssetPath(root, transactionId, "staged", request.Resource.Kind, request.Resource.Id);
                Directory.CreateDirectory(StorageFilePath.ForIo(stage));
                // Raw downloaded bytes when given, otherwise freshly serialized JSON.
                WriteDurable(Path.Combine(stage, "resource.json"), request.MetadataBytes ?? Utf8.GetBytes(ResourceJson.Serialize(request.Resource)));
                var stagedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var representation in requestedRepresentationHashes[Identity(request.Resource)])
                {
                    var target = Path.Combine(stage, ResourceHosts.FileName(representation.Key));
                    CopyDurable(representation.Value, target);
                    stagedHashes.Add(representation.Key, FileHash(target));
                }
                var expectedFingerprint = operations.Single(o => o.Kind == request.Resource.Kind && o.Id == request.Resource.Id).NewFingerprint!;
                // The staged copies are fingerprinted again, so a source file edited between
                // hashing and copying is caught before anything live moves.
                if (Fingerprint(request.Resource, stagedHashes) != expectedFingerprint) throw new ResourceChangedException("暂存期间宿主资产已变化，请重新读取后保存。");
            }

            // A second full read must match the first in file list, record count, and each
            // record's metadata hash and fingerprint; any difference means another program edited
            // the library while staging, and the save stops before touching live folders.
            var rechecked = ReadUnlocked(sourceId, root);
            if (rechecked.StructuralErrors.Count != 0 ||
                !before.FilePaths.OrderBy(static p => p, StringComparer.Ordinal).SequenceEqual(rechecked.FilePaths.OrderBy(static p => p, StringComparer.Ordinal)) ||
                before.Resources.Count != rechecked.Resources.Count ||
                before.Resources.Any(existing => !rechecked.Resources.Any(record =>
                    record.Key.Equals(existing.Key) && record.MetadataHash == existing.MetadataHash && record.Fingerprint == existing.Fingerprint)))
                throw new ResourceChangedException("准备提交时资料被其他程序修改，请重新读取后保存。");

            // The journal is the rollback record: without it a failure leaves only staged files,
            // which Recover skips; once written, both the catch block and the next Recover roll
            // back from it.
            WriteJournal(root, journal);
            _commitCheckpoint?.Invoke("prepared");
            // Per change the live folder moves to backup, then the staged folder moves into place;
            // a delete stops after the backup. A checkpoint is reported after each move.
            foreach (var operation in operations)
            {
                var live = AssetPath(root, operation.Kind, operation.Id);
                var backup = TransactionAssetPath(root, transactionId, "backup", operation.Kind, operation.Id);
                if (operation.HadOriginal)
                {
                    Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(backup)!));
                    EnsureNoReparsePoint(live, root);
                    StorageFilePath.MoveDirectory(live, backup);
                }
                _commitCheckpoint?.Invoke("backed-up:" + operation.Id);
                if (!operation.Delete)
                {
                    Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(live)!));
                    StorageFilePath.MoveDirectory(
                        TransactionAssetPath(root, transactionId, "staged", operation.Kind, operation.Id),
                        live);
                }
                _commitCheckpoint?.Invoke("installed:" + operation.Id);
            }
            // Marking committed is the point after which failures are no longer rolled back.
            journal.State = "committed";
            WriteJournal(root, journal);
        }
        catch (Exception primary)
        {
            // Rollback runs only if the journal was written; if rollback also fails, both
            // exceptions are wrapped and the message names the transaction folder to keep for
            // manual repair.
            if (File.Exists(StorageFilePath.ForIo(Path.Combine(transaction, "journal.json"))))
            {
                try { Rollback(root, journal); }
                catch (Exception rollback)
                {
                    throw new ResourceContractException("资料保存失败且尚未完全恢复，请保留恢复目录：" + transaction + "。", new AggregateException(primary, rollback));
                }
            }
            throw;
        }

        _commitCheckpoint?.Invoke("committed");
        // A failure here leaves a committed journal behind, whose baseline Recover activates at
        // the next open.
        if (journal.BaselineId != null) CloudLibraryBaselineStore.Activate(root, journal.LibraryId!, journal.BaselineId);
        TryArchiveTransaction(root, transactionId);
        // Results come from a fresh read, so their fingerprints reflect what is now on disk.
        var updated = ReadUnlocked(sourceId, root);
        var presentationWarnings = RefreshPresentation(root, updated);
        var results = saveList.Select(r => updated.Resources.Single(x => Identity(x.Resource) == Identity(r.Resource))).ToList();
        foreach (var result in results) result.PresentationWarnings.AddRange(presentationWarnings);
        return new ResourceSaveResult(results, presentationWarnings);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file, 64 characters, the same format IsHash accepts; the file
    /// is opened read-only with read sharing.
    /// </summary>
    public static string FileHash(string path)
    {
        using var stream = new FileStream(StorageFilePath.ForIo(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(stream).Select(static b => b.ToString("x2")));
    }

    /// <summary>
    /// Live folder of one resource, kept inside the source root by ContainedPath.
    /// </summary>
    public static string AssetPath(string root, string kind, string id) => ContainedPath(root, ResourceLayout.DirectoryPath(kind, id));

    /// <summary>
    /// Undoes changes in reverse order. With a backup present, any installed folder is first moved
    /// to failed, after proving it is this transaction's, then the backup is moved back. Without a
    /// backup, a new resource's installed folder moves to failed, and an original with neither live
    /// folder nor backup throws. Other combinations mean the change was never reached and need
    /// nothing.
    /// </summary>
    private static void Rollback(string root, ResourceJournal journal)
    {
        ValidateJournal(journal, journal.Id);
        foreach (var operation in journal.Changes.AsEnumerable().Reverse())
        {
            var live = AssetPath(root, operation.Kind, operation.Id);
            var backup = TransactionAssetPath(root, journal.Id, "backup", operation.Kind, operation.Id);
            if (Directory.Exists(StorageFilePath.ForIo(backup)))
            {
                if (Directory.Exists(StorageFilePath.ForIo(live)))
                    MoveInstalledToRecovery(root, journal, operation, live);
                Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(live)!));
                EnsureNoReparsePoint(backup, root);
                StorageFilePath.MoveDirectory(backup, live);
            }
            else if (!operation.HadOriginal && Directory.Exists(StorageFilePath.ForIo(live)))
            {
                MoveInstalledToRecovery(root, journal, operation, live);
            }
            else if (operation.HadOriginal && !Directory.Exists(StorageFilePath.ForIo(live)))
                throw new ResourceContractException("原资料与备份均缺失，不能自动恢复：" + live);
        }
        // The journal is marked rolledBack before archiving, so if archiving fails the next
        // Recover only archives it and does not repeat the rollback.
        journal.State = "rolledBack";
        WriteJournal(root, journal);
        TryArchiveTransaction(root, journal.Id);
    }

    /// <summary>
    /// I/O and access failures while archiving are swallowed; the folder then stays in transactions
    /// and Recover retries archiving at a later open.
    /// </summary>
    private static void TryArchiveTransaction(string root, string transactionId)
    {
        try { ArchiveTransaction(root, transactionId); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Recomputes the fingerprint of the live folder and requires it to equal NewFingerprint. A
    /// delete never installs a folder, so for a delete, or on a mismatch, the folder belongs to
    /// someone else and rollback stops rather than move it.
    /// </summary>
    private static void MoveInstalledToRecovery(string root, ResourceJournal journal, JournalChange operation, string live)
    {
        EnsureNoReparsePoint(live, root);
        var metadataPath = Path.Combine(live, "resource.json");
        var resource = ResourceJson.Parse(Utf8.GetString(ReadMetadataBytes(metadataPath)), operation.Kind, operation.Id);
        var hashes = resource.Representations.ToDictionary(static pair => pair.Key, pair =>
        {
            var file = Path.Combine(live, pair.Value.FileName);
            return File.Exists(StorageFilePath.ForIo(file)) ? FileHash(file) : null;
        });
        if (operation.Delete || Fingerprint(resource, hashes) != operation.NewFingerprint)
            throw new ResourceChangedException("恢复期间发现其他程序修改，请保留事务目录并人工核实：" + live);
        // Displaced folders go to the transaction's failed area, so they are archived with it
        // rather than discarded.
        var failed = TransactionAssetPath(root, journal.Id, "failed", operation.Kind, operation.Id);
        Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(failed)!));
        StorageFilePath.MoveDirectory(live, failed);
    }

    /// <summary>
    /// Moves the whole transaction folder, with its backup and failed areas, to
    /// .soldator/recovery/&lt;id&gt;; a missing transaction folder is a no-op.
    /// </summary>
    private static void ArchiveTransaction(string root, string transactionId)
    {
        var transaction = InternalPath(root, "transactions", transactionId);
        if (!Directory.Exists(StorageFilePath.ForIo(transaction))) return;
        var archive = InternalPath(root, "recovery", transactionId);
        Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(archive)!));
        EnsureNoReparsePoint(transaction, root);
        EnsureNoReparsePoint(Path.GetDirectoryName(archive)!, root);
        StorageFilePath.MoveDirectory(transaction, archive);
    }

    /// <summary>
    /// Serializes the validated journal into journal.json.tmp, flushes it to disk, then swaps it in
    /// with File.Replace, or File.Move on the first write, so journal.json itself is never written
    /// in place.
    /// </summary>
    private static void WriteJournal(string root, ResourceJournal journal)
    {
        ValidateJournal(journal, journal.Id);
        var path = Path.Combine(InternalPath(root, "transactions", journal.Id), "journal.json");
        var temporary = path + ".tmp";
        WriteDurable(temporary, Utf8.GetBytes(System.Text.Json.JsonSerializer.Serialize(journal, JournalOptions)));
        if (File.Exists(StorageFilePath.ForIo(path))) File.Replace(StorageFilePath.ForIo(temporary), StorageFilePath.ForIo(path), null);
        else File.Move(StorageFilePath.ForIo(temporary), StorageFilePath.ForIo(path));
    }

    private static readonly JsonSerializerOptions JournalOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Strict UTF-8 without BOM: invalid bytes throw DecoderFallbackException, which IsReadFailure
    /// treats as a read error.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Requires version 1, a valid id equal to the directory name, and at least one change unless a
    /// baseline is recorded; a baseline needs a valid id plus a library id. Each change must be
    /// unique by kind and id, a delete must have had an original, non-deletes need a hex
    /// NewFingerprint and originals a hex OldFingerprint.
    /// </summary>
    private static void ValidateJournal(ResourceJournal journal, string directoryId)
    {
        if (journal.Version != 1 || journal.Id != directoryId || !ResourceLayout.IsValidId(journal.Id) || journal.Changes == null ||
            (journal.Changes.Count == 0 && journal.BaselineId == null) ||
            (journal.BaselineId != null && (!ResourceLayout.IsValidId(journal.BaselineId) || string.IsNullOrWhiteSpace(journal.LibraryId))))
            throw new ResourceContractException("资源事务记录无效。");
        var seen = new HashSet<string>();
        foreach (var change in journal.Changes)
        {
            var identity = ResourceLayout.DirectoryPath(change.Kind, change.Id);
            if (!seen.Add(identity) || (change.Delete && !change.HadOriginal))
                throw new ResourceContractException("资源事务包含无效操作。");
            if (!change.Delete && !IsHash(change.NewFingerprint) || (change.HadOriginal && !IsHash(change.OldFingerprint)))
                throw new ResourceContractException("资源事务摘要无效。");
        }
    }

    /// <summary>
    /// Presence must match: an expectation for a missing record, or none for an existing record,
    /// throws; otherwise the strings must match exactly. Saving a new resource with a null
    /// expectation succeeds only if nothing with that kind/id exists.
    /// </summary>
    private static void CheckExpected(ResourceRecord? current, string? expected, string label)
    {
        if ((current == null) != (expected == null) || (current != null && current.Fingerprint != expected))
            throw new ResourceChangedException("资源 " + label + " 已被其他窗口修改或已存在，请重新读取。");
    }
    /// <summary>
    /// Exactly 64 lowercase hex characters; null or uppercase digests fail.
    /// </summary>
    private static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// The exception types treated as unreadable data rather than programming errors in reads,
    /// recovery and baseline activation.
    /// </summary>
    private static bool IsReadFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ResourceContractException or DecoderFallbackException or System.Text.Json.JsonException;
    /// <summary>
    /// kind/id key used throughout batch bookkeeping; deletes and parsed file paths are turned into
    /// the same form.
    /// </summary>
    private static string Identity(LibraryResource resource) => resource.Kind + "/" + resource.Id;

    private static string Fingerprint(LibraryResource resource, IReadOnlyDictionary<string, string?> hashes) =>
        ResourceRecord.CalculateFingerprint(resource, hashes);

    /// <summary>
    /// Names starting with ~$ and files ending in .tmp, .bak or .sv$ in any case are ignored by
    /// reads.
    /// </summary>
    private static bool IsTransient(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith("~$", StringComparison.Ordinal) || new[] { ".tmp", ".bak", ".sv$" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Areas are limited to staged, backup and failed; the result is
    /// .soldator/transactions/&lt;id&gt;/&lt;area&gt;/&lt;kind folder&gt;/&lt;resource id&gt;.
    /// </summary>
    private static string TransactionAssetPath(string root, string transactionId, string area, string kind, string id)
    {
        if (!ResourceLayout.IsValidId(transactionId) || !new[] { "staged", "backup", "failed" }.Contains(area))
            throw new ResourceContractException("资源事务路径无效。");
        return InternalPath(root, "transactions", transactionId, area, ResourceLayout.Root(kind), id);
    }

    private static string InternalPath(string root, params string[] segments) =>
        ContainedPath(root, MetadataDirectoryName + (segments.Length == 0 ? string.Empty : "/" + string.Join("/", segments)));

    /// <summary>
    /// Joins a slash-separated relative path to the root, normalizes it, and requires the result to
    /// start with the root plus a separator, compared case-insensitively. A relative path climbing
    /// out with .. or an absolute path elsewhere throws.
    /// </summary>
    private static string ContainedPath(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, relative.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new ResourceContractException("资源路径越过来源目录。");
        return full;
    }

    /// <summary>
    /// First confirms the path lies under root, then walks from the path upward to, but not
    /// including, the root, failing if any existing element has the reparse-point attribute, such
    /// as a symbolic link or junction. Elements that do not exist yet are skipped.
    /// </summary>
    private static void EnsureNoReparsePoint(string path, string root)
    {
        var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(path);
        if (full != rootPath) ContainedPath(root, full.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar));
        while (!string.Equals(full, rootPath, StringComparison.OrdinalIgnoreCase))
        {
            var storage = StorageFilePath.ForIo(full);
            if ((File.Exists(storage) || Directory.Exists(storage)) && (File.GetAttributes(storage) & FileAttributes.ReparsePoint) != 0)
                throw new ResourceContractException("资源或恢复路径不能经过符号链接或目录联接：" + full);
            full = Path.GetDirectoryName(full) ?? throw new ResourceContractException("资源路径无效。");
        }
    }

    private static byte[] ReadMetadataBytes(string path)
    {
        using var stream = new FileStream(StorageFilePath.ForIo(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 1 MiB limit is checked on the reported length and again while reading, so a file
        // that grows during the read is still capped.
        if (stream.Length > 1048576) throw new ResourceContractException("资源 JSON 超过 1 MiB。");
        using var output = new MemoryStream();
        var buffer = new byte[8192]; int bytes;
        while ((bytes = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            if (output.Length + bytes > 1048576) throw new ResourceContractException("资源 JSON 超过 1 MiB。");
            output.Write(buffer, 0, bytes);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Creates or truncates the file and flushes it through to disk with Flush(true) before
    /// returning.
    /// </summary>
    private static void WriteDurable(string path, byte[] bytes)
    {
        using var stream = new FileStream(StorageFilePath.ForIo(path), FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    private static void CopyDurable(string source, string target)
    {
        using var read = new FileStream(StorageFilePath.ForIo(source), FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew makes the copy fail if the target already exists; the copy is flushed to disk.
        using var write = new FileStream(StorageFilePath.ForIo(target), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        read.CopyTo(write);
        write.Flush(true);
    }

    public static bool IsDirectoryShortcut(string kind, string path) =>
        ResourceNoteFiles.Supports(kind) && string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase);
    public static bool IsPresentationMetadataFile(string path) => ResourceDirectoryShortcuts.IsMetadataFile(path);
    public static bool IsManagedDirectoryShortcut(string root, string kind, string path) => ResourceDirectoryShortcuts.IsManagedFile(root, kind, path);
    /// <summary>
    /// Skips all updates when the catalog has structural errors. Otherwise writes a note for each
    /// valid, intact resource of a kind with note support, leaves helper files of invalid ones in
    /// place with a warning, and finally refreshes directory shortcuts for the whole source.
    /// </summary>
    private static List<string> RefreshPresentation(string root, ResourceCatalog catalog)
    {
        var warnings = new List<string>();
        if (catalog.StructuralErrors.Count != 0)
        {
            warnings.Add("来源含无法读取的文件，名称快捷方式和摘要未更新：" + root);
            return warnings;
        }
        foreach (var record in catalog.Resources)
        {
            if (!ResourceNoteFiles.Supports(record.Key.Kind)) continue;
            if (!record.IsBusinessValid || !record.AreAssetsIntact)
                warnings.Add("资料无效，保留原辅助文件：" + record.MetadataPath);
            else ResourceNoteFiles.WriteNote(record, catalog, warnings);
        }
        ResourceDirectoryShortcuts.Refresh(root, catalog, warnings);
        return warnings;
    }

    /// <summary>
    /// Joins the tree hash of each kind folder, with notes and top-level shortcuts excluded, and
    /// the hash of .soldator/baseline.json or the word missing, then hashes the result. An absent
    /// kind folder adds an empty segment because TreeHash returns null.
    /// </summary>
    private static string RestoreFingerprint(string root)
    {
        var folders = ResourceLayout.Kinds.Select(kind => TreeHash(ContainedPath(root, ResourceLayout.Root(kind)), kind));
        var registration = ResourceStorageFiles.PathUnder(root, MetadataDirectoryName + "/baseline.json");
        return ResourceJson.Sha256(Utf8.GetBytes(string.Join(":", folders) + ":" + (File.Exists(StorageFilePath.ForIo(registration)) ? FileHash(registration) : "missing")));
    }

    /// <summary>
    /// Checks the three roots and the snapshot, then verifies the candidate library file by file
    /// against the manifest before copying anything. Each kind folder is then staged under a reset
    /// transaction, the old folders and internal files are copied to a recovery copy under
    /// recoveryRoot, staged folders are swapped into place under reset.json, and the restored
    /// baseline is activated.
    /// </summary>
    private string RestoreUnlocked(
        string sourceId,
        string root,
        string candidateRoot,
        string recoveryRoot,
        CloudLibraryBaselineSnapshot snapshot,
        string expectedFingerprint)
    {
        _validateRoot(root);
        _validateRoot(candidateRoot);
        _validateRoot(recoveryRoot);
        ValidateConversionTarget(root, candidateRoot);
        ValidateConversionTarget(root, recoveryRoot);
        PhysicalLibraryPath.RejectLinkedAncestors(root);
        PhysicalLibraryPath.RejectLinkedAncestors(candidateRoot);
        PhysicalLibraryPath.RejectLinkedAncestors(recoveryRoot);
        CloudLibraryBaselineStore.Validate(snapshot);
        if (snapshot.Manifest.LibraryId != sourceId) throw new ResourceContractException("恢复资料与来源身份不一致。");
        CloudLibraryBaselineStore.CheckRestoreVersion(root, snapshot.Manifest);
        // First fingerprint check: the local library must still be what the caller captured before
        // downloading.
        if (RestoreFingerprint(root) != expectedFingerprint) throw new ResourceChangedException("下载期间本机资料已变化，请重新读取后再安全恢复。");
        var candidate = ReadUnlocked(sourceId, candidateRoot);
        if (!candidate.IsValid) throw new ResourceContractException("恢复候选库无效：" + string.Join("；", candidate.Errors));
        // The manifest list is compared in its own order against the candidate's ordinal-sorted
        // list, so the manifest has to be sorted ordinally as well.
        if (!candidate.FilePaths.OrderBy(static p => p, StringComparer.Ordinal).ToList().SequenceEqual(snapshot.Manifest.Files.Select(static f => f.Path)))
            throw new ResourceContractException("恢复候选文件集合不一致。");
        foreach (var entry in snapshot.Manifest.Files)
        {
            var candidatePath = ResourceStorageFiles.PathUnder(candidateRoot, entry.Path);
            // Each manifest entry must match the candidate file in both size and SHA-256.
            if (new FileInfo(StorageFilePath.ForIo(candidatePath)).Length != entry.Size || FileHash(candidatePath) != entry.Sha256)
                throw new ResourceChangedException("恢复候选文件已变化：" + entry.Path);
        }

        var id = Guid.NewGuid().ToString("N");
        var transaction = InternalPath(root, "transactions", id);
        // Recovery copy named yyyyMMdd-HHmmss in UTC, a dash and the transaction id, so repeated
        // restores never share a folder.
        var previous = ResourceStorageFiles.PathUnder(recoveryRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + id);
        Directory.CreateDirectory(StorageFilePath.ForIo(transaction));
        Directory.CreateDirectory(StorageFilePath.ForIo(previous));
        var journal = new ResetJournal { Id = id, LibraryId = sourceId, BaselineId = snapshot.Manifest.PublishId, PreviousCopyPath = previous };
        // For each kind: hash the old and candidate trees, copy the old tree into the recovery
        // copy, and copy the candidate into staged, or create an empty staged folder when the
        // candidate lacks it.
        foreach (var kind in ResourceLayout.Kinds)
        {
            var relative = ResourceLayout.Root(kind);
            var live = ContainedPath(root, relative);
            var staging = ContainedPath(candidateRoot, relative);
            var oldHash = TreeHash(live);
            var newHash = TreeHash(staging);
            if (oldHash != null) CopyTree(live, ResourceStorageFiles.PathUnder(previous, relative));
            var stage = ResetFolderPath(root, id, "staged", kind);
            if (newHash == null) Directory.CreateDirectory(StorageFilePath.ForIo(stage));
            else CopyTree(staging, stage);
            // An absent candidate folder takes the hash of the empty staged folder, so the
            // comparison below passes.
            if (newHash == null) newHash = TreeHash(stage);
            // Both copies must hash the same as their sources; a mismatch means files changed
            // while copying.
            if (TreeHash(stage) != newHash || (oldHash != null && TreeHash(ResourceStorageFiles.PathUnder(previous, relative)) != oldHash))
                throw new ResourceChangedException("安全恢复暂存期间资料发生变化。");
            if (ResourceNoteFiles.Supports(kind))
                foreach (var shortcut in Directory.EnumerateFiles(StorageFilePath.ForIo(stage)).Where(path => IsDirectoryShortcut(kind, path)))
                    File.Delete(shortcut);
            newHash = TreeHash(stage);
            journal.Folders.Add(new ResetFolder { Kind = kind, OldHash = oldHash, NewHash = newHash! });
        }

        // Internal files such as baseline.json are copied into the recovery copy too.
        CopyRegistration(root, previous);
        // Second fingerprint check, after the copies, so edits made during the backup are caught
        // before anything live moves.
        if (RestoreFingerprint(root) != expectedFingerprint)
            throw new ResourceChangedException("备份期间本机资料已变化，已保留备份，请重新读取后再恢复。");
        CloudLibraryBaselineStore.StageForRestore(root, snapshot);
        try
        {
            // From here reset.json exists, so failures are rolled back: the catch calls
            // RollbackReset, and an interrupted process is rolled back by RecoverResets at the
            // next open.
            WriteResetJournal(root, journal);
            _commitCheckpoint?.Invoke("restore-prepared");
            foreach (var folder in journal.Folders)
            {
                var live = ContainedPath(root, ResourceLayout.Root(folder.Kind));
                // An existing live folder must still hash to OldHash before it is moved to backup;
                // a kind that had no folder must still have neither folder nor file at that path.
                if (folder.OldHash != null)
                {
                    var backup = ResetFolderPath(root, id, "backup", folder.Kind);
                    Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(backup)!));
                    if (TreeHash(live) != folder.OldHash) throw new ResourceChangedException("安全恢复提交前资料已变化。");
                    StorageFilePath.MoveDirectory(live, backup);
                }
                else if (Directory.Exists(StorageFilePath.ForIo(live)) || File.Exists(StorageFilePath.ForIo(live)))
                    throw new ResourceChangedException("安全恢复提交前目录已变化。");
                StorageFilePath.MoveDirectory(ResetFolderPath(root, id, "staged", folder.Kind), live);
                _commitCheckpoint?.Invoke("restore-installed:" + folder.Kind);
            }
            journal.State = "committed";
            WriteResetJournal(root, journal);
        }
        catch (Exception primary)
        {
            if (File.Exists(StorageFilePath.ForIo(Path.Combine(transaction, "reset.json"))))
            {
                try { RollbackReset(root, journal); }
                catch (Exception rollback)
                {
                    throw new ResourceContractException("安全恢复尚未完全回退，请保留事务与旧资料备份：" + previous, new AggregateException(primary, rollback));
                }
            }
            throw;
        }

        _commitCheckpoint?.Invoke("restore-committed");
        // Other pending save transactions are archived and the restored baseline activated only
        // after the swap is committed.
        FinishReset(root, journal);
        return previous;
    }

    /// <summary>
    /// Copies everything in .soldator into previous/.soldator except the transactions folder and
    /// files ending in .lock; a directory with that ending is still copied.
    /// </summary>
    private static void CopyRegistration(string root, string previous)
    {
        foreach (var path in StorageFilePath.Entries(InternalPath(root)).OrderBy(static path => path, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(path);
            if (name.Equals("transactions", StringComparison.OrdinalIgnoreCase) || (!Directory.Exists(StorageFilePath.ForIo(path)) && name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))) continue;
            var target = ResourceStorageFiles.PathUnder(previous, MetadataDirectoryName + "/" + name);
            if (Directory.Exists(StorageFilePath.ForIo(path))) CopyTree(path, target);
            else { PhysicalLibraryPath.RejectLinkedAncestors(path); Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(target)!)); CopyDurable(path, target); }
        }
    }

    /// <summary>
    /// Lazy depth-first enumeration of all entries below root, with each directory's entries sorted
    /// ordinally. Linked ancestors are rejected for every entry, and more than 100000 entries
    /// throws; both checks fire while the caller iterates.
    /// </summary>
    private static IEnumerable<string> TreeEntries(string root)
    {
        PhysicalLibraryPath.RejectLinkedAncestors(root);
        var pending = new Stack<string>();
        pending.Push(root);
        var count = 0;
        while (pending.Count != 0)
            foreach (var entry in StorageFilePath.Entries(pending.Pop()).OrderBy(static p => p, StringComparer.Ordinal))
            {
                PhysicalLibraryPath.RejectLinkedAncestors(entry);
                if (++count > 100_000) throw new ResourceContractException("公共库目录超过 100000 项，暂不能安全恢复。");
                yield return entry;
                if (Directory.Exists(StorageFilePath.ForIo(entry))) pending.Push(entry);
            }
    }

    /// <summary>
    /// Returns null for a missing folder and throws if the path is a file. Otherwise serializes the
    /// ordinal-sorted pairs of relative path and file hash, with the word directory for folders, to
    /// JSON and hashes it, so renames, content changes and empty folders all change the result.
    /// </summary>
    private static string? TreeHash(string root, string? noteKind = null)
    {
        if (File.Exists(StorageFilePath.ForIo(root))) throw new ResourceContractException("资源根目录指向文件：" + root);
        if (!Directory.Exists(StorageFilePath.ForIo(root))) return null;
        var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = rootPath + Path.DirectorySeparatorChar;
        var entries = TreeEntries(root)
            .Where(path =>
            {
                // With noteKind set, top-level directory shortcuts and recognized notes directly
                // inside a resource folder are left out, so presentation files do not change
                // RestoreFingerprint.
                if (noteKind == null || Directory.Exists(StorageFilePath.ForIo(path))) return true;
                var relativeParts = path[prefix.Length..].Split(Path.DirectorySeparatorChar);
                if (relativeParts.Length == 1 && IsDirectoryShortcut(noteKind, path)) return false;
                return relativeParts.Length != 2 || !ResourceLayout.IsValidId(relativeParts[0]) ||
                       !ResourceNoteFiles.IsRecognizedNote(path, noteKind, relativeParts[0]);
            })
            .Select(path => new { Path = path[prefix.Length..].Replace(Path.DirectorySeparatorChar, '/'), Hash = Directory.Exists(StorageFilePath.ForIo(path)) ? "directory" : FileHash(path) })
            .OrderBy(static e => e.Path, StringComparer.Ordinal);
        return ResourceJson.Sha256(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(entries.ToArray()));
    }

    /// <summary>
    /// The target must not exist yet; folders are recreated and files copied durably under the same
    /// relative layout.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        if (Directory.Exists(StorageFilePath.ForIo(target)) || File.Exists(StorageFilePath.ForIo(target))) throw new ResourceContractException("备份或暂存目录已存在。");
        PhysicalLibraryPath.RejectLinkedAncestors(source);
        PhysicalLibraryPath.RejectLinkedAncestors(target);
        Directory.CreateDirectory(StorageFilePath.ForIo(target));
        var sourcePrefix = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var path in TreeEntries(source))
        {
            var destination = ResourceStorageFiles.PathUnder(target, path[sourcePrefix.Length..]);
            if (Directory.Exists(StorageFilePath.ForIo(path))) Directory.CreateDirectory(StorageFilePath.ForIo(destination));
            else { Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(destination)!)); CopyDurable(path, destination); }
        }
    }

    /// <summary>
    /// Handles transaction folders containing reset.json: prepared ones are rolled back,
    /// rolled-back ones archived, committed ones finished. A finish failing with a read-type error
    /// becomes a warning naming the recovery copy instead of failing the open.
    /// </summary>
    private void RecoverResets(string root, List<string> warnings)
    {
        var transactions = InternalPath(root, "transactions");
        if (!Directory.Exists(StorageFilePath.ForIo(transactions))) return;
        foreach (var directory in StorageFilePath.Directories(transactions).ToList())
        {
            PhysicalLibraryPath.RejectLinkedAncestors(directory);
            var journalPath = ResourceStorageFiles.PathUnder(directory, "reset.json");
            if (!File.Exists(StorageFilePath.ForIo(journalPath))) continue;
            // reset.json is read with a 64 KiB limit.
            var journal = System.Text.Json.JsonSerializer.Deserialize<ResetJournal>(ResourceStorageFiles.ReadBounded(journalPath, 65_536), JournalOptions) ??
                throw new ResourceContractException("安全恢复事务为空。");
            ValidateResetJournal(journal, Path.GetFileName(directory));
            if (journal.State == "prepared") RollbackReset(root, journal);
            else if (journal.State == "rolledBack") TryArchiveTransaction(root, journal.Id);
            else
            {
                try { FinishReset(root, journal); }
                catch (Exception ex) when (IsReadFailure(ex))
                {
                    warnings.Add("新资料已提交，同步登记尚待修复；旧资料与事务保留：" + journal.PreviousCopyPath + "。" + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Every other transaction folder with a journal.json is archived first; a still-prepared one
    /// throws, so the restore is not registered over a save that was never rolled back. The
    /// restored baseline is then activated and the reset transaction archived last.
    /// </summary>
    private static void FinishReset(string root, ResetJournal journal)
    {
        foreach (var directory in StorageFilePath.Directories(InternalPath(root, "transactions")).ToList())
        {
            if (Path.GetFileName(directory) == journal.Id) continue;
            var journalPath = ResourceStorageFiles.PathUnder(directory, "journal.json");
            if (!File.Exists(StorageFilePath.ForIo(journalPath))) continue;
            // Old hash recovery is intentionally stricter than the minimal
            // reset journal: if an active old change is invalid, the transaction
            // is retained and the republished/user registration is not replaced.
            var old = System.Text.Json.JsonSerializer.Deserialize<ResourceJournal>(ResourceStorageFiles.ReadBounded(journalPath, 1_048_576), JournalOptions) ??
                throw new ResourceContractException("原同步事务为空。");
            ValidateJournal(old, Path.GetFileName(directory));
            if (old.State == "prepared") throw new ResourceContractException("原资源事务尚未回退，暂不能登记恢复版本。");
            ArchiveTransaction(root, old.Id);
        }
        CloudLibraryBaselineStore.ActivateRestored(root, journal.LibraryId, journal.BaselineId);
        TryArchiveTransaction(root, journal.Id);
    }

    /// <summary>
    /// Walks folders in reverse. If a backup exists or no old folder existed, a backup must still
    /// hash to OldHash and an installed live folder must hash to NewHash before moving to failed,
    /// then the backup moves back. If the backup is missing but an old folder existed, the live
    /// folder must still be the old one, meaning it was never moved.
    /// </summary>
    private static void RollbackReset(string root, ResetJournal journal)
    {
        foreach (var folder in journal.Folders.AsEnumerable().Reverse())
        {
            var live = ContainedPath(root, ResourceLayout.Root(folder.Kind));
            var backup = ResetFolderPath(root, journal.Id, "backup", folder.Kind);
            if (Directory.Exists(StorageFilePath.ForIo(backup)) || folder.OldHash == null)
            {
                if (Directory.Exists(StorageFilePath.ForIo(backup)) && TreeHash(backup) != folder.OldHash) throw new ResourceChangedException("旧资料备份被外部程序修改，不能自动恢复：" + backup);
                if (Directory.Exists(StorageFilePath.ForIo(live)))
                {
                    if (TreeHash(live) != folder.NewHash) throw new ResourceChangedException("恢复中发现外部程序修改，请保留事务和旧资料备份并人工核实：" + live);
                    var failed = ResetFolderPath(root, journal.Id, "failed", folder.Kind);
                    Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(failed)!));
                    StorageFilePath.MoveDirectory(live, failed);
                }
                if (Directory.Exists(StorageFilePath.ForIo(backup))) StorageFilePath.MoveDirectory(backup, live);
            }
            else if (TreeHash(live) != folder.OldHash)
                throw new ResourceChangedException("原目录与备份不一致，不能自动恢复：" + live);
        }
        // Marked rolledBack before archiving, so a failed archive is retried at the next open
        // without a second rollback.
        journal.State = "rolledBack";
        WriteResetJournal(root, journal);
        TryArchiveTransaction(root, journal.Id);
    }

    /// <summary>
    /// Kind-folder path inside a reset transaction area:
    /// .soldator/transactions/&lt;id&gt;/&lt;area&gt;/&lt;kind folder&gt;.
    /// </summary>
    private static string ResetFolderPath(string root, string id, string area, string kind) =>
        ResourceStorageFiles.PathUnder(root, MetadataDirectoryName + "/transactions/" + id + "/" + area + "/" + ResourceLayout.Root(kind));

    /// <summary>
    /// Validates the journal, then writes reset.json through ResourceStorageFiles.WriteAtomic.
    /// </summary>
    private static void WriteResetJournal(string root, ResetJournal journal)
    {
        ValidateResetJournal(journal, journal.Id);
        ResourceStorageFiles.WriteAtomic(
            ResourceStorageFiles.PathUnder(root, MetadataDirectoryName + "/transactions/" + journal.Id + "/reset.json"),
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(journal, JournalOptions));
    }

    /// <summary>
    /// Stored as reset.json. PreviousCopyPath names the recovery copy under recoveryRoot and
    /// appears in warnings; Folders holds one entry per kind.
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
    /// OldHash is null when the kind had no folder before the restore; NewHash is the staged tree
    /// hash after shortcuts were removed.
    /// </summary>
    private sealed class ResetFolder
    {
        public string Kind { get; set; } = string.Empty;
        public string? OldHash { get; set; }
        public string NewHash { get; set; } = string.Empty;
    }

    /// <summary>
    /// Requires version 1, matching valid ids, a valid baseline id, a library id, a known state,
    /// hex hashes, and exactly one folder entry per kind in ResourceLayout.Kinds, compared as
    /// sorted lists.
    /// </summary>
    private static void ValidateResetJournal(ResetJournal journal, string id)
    {
        if (journal.Version != 1 || journal.Id != id || !ResourceLayout.IsValidId(id) || !ResourceLayout.IsValidId(journal.BaselineId) || string.IsNullOrWhiteSpace(journal.LibraryId) ||
            journal.State is not ("prepared" or "committed" or "rolledBack") || journal.Folders == null ||
            !journal.Folders.Select(static f => f.Kind).OrderBy(static k => k)
                .SequenceEqual(ResourceLayout.Kinds.OrderBy(static k => k)) ||
            journal.Folders.Any(f => !IsHash(f.NewHash) || (f.OldHash != null && !IsHash(f.OldHash))))
            throw new ResourceContractException("安全恢复事务记录无效。");
    }
}
