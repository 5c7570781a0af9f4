/*
 * Keeps a per-user JSON list of recently opened project folders and serializes access across
 * processes with an exclusively opened sibling ".lock" file. Every public change goes through
 * Mutate, which takes the lock, loads and validates the file, lets a callback edit the entry list,
 * and saves only when that callback returns true. Saves write a uniquely named temporary file,
 * flush it to disk, then swap it in, keeping the previous file as ".bak". Entries are matched by
 * full project root, and ProjectId checks plus timestamps stop a caller with an older view from
 * overwriting a newer entry. Unreadable or invalid content raises RecentProjectIndexException, and
 * Rebuild moves such a file aside and starts an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace SoldaTor.Infrastructure.Projects;

public sealed class RecentProjectIndexStore
{
    /// <summary>
    /// Load rejects any file whose schemaVersion differs from this value, and new data objects
    /// start with it.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// IsFileSharingConflict compares exception HResults against this and the next constant to
    /// decide whether opening the lock file is retried.
    /// </summary>
    private const int SharingViolationHResult = unchecked((int)0x80070020);
    private const int LockViolationHResult = unchecked((int)0x80070021);
    /// <summary>
    /// Always a full path, and the ".lock", ".bak", ".tmp" and ".invalid-" sibling names are all
    /// built from it.
    /// </summary>
    private readonly string _filePath;

    /// <summary>
    /// Default location is SoldaTor\RecentProjects\recent-projects.json under the local
    /// application-data folder.
    /// </summary>
    public RecentProjectIndexStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTor", "RecentProjects", "recent-projects.json"))
    {
    }

    /// <summary>
    /// A null path throws, and a relative path is resolved against the current directory once, at
    /// construction.
    /// </summary>
    public RecentProjectIndexStore(string filePath) =>
        _filePath = Path.GetFullPath(filePath ?? throw new ArgumentNullException(nameof(filePath)));

    public IReadOnlyList<RecentProjectEntry> Read()
    {
        // Reading also takes the lock, so it never interleaves with another process replacing the
        // file.
        using var _ = AcquireLock();
        // Pinned entries come first, then the most recent effective visit, then project name
        // ignoring case in the current culture.
        return Load().Entries.OrderByDescending(x => x.IsPinned).ThenByDescending(x => x.EffectiveLastVisitedAtUtc).ThenBy(x => x.ProjectName, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.Copy()).ToArray();
    }

    /// <summary>
    /// With no observation time, an entry holding a different ProjectId is always replaced and
    /// stamped with the current time.
    /// </summary>
    public void AddReference(string projectRoot, DesignProject project) => AddReference(projectRoot, project, null);

    /// <summary>
    /// For an existing root with a different ProjectId, a supplied observedAtUtc must not be older
    /// than the entry's last effective visit or identity observation. Example: stored
    /// IdentityObservedAtUtc 10:05 and observedAtUtc 10:00 throws, while 10:10 replaces the entry
    /// and drops its pin and visit history. The same ProjectId only refreshes name and number, and
    /// saves only if they changed.
    /// </summary>
    public void AddReference(string projectRoot, DesignProject project, DateTimeOffset? observedAtUtc)
    {
        var root = ProjectPaths.GetFullProjectRoot(projectRoot);
        Mutate(entries =>
        {
            var entry = Find(entries, root);
            if (entry == null)
            {
                entries.Add(NewEntry(root, project, observedAtUtc ?? DateTimeOffset.UtcNow));
                return true;
            }

            if (!string.Equals(entry.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                if (observedAtUtc is { } newReference && (entry.EffectiveLastVisitedAtUtc > newReference || entry.IdentityObservedAtUtc > newReference))
                {
                    throw new InvalidOperationException(
                        "最近项目入口已更新，请重新选择项目目录。");
                }

                entries[entries.IndexOf(entry)] = NewEntry(root, project, observedAtUtc ?? DateTimeOffset.UtcNow);
                return true;
            }
            return UpdateDisplay(entry, project);
        });
    }

    public void RecordVisit(string projectRoot, DesignProject project, string drawingRelativePath, DateTimeOffset? visitedAtUtc = null)
    {
        var root = ProjectPaths.GetFullProjectRoot(projectRoot);
        var drawingPath = ProjectPaths.NormalizeProjectRelativePath(drawingRelativePath);
        // The drawing is checked against the project's registered drawings before the lock is
        // taken, so an unknown drawing throws without touching the file.
        if (!project.Drawings.Any(x => string.Equals(x.DwgRelativePath, drawingPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("图纸不在项目登记中。", nameof(drawingRelativePath));
        }

        var now = visitedAtUtc ?? DateTimeOffset.UtcNow;
        Mutate(entries =>
        {
            var entry = Find(entries, root);
            var differentProject = entry != null && !string.Equals(entry.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase);
            // Visits that are not newer than the last effective visit are ignored, and so are
            // visits not newer than the moment a different project was observed in this folder.
            // Returning false skips the save.
            if (entry?.EffectiveLastVisitedAtUtc is { } latest && now <= latest ||
                differentProject && entry?.IdentityObservedAtUtc is { } observed && now <= observed)
            {
                return false;
            }

            if (entry == null)
            {
                entry = NewEntry(root, project);
                entries.Add(entry);
            }
            else if (differentProject)
            {
                // A different project in the same folder replaces the entry outright, so its pin
                // and visit history are lost.
                entries[entries.IndexOf(entry)] = entry = NewEntry(root, project);
            }
            else
            {
                UpdateDisplay(entry, project);
            }

            // A repeat visit to the same drawing within one minute of LastVisitedAtUtc keeps that
            // time and only records the newest one. Example: visits at 10:00:00 and 10:00:40 leave
            // LastVisitedAtUtc at 10:00:00 with LatestVisitObservedAtUtc 10:00:40. A visit at
            // 10:01:10 is 70 s after 10:00:00, so LastVisitedAtUtc is reset to 10:01:10 and
            // LatestVisitObservedAtUtc is cleared.
            if (entry.LastVisitedAtUtc is { } previous && now - previous < TimeSpan.FromMinutes(1) &&
                string.Equals(entry.LastDrawingRelativePath, drawingPath, StringComparison.OrdinalIgnoreCase))
            {
                entry.LatestVisitObservedAtUtc = now;
            }
            else
            {
                entry.LatestVisitObservedAtUtc = null;
                entry.LastDrawingRelativePath = drawingPath;
                entry.LastVisitedAtUtc = now;
            }
            return true;
        });
    }

    /// <summary>
    /// Throws if the root has no entry, and does not write when the pin state is already as
    /// requested.
    /// </summary>
    public void SetPinned(string projectRoot, bool pinned, string expectedProjectId = null)
    {
        var root = ProjectPaths.GetFullProjectRoot(projectRoot);
        Mutate(entries =>
        {
            var entry = Find(entries, root) ?? throw new InvalidOperationException("项目不在最近项目列表中。");
            VerifyExpectedIdentity(entry, expectedProjectId);
            if (entry.IsPinned == pinned) return false;
            entry.IsPinned = pinned;
            return true;
        });
    }

    /// <summary>
    /// A root with no entry is a silent no-op, but an identity mismatch on an existing entry still
    /// throws.
    /// </summary>
    public void Remove(string projectRoot, string expectedProjectId = null)
    {
        var root = ProjectPaths.GetFullProjectRoot(projectRoot);
        Mutate(entries =>
        {
            var entry = Find(entries, root);
            if (entry == null) return false;
            VerifyExpectedIdentity(entry, expectedProjectId);
            return entries.Remove(entry);
        });
    }

    /// <summary>
    /// A null expectedProjectId skips the check, and otherwise the IDs are compared ignoring case.
    /// </summary>
    private static void VerifyExpectedIdentity(RecentProjectEntry entry, string expectedProjectId)
    {
        if (expectedProjectId != null &&
            !string.Equals(entry.ProjectId, expectedProjectId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("此目录的项目入口已变更，请刷新列表后重试。");
        }
    }

    /// <summary>
    /// Moves an entry to a new root only when the ProjectId matches and no other entry already owns
    /// the new root. If both paths resolve to the same entry, the move is allowed.
    /// </summary>
    public void Relocate(string oldRoot, string newRoot, DesignProject project)
    {
        var oldPath = ProjectPaths.GetFullProjectRoot(oldRoot);
        var newPath = ProjectPaths.GetFullProjectRoot(newRoot);
        Mutate(entries =>
        {
            var entry = Find(entries, oldPath) ?? throw new InvalidOperationException("原项目不在最近项目列表中。");
            if (!string.Equals(entry.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("所选位置的项目 ID 与原项目不一致，不能自动替换入口。");
            }
            var existing = Find(entries, newPath);
            if (existing != null && !ReferenceEquals(existing, entry))
            {
                throw new InvalidOperationException("所选位置已在最近项目列表中。");
            }
            entry.ProjectRoot = newPath;
            // Restamping the identity time makes later AddReference and RecordVisit calls carrying
            // older timestamps lose against this move.
            entry.IdentityObservedAtUtc = DateTimeOffset.UtcNow;
            UpdateDisplay(entry, project);
            // A remembered drawing that the project at the new location no longer lists is
            // cleared.
            if (entry.LastDrawingRelativePath != null && !project.Drawings.Any(x =>
                string.Equals(x.DwgRelativePath, entry.LastDrawingRelativePath, StringComparison.OrdinalIgnoreCase)))
            {
                entry.LastDrawingRelativePath = null;
            }
            return true;
        });
    }

    /// <summary>
    /// Does not call Load, so it works even on a file that fails validation. Returns the path the
    /// old file was moved to, or null if there was none.
    /// </summary>
    public string Rebuild()
    {
        using var _ = AcquireLock();
        string backup = null;
        if (File.Exists(_filePath))
        {
            backup = _filePath + ".invalid-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N");
            File.Move(_filePath, backup);
        }
        Save(new RecentProjectIndexData());
        return backup;
    }

    private void Mutate(Func<List<RecentProjectEntry>, bool> update)
    {
        using var _ = AcquireLock();
        var data = Load();
        // The lock is held across load, update and save, so two processes cannot both read the
        // same state and overwrite each other.
        if (update(data.Entries)) Save(data);
    }

    private RecentProjectIndexData Load()
    {
        // A missing file yields an empty list, and nothing is written until a mutation returns
        // true.
        if (!File.Exists(_filePath)) return new RecentProjectIndexData();
        try
        {
            using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var data = JsonSerializer.Deserialize<RecentProjectIndexData>(stream, JsonOptions);
            // Rejects a wrong version, a null list, any entry without root or ID, and roots
            // duplicated ignoring case. IO errors other than JSON parsing propagate unchanged.
            if (data?.SchemaVersion != CurrentSchemaVersion || data.Entries == null ||
                data.Entries.Any(x => x == null || string.IsNullOrWhiteSpace(x.ProjectRoot) || string.IsNullOrWhiteSpace(x.ProjectId)) ||
                data.Entries.GroupBy(x => x.ProjectRoot, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            {
                throw new RecentProjectIndexException("最近项目列表格式无效或版本不受支持。项目文件未受影响。");
            }
            return data;
        }
        catch (JsonException exception)
        {
            throw new RecentProjectIndexException("最近项目列表无法读取。项目文件未受影响。", exception);
        }
    }

    private void Save(RecentProjectIndexData data)
    {
        // A new GUID per save, together with CreateNew, means an existing file is never
        // overwritten during staging.
        var staging = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, data, JsonOptions);
                // Flushing through to disk before the swap keeps a crash from leaving a replaced
                // but empty index.
                stream.Flush(true);
            }
            // Each save overwrites the single ".bak" copy, and File.Replace is told to ignore
            // metadata merge errors.
            if (File.Exists(_filePath)) File.Replace(staging, _filePath, _filePath + ".bak", true);
            else File.Move(staging, _filePath);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>
    /// Creates the directory first, because opening the lock file would otherwise fail on first
    /// use. The returned stream is the lock itself, and disposing it releases the lock.
    /// </summary>
    private FileStream AcquireLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return new FileStream(_filePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception) when (IsFileSharingConflict(exception))
            {
                // 25 attempts spaced 40 ms apart give about one second of waiting, and IO errors
                // that are not sharing conflicts propagate on the first attempt.
                if (attempt == 25) throw new IOException("最近项目列表正被其他进程使用，请稍后重试。", exception);
                Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// Checks the inner exception too, for errors that wrap the sharing or lock violation.
    /// </summary>
    public static bool IsFileSharingConflict(IOException exception) =>
        exception.HResult is SharingViolationHResult or LockViolationHResult ||
        exception.InnerException?.HResult is SharingViolationHResult or LockViolationHResult;

    private static RecentProjectEntry Find(List<RecentProjectEntry> entries, string root) =>
        entries.FirstOrDefault(x => ProjectPaths.PathsEqual(x.ProjectRoot, root));

    /// <summary>
    /// Pin and visit fields stay at their defaults, so a new entry starts unpinned with no visit
    /// recorded.
    /// </summary>
    private static RecentProjectEntry NewEntry(string root, DesignProject project, DateTimeOffset? identityObservedAtUtc = null) => new()
    {
        ProjectRoot = root,
        ProjectId = project.ProjectId,
        ProjectName = project.ProjectName,
        ProjectNo = project.ProjectNo,
        IdentityObservedAtUtc = identityObservedAtUtc
    };

    /// <summary>
    /// Uses ordinal comparison and returns whether any field differed, which lets callers skip a
    /// save when nothing changed.
    /// </summary>
    private static bool UpdateDisplay(RecentProjectEntry entry, DesignProject project)
    {
        var changed = entry.ProjectId != project.ProjectId || entry.ProjectName != project.ProjectName || entry.ProjectNo != project.ProjectNo;
        entry.ProjectId = project.ProjectId;
        entry.ProjectName = project.ProjectName;
        entry.ProjectNo = project.ProjectNo;
        return changed;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
    private sealed class RecentProjectIndexData
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        [JsonPropertyName("entries")]
        public List<RecentProjectEntry> Entries { get; set; } = new();
    }
}

public sealed class RecentProjectIndexException : Exception
{
    public RecentProjectIndexException(string message) : base(message) { }
    public RecentProjectIndexException(string message, Exception innerException) : base(message, innerException) { }
}
