/*
 * Keeps a local working copy of a cloud library in step with a remote manifest. RefreshAsync first
 * checks that the copy still matches its stored baseline. It then downloads only the files whose
 * size or SHA-256 differ into a staging folder under the root. After a second baseline check, one
 * session save stores changed resources, removes absent ones and commits the new baseline.
 * SafeRestoreAsync downloads the whole manifest under a recovery root, validates it and hands it
 * to RestoreToPublished. InspectDownloadImpactAsync returns a fingerprint that callers can pass
 * back to SafeRestoreAsync as expectedFingerprint, so the restore fails if the copy changed after
 * the impact was shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    public sealed class CloudLibraryWorkingCopyService
    {
        private readonly ICloudLibraryFileDownloader _downloader;
        private readonly ResourceStore _resources;
        /// <summary>
        /// The encoder writes no BOM and throws on invalid bytes, so metadata that is not valid
        /// UTF-8 fails to decode instead of being silently patched with replacement characters.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// When no store is given, a default ResourceStore is created.
        /// </summary>
        public CloudLibraryWorkingCopyService(ICloudLibraryFileDownloader downloader, ResourceStore resources = null)
        { _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader)); _resources = resources ?? new ResourceStore(); }

        /// <summary>
        /// Holds the publication lease on the root for the whole refresh. It refuses to run while
        /// an unreviewed publication record exists.
        /// </summary>
        public async Task<CloudLibraryRefreshResult> RefreshAsync(string librarySpaceId, string workingCopyPath, CloudLibraryManifest remoteManifest, CloudLibraryDownloadTicketProvider ticketProvider, CancellationToken cancellationToken = default)
        {
            ManifestJson.Validate(remoteManifest, librarySpaceId);
            string root = PrepareRoot(workingCopyPath);
            using var lease = CloudLibraryPublicationService.AcquireLease(root);
            // The first pass hashes every catalog file and requires the copy to match the baseline
            // exactly, so a refresh never overwrites local edits. It returns the baseline so the
            // second pass can detect whether another operation committed in between.
            var before = await Task.Run(() => { using var source = _resources.Open(librarySpaceId, root); if (new CloudLibraryPublicationStore(source).Load(librarySpaceId) != null) throw new CloudLibraryContractException("还有待复核的上传，请先复核原上传结果，再更新此库。"); var baseline = source.LoadBaseline(librarySpaceId); var catalog = source.Read(); var files = Files(root, catalog, cancellationToken); EnsureClean(baseline, catalog, files); return (baseline, files); }, cancellationToken).ConfigureAwait(false);
            var current = before.Item2.ToDictionary(f => f.Path, StringComparer.Ordinal);
            // A remote file is downloaded only when it is absent locally or its size or hash
            // differs. For example, a local a.json of 10 bytes with hash X is skipped if the
            // manifest lists the same size and hash. A b.json that is not present locally is
            // downloaded.
            var downloads = remoteManifest.Files.Where(f => !current.TryGetValue(f.Path, out var old) || old.Size != f.Size || old.Sha256 != f.Sha256).ToList();
            // Staged files go to .soldator/downloads/<new GUID> inside the root, and the path is
            // checked to stay under the root.
            string stage = SafeInternalPath(root, ".soldator/downloads/" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            await DownloadAsync(remoteManifest, downloads, stage, ticketProvider, cancellationToken).ConfigureAwait(false);
            // Cancellation is checked after downloading and before the session save, so a
            // cancelled refresh never reaches the save that changes resources or the baseline.
            cancellationToken.ThrowIfCancellationRequested();
            // Counts local files whose path no longer appears in the remote manifest.
            int removals = before.Item2.Count(f => !remoteManifest.Files.Any(next => next.Path == f.Path));
            await Task.Run(() =>
            {
                using var session = _resources.Open(librarySpaceId, root);
                var baseline = session.LoadBaseline(librarySpaceId);
                // Both PublishIds are compared through ?., so two null baselines count as equal.
                // Any other difference means a commit happened while downloading, and the refresh
                // stops.
                if (baseline?.Manifest.PublishId != before.Item1?.Manifest.PublishId) throw new ResourceChangedException("下载期间同步基线已经变化，请重新更新。");
                var catalog = session.Read();
                // The clean check is repeated because the files could have been edited while the
                // download ran without a session.
                EnsureClean(baseline, catalog, Files(root, catalog, cancellationToken));
                var metadata = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                // Each remote metadata file takes its bytes from the stage if it was downloaded,
                // and from the baseline otherwise. With a null baseline, EnsureClean allows no
                // local files, so every remote file is downloaded and baseline.Metadata is never
                // read.
                foreach (var item in remoteManifest.Files.Where(f => ResourceLayout.ParseFilePath(f.Path).IsMetadata)) metadata.Add(item.Path, downloads.Any(f => f.Path == item.Path) ? File.ReadAllBytes(CloudLibraryPath.GetAbsolutePath(stage, item.Path)) : baseline.Metadata[item.Path]);
                // Resources are keyed as "Kind/Id", the same form used by versions and identities
                // below.
                var records = catalog.Resources.ToDictionary(r => r.Key.Kind + "/" + r.Key.Id, StringComparer.Ordinal);
                // Lists the identities that had at least one file downloaded, whether metadata or
                // a representation.
                var versions = new HashSet<string>(downloads.Select(f => ResourceLayout.ParseFilePath(f.Path)).Select(p => p.Kind + "/" + p.Id), StringComparer.Ordinal);
                var saves = new List<ResourceSaveRequest>();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            // Every remote identity is kept, but only the downloaded ones produce a save. A save
            // maps only the hosts whose representation file was downloaded to their staged path.
            // It also lists the hosts present locally but dropped remotely as removed, and this
            // list is null for a resource that is new locally.
            foreach (var item in metadata) { var parsed = ResourceLayout.ParseFilePath(item.Key); var identity = parsed.Kind + "/" + parsed.Id; identities.Add(identity); if (!versions.Contains(identity)) continue; records.TryGetValue(identity, out var record); var resource = ResourceJson.Parse(Utf8.GetString(item.Value), parsed.Kind, parsed.Id); var representations = resource.Representations.Keys.Select(host => (host, path: ResourceLayout.RepresentationPath(parsed.Kind, parsed.Id, host))).Where(a => downloads.Any(f => f.Path == a.path)).ToDictionary(a => a.host, a => CloudLibraryPath.GetAbsolutePath(stage, a.path), StringComparer.Ordinal); var removed = record == null ? null : record.Resource.Representations.Keys.Except(resource.Representations.Keys, StringComparer.Ordinal).ToList(); saves.Add(new ResourceSaveRequest(resource, record?.Fingerprint, null, item.Value, representations, removed)); }
            // Local resources with no metadata in the remote manifest are deleted, and each delete
            // carries its fingerprint.
            var deletes = catalog.Resources.Where(r => !identities.Contains(r.Key.Kind + "/" + r.Key.Id)).Select(r => new ResourceDeleteRequest(r.Key.Kind, r.Key.Id, r.Fingerprint)).ToList();
                // Saves, deletes and the new baseline, including the PublishId it replaces, go to
                // the store in one Save call.
                session.Save(saves, deletes, new CloudLibraryBaselineCommit(remoteManifest, metadata, baseline?.Manifest.PublishId));
            }, cancellationToken).ConfigureAwait(false);
            // The unchanged count is the remote file count minus the downloaded count, for example
            // 120 − 7 = 113.
            return new CloudLibraryRefreshResult { Generation = remoteManifest.Generation, DownloadedFileCount = downloads.Count, RemovedFileCount = removals, UnchangedFileCount = remoteManifest.Files.Count - downloads.Count };
        }

        /// <summary>
        /// Only reads, so it takes no lease and only validates the space ID.
        /// </summary>
        public async Task<CloudLibraryLocalChangeSet> DetectLocalChangesAsync(string librarySpaceId, string workingCopyPath, CancellationToken cancellationToken = default)
        {
            if (!CloudLibraryPath.IsValidSpaceId(librarySpaceId)) throw new CloudLibraryContractException("云端空间 ID 无效。");
            return await Task.Run(() => { using var source = _resources.Open(librarySpaceId, workingCopyPath); return ReadLocalChanges(source, librarySpaceId, cancellationToken); }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The restore fingerprint is captured before and after reading the changes. If the two
        /// differ, the reported impact may be stale, so the method throws instead of returning it.
        /// </summary>
        public async Task<(string Fingerprint, CloudLibraryLocalChangeSet Impact)> InspectDownloadImpactAsync(string librarySpaceId, string workingCopyPath, CancellationToken cancellationToken = default)
        {
            if (!CloudLibraryPath.IsValidSpaceId(librarySpaceId)) throw new CloudLibraryContractException("云端空间 ID 无效。");
            return await Task.Run(() =>
            {
                using var source = _resources.Open(librarySpaceId, workingCopyPath);
                if (new CloudLibraryPublicationStore(source).Load(librarySpaceId) != null) throw new CloudLibraryContractException("还有待复核上传，请先复核原结果再下载覆盖。");
                string fingerprint = source.CaptureRestoreFingerprint();
                var impact = ReadLocalChanges(source, librarySpaceId, cancellationToken);
                if (source.CaptureRestoreFingerprint() != fingerprint) throw new ResourceChangedException("读取影响范围期间本机资料发生变化，请重新下载并确认。");
                return (fingerprint, impact);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Requires a baseline. Changes are compared against the baseline manifest, not against the
        /// remote library.
        /// </summary>
        private static CloudLibraryLocalChangeSet ReadLocalChanges(ResourceStore.ResourceSession source, string librarySpaceId, CancellationToken cancellationToken)
        {
            var baseline = source.LoadBaseline(librarySpaceId) ?? throw new CloudLibraryContractException("请先成功更新此库，再检测本机改动。");
            var catalog = source.Read(); var actual = Files(source.RootPath, catalog, cancellationToken);
            var result = new CloudLibraryLocalChangeSet { LibrarySpaceId = librarySpaceId, BaselineGeneration = baseline.Manifest.Generation, BaselineFiles = baseline.Manifest.Files.Select(ManifestJson.CloneFile).ToList(), ValidationErrors = catalog.Errors.ToList() };
            var before = baseline.Manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal); var after = actual.ToDictionary(f => f.Path, StringComparer.Ordinal);
            // Paths from both sides are visited in ordinal order, and those with equal size and
            // hash are skipped. Kind is Added when the path is only on disk, Missing when it is
            // only in the baseline (Size and Sha256 stay null), and Modified otherwise. Name and
            // code fall back to the baseline metadata. Field diffs are made only for metadata
            // paths that exist both in the baseline and in the current catalog.
            foreach (var id in before.Keys.Union(after.Keys, StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal)) { before.TryGetValue(id, out var old); after.TryGetValue(id, out var file); if (old != null && file != null && old.Size == file.Size && old.Sha256 == file.Sha256) continue; var parsed = ResourceLayout.ParseFilePath(id); var record = catalog.Resources.FirstOrDefault(r => r.Key.Kind == parsed.Kind && r.Key.Id == parsed.Id); LibraryResource historical = null; if (baseline.Metadata.TryGetValue(ResourceLayout.MetadataPath(parsed.Kind, parsed.Id), out var bytes)) historical = ResourceJson.Parse(Utf8.GetString(bytes), parsed.Kind, parsed.Id); result.Changes.Add(new CloudLibraryLocalChange { Path = id, Kind = old == null ? CloudLibraryLocalChangeKind.Added : file == null ? CloudLibraryLocalChangeKind.Missing : CloudLibraryLocalChangeKind.Modified, Size = file?.Size, Sha256 = file?.Sha256, ResourceName = record?.Resource.Name ?? historical?.Name ?? string.Empty, ResourceCode = record?.Resource.Code ?? historical?.Code ?? string.Empty, FieldChanges = parsed.IsMetadata && historical != null && record != null ? ResourceFieldDiff.Compare(historical, record.Resource) : Array.Empty<ResourceFieldChange>() }); }
            return result;
        }

        public async Task<CloudLibraryRestoreResult> SafeRestoreAsync(string librarySpaceId, string workingCopyPath, string recoveryRootPath, CloudLibraryManifest manifest, CloudLibraryDownloadTicketProvider tickets, CancellationToken cancellationToken = default, string expectedFingerprint = null)
        {
            ManifestJson.Validate(manifest, librarySpaceId);
            string root = Path.GetFullPath(workingCopyPath), recovery = Path.GetFullPath(recoveryRootPath);
            // The working root and the recovery root are both validated, and RejectLinkedAncestors
            // checks each of them before anything is written.
            LibraryProductIsolation.ValidateLightningDirectory(root); LibraryProductIsolation.ValidateConversionTarget(root, recovery);
            PhysicalLibraryPath.RejectLinkedAncestors(root); PhysicalLibraryPath.RejectLinkedAncestors(recovery); PrepareRoot(root);
            using var lease = CloudLibraryPublicationService.AcquireLease(root); string expected;
            { using var source = _resources.Open(librarySpaceId, root); if (new CloudLibraryPublicationStore(source).Load(librarySpaceId) != null) throw new CloudLibraryContractException("还有待复核的上传，请先复核原结果，再安全恢复。"); expected = source.CaptureRestoreFingerprint(); if (expectedFingerprint != null && expected != expectedFingerprint) throw new ResourceChangedException("云端副本在确认影响范围后发生变化，下载未覆盖本机资料；请重新确认。"); }
            // The stage sits inside the recovery root and gets the same kind folders through
            // PrepareRoot.
            Directory.CreateDirectory(recovery); string stage = Path.Combine(recovery, ".staging-" + Guid.NewGuid().ToString("N")); PrepareRoot(stage);
            await DownloadAsync(manifest, manifest.Files, stage, tickets, cancellationToken).ConfigureAwait(false);
            CloudLibraryBaselineSnapshot snapshot;
            // The staged copy must form a valid catalog and hold exactly the manifest's files. Its
            // metadata bytes become the new baseline snapshot.
            using (var source = _resources.Open(librarySpaceId, stage)) { var catalog = source.Read(); if (!catalog.IsValid) throw new ResourceContractException("新副本无效：" + string.Join("；", catalog.Errors)); VerifySameFiles(manifest.Files, Files(stage, catalog, cancellationToken)); snapshot = new CloudLibraryBaselineSnapshot(manifest, manifest.Files.Where(f => ResourceLayout.ParseFilePath(f.Path).IsMetadata).ToDictionary(f => f.Path, f => File.ReadAllBytes(CloudLibraryPath.GetAbsolutePath(stage, f.Path)), StringComparer.Ordinal)); }
            cancellationToken.ThrowIfCancellationRequested();
            string previous;
            { using var source = _resources.Open(librarySpaceId, root); previous = source.RestoreToPublished(stage, recovery, snapshot, expected); }
            // PreviousCopyPath is null when no directory exists at the returned path.
            return new CloudLibraryRestoreResult { Generation = manifest.Generation, DownloadedFileCount = manifest.Files.Count, PreviousCopyPath = Directory.Exists(previous) ? previous : null };
        }

        /// <summary>
        /// Tickets are requested in batches of 200. For example, 450 files give batches at offsets
        /// 0, 200 and 400 of 200, 200 and 50 files.
        /// </summary>
        private async Task DownloadAsync(CloudLibraryManifest manifest, IReadOnlyList<CloudLibraryManifestFile> files, string stage, CloudLibraryDownloadTicketProvider provider, CancellationToken token)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            for (int offset = 0; offset < files.Count; offset += 200)
            {
                var batch = files.Skip(offset).Take(200).ToList();
                var tickets = await provider(batch, token).ConfigureAwait(false);
                // The ticket count must equal the batch size, and each ticket must match a
                // distinct file. Together these checks mean every file in the batch gets exactly
                // one ticket.
                if (tickets == null || tickets.Count != batch.Count) throw new CloudLibraryContractException("下载票据数量与请求不一致。");
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var ticket in tickets)
                {
                    var file = batch.SingleOrDefault(f => f.Path == ticket.Path);
                    if (file == null || !seen.Add(ticket.Path) || file.Size != ticket.Size || file.Sha256 != ticket.Sha256) throw new CloudLibraryContractException("下载票据与当前清单不一致。");
                    // ParseFilePath runs on the ticket path before it is resolved under the stage,
                    // and its result is discarded.
                    ResourceLayout.ParseFilePath(ticket.Path); string path = CloudLibraryPath.GetAbsolutePath(stage, ticket.Path);
                    await _downloader.DownloadAsync(ticket, path, token).ConfigureAwait(false);
                    // Size and SHA-256 are checked again on disk after each download, whatever the
                    // downloader reported.
                    if (new FileInfo(path).Length != file.Size || ResourceStore.FileHash(path) != file.Sha256) throw new CloudLibraryContractException("下载文件与清单不一致：" + file.Path);
                }
            }
        }

        /// <summary>
        /// Resolves the full path, checks it and creates the root plus one folder for each resource
        /// kind under ResourceLayout.Root.
        /// </summary>
        private static string PrepareRoot(string path)
        { string root = Path.GetFullPath(path); LibraryProductIsolation.ValidateLightningDirectory(root); Directory.CreateDirectory(root); foreach (var kind in ResourceLayout.Kinds) Directory.CreateDirectory(SafeInternalPath(root, ResourceLayout.Root(kind))); return root; }
        /// <summary>
        /// The root prefix ends with a separator, so a sibling such as "lib2" does not pass as
        /// inside "lib". The comparison ignores case.
        /// </summary>
        private static string SafeInternalPath(string root, string relative) { LibraryProductIsolation.ValidateLightningDirectory(root); string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar, full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(r, StringComparison.OrdinalIgnoreCase)) throw new CloudLibraryContractException("工作副本路径越过来源目录。"); PhysicalLibraryPath.RejectLinkedAncestors(full); return full; }
        /// <summary>
        /// Hashes each distinct catalog path in ordinal order, then checks every record's metadata
        /// and each known representation hash against the fresh hashes. A mismatch means a file
        /// changed between the catalog read and hashing.
        /// </summary>
        private static List<CloudLibraryManifestFile> Files(string root, ResourceCatalog catalog, CancellationToken token) { var files = catalog.FilePaths.Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).Select(path => { token.ThrowIfCancellationRequested(); string full = CloudLibraryPath.GetAbsolutePath(root, path); return new CloudLibraryManifestFile { Path = path, Size = new FileInfo(full).Length, Sha256 = ResourceStore.FileHash(full) }; }).ToList(); var byPath = files.ToDictionary(f => f.Path, StringComparer.Ordinal); foreach (var record in catalog.Resources) { if (!byPath.TryGetValue(ResourceLayout.MetadataPath(record.Key.Kind, record.Key.Id), out var metadata) || metadata.Sha256 != record.MetadataHash) throw new ResourceChangedException("读取期间资料被外部程序修改，请重新查看改动。"); if (record.Assets.Values.Any(asset => asset.ActualHash != null && (!byPath.TryGetValue(ResourceLayout.RepresentationPath(record.Key.Kind, record.Key.Id, asset.Host), out var file) || file.Sha256 != asset.ActualHash))) throw new ResourceChangedException("读取期间资料被外部程序修改，请重新查看改动。"); } return files; }
        /// <summary>
        /// Any baseline file that is missing or changed, any file not in the baseline, and any
        /// catalog error all count as dirty. A null baseline is treated as empty, so then any
        /// existing file makes the copy dirty.
        /// </summary>
        private static void EnsureClean(CloudLibraryBaselineSnapshot baseline, ResourceCatalog catalog, List<CloudLibraryManifestFile> actual) { var current = actual.ToDictionary(f => f.Path, StringComparer.Ordinal); var old = baseline?.Manifest.Files ?? new List<CloudLibraryManifestFile>(); var dirty = old.Where(f => !current.TryGetValue(f.Path, out var next) || next.Size != f.Size || next.Sha256 != f.Sha256).Select(f => f.Path).Concat(actual.Where(f => !old.Any(o => o.Path == f.Path)).Select(f => f.Path)).Concat(catalog.Errors).ToList(); if (dirty.Count != 0) throw new CloudLibraryWorkingCopyDirtyException(dirty); }
        /// <summary>
        /// SequenceEqual depends on order, and Files returns paths in ordinal order, so the
        /// manifest must list its files in that same order to match.
        /// </summary>
        private static void VerifySameFiles(List<CloudLibraryManifestFile> expected, List<CloudLibraryManifestFile> actual)
        { if (!expected.Select(f => (f.Path, f.Size, f.Sha256)).SequenceEqual(actual.Select(f => (f.Path, f.Size, f.Sha256)))) throw new CloudLibraryContractException("新副本的文件集合与清单不一致。"); }
    }
}
