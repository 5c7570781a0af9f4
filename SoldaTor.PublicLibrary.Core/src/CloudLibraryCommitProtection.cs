/*
 * Keeps a local copy of published library baselines under a root: each publish ID gets a directory
 * under .soldator/baselines holding its manifest and the metadata JSON files that manifest lists,
 * and a small pointer file names the current one. Stage writes a snapshot through a randomly named
 * staging directory and then moves it into place. Activate and ActivateRestored then rewrite the
 * pointer, weighing generations so the baseline does not go back or swap publish IDs within one
 * generation. Loading a full snapshot re-validates it against its manifest. The last three classes
 * carry data for pending publications and upload previews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

/// <summary>
/// Pairs a manifest with the raw bytes of its metadata files, keyed by manifest path; the
/// constructor checks nothing, and the store's Validate checks that the two agree.
/// </summary>
public sealed class CloudLibraryBaselineSnapshot
{
    public CloudLibraryBaselineSnapshot(
        CloudLibraryManifest manifest,
        IReadOnlyDictionary<string, byte[]> metadata)
    {
        Manifest = manifest;
        Metadata = metadata;
    }

    public CloudLibraryManifest Manifest { get; }
    public IReadOnlyDictionary<string, byte[]> Metadata { get; }
}

/// <summary>
/// A snapshot plus the publish ID the caller believes is active; CheckExpected compares that ID
/// with the pointer to detect that another writer moved the baseline, and null means no baseline is
/// expected yet.
/// </summary>
public sealed class CloudLibraryBaselineCommit
{
    public CloudLibraryBaselineCommit(
        CloudLibraryManifest manifest,
        IReadOnlyDictionary<string, byte[]> metadata,
        string? expectedPublishId)
    {
        Snapshot = new CloudLibraryBaselineSnapshot(manifest, metadata);
        ExpectedPublishId = expectedPublishId;
    }

    public CloudLibraryBaselineSnapshot Snapshot { get; }
    public string? ExpectedPublishId { get; }
}

internal static class CloudLibraryBaselineStore
{
    internal const string PointerPath = ".soldator/baseline.json";
    /// <summary>
    /// No byte-order mark, and invalid bytes throw instead of being replaced, so a corrupted
    /// manifest or metadata file surfaces as DecoderFallbackException, which the restore paths
    /// catch.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Unknown JSON members are rejected, so a pointer with extra fields fails to deserialize and
    /// is reported as a corrupted baseline.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Returns null when there is no pointer file; otherwise loads the full pointed-to snapshot,
    /// which also re-validates it.
    /// </summary>
    public static CloudLibraryBaselineSnapshot? Load(string root, string spaceId)
    {
        var manifest = LoadCurrentManifest(root, spaceId);
        return manifest is null ? null : LoadSnapshot(root, spaceId, manifest.PublishId);
    }

    internal static CloudLibraryManifest? LoadCurrentManifest(string root, string spaceId)
    {
        var path = ResourceStorageFiles.PathUnder(root, PointerPath);
        if (!File.Exists(path)) return null;
        try
        {
            // The pointer is read with a 4096-byte cap, and a Version other than 1 or an invalid
            // ID is rejected before the ID is used to build a path.
            var pointer = JsonSerializer.Deserialize<BaselinePointer>(ResourceStorageFiles.ReadBounded(path, 4096), Options);
            if (pointer is null || pointer.Version != 1 || !ResourceLayout.IsValidId(pointer.PublishId))
                throw new ResourceContractException("本机同步基线指针无效。");
            var manifestPath = ResourceStorageFiles.PathUnder(SnapshotRoot(root, pointer.PublishId), "library.manifest.json");
            var manifest = ManifestJson.Parse(Utf8.GetString(ResourceStorageFiles.ReadBounded(manifestPath, 16 * 1024 * 1024)), spaceId);
            // Guards against a snapshot directory whose manifest belongs to another publish.
            if (manifest.PublishId != pointer.PublishId) throw new ResourceContractException("同步基线的发布身份不一致。");
            return manifest;
        }
        catch (JsonException ex) { throw new ResourceContractException("本机同步基线损坏：" + ex.Message, ex); }
    }

    /// <summary>
    /// Per publish ID this runs once: if the directory already exists, its snapshot is loaded and
    /// validated and its serialized manifest must equal the new one, else the call throws; existing
    /// files are never overwritten.
    /// </summary>
    public static void Stage(string root, CloudLibraryBaselineSnapshot snapshot)
    {
        Validate(snapshot);
        var final = SnapshotRoot(root, snapshot.Manifest.PublishId);
        if (Directory.Exists(final))
        {
            var existing = ManifestJson.Serialize(LoadSnapshot(root, snapshot.Manifest.LibraryId, snapshot.Manifest.PublishId).Manifest);
            if (existing != ManifestJson.Serialize(snapshot.Manifest))
                throw new ResourceContractException("同一发布 ID 的基线快照不一致。");
            return;
        }
        // Everything is written under a random staging name and then moved as a whole, so the
        // final directory appears only once the metadata and the manifest are all written.
        var staging = ResourceStorageFiles.PathUnder(root, ".soldator/baselines/.staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // Each key is a manifest path and is resolved beneath the staging directory through
        // PathUnder.
        foreach (var item in snapshot.Metadata)
            ResourceStorageFiles.WriteDurable(ResourceStorageFiles.PathUnder(staging, item.Key), item.Value);
        ResourceStorageFiles.WriteDurable(Path.Combine(staging, "library.manifest.json"), Utf8.GetBytes(ManifestJson.Serialize(snapshot.Manifest)));
        Directory.Move(staging, final);
    }

    /// <summary>
    /// Moves the pointer forward. Example: current generation 5, target 4 returns with no change;
    /// current already pointing at this publish re-validates it and returns; a different publish at
    /// generation 5 throws; target generation 6 is validated and then written. With no pointer, the
    /// target is validated and activated.
    /// </summary>
    public static void Activate(string root, string spaceId, string publishId)
    {
        // Loading the target manifest first makes a missing or mismatched snapshot fail before the
        // current pointer is read.
        var targetManifest = LoadSnapshotManifest(root, spaceId, publishId);
        var currentManifest = LoadCurrentManifest(root, spaceId);
        if (currentManifest is not null)
        {
            if (currentManifest.Generation > targetManifest.Generation) return;
            if (currentManifest.PublishId == publishId) { LoadSnapshot(root, spaceId, publishId); return; }
            if (currentManifest.Generation == targetManifest.Generation) throw new ResourceContractException("同一代次出现不同发布基线，不能覆盖。");
        }
        // The full snapshot is validated before the pointer is rewritten, so the pointer is only
        // set to a snapshot that passed these checks.
        LoadSnapshot(root, spaceId, publishId);
        ResourceStorageFiles.WriteAtomic(ResourceStorageFiles.PathUnder(root, PointerPath), JsonSerializer.SerializeToUtf8Bytes(new BaselinePointer { PublishId = publishId }, Options));
    }

    /// <summary>
    /// An unreadable or corrupt current baseline counts as absent, so a restore can proceed over
    /// it; a readable one must not be newer than the target nor hold another publish at the same
    /// generation, e.g. current generation 7 with a different ID against target 7 throws.
    /// </summary>
    public static void CheckRestoreVersion(string root, CloudLibraryManifest target)
    {
        CloudLibraryManifest? current;
        try { current = LoadCurrentManifest(root, target.LibraryId); }
        catch (Exception ex) when (ex is ResourceContractException or IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException)
        {
            return;
        }
        if (current is not null && (current.Generation > target.Generation || (current.Generation == target.Generation && current.PublishId != target.PublishId)))
            throw new ResourceChangedException("云端返回的版本早于本机基线或同代次身份不一致，请重新检查更新。");
    }

    /// <summary>
    /// If the existing directory for this ID cannot be loaded, it is moved aside under
    /// .soldator/recovery/baselines with a random suffix and Stage writes it afresh; a loadable one
    /// must match exactly, after which Stage finds the directory and returns.
    /// </summary>
    public static void StageForRestore(string root, CloudLibraryBaselineSnapshot snapshot)
    {
        Validate(snapshot);
        var final = SnapshotRoot(root, snapshot.Manifest.PublishId);
        if (Directory.Exists(final))
        {
            CloudLibraryBaselineSnapshot? existing = null;
            try
            {
                existing = LoadSnapshot(root, snapshot.Manifest.LibraryId, snapshot.Manifest.PublishId);
            }
            catch (Exception ex) when (ex is ResourceContractException or IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException)
            {
                var quarantine = ResourceStorageFiles.PathUnder(root, ".soldator/recovery/baselines/" +
                    snapshot.Manifest.PublishId + "-" + Guid.NewGuid().ToString("N"));
                // The recovery parent may not exist yet, and Directory.Move needs it.
                Directory.CreateDirectory(Path.GetDirectoryName(quarantine)!);
                Directory.Move(final, quarantine);
            }
            if (existing is not null && ManifestJson.Serialize(existing.Manifest) != ManifestJson.Serialize(snapshot.Manifest))
                throw new ResourceContractException("同一发布 ID 的基线快照不一致。");
        }
        Stage(root, snapshot);
    }

    /// <summary>
    /// Unlike Activate, a current pointer with a higher generation throws here instead of returning
    /// quietly, and the target is fully validated before the version check.
    /// </summary>
    public static void ActivateRestored(string root, string spaceId, string publishId)
    {
        var target = LoadSnapshot(root, spaceId, publishId);
        CheckRestoreVersion(root, target.Manifest);
        ResourceStorageFiles.WriteAtomic(ResourceStorageFiles.PathUnder(root, PointerPath), JsonSerializer.SerializeToUtf8Bytes(new BaselinePointer { PublishId = publishId }, Options));
    }

    /// <summary>
    /// The pointer must still name ExpectedPublishId, which is null when no baseline exists; then
    /// the incoming manifest may not be older, nor differ in publish ID at the same generation.
    /// Because Load validates the current snapshot, a corrupted baseline throws here instead of
    /// being skipped.
    /// </summary>
    public static void CheckExpected(string root, CloudLibraryBaselineCommit commit)
    {
        var current = Load(root, commit.Snapshot.Manifest.LibraryId);
        if (current?.Manifest.PublishId != commit.ExpectedPublishId)
            throw new ResourceChangedException("同步基线已被其他窗口推进，请重新读取后操作。");
        if (current is not null && commit.Snapshot.Manifest.Generation < current.Manifest.Generation)
            throw new ResourceChangedException("云端返回的版本早于当前本机同步基线。");
        if (current is not null && commit.Snapshot.Manifest.Generation == current.Manifest.Generation &&
            commit.Snapshot.Manifest.PublishId != current.Manifest.PublishId)
            throw new ResourceChangedException("同一代次的云端发布身份发生变化，不能覆盖本机基线。");
    }

    /// <summary>
    /// Checks the manifest, then requires one metadata entry per metadata file it lists, with
    /// matching length and SHA-256, then validates the parsed resources against all paths and
    /// hashes. Example: three listed metadata files but four entries fails the count even if three
    /// match.
    /// </summary>
    public static void Validate(CloudLibraryBaselineSnapshot snapshot)
    {
        ManifestJson.Validate(snapshot.Manifest, snapshot.Manifest.LibraryId);
        var expectedMetadata = snapshot.Manifest.Files
            .Where(f => ResourceLayout.ParseFilePath(f.Path).IsMetadata)
            .ToList();
        // The total comes from manifest sizes, so the 64 MiB cap applies before any bytes are
        // hashed or parsed.
        if (snapshot.Metadata.Count != expectedMetadata.Count ||
            expectedMetadata.Sum(f => f.Size) > 64L * 1024 * 1024)
            throw new ResourceContractException("已发布 JSON 快照不完整或超过 64 MiB。");
        var resources = new List<LibraryResource>();
        foreach (var file in expectedMetadata)
        {
            if (!snapshot.Metadata.TryGetValue(file.Path, out var bytes) ||
                bytes.Length != file.Size || ResourceJson.Sha256(bytes) != file.Sha256)
                throw new ResourceContractException("已发布 JSON 快照与清单不一致：" + file.Path);
            var path = ResourceLayout.ParseFilePath(file.Path);
            resources.Add(ResourceJson.Parse(Utf8.GetString(bytes), path.Kind, path.Id));
        }
        ResourceCatalogValidator.Validate(resources, snapshot.Manifest.Files.Select(f => f.Path),
            snapshot.Manifest.Files.ToDictionary(file => file.Path, file => file.Sha256, StringComparer.Ordinal));
    }

    /// <summary>
    /// Reads only the metadata files the manifest lists, each capped at 1 MiB, and returns only
    /// after Validate, so callers get a snapshot consistent with its manifest or an exception.
    /// </summary>
    private static CloudLibraryBaselineSnapshot LoadSnapshot(string root, string spaceId, string publishId)
    {
        var directory = SnapshotRoot(root, publishId);
        var manifest = LoadSnapshotManifest(root, spaceId, publishId);
        var metadata = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var metadataFiles = manifest.Files.Where(f => ResourceLayout.ParseFilePath(f.Path).IsMetadata).ToList();
        if (metadataFiles.Sum(f => f.Size) > 64L * 1024 * 1024)
            throw new ResourceContractException("已发布 JSON 快照超过 64 MiB。");
        foreach (var item in metadataFiles)
            metadata.Add(item.Path, ResourceStorageFiles.ReadBounded(
                ResourceStorageFiles.PathUnder(directory, item.Path), 1024 * 1024));
        var snapshot = new CloudLibraryBaselineSnapshot(manifest, metadata);
        Validate(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Parses the stored manifest within a 16 MiB cap for the given library ID and requires it to
    /// report the publish ID it is stored under.
    /// </summary>
    private static CloudLibraryManifest LoadSnapshotManifest(string root, string spaceId, string publishId)
    {
        var file = ResourceStorageFiles.PathUnder(SnapshotRoot(root, publishId), "library.manifest.json");
        var manifest = ManifestJson.Parse(Utf8.GetString(ResourceStorageFiles.ReadBounded(file, 16 * 1024 * 1024)), spaceId);
        if (manifest.PublishId != publishId) throw new ResourceContractException("同步基线的发布身份不一致。");
        return manifest;
    }

    /// <summary>
    /// Every snapshot path is built here, so an invalid ID is rejected before it becomes part of a
    /// directory name.
    /// </summary>
    private static string SnapshotRoot(string root, string id)
    {
        if (!ResourceLayout.IsValidId(id)) throw new ResourceContractException("同步基线的发布 ID 无效。");
        return ResourceStorageFiles.PathUnder(root, ".soldator/baselines/" + id);
    }

    /// <summary>
    /// Version defaults to 1, so every pointer written here carries 1, and a pointer read back with
    /// any other version is rejected.
    /// </summary>
    private sealed class BaselinePointer
    {
        public int Version { get; set; } = 1;
        public string PublishId { get; set; } = string.Empty;
    }
}

/// <summary>
/// A publication in progress: the manifest it was based on plus its files and resources.
/// CommitAttempted is excluded from JSON, so it reads back as false after a round trip.
/// </summary>
public sealed class CloudLibraryPendingPublication
{
    public int Version { get; set; } = 3;
    public int PublicationProtocolVersion { get; set; }
    public string LibraryId { get; set; } = string.Empty;
    public string PublishId { get; set; } = string.Empty;
    public CloudLibraryManifest BaseManifest { get; set; } = new();
    public List<CloudLibraryManifestFile> Files { get; set; } = new();
    public List<CloudLibraryPublishResource> Resources { get; set; } = new();
    public DateTimeOffset CreatedAtUtc { get; set; }
    [JsonIgnore]
    public bool CommitAttempted { get; set; }
}

public sealed class CloudLibraryPublicationFileChange
{
    public CloudLibraryManifestFile File { get; set; } = new();
    public bool IsAdded { get; set; }
    public string ResourceName { get; set; } = string.Empty;
    public string ResourceCode { get; set; } = string.Empty;
    public IReadOnlyList<ResourceFieldChange> FieldChanges { get; set; } = Array.Empty<ResourceFieldChange>();
}

/// <summary>
/// Records what an upload preview was computed against: a base generation of at least 1, an
/// optional publish ID that must be valid, and the files passed through CloneFile and sorted by
/// path ordinally, so their order does not depend on the input.
/// </summary>
public sealed class CloudLibraryPublicationExpectation
{
    public CloudLibraryPublicationExpectation(long baseGeneration, IEnumerable<CloudLibraryManifestFile> files,
        string? publishId = null)
    {
        if (baseGeneration < 1 || publishId is not null && !ResourceLayout.IsValidId(publishId))
            throw new ResourceContractException("上传预览的基线或计划身份无效。");
        BaseGeneration = baseGeneration;
        PublishId = publishId;
        Files = files.Select(ManifestJson.CloneFile).OrderBy(f => f.Path, StringComparer.Ordinal).ToList().AsReadOnly();
    }

    public long BaseGeneration { get; }
    public string? PublishId { get; }
    public IReadOnlyList<CloudLibraryManifestFile> Files { get; }
}
