/*
 * Keeps a per-user JSON index of recently opened design projects, keyed by full project root and
 * shared across processes through an exclusive lock file beside it. Every public call takes the
 * lock and loads and validates the whole file. Mutating calls run a callback over the entry list
 * and rewrite the file only when that callback reports a change. Saves go through a uniquely named
 * temp file that then replaces the index, with the previous copy kept as .bak. An unreadable or
 * wrong-version index raises RecentProjectIndexException, and Rebuild moves it aside and starts an
 * empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace SoldaTor.Infrastructure.Projects;
/// <summary>
/// One row of the index. Copy is a shallow clone, which shares nothing mutable because every
/// property is a string, a nullable value or a bool.
/// </summary>
public sealed class RecentProjectEntry
{
    public string ProjectRoot { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectNo { get; set; }
    public string? LastDrawingRelativePath { get; set; }
    public DateTimeOffset? LastVisitedAtUtc { get; set; }
    public bool IsPinned { get; set; }
    internal RecentProjectEntry Copy() => (RecentProjectEntry)MemberwiseClone();
}
public sealed class RecentProjectIndexStore
{
    /// <summary>
    /// Load rejects any file whose schemaVersion differs from this value, and new index data is
    /// written with it by default.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _filePath;
    public RecentProjectIndexStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTor", "RecentProjects", "recent-projects.json")) { }
    /// <summary>
    /// The path is made absolute once, so the lock, temp, .bak and invalid-backup siblings are all
    /// derived from the same full path.
    /// </summary>
    public RecentProjectIndexStore(string filePath) { _filePath = Path.GetFullPath(filePath ?? throw new ArgumentNullException(nameof(filePath))); }
    /// <summary>
    /// Pinned entries come first, then the latest visit (entries never visited sort after all dated
    /// ones under descending order), then the name case-insensitively. Copies are returned, so
    /// callers cannot alter entries that a later save would write.
    /// </summary>
    public IReadOnlyList<RecentProjectEntry> Read() { using (AcquireLock()) return Load().Entries.OrderByDescending(x => x.IsPinned).ThenByDescending(x => x.LastVisitedAtUtc).ThenBy(x => x.ProjectName, StringComparer.CurrentCultureIgnoreCase).Select(x => x.Copy()).ToArray(); }
    /// <summary>
    /// With no entry at this root, a new one is added. An entry at the same root with a different
    /// ProjectId is replaced outright, which drops its pin and visit history. Otherwise only the
    /// name fields are refreshed, and the file is rewritten only if they differed.
    /// </summary>
    public void AddReference(string projectRoot, DesignProject project) { string root = ProjectPaths.GetFullProjectRoot(projectRoot); Mutate(entries => { var existing = Find(entries, root); if (existing is null) { entries.Add(NewEntry(root, project)); return true; } if (!string.Equals(existing.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase)) { entries[entries.IndexOf(existing)] = NewEntry(root, project); return true; } return UpdateDisplay(existing, project); }); }
    /// <summary>
    /// The drawing must be registered in the project before the lock is taken. The visit is ignored
    /// when it is not later than the stored one, or is under a minute after it on the same drawing.
    /// For example, stored 10:00:00 on A: 10:00:40 on A changes nothing, while 10:00:40 on B
    /// records B.
    /// </summary>
    public void RecordVisit(string projectRoot, DesignProject project, string drawingRelativePath, DateTimeOffset? visitedAtUtc = null) { string root = ProjectPaths.GetFullProjectRoot(projectRoot); string drawingPath = ProjectPaths.NormalizeProjectRelativePath(drawingRelativePath); if (!project.Drawings.Any(x => string.Equals(x.DwgRelativePath, drawingPath, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("图纸不在项目登记中。", nameof(drawingRelativePath)); var now = visitedAtUtc ?? DateTimeOffset.UtcNow; Mutate(entries => { var entry = Find(entries, root); bool changed = false; if (entry is null) { entry = NewEntry(root, project); entries.Add(entry); changed = true; } else if (!string.Equals(entry.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase)) { entries[entries.IndexOf(entry)] = entry = NewEntry(root, project); changed = true; } else changed = UpdateDisplay(entry, project); if (entry.LastVisitedAtUtc is { } previousVisit && (now <= previousVisit || now - previousVisit < TimeSpan.FromMinutes(1) && string.Equals(entry.LastDrawingRelativePath, drawingPath, StringComparison.OrdinalIgnoreCase))) return changed; entry.LastDrawingRelativePath = drawingPath; entry.LastVisitedAtUtc = now; return true; }); }
    /// <summary>
    /// Throws when the root is not listed, and skips the write when the flag already matches.
    /// </summary>
    public void SetPinned(string projectRoot, bool pinned) { string root = ProjectPaths.GetFullProjectRoot(projectRoot); Mutate(entries => { var entry = Find(entries, root) ?? throw new InvalidOperationException("项目不在最近项目列表中。"); if (entry.IsPinned == pinned) return false; entry.IsPinned = pinned; return true; }); }
    /// <summary>
    /// Removes every entry whose root matches, and saves only when at least one was removed.
    /// </summary>
    public void Remove(string projectRoot) { string root = ProjectPaths.GetFullProjectRoot(projectRoot); Mutate(entries => entries.RemoveAll(x => ProjectPaths.PathsEqual(x.ProjectRoot, root)) > 0); }
    /// <summary>
    /// The entry at the old root must carry the same ProjectId. Another entry already at the new
    /// root is rejected, but the same entry is allowed when both roots resolve equal. The last
    /// drawing is cleared when the project no longer registers it, and the index is always saved.
    /// </summary>
    public void Relocate(string oldRoot, string newRoot, DesignProject project) { string oldPath = ProjectPaths.GetFullProjectRoot(oldRoot), newPath = ProjectPaths.GetFullProjectRoot(newRoot); Mutate(entries => { var entry = Find(entries, oldPath) ?? throw new InvalidOperationException("原项目不在最近项目列表中。"); if (!string.Equals(entry.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("所选位置的项目 ID 与原项目不一致，不能自动替换入口。"); var collision = Find(entries, newPath); if (collision is not null && !ReferenceEquals(collision, entry)) throw new InvalidOperationException("所选位置已在最近项目列表中。"); entry.ProjectRoot = newPath; UpdateDisplay(entry, project); if (entry.LastDrawingRelativePath is not null && !project.Drawings.Any(x => string.Equals(x.DwgRelativePath, entry.LastDrawingRelativePath, StringComparison.OrdinalIgnoreCase))) entry.LastDrawingRelativePath = null; return true; }); }
    /// <summary>
    /// The timestamp and GUID make each moved-aside name unique, so repeated rebuilds cannot
    /// collide. Returns null when no file existed.
    /// </summary>
    public string? Rebuild() { using (AcquireLock()) { string? backup = null; if (File.Exists(_filePath)) { backup = _filePath + ".invalid-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"); File.Move(_filePath, backup); } Save(new()); return backup; } }
    /// <summary>
    /// Load, update and save all happen under one lock hold, so another process cannot write
    /// between this read and this write.
    /// </summary>
    private void Mutate(Func<List<RecentProjectEntry>, bool> update) { using (AcquireLock()) { var data = Load(); if (update(data.Entries)) Save(data); } }
    /// <summary>
    /// A missing file reads as an empty index. Entries with a blank root or id, or two roots
    /// differing only by case, make the whole file invalid rather than being skipped. Only JSON
    /// errors are wrapped; I/O errors propagate.
    /// </summary>
    private RecentProjectIndexData Load() { if (!File.Exists(_filePath)) return new(); try { using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read); var loaded = JsonSerializer.Deserialize<RecentProjectIndexData>(stream, JsonOptions); if (loaded?.SchemaVersion != CurrentSchemaVersion || loaded.Entries is null || loaded.Entries.Any(x => x is null || string.IsNullOrWhiteSpace(x.ProjectRoot) || string.IsNullOrWhiteSpace(x.ProjectId)) || loaded.Entries.GroupBy(x => x.ProjectRoot, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1)) throw new RecentProjectIndexException("最近项目列表格式无效或版本不受支持。项目文件未受影响。"); return loaded; } catch (JsonException ex) { throw new RecentProjectIndexException("最近项目列表无法读取。项目文件未受影响。", ex); } }
    /// <summary>
    /// CreateNew on a GUID name never reuses an existing file, and Flush(true) pushes the bytes to
    /// disk before the swap. The finally block deletes the temp file only when the replace or move
    /// did not consume it.
    /// </summary>
    private void Save(RecentProjectIndexData data) { string temp = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, data, JsonOptions); stream.Flush(true); } if (File.Exists(_filePath)) File.Replace(temp, _filePath, _filePath + ".bak", true); else File.Move(temp, _filePath); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    /// <summary>
    /// Creates the folder so the lock and index can be created. It tries 25 times, 40 ms apart
    /// (about one second in all). The exception filter lets the IOException from the final attempt
    /// reach the caller. The lock is released when the returned stream is disposed.
    /// </summary>
    private FileStream AcquireLock() { Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!); for (int attempt = 0; attempt < 25; attempt++) { try { return new FileStream(_filePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) when (attempt < 24) { Thread.Sleep(40); } } throw new IOException("最近项目列表正被其他进程使用，请稍后重试。"); }
    /// <summary>
    /// Matching uses PathsEqual, so the comparison ignores case and trailing separators.
    /// </summary>
    private static RecentProjectEntry? Find(List<RecentProjectEntry> entries, string root) => entries.FirstOrDefault(x => ProjectPaths.PathsEqual(x.ProjectRoot, root));
    /// <summary>
    /// A new entry starts unpinned with no visit recorded.
    /// </summary>
    private static RecentProjectEntry NewEntry(string root, DesignProject project) => new() { ProjectRoot = root, ProjectId = project.ProjectId, ProjectName = project.ProjectName, ProjectNo = project.ProjectNo };
    /// <summary>
    /// Uses ordinal, case-sensitive comparison, so an id differing only in case counts as a change.
    /// The fields are overwritten either way, and the result tells the caller whether a save is
    /// needed.
    /// </summary>
    private static bool UpdateDisplay(RecentProjectEntry entry, DesignProject project) { bool changed = entry.ProjectId != project.ProjectId || entry.ProjectName != project.ProjectName || entry.ProjectNo != project.ProjectNo; entry.ProjectId = project.ProjectId; entry.ProjectName = project.ProjectName; entry.ProjectNo = project.ProjectNo; return changed; }
    /// <summary>
    /// Root object of the JSON file.
    /// </summary>
    private sealed class RecentProjectIndexData
    {
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public List<RecentProjectEntry> Entries { get; set; } = new();
    }
}
/// <summary>
/// Thrown by Load when the index cannot be parsed or fails validation.
/// </summary>
public sealed class RecentProjectIndexException : Exception
{
    public RecentProjectIndexException(string message) : base(message) { }
    public RecentProjectIndexException(string message, Exception innerException) : base(message, innerException) { }
}
