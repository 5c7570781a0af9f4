/*
 * Keeps Windows shortcut (.lnk) files, named after each resource, in every kind's layout folder.
 * Each shortcut points at that resource's asset file. The files are tracked in a JSON manifest
 * under ".soldator" that records each shortcut's SHA-256, so files a user has edited or owns are
 * neither overwritten nor deleted. Refresh reads the manifest, runs RefreshKind for "node" and
 * then "edge" against a shared copy of the entries, and writes the result atomically.
 * IsManagedFile and IsMetadataFile let other code recognize these files, and IsFailure decides
 * which exceptions become warnings or false instead of propagating.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

internal static class ResourceDirectoryShortcuts
{
    private const string ManifestName = "directory-shortcuts.json";
    /// <summary>
    /// Unknown manifest properties raise JsonException, which IsFailure catches, so a manifest with
    /// extra fields is rejected rather than partly read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    private sealed class Manifest
    {
        public int Version { get; set; }
        public List<Entry>? Entries { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    private sealed class Entry
    {
        public string Kind { get; set; } = "";
        public string Id { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// The manifest lives at "&lt;root&gt;/.soldator/directory-shortcuts.json".
    /// </summary>
    private static string ManifestPath(string root) => ResourceStorageFiles.PathUnder(root, ".soldator/" + ManifestName);
    /// <summary>
    /// Keys are compared case-insensitively wherever they are used, so "node/A.lnk" and
    /// "node/a.lnk" are the same entry.
    /// </summary>
    private static string Key(Entry entry) => entry.Kind + "/" + entry.FileName;

    /// <summary>
    /// A missing file yields an empty version-1 manifest, and the read is capped at 4 MiB. The
    /// whole manifest is rejected if any entry has an unsupported kind, an invalid id, or a file
    /// name that is blank, carries a path, reserved or control characters, or lacks ".lnk". It is
    /// also rejected if a hash is not 64 lowercase hex digits or two keys collide. It throws
    /// instead of repairing, so the file on disk is never rewritten from bad data.
    /// </summary>
    private static Manifest Read(string path)
    {
        PhysicalLibraryPath.RejectLinkedAncestors(path);
        if (!File.Exists(StorageFilePath.ForIo(path))) return new Manifest { Version = 1, Entries = [] };
        var data = ResourceStorageFiles.ReadBounded(path, 4 * 1024 * 1024);
        var manifest = JsonSerializer.Deserialize<Manifest>(data, Json);
        if (manifest is null || manifest.Version != 1 || manifest.Entries is null ||
            manifest.Entries.Any(e => e is null || !ResourceNoteFiles.Supports(e.Kind) || !ResourceLayout.IsValidId(e.Id) ||
                string.IsNullOrWhiteSpace(e.FileName) || Path.GetFileName(e.FileName) != e.FileName || e.FileName.IndexOfAny(['/', '\\', ':', '<', '>', '"', '|', '?', '*']) >= 0 ||
                e.FileName.Any(ch => ch < ' ') || !e.FileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(e.Sha256 ?? "", "^[0-9a-f]{64}$")) ||
            manifest.Entries.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Entries.Count)
            throw new ResourceContractException("名称快捷方式管理记录无效，已保留原文件：" + path);
        return manifest;
    }

    public static bool IsMetadataFile(string path)
    {
        // Only the manifest or its .bak inside a ".soldator" folder counts, and only if it parses
        // as a valid manifest.
        if (string.IsNullOrWhiteSpace(path) || Path.GetFileName(Path.GetDirectoryName(path)) != ".soldator" ||
            (Path.GetFileName(path) != ManifestName && Path.GetFileName(path) != ManifestName + ".bak")) return false;
        // Any unreadable or invalid manifest, reported through an IsFailure exception, simply
        // makes the answer false.
        try { return File.Exists(StorageFilePath.ForIo(path)) && Read(path) is not null; }
        catch (Exception ex) when (IsFailure(ex)) { return false; }
    }

    /// <summary>
    /// True only if the path sits directly in the kind's root folder (full paths compared ignoring
    /// case), the manifest has an entry for that kind and file name, and the file's current hash
    /// still equals the recorded one. A shortcut the user has edited therefore stops counting as
    /// managed.
    /// </summary>
    public static bool IsManagedFile(string root, string kind, string path)
    {
        try
        {
            PhysicalLibraryPath.RejectLinkedAncestors(path);
            var directory = Path.GetFullPath(Path.GetDirectoryName(path)!);
            if (!ResourceNoteFiles.Supports(kind) || !string.Equals(directory, Path.GetFullPath(Path.Combine(root, ResourceLayout.Root(kind))), StringComparison.OrdinalIgnoreCase)) return false;
            var entry = Read(ManifestPath(root)).Entries!.SingleOrDefault(e =>
                e.Kind == kind && string.Equals(e.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
            return entry is not null && File.Exists(StorageFilePath.ForIo(path)) && ResourceStore.FileHash(path) == entry.Sha256;
        }
        catch (Exception ex) when (IsFailure(ex)) { return false; }
    }

    public static void Refresh(string root, ResourceCatalog catalog, List<string> warnings)
    {
        // Does nothing on non-Windows systems, leaving both the shortcuts and the manifest
        // untouched.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try
        {
            var manifestPath = ManifestPath(root);
            var manifest = Read(manifestPath);
            // All prior entries for every kind are copied into the map first. RefreshKind then
            // overwrites or removes entries, so a kind that throws part-way keeps its old records.
            var next = (manifest.Entries ?? []).ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
            foreach (var kind in new[] { "node", "edge" }) RefreshKind(root, kind, catalog, manifest, next, warnings);
            // Ordinal sorting makes the written manifest stable from run to run.
            manifest.Entries = next.Values.OrderBy(Key, StringComparer.Ordinal).ToList();
            // No manifest is created when there is nothing to record, but an existing one is
            // rewritten even if it is now empty.
            if (manifest.Entries.Count > 0 || File.Exists(StorageFilePath.ForIo(manifestPath)))
                ResourceStorageFiles.WriteAtomic(manifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
        }
        catch (Exception ex) when (IsFailure(ex)) { warnings.Add("名称快捷方式未完成（" + root + "）：" + ex.Message); }
    }

    /// <summary>
    /// Only valid resources with intact assets get shortcuts. currentIds covers every resource of
    /// the kind, so an invalid resource that still exists keeps its old shortcut instead of having
    /// it cleaned up.
    /// </summary>
    private static void RefreshKind(string root, string kind, ResourceCatalog catalog, Manifest prior, Dictionary<string, Entry> next, List<string> warnings)
    {
        var directory = Path.Combine(root, ResourceLayout.Root(kind));
        var resources = catalog.Resources.Where(r => r.Key.Kind == kind && r.IsBusinessValid && r.AreAssetsIntact).OrderBy(r => r.Key.Id, StringComparer.Ordinal).ToList();
        var currentIds = catalog.Resources.Where(r => r.Key.Kind == kind).Select(r => r.Key.Id).ToHashSet(StringComparer.Ordinal);
        var completed = new HashSet<string>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prev = prior.Entries!.Where(e => e.Kind == kind).ToDictionary(e => e.FileName, StringComparer.OrdinalIgnoreCase);
        var names = resources.ToDictionary(r => r.Key.Id, r => Path.GetFileNameWithoutExtension(ResourceNoteFiles.FormatFileName(r.Resource)));
        // These are base names shared by two or more resources. Such resources skip the bare name
        // and start at the 8-character id suffix. For example, two resources both named "Pump"
        // become "Pump (1a2b3c4d).lnk" and "Pump (5e6f7a8b).lnk", falling back to the full id if
        // those clash.
        var baseCounts = resources.GroupBy(r => FileName(directory, names[r.Key.Id]), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in resources)
        {
            var id = resource.Key.Id;
            try
            {
                var baseName = FileName(directory, names[id]);
                string[] suffixes = baseCounts.Contains(baseName) ? [" (" + id.Substring(0, 8) + ")", " (" + id + ")"] : ["", " (" + id.Substring(0, 8) + ")", " (" + id + ")"];
                string? fileName = null;
                foreach (var suffix in suffixes)
                {
                    var candidate = FileName(directory, names[id], suffix);
                    var candidatePath = Path.Combine(directory, candidate);
                    PhysicalLibraryPath.RejectLinkedAncestors(candidatePath);
                    if (used.Contains(candidate) || Directory.Exists(StorageFilePath.ForIo(candidatePath))) continue;
                    // A candidate is taken if no file exists there, or if the file is this same
                    // resource's shortcut with an unchanged hash. A user's file or another
                    // resource's shortcut makes it move on to the next suffix.
                    if (!File.Exists(StorageFilePath.ForIo(candidatePath)) || prev.TryGetValue(candidate, out var entry) && entry.Id == id && ResourceStore.FileHash(candidatePath) == entry.Sha256) { fileName = candidate; break; }
                }
                // When every suffix is blocked, this resource is skipped with a warning and
                // nothing is overwritten.
                if (fileName is null) throw new IOException("名称与用户文件冲突，已保留原文件。");
                used.Add(fileName);
                var target = Path.Combine(directory, fileName);
                var assetPath = ResourceStore.AssetPath(root, kind, id);
                PhysicalLibraryPath.RejectLinkedAncestors(assetPath);
                // The shortcut is rewritten only if it was not previously recorded under this
                // name, is missing, or points somewhere other than the asset.
                if (!prev.TryGetValue(fileName, out var existing) || !File.Exists(StorageFilePath.ForIo(target)) || WindowsShortcut.TryGetTargetPath(target) != assetPath)
                    WindowsShortcut.CreateOrUpdate(target, assetPath, ResourceNoteFiles.KindLabel(kind) + "：" + resource.Resource.Name);
                // The hash is taken after any write, so the entry matches the file actually on
                // disk.
                var updated = new Entry { Kind = kind, Id = id, FileName = fileName, Sha256 = ResourceStore.FileHash(target) };
                next[Key(updated)] = updated;
                completed.Add(id);
            }
            catch (Exception ex) when (IsFailure(ex)) { warnings.Add("名称快捷方式未更新（" + kind + "/" + id + "，" + directory + "）：" + ex.Message); }
        }
        // Cleanup covers prior entries not reused in this run whose resource is gone, or whose
        // resource now has a shortcut under another name. Entries for resources that failed above
        // are kept.
        foreach (var entry in prev.Values.Where(e => !used.Contains(e.FileName) && (!currentIds.Contains(e.Id) || completed.Contains(e.Id))))
        {
            var path = Path.Combine(directory, entry.FileName);
            try
            {
                PhysicalLibraryPath.RejectLinkedAncestors(path);
                if (File.Exists(StorageFilePath.ForIo(path)))
                {
                    // An edited shortcut is left on disk but dropped from the manifest, so it is
                    // no longer managed.
                    if (ResourceStore.FileHash(path) != entry.Sha256) { warnings.Add("快捷方式已被用户修改，已保留：" + path); next.Remove(Key(entry)); continue; }
                    File.Delete(StorageFilePath.ForIo(path));
                }
                next.Remove(Key(entry));
            }
            catch (Exception ex) when (IsFailure(ex)) { warnings.Add("旧名称快捷方式未清理（" + path + "）：" + ex.Message); }
        }
    }

    /// <summary>
    /// The budget is 255 minus the full folder path, a separator and the suffix. For example, a
    /// 200-character folder with the 11-character suffix " (1a2b3c4d)" gives 43, leaving at most 39
    /// characters of name before ".lnk".
    /// </summary>
    private static string FileName(string directory, string name, string suffix = "")
    {
        var maxLength = 255 - Path.GetFullPath(directory).Length - 1 - suffix.Length;
        const int extensionLength = 4;
        if (maxLength <= extensionLength) throw new PathTooLongException("目录过长，无法保留可读名称和身份后缀，请选择较短的工作区。");
        // The name is capped at 80 characters, trimmed of trailing spaces and dots, then sanitized
        // and trimmed again. An empty result becomes "_".
        var clean = ResourceNoteFiles.SafeSubstring(name, Math.Min(maxLength - extensionLength, 80)).TrimEnd(' ', '.');
        clean = ResourceNoteFiles.SafeSubstring(Path.GetFileNameWithoutExtension(ResourceNoteFiles.SanitizeFileName(clean)), maxLength - extensionLength).TrimEnd(' ', '.');
        return (clean.Length == 0 ? "_" : clean) + suffix + ".lnk";
    }

    /// <summary>
    /// Only these exception types become warnings or false; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool IsFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or ResourceContractException or JsonException or InvalidOperationException or COMException or ArgumentException or NotSupportedException;
}
