/*
 * Keeps one pending cloud-library upload per local store on disk. Each upload lives in an
 * operation folder named by its publish ID, and a pointer file names the active one. Capture
 * copies the selected local files, the base metadata and the candidate metadata into that folder.
 * It writes plan.json and only then the pointer, so the pointer names a folder that is already
 * filled. Load, Describe, UploadPath and ReadOriginalBaseline rebuild and re-check everything from
 * those copies rather than from live files. MarkCommitAttempted, RecordReceipt, Complete and
 * EndUncommitted record progress, and the last two reset the pointer to an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

public sealed class CloudLibraryPublicationStore
{
    /// <summary>
    /// The encoder writes no byte-order mark and throws on invalid bytes, so corrupt stored
    /// metadata fails to decode instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Unknown JSON properties make deserialization throw; in Load that JsonException is wrapped as
    /// a contract error.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    internal const string PointerPath = ".soldator/pending-publication.json";
    private readonly ResourceStore.ResourceSession _source;

    public CloudLibraryPublicationStore(ResourceStore.ResourceSession source) => _source = source;

    /// <summary>
    /// Returns null when there is no pointer file or the pointer is empty. Otherwise the plan is
    /// fully re-validated, and any inconsistency throws rather than returning null.
    /// </summary>
    public CloudLibraryPendingPublication? Load(string spaceId)
    {
        var pointer = PathUnder(PointerPath);
        if (!File.Exists(pointer)) return null;
        try
        {
            var info = JsonSerializer.Deserialize<Pointer>(ResourceStorageFiles.ReadBounded(pointer, 4096), Json)
                       ?? throw new ResourceContractException("本机待上传记录无效。");
            if (info.Version != 1) throw new ResourceContractException("本机待上传记录无效。");
            // An empty pointer (null PublishId) is what Complete and EndUncommitted write, meaning
            // nothing is pending.
            if (info.PublishId is null) return null;
            var plan = JsonSerializer.Deserialize<CloudLibraryPendingPublication>(
                ResourceStorageFiles.ReadBounded(OperationPath(info.PublishId, "plan.json"), 16L * 1024 * 1024),
                Json) ?? throw new ResourceContractException("本机上传计划为空。");
            // Accepted plans have version 2 or 3, match the pointer and the requested library,
            // carry a set creation time at UTC offset zero, and list 1 to 1000 files.
            if (plan.Version is not (2 or 3) ||
                plan.PublishId != info.PublishId || plan.LibraryId != spaceId ||
                plan.CreatedAtUtc == default || plan.CreatedAtUtc.Offset != TimeSpan.Zero ||
                plan.Files is null || plan.Files.Count == 0 || plan.Files.Count > 1000)
                throw new ResourceContractException("本机上传计划内容无效。");
            ManifestJson.Validate(plan.BaseManifest, spaceId);
            // Version 3 recomputes the replacement plan from Resources and the base files and
            // requires the same path, size and hash set. For version 2 the CreatePlan result is
            // not used; only whether it throws matters.
            if (plan.Version == 3)
            {
                ResourcePublishRules.RequireCurrentProtocol(plan.PublicationProtocolVersion);
                if (!SameFiles(ResourcePublishRules.CreateReplacementPlan(
                    plan.Resources, plan.BaseManifest.Files).Files, plan.Files))
                    throw new ResourceContractException("上传快照的资源与文件清单不一致。");
            }
            else ResourcePublishRules.CreatePlan(plan.Files, plan.BaseManifest.Files);
            // 重新校验已经获得的快照内容，而不能只绑定其目录中的 hash。
            ReadSnapshot(plan, plan.BaseManifest, "base-metadata");
            // Rebuilds the candidate manifest and reads its metadata from the "metadata" area, so
            // missing or altered copies fail here.
            Candidate(plan, CandidateManifest(plan));
            // CommitAttempted comes from whether commit-attempt.json exists, not from what
            // plan.json stored.
            plan.CommitAttempted = ReadCommitAttempt(plan.PublishId);
            return plan;
        }
        catch (JsonException e) { throw new ResourceContractException("本机上传计划损坏：" + e.Message, e); }
    }

    /// <summary>创建或重取候选 ID 前必须抓取完整快照；不得从服务器下载代为上传。</summary>
    public CloudLibraryPendingPublication Capture(string spaceId, CloudLibraryPublicationExpectation? expectation = null)
    {
        // An existing plan is returned unchanged; an expectation must match its ID, base
        // generation and file set exactly.
        var existing = Load(spaceId);
        if (existing is not null)
        {
            if (expectation is not null && (expectation.PublishId != existing.PublishId ||
                expectation.BaseGeneration != existing.BaseManifest.Generation ||
                !SameFiles(expectation.Files, existing.Files)))
                throw new ResourceChangedException("原上传计划已变化，请重新复核内容后再上传。");
            return existing;
        }
        // An expectation that names a publish ID while nothing is pending means that plan already
        // ended, so no new one is created in its place.
        if (expectation?.PublishId is not null)
            throw new ResourceChangedException("原上传计划已经结束，请重新查看改动。");
        var snapshot = _source.LoadBaseline(spaceId)
                       ?? throw new ResourceContractException("请先下载已上传内容，再准备上传。");
        var catalog = _source.Read();
        // Without an expectation, every changed resource is selected as "kind/id". With one, the
        // identities of the previewed files are used.
        IEnumerable<string>? paths = expectation is null
            ? CloudLibraryUploadSelection.ChangedResources(catalog, snapshot).Select(record => record.Key.Kind + "/" + record.Key.Id)
            : expectation.Files.Select(ResourcePublishRules.Identity);
        var plan = CloudLibraryUploadSelection.CreatePlan(catalog, snapshot, paths);
        // Matches the 1000-file limit that Load enforces, so a plan written here can be loaded
        // back.
        if (plan.Files.Count > 1000) throw new ResourceContractException("一次上传超过 1000 个文件，请缩小所选资料范围。");
        // The fresh plan must equal the preview; a changed baseline generation or file set rejects
        // it.
        if (expectation is not null && (expectation.BaseGeneration != snapshot.Manifest.Generation ||
            !SameFiles(expectation.Files, plan.Files)))
            throw new ResourceChangedException("本机资料或同步基线在预览后发生变化，请重新查看改动后再上传。");
        var candidate = new CloudLibraryPendingPublication
        {
            LibraryId = spaceId, PublishId = Guid.NewGuid().ToString("N"), CreatedAtUtc = DateTimeOffset.UtcNow,
            BaseManifest = snapshot.Manifest, Files = plan.Files, Resources = plan.Resources,
            PublicationProtocolVersion = 2,
        };
        // Base metadata is copied so the original baseline can be re-read later from this folder
        // alone.
        foreach (var item in snapshot.Metadata)
            ResourceStorageFiles.WriteDurable(OperationPath(candidate.PublishId, "base-metadata/" + item.Key), item.Value);
        foreach (var file in candidate.Files)
        {
            var evidence = OperationPath(candidate.PublishId, "files/" + file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(evidence)!);
            // CreateNew throws if the copy already exists. The folder comes from a new GUID, so it
            // is expected to be empty.
            using (var input = new FileStream(ResourceStorageFiles.PathUnder(_source.RootPath, file.Path), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(evidence, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            // Re-checking size and SHA-256 after the copy catches a local file changed between
            // planning and copying.
            if (new FileInfo(evidence).Length != file.Size || ResourceStore.FileHash(evidence) != file.Sha256)
                throw new ResourceChangedException("准备快照时文件已被其他程序修改，请重新检测：" + file.Path);
        }
        // 固定上传与远端基线冲突的 metadata 全文；不依赖本机尚未改变的旧文件。
        var uploaded = candidate.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Each metadata file of the candidate manifest is stored in full. It is taken from the
        // uploaded copy when that path is uploaded, otherwise from the base snapshot, whose
        // indexer throws if the entry is absent.
        foreach (var file in CandidateManifest(candidate).Files.Where(f => ResourceLayout.ParseFilePath(f.Path).IsMetadata))
        {
            var bytes = uploaded.ContainsKey(file.Path)
                ? ResourceStorageFiles.ReadBounded(OperationPath(candidate.PublishId, "files/" + file.Path), 1024L * 1024)
                : snapshot.Metadata[file.Path];
            ResourceStorageFiles.WriteDurable(OperationPath(candidate.PublishId, "metadata/" + file.Path), bytes);
        }
        // Validates the complete candidate before anything points at it.
        Candidate(candidate, CandidateManifest(candidate));
        // plan.json is written before the pointer; if writing stops in between, Load still sees
        // the previous pointer state and never a half-written plan.
        ResourceStorageFiles.WriteDurable(OperationPath(candidate.PublishId, "plan.json"),
            JsonSerializer.SerializeToUtf8Bytes(candidate, Json));
        ResourceStorageFiles.WriteAtomic(PathUnder(PointerPath),
            JsonSerializer.SerializeToUtf8Bytes(new Pointer { PublishId = candidate.PublishId }, Json));
        return candidate;
    }

    /// <summary>
    /// For each planned file, the name, code and fields come from its resource's metadata, located
    /// via MetadataPath. A non-metadata file reports its resource's name but no field changes.
    /// IsAdded is true when the base snapshot has no metadata for that resource.
    /// </summary>
    public IReadOnlyList<CloudLibraryPublicationFileChange> Describe(CloudLibraryPendingPublication plan)
    {
        var original = ReadSnapshot(plan, plan.BaseManifest, "base-metadata");
        var candidate = Candidate(plan, CandidateManifest(plan));
        return plan.Files.Select(file =>
        {
            var identity = ResourceLayout.ParseFilePath(file.Path);
            var path = ResourceLayout.MetadataPath(identity.Kind, identity.Id);
            // Throws if the candidate snapshot lacks metadata for the resource.
            var next = ResourceJson.Parse(Utf8.GetString(candidate.Metadata[path]), identity.Kind, identity.Id);
            LibraryResource? before = null;
            if (original.Metadata.TryGetValue(path, out var previous))
                before = ResourceJson.Parse(Utf8.GetString(previous), identity.Kind, identity.Id);
            return new CloudLibraryPublicationFileChange
            {
                File = ManifestJson.CloneFile(file), ResourceName = next.Name,
                ResourceCode = next.Code ?? string.Empty, IsAdded = before is null,
                FieldChanges = identity.IsMetadata && before is not null
                    ? ResourceFieldDiff.Compare(before, next) : [],
            };
        }).ToList();
    }

    /// <summary>
    /// Parsing rejects malformed paths, and the membership check limits callers to the stored
    /// copies of this plan's own files.
    /// </summary>
    public string UploadPath(CloudLibraryPendingPublication plan, string path)
    {
        ResourceLayout.ParseFilePath(path);
        if (!plan.Files.Any(f => f.Path == path)) throw new ResourceContractException("上传文件不属于当前持久计划。");
        return OperationPath(plan.PublishId, "files/" + path);
    }

    public CloudLibraryBaselineSnapshot ReadOriginalBaseline(CloudLibraryPendingPublication plan) =>
        ReadSnapshot(plan, plan.BaseManifest, "base-metadata");

    /// <summary>
    /// Only the currently pointed-at plan may record a receipt. The first call stores the manifest;
    /// later calls must serialize identically, so retries are accepted and a differing result is
    /// refused.
    /// </summary>
    public void RecordReceipt(CloudLibraryPendingPublication plan, CloudLibraryPublishCommitResult result)
    {
        if (Load(plan.LibraryId)?.PublishId != plan.PublishId)
            throw new ResourceChangedException("待上传操作已变化，不能清除其他操作。");
        if (result.PublishId != plan.PublishId) throw new ResourceContractException("上传复核结果的 ID 不一致。");
        VerifyResult(plan, result.Manifest);
        var receipt = OperationPath(plan.PublishId, "receipt.json");
        var encoded = Utf8.GetBytes(ManifestJson.Serialize(result.Manifest));
        if (File.Exists(receipt))
        {
            var saved = ManifestJson.Parse(Utf8.GetString(ResourceStorageFiles.ReadBounded(receipt, 16L * 1024 * 1024)), plan.LibraryId);
            if (ManifestJson.Serialize(saved) != ManifestJson.Serialize(result.Manifest))
                throw new ResourceContractException("本机原上传回执与复核结果不一致。");
        }
        else ResourceStorageFiles.WriteDurable(receipt, encoded);
    }

    /// <summary>
    /// Uses the supplied snapshot or rebuilds one from the receipt manifest and stored metadata,
    /// and either way its manifest must serialize exactly as the receipt. The pointer is reset only
    /// after the baseline is accepted or saved.
    /// </summary>
    public void Complete(CloudLibraryPendingPublication plan, CloudLibraryPublishCommitResult result,
        CloudLibraryBaselineSnapshot? publishedSnapshot = null,
        IEnumerable<ResourceSaveRequest>? refreshes = null)
    {
        RecordReceipt(plan, result);
        var candidate = publishedSnapshot ?? Candidate(plan, result.Manifest);
        if (ManifestJson.Serialize(candidate.Manifest) != ManifestJson.Serialize(result.Manifest))
            throw new ResourceContractException("取得的服务器快照不属于本次上传回执。");
        CloudLibraryBaselineStore.Validate(candidate);
        // 没有刷新请求时只接受已上传基线，不能被误判为保存本机改动。
        var restored = refreshes?.ToList() ?? [];
        if (restored.Count == 0) _source.AcceptPublishedBaseline(candidate);
        else
        {
            // With refreshes, the save is tied to the publish ID of the baseline currently on
            // disk.
            var expected = CloudLibraryBaselineStore.LoadCurrentManifest(_source.RootPath, plan.LibraryId)?.PublishId;
            _source.Save(restored, null, new CloudLibraryBaselineCommit(candidate.Manifest, candidate.Metadata, expected));
        }
        ResourceStorageFiles.WriteAtomic(PathUnder(PointerPath),
            JsonSerializer.SerializeToUtf8Bytes(new Pointer(), Json));
    }

    /// <summary>
    /// A new Pointer has version 1 and no PublishId, which Load reads as nothing pending.
    /// </summary>
    private sealed class Pointer
    {
        public int Version { get; set; } = 1;
        public string? PublishId { get; set; }
    }

    /// <summary>
    /// "expired" and "conflicted" always end the plan. "unknown" ends it only if no commit was
    /// attempted, and any other status throws. For example, "unknown" after MarkCommitAttempted is
    /// refused.
    /// </summary>
    public void EndUncommitted(string spaceId, string publishId, string terminalStatus)
    {
        var current = Load(spaceId);
        if (current?.PublishId != publishId)
            throw new ResourceChangedException("待上传操作已变化，请重新复核。");
        if (terminalStatus is not ("expired" or "conflicted") && (terminalStatus != "unknown" || current.CommitAttempted))
        {
            throw new ResourceContractException("已尝试提交且结果未明时不能结束计划，请保留原 ID 复核；尚未提交的计划可在在线复核后结束。");
        }
        // ended.json is written once. On a repeat call the saved record is only checked for
        // validity, and its status need not equal terminalStatus.
        var end = OperationPath(publishId, "ended.json");
        if (!File.Exists(end))
            ResourceStorageFiles.WriteDurable(end, JsonSerializer.SerializeToUtf8Bytes(new EndRecord
            {
                PublishId = publishId, Status = terminalStatus,
                ReviewedAtUtc = DateTimeOffset.UtcNow,
            }, Json));
        else
        {
            var saved = JsonSerializer.Deserialize<EndRecord>(ResourceStorageFiles.ReadBounded(end, 4096), Json);
            if (saved is null || saved.Version != 1 || saved.PublishId != publishId ||
                saved.Status is not ("expired" or "conflicted" or "unknown") ||
                saved.ReviewedAtUtc == default || saved.ReviewedAtUtc.Offset != TimeSpan.Zero)
                throw new ResourceContractException("原上传结束记录无效，已保留原计划。");
        }
        ResourceStorageFiles.WriteAtomic(PathUnder(PointerPath),
            JsonSerializer.SerializeToUtf8Bytes(new Pointer(), Json));
    }

    /// <summary>
    /// Repeat calls do nothing once an attempt is recorded; the record it writes is what makes
    /// EndUncommitted refuse "unknown".
    /// </summary>
    public void MarkCommitAttempted(string spaceId, string publishId)
    {
        var current = Load(spaceId);
        if (current?.PublishId != publishId)
            throw new ResourceChangedException("待上传操作已变化，不能提交其他计划。");
        if (current.CommitAttempted) return;
        ResourceStorageFiles.WriteDurable(OperationPath(publishId, "commit-attempt.json"), JsonSerializer.SerializeToUtf8Bytes(
            new CommitAttempt { PublishId = publishId, StartedAtUtc = DateTimeOffset.UtcNow }, Json));
    }
    /// <summary>
    /// A missing file means no attempt. An unreadable or mismatched file throws rather than
    /// reporting false.
    /// </summary>
    private bool ReadCommitAttempt(string publishId)
    {
        var path = OperationPath(publishId, "commit-attempt.json");
        if (!File.Exists(path)) return false;
        var attempt = JsonSerializer.Deserialize<CommitAttempt>(ResourceStorageFiles.ReadBounded(path, 4096), Json);
        if (attempt is null || attempt.Version != 1 || attempt.PublishId != publishId ||
            attempt.StartedAtUtc == default || attempt.StartedAtUtc.Offset != TimeSpan.Zero)
            throw new ResourceContractException("原提交尝试记录无效，不能冒充尚未提交的计划。");
        return true;
    }

    private sealed class EndRecord
    {
        public int Version { get; set; } = 1;
        public string PublishId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTimeOffset ReviewedAtUtc { get; set; }
    }
    private sealed class CommitAttempt
    {
        public int Version { get; set; } = 1;
        public string PublishId { get; set; } = string.Empty;
        public DateTimeOffset StartedAtUtc { get; set; }
    }

    /// <summary>
    /// Checks the manifest against the plan, then loads its metadata from the "metadata" copies.
    /// </summary>
    private CloudLibraryBaselineSnapshot Candidate(CloudLibraryPendingPublication plan, CloudLibraryManifest manifest)
    {
        VerifyResult(plan, manifest);
        return ReadSnapshot(plan, manifest, "metadata");
    }

    /// <summary>
    /// The generation must exceed the base. For version 2 it must be exactly base + 1 (base 7
    /// requires 8) with files equal to the merged upserts. For version 3 only files of the selected
    /// resources are compared with the plan; other manifest files are not compared here.
    /// </summary>
    private static void VerifyResult(CloudLibraryPendingPublication plan, CloudLibraryManifest manifest)
    {
        ManifestJson.Validate(manifest, plan.LibraryId);
        if (manifest.PublishId != plan.PublishId || manifest.Generation <= plan.BaseManifest.Generation)
            throw new ResourceContractException("上传结果与原持久计划的完整候选库不一致。");
        if (plan.Version == 2)
        {
            var retained = ManifestJson.MergeUpserts(plan.BaseManifest.Files, plan.Files);
            if (manifest.Generation != checked(plan.BaseManifest.Generation + 1) || !SameFiles(retained, manifest.Files))
                throw new ResourceContractException("旧上传回执与原快照不一致。");
        }
        else
        {
            var keys = new HashSet<string>(plan.Resources.Select(resource => resource.Kind + "/" + resource.Id), StringComparer.Ordinal);
            if (!SameFiles(plan.Files, manifest.Files.Where(file => keys.Contains(ResourcePublishRules.Identity(file)))))
                throw new ResourceContractException("服务器回执中的所选资料与原上传快照不一致。");
        }
    }

    /// <summary>
    /// Only metadata files are read, each from the given area and capped at 1 MiB. Their declared
    /// sizes must total at most 64 MiB, and the map uses ordinal keys.
    /// </summary>
    private CloudLibraryBaselineSnapshot ReadSnapshot(
        CloudLibraryPendingPublication plan, CloudLibraryManifest manifest, string area)
    {
        ManifestJson.Validate(manifest, plan.LibraryId);
        var candidates = manifest.Files.Where(f => ResourceLayout.ParseFilePath(f.Path).IsMetadata).ToList();
        if (candidates.Sum(f => f.Size) > 64L * 1024 * 1024)
            throw new ResourceContractException("上传快照中的 JSON 超过 64 MiB。");
        var metadata = candidates.ToDictionary(f => f.Path,
            f => ResourceStorageFiles.ReadBounded(OperationPath(plan.PublishId, area + "/" + f.Path),
                1024L * 1024),
            StringComparer.Ordinal);
        var snapshot = new CloudLibraryBaselineSnapshot(manifest, metadata);
        CloudLibraryBaselineStore.Validate(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Deterministic from the plan: generation is base + 1 (checked, so overflow throws) and the
    /// timestamp is CreatedAtUtc. Load, Describe and Capture therefore rebuild the same manifest.
    /// </summary>
    private static CloudLibraryManifest CandidateManifest(CloudLibraryPendingPublication plan) =>
        new()
        {
            ResourceSchemaVersion = 2,
            LibraryId = plan.LibraryId, DisplayName = plan.BaseManifest.DisplayName,
            PublishId = plan.PublishId, Generation = checked(plan.BaseManifest.Generation + 1),
            PublishedAtUtc = plan.CreatedAtUtc,
            // v2 保留所有未选中旧文件；v3 替换旧快照中的同名资源，不能保留旧版本目录。
            Files = plan.Version == 2
                ? ManifestJson.MergeUpserts(plan.BaseManifest.Files, plan.Files)
                : ResourcePublishRules.ReplaceResources(plan.BaseManifest.Files, plan.Resources),
        };
    /// <summary>
    /// Order-insensitive via ordinal sorting by path, comparing only path, size and SHA-256.
    /// Duplicates must appear equally often on both sides.
    /// </summary>
    private static bool SameFiles(
        IEnumerable<CloudLibraryManifestFile> first,
        IEnumerable<CloudLibraryManifestFile> second) =>
        first.OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => (f.Path, f.Size, f.Sha256))
            .SequenceEqual(second.OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => (f.Path, f.Size, f.Sha256)));
    /// <summary>
    /// Rejects IDs that fail ResourceLayout.IsValidId before they are joined into a path under the
    /// store root.
    /// </summary>
    private string OperationPath(string id, string relative)
    {
        if (!ResourceLayout.IsValidId(id)) throw new ResourceContractException("本机上传 ID 无效。");
        return PathUnder(".soldator/publications/" + id + "/" + relative);
    }
    private string PathUnder(string relative) => ResourceStorageFiles.PathUnder(_source.RootPath, relative);
}
