/*
 * Runs a cloud publication of a local library folder and then brings the local library in line
 * with what the server committed. PublishAsync captures a pending plan and asks the server for its
 * status. Unless that status ends the run, it requests upload tickets, uploads each snapshot file,
 * marks the commit as attempted and commits. ReviewAsync and EndUncommittedAsync resume or close
 * an existing plan from its server status. Every public operation holds an exclusive lock file
 * under the library root for its whole run, and resource sessions are opened per step rather than
 * held across awaits. Server calls come in as delegates, so this class only checks their answers.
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
    public sealed class CloudLibraryPublicationService
    {
        /// <summary>
        /// Opens a fresh session for each step; sessions are disposed before any network await.
        /// </summary>
        private readonly ResourceStore _resources;
        /// <summary>
        /// Required collaborator with no default, unlike the store and downloader below.
        /// </summary>
        private readonly ICloudLibraryFileUploader _uploader;
        private readonly ICloudLibraryFileDownloader _downloader;

        public CloudLibraryPublicationService(
            ICloudLibraryFileUploader uploader,
            ResourceStore resources = null,
            ICloudLibraryFileDownloader downloader = null)
        {
            _uploader = uploader;
            _resources = resources ?? new ResourceStore();
            _downloader = downloader ?? new HttpCloudLibraryFileDownloader();
        }

        /// <summary>
        /// Returns null when the root folder does not exist; otherwise returns whatever the store
        /// loads for the space, which ReviewAsync and EndUncommittedAsync treat as null when no
        /// plan exists.
        /// </summary>
        public CloudLibraryPendingPublication LoadPending(string spaceId, string root)
        {
            if (!Directory.Exists(root)) return null;
            using (var session = _resources.Open(spaceId, root))
                return new CloudLibraryPublicationStore(session).Load(spaceId);
        }

        public async Task<CloudLibraryManifest> PublishAsync(
            string spaceId,
            string root,
            Func<
                CloudLibraryPublishPrepareRequest,
                CancellationToken,
                Task<CloudLibraryPublishPreparation>> prepare,
            Func<
                CloudLibraryPublishCommitRequest,
                CancellationToken,
                Task<CloudLibraryPublishCommitResult>> commit,
            Func<
                string,
                CancellationToken,
                Task<CloudLibraryPublishStatusResult>> query,
            CancellationToken token = default(CancellationToken),
            CloudLibraryPublicationExpectation expectation = null,
            Func<
                CloudLibraryManifest,
                CloudLibraryDownloadTicketProvider> publishedTickets = null)
        {
            // The lock stays held across every await below, so a second client on the same root
            // fails fast in AcquireLease instead of interleaving steps.
            using (AcquireLease(root))
            {
                // Capture runs on the thread pool. The token only prevents it from starting and
                // does not interrupt a capture already running.
                var pending = await Task.Run(
                        () =>
                        {
                            using (var session = _resources.Open(spaceId, root))
                                return new CloudLibraryPublicationStore(session)
                                    .Capture(spaceId, expectation);
                        }, token)
                    .ConfigureAwait(false);
                // Status is checked before any upload, so a plan the server already reports as
                // committed goes straight to local completion without uploading or committing
                // again.
                var status = await query(pending.PublishId, token).ConfigureAwait(false);
                ValidateStatus(status, pending.PublishId);
                if (status.Status == "committed")
                    return await CompleteAsync(
                            spaceId, root, pending, status.Result, publishedTickets, token)
                        .ConfigureAwait(false);
                // Only unknown and pending statuses continue to prepare and upload; expired and
                // conflicted stop here and leave the plan as captured.
                if (status.Status == "expired" || status.Status == "conflicted")
                    throw new ResourceContractException(
                        status.Status == "expired"
                            ? "原上传计划已过期，原快照和本机改动均已保留。请先结束此计划再准备新的上传。"
                            : "云端已经更新，原上传尚未提交；原快照和本机改动均已保留。请先处理版本差异。");
                // Plans below version 3 are refused before any prepare call, so no tickets are
                // requested for them.
                if (pending.Version < 3)
                    throw new ResourceContractException(
                        "原上传使用旧协议，请先复核并结束旧计划；原快照和本机修改均已保留。");

                // The request carries the plan's base generation and file list. The protocol and
                // schema versions are fixed at 2 regardless of the plan's own version.
                var prepared = await prepare(new CloudLibraryPublishPrepareRequest
                        {
                            LibrarySpaceId = spaceId,
                            PublishId = pending.PublishId,
                            BaseGeneration = pending.BaseManifest.Generation,
                            Files = pending.Files.Select(ManifestJson.CloneFile).ToList(),
                            Resources = pending.Resources,
                            PublicationProtocolVersion = 2,
                            ClientResourceSchemaVersion = 2,
                            ClientManifestSchemaVersion = 2
                        }, token)
                    .ConfigureAwait(false);
                // Together with the per-ticket lookup below, this makes tickets map one-to-one
                // onto plan files. For example, with plan files a and b, tickets a,a fail here on
                // the distinct count (1 ≠ 2), and tickets a,c pass here but fail below because c
                // is not in the plan.
                if (prepared.LibrarySpaceId != spaceId ||
                    prepared.PublishId != pending.PublishId ||
                    prepared.BaseGeneration != pending.BaseManifest.Generation ||
                    prepared.ExpiresAtUtc <= DateTimeOffset.UtcNow ||
                    prepared.Files == null ||
                    prepared.Files.Count != pending.Files.Count ||
                    prepared.Files.Select(t => t.Path).Distinct(StringComparer.Ordinal).Count() !=
                        prepared.Files.Count)
                    throw new CloudLibraryContractException("上传票据与原上传计划不一致或已过期。");
                foreach (var ticket in prepared.Files)
                {
                    // Each ticket must match the captured snapshot by size and SHA-256, so a
                    // server cannot redirect an upload to different content.
                    var file = pending.Files.SingleOrDefault(f => f.Path == ticket.Path);
                    if (file == null || file.Size != ticket.Size || file.Sha256 != ticket.Sha256)
                        throw new CloudLibraryContractException("上传票据与原文件快照不一致。");
                    string local;
                    // The session is used only to resolve the local upload path and is closed
                    // before the upload await.
                    using (var session = _resources.Open(spaceId, root))
                        local = new CloudLibraryPublicationStore(session)
                            .UploadPath(pending, ticket.Path);
                    await _uploader.UploadAsync(ticket, local, token).ConfigureAwait(false);
                }
                // Written before the commit request is sent, so the mark exists even if the commit
                // call throws or the process stops during it.
                using (var session = _resources.Open(spaceId, root))
                {
                    new CloudLibraryPublicationStore(session)
                        .MarkCommitAttempted(spaceId, pending.PublishId);
                }
                CloudLibraryPublishCommitResult commitResult;
                // A failed commit call does not prove the commit failed, so the status is queried
                // again before giving up.
                try
                {
                    commitResult = await commit(new CloudLibraryPublishCommitRequest
                            {
                                LibrarySpaceId = spaceId,
                                PublishId = pending.PublishId,
                                PublicationProtocolVersion = 2,
                                ClientResourceSchemaVersion = 2,
                                ClientManifestSchemaVersion = 2
                            }, token)
                        .ConfigureAwait(false);
                }
                catch (Exception commitFailure) when (!token.IsCancellationRequested)
                {
                    try
                    {
                        // If this re-query also fails, both exceptions are kept together in an
                        // AggregateException.
                        status = await query(pending.PublishId, token).ConfigureAwait(false);
                        ValidateStatus(status, pending.PublishId);
                    }
                    catch (Exception reviewFailure)
                    {
                        throw new ResourceContractException(
                            "提交结果尚未确认，原计划已保存。请先复核上传结果后再重试。",
                            new AggregateException(commitFailure, reviewFailure));
                    }
                    // Only a confirmed committed status, whose Result ValidateStatus guarantees is
                    // non-null, replaces the missing commit result.
                    if (status.Status != "committed")
                        throw new ResourceContractException(
                            "提交结果尚未确认，原计划已保存。请先复核上传结果后再重试。",
                            commitFailure);
                    commitResult = status.Result;
                }
                return await CompleteAsync(
                        spaceId, root, pending, commitResult, publishedTickets, token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null when no plan is stored. A committed status triggers local completion; any
        /// other valid status is returned without changing local state.
        /// </summary>
        public async Task<CloudLibraryPublishStatusResult> ReviewAsync(
            string spaceId,
            string root,
            Func<
                string,
                CancellationToken,
                Task<CloudLibraryPublishStatusResult>> query,
            CancellationToken token = default(CancellationToken),
            Func<
                CloudLibraryManifest,
                CloudLibraryDownloadTicketProvider> publishedTickets = null)
        {
            using (var lease = AcquireLease(root))
            {
                var pending = LoadPending(spaceId, root);
                if (pending == null) return null;
                var status = await query(pending.PublishId, token).ConfigureAwait(false);
                ValidateStatus(status, pending.PublishId);
                if (status.Status == "committed")
                    await CompleteAsync(spaceId, root, pending, status.Result, publishedTickets, token)
                        .ConfigureAwait(false);
                return status;
            }
        }

        /// <summary>
        /// The caller passes the publish id it reviewed. If the stored plan now has a different id,
        /// nothing is ended and ResourceChangedException is raised.
        /// </summary>
        public async Task<CloudLibraryPublishStatusResult> EndUncommittedAsync(
            string spaceId,
            string root,
            string expectedPublishId,
            Func<
                string,
                CancellationToken,
                Task<CloudLibraryPublishStatusResult>> query,
            CancellationToken token = default(CancellationToken),
            Func<
                CloudLibraryManifest,
                CloudLibraryDownloadTicketProvider> publishedTickets = null)
        {
            using (var lease = AcquireLease(root))
            {
                var pending = LoadPending(spaceId, root);
                if (pending?.PublishId != expectedPublishId)
                    throw new ResourceChangedException("原上传计划已经变化，请重新复核。");
                var status = await query(pending.PublishId, token).ConfigureAwait(false);
                ValidateStatus(status, pending.PublishId);
                // A plan that turns out to be committed is completed rather than ended, so a late
                // commit is never discarded.
                if (status.Status == "committed")
                {
                    await CompleteAsync(spaceId, root, pending, status.Result, publishedTickets, token)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Any other valid status (unknown, pending, expired or conflicted) is passed
                    // to the store along with the plan id.
                    using (var session = _resources.Open(spaceId, root))
                        new CloudLibraryPublicationStore(session)
                            .EndUncommitted(spaceId, pending.PublishId, status.Status);
                }
                return status;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this rejects a null result, a mismatched id, a
        /// status outside the five known values, or a mismatch between committed and a present
        /// Result. For example, pending with a Result, or committed without one, both throw.
        /// </summary>
        private static void ValidateStatus(
            CloudLibraryPublishStatusResult status,
            string id)
        {
            if (status == null || status.PublishId != id ||
                status.Status != "unknown" &&
                    status.Status != "pending" &&
                    status.Status != "committed" &&
                    status.Status != "expired" &&
                    status.Status != "conflicted" ||
                status.Status == "committed" != (status.Result != null))
                throw new CloudLibraryContractException("服务端上传复核结果无效。");
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it to release the lock.
        /// FileShare.None makes any second open fail with IOException, which is reported as a busy
        /// library.
        /// </summary>
        internal static FileStream AcquireLease(string root)
        {
            LibraryProductIsolation.ValidateLightningDirectory(root);
            var path = Path.Combine(
                Path.GetFullPath(root),
                ".soldator",
                "publication-operation.lock");
            // Linked ancestors are rejected before the directory is created, so the lock file is
            // not placed outside the real root.
            PhysicalLibraryPath.RejectLinkedAncestors(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException ex)
            {
                throw new ResourceContractException(
                    "其他客户端正在处理此库的更新、上传或恢复，请稍后再试。",
                    ex);
            }
        }

        /// <summary>
        /// Records the receipt, then gathers verified local copies of every committed file and
        /// saves metadata updates. Any failure, including cancellation, is rethrown as
        /// ResourceContractException with the inner message appended.
        /// </summary>
        private async Task<CloudLibraryManifest> CompleteAsync(
            string spaceId,
            string root,
            CloudLibraryPendingPublication pending,
            CloudLibraryPublishCommitResult result,
            Func<
                CloudLibraryManifest,
                CloudLibraryDownloadTicketProvider> publishedTickets,
            CancellationToken token)
        {
            try
            {
                CloudLibraryBaselineSnapshot originalBaseline;
                using (var session = _resources.Open(spaceId, root))
                {
                    var store = new CloudLibraryPublicationStore(session);
                    // The receipt is recorded first, so it persists even if later steps fail.
                    store.RecordReceipt(pending, result);
                    // Without a version 3 plan or a ticket provider, completion stores no new
                    // baseline and no resource updates.
                    if (pending.Version < 3 || publishedTickets == null)
                    {
                        store.Complete(pending, result, null, null);
                        return result.Manifest;
                    }
                    originalBaseline = store.ReadOriginalBaseline(pending);
                }
                // Downloaded files are placed under the publication's own result folder.
                var resultPath = Path.Combine(
                    root,
                    ".soldator",
                    "publications",
                    pending.PublishId,
                    "result");
                PhysicalLibraryPath.RejectLinkedAncestors(resultPath);
                Directory.CreateDirectory(resultPath);
                // metadata maps metadata file paths to bytes, available maps each file path to a
                // verified local copy, and missing lists the files that must be downloaded.
                var metadata = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                var available = new Dictionary<string, string>(StringComparer.Ordinal);
                var missing = new List<CloudLibraryManifestFile>();
                var original = pending.Files.ToDictionary(
                    file => file.Path,
                    StringComparer.Ordinal);
                foreach (var file in result.Manifest.Files)
                {
                    token.ThrowIfCancellationRequested();
                    var path = ResourceLayout.ParseFilePath(file.Path);
                    byte[] bytes;
                    // Metadata bytes from the original baseline are reused only when both size and
                    // hash match the committed entry.
                    if (path.IsMetadata &&
                        originalBaseline.Metadata.TryGetValue(file.Path, out bytes) &&
                        bytes.Length == file.Size &&
                        ResourceJson.Sha256(bytes) == file.Sha256)
                    {
                        metadata[file.Path] = bytes;
                        continue;
                    }
                    string candidate = null;
                    CloudLibraryManifestFile previous;
                    // Candidates are tried in order: the plan's snapshot copy (only if the plan
                    // recorded the same size and hash), the live library file, then a copy already
                    // in the result folder. Matches returns false for a null candidate, so the
                    // chain falls through.
                    if (original.TryGetValue(file.Path, out previous) &&
                        previous.Size == file.Size &&
                        previous.Sha256 == file.Sha256)
                    {
                        candidate = CloudLibraryPath.GetAbsolutePath(
                            Path.Combine(
                                root,
                                ".soldator",
                                "publications",
                                pending.PublishId,
                                "files"),
                            file.Path);
                    }
                    if (!Matches(candidate, file))
                        candidate = CloudLibraryPath.GetAbsolutePath(root, file.Path);
                    if (!Matches(candidate, file))
                        candidate = CloudLibraryPath.GetAbsolutePath(resultPath, file.Path);
                    if (Matches(candidate, file)) available[file.Path] = candidate;
                    else missing.Add(file);
                }
                // The provider is created once for the committed manifest and reused for every
                // batch.
                var provider = publishedTickets(result.Manifest);
                // Downloads are requested at most 100 files at a time; for example, 250 missing
                // files give batches of 100, 100 and 50.
                foreach (var batch in Batches(missing, 100))
                {
                    var tickets = await provider(batch, token).ConfigureAwait(false);
                    // The same one-to-one check as for upload tickets: each batch needs exactly
                    // one distinct ticket per file.
                    if (tickets == null || tickets.Count != batch.Count ||
                        tickets.Select(ticket => ticket.Path)
                            .Distinct(StringComparer.Ordinal)
                            .Count() != tickets.Count)
                        throw new CloudLibraryContractException("回执版本的下载票据不完整。");
                    foreach (var ticket in tickets)
                    {
                        var file = batch.SingleOrDefault(item => item.Path == ticket.Path);
                        if (file == null || file.Size != ticket.Size || file.Sha256 != ticket.Sha256)
                            throw new CloudLibraryContractException("下载票据不属于原上传回执版本。");
                        var candidate = CloudLibraryPath.GetAbsolutePath(resultPath, ticket.Path);
                        await _downloader.DownloadAsync(ticket, candidate, token).ConfigureAwait(false);
                        // Each download is hashed after writing, so a wrong file stops completion
                        // before anything is saved.
                        if (!Matches(candidate, file))
                            throw new CloudLibraryContractException(
                                "回执版本文件校验失败：" + ticket.Path);
                        available[ticket.Path] = candidate;
                    }
                }
                // After the batches, every manifest file is either in metadata or in available, so
                // this lookup finds each metadata file not taken from the baseline.
                foreach (var file in result.Manifest.Files
                    .Where(file => ResourceLayout.ParseFilePath(file.Path).IsMetadata))
                {
                    if (!metadata.ContainsKey(file.Path))
                        metadata.Add(file.Path, File.ReadAllBytes(available[file.Path]));
                }
                using (var session = _resources.Open(spaceId, root))
                {
                    var state = session.Read();
                    // Keys use the same kind/id form as the identities below, so local records and
                    // manifest entries can be compared.
                    var localResources = state.Resources.ToDictionary(
                        record => record.Key.Kind + "/" + record.Key.Id,
                        StringComparer.Ordinal);
                    var baselineIdentities = new HashSet<string>(
                        originalBaseline.Manifest.Files.Select(
                            ResourcePublishRules.Identity),
                        StringComparer.Ordinal);
                    var committedIdentities = new HashSet<string>(
                        pending.Resources.Select(resource => resource.Kind + "/" + resource.Id),
                        StringComparer.Ordinal);
                    var updates = new List<ResourceSaveRequest>();
                    // Metadata is applied only to resources outside the plan. Resources changed
                    // locally since the original baseline, deleted locally but present in that
                    // baseline, or already holding the recorded files are skipped.
                    foreach (var bytes in metadata)
                    {
                        var fileIdentity = ResourceLayout.ParseFilePath(bytes.Key);
                        var key = fileIdentity.Kind + "/" + fileIdentity.Id;
                        ResourceRecord existing;
                        localResources.TryGetValue(key, out existing);
                        if (committedIdentities.Contains(key)) continue;
                        if (existing != null &&
                            CloudLibraryUploadSelection.IsChanged(
                                existing,
                                originalBaseline.Manifest.Files))
                            continue;
                        if (existing == null && baselineIdentities.Contains(key))
                            continue;
                        var recorded = result.Manifest.Files.Where(
                                file => ResourcePublishRules.Identity(file) == key)
                            .ToList();
                        if (existing != null &&
                            ResourcePublishRules.SameFiles(
                                CloudLibraryUploadSelection.Files(existing),
                                recorded))
                            continue;
                        // The decoder uses no BOM and throws on invalid bytes, so malformed
                        // metadata fails completion instead of being saved.
                        var resource = ResourceJson.Parse(
                            new System.Text.UTF8Encoding(false, true)
                                .GetString(bytes.Value),
                            fileIdentity.Kind,
                            fileIdentity.Id);
                        // Each representation host maps to its verified local file; this depends
                        // on the manifest containing every representation the metadata lists.
                        var files = resource.Representations.Keys.ToDictionary(
                            host => host,
                            host => available[
                                ResourceLayout.RepresentationPath(
                                    resource.Kind,
                                    resource.Id,
                                    host)],
                            StringComparer.Ordinal);
                        // Passes the existing fingerprint (null for a new resource) and lists
                        // hosts that exist locally but not in the published resource. For example,
                        // local hosts a,b and published a give [b].
                        updates.Add(new ResourceSaveRequest(
                            resource,
                            existing?.Fingerprint,
                            null,
                            bytes.Value,
                            files,
                            existing == null
                                ? null
                                : existing.Resource.Representations.Keys.Except(
                                    resource.Representations.Keys,
                                    StringComparer.Ordinal).ToList()));
                    }
                    // The committed manifest and the collected metadata become the new baseline,
                    // saved in the same call as the resource updates.
                    new CloudLibraryPublicationStore(session).Complete(
                        pending,
                        result,
                        new CloudLibraryBaselineSnapshot(
                            result.Manifest,
                            metadata),
                        updates);
                }
                return result.Manifest;
            }
            catch (Exception failure)
            {
                throw new ResourceContractException(
                    "已上传，本机更新未完成。请复核原上传结果以继续登记；未上传的本机修改已保留。" +
                        failure.Message,
                    failure);
            }
        }

        /// <summary>
        /// The cheaper existence and length checks run before the file is hashed.
        /// </summary>
        private static bool Matches(string path, CloudLibraryManifestFile file)
        {
            return path != null && File.Exists(path) &&
                new FileInfo(path).Length == file.Size &&
                CloudLibraryFileHash.ComputeSha256(path) == file.Sha256;
        }

        /// <summary>
        /// Yields lazily and copies each slice. count must be above zero, because with zero the
        /// index never advances.
        /// </summary>
        private static IEnumerable<IReadOnlyList<CloudLibraryManifestFile>> Batches(
            List<CloudLibraryManifestFile> files,
            int count)
        {
            for (int index = 0; index < files.Count; index += count)
                yield return files.Skip(index).Take(count).ToList();
        }
    }
}
