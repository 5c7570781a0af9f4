/*
 * Owns a staging directory named "~" plus 16 hex digits for the life of one backup entry being
 * built. Create picks an id whose name is free in both the staging and entries roots, creates the
 * directory and holds an exclusive .owner file open inside it. CreateFile records each file it
 * makes, and PreparePublish drops .owner and requires exactly drawing.dwg and entry.json to
 * remain. After the caller moves the directory and calls MarkPublished, Cleanup does nothing.
 * Otherwise Cleanup deletes only recorded files and the then-empty directory, returning a message
 * instead of throwing.
 */
using System.IO;
using System.Linq;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

internal sealed class BackupOwnedStage
{
    private const int MaximumNameAttempts = 16;
    /// <summary>
    /// Held open with FileShare.None while the stage is unpublished, and released by PreparePublish
    /// or Cleanup.
    /// </summary>
    private FileStream? _owner;
    private bool _published;
    /// <summary>
    /// Names this instance created; any other entry in the directory counts as foreign content.
    /// </summary>
    private readonly HashSet<string> _owned = new(StringComparer.Ordinal);

    private BackupOwnedStage(string path, Guid id, FileStream owner)
    {
        DirectoryPath = path;
        Id = id;
        _owner = owner;
        _owned.Add(".owner");
    }

    internal string DirectoryPath { get; }
    internal Guid Id { get; }
    internal string PathOf(string name) => Path.Combine(DirectoryPath, name);

    /// <summary>
    /// Each attempt draws a new id, and Guid.Empty is rejected outright. A name already used as a
    /// file or directory in either root skips to the next attempt, as does losing a creation race.
    /// </summary>
    internal static BackupOwnedStage Create(
        string stagingRoot, string entriesRoot, Func<Guid> nextId)
    {
        for (var attempt = 0; attempt < MaximumNameAttempts; attempt++)
        {
            var id = nextId();
            if (id == Guid.Empty)
                throw new InvalidDataException("历史版本标识不能为空。 ");
            var token = id.ToString("N")[..16];
            if (Directory.Exists(Path.Combine(stagingRoot, "~" + token))
                || File.Exists(Path.Combine(stagingRoot, "~" + token))
                || Directory.Exists(Path.Combine(entriesRoot, token))
                || File.Exists(Path.Combine(entriesRoot, token)))
                continue;
            var directory = Path.Combine(stagingRoot, "~" + token);
            if (!BackupFileSystem.TryCreateNewDirectory(directory)) continue;
            BackupFileSystem.RequirePlainDirectory(directory);
            try
            {
                var owner = new FileStream(
                    Path.Combine(directory, ".owner"), FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                var stage = new BackupOwnedStage(directory, id, owner);
                try
                {
                    // Only .owner may exist at this point. On failure the owner handle is closed
                    // before the exception leaves.
                    stage.RequireOnlyOwned();
                    return stage;
                }
                catch
                {
                    owner.Dispose();
                    throw;
                }
            }
            catch (IOException ex) when (BackupFileSystem.IsNameCollision(ex)) { }
        }
        throw new IOException("无法分配不冲突的历史版本标识。 ");
    }

    /// <summary>
    /// CreateNew throws if the name exists; the name is recorded only after the stream opens.
    /// </summary>
    internal FileStream CreateFile(string name)
    {
        var stream = new FileStream(PathOf(name), FileMode.CreateNew,
            FileAccess.Write, FileShare.None);
        _owned.Add(name);
        return stream;
    }

    /// <summary>
    /// The handle is disposed before the delete because it was opened with FileShare.None.
    /// </summary>
    internal void PreparePublish()
    {
        _owner?.Dispose();
        _owner = null;
        File.Delete(PathOf(".owner"));
        _owned.Remove(".owner");
        RequireOnlyOwned();
        // Once .owner is gone, the owned set must be exactly drawing.dwg and entry.json.
        if (_owned.Count != 2 || !_owned.Contains("drawing.dwg") || !_owned.Contains("entry.json"))
            throw new InvalidDataException("暂存快照文件不完整。 ");
    }

    internal void MarkPublished() => _published = true;
    internal void ValidateOwnedContents() => RequireOnlyOwned();

    /// <summary>
    /// Returns null when published, when the directory is already gone, or after a full delete. The
    /// non-recursive delete fails if anything unrecorded remains, and that expected failure becomes
    /// the returned message.
    /// </summary>
    internal string? Cleanup()
    {
        try
        {
            _owner?.Dispose();
            _owner = null;
            if (_published) return null;
            try { BackupFileSystem.RequirePlainDirectory(DirectoryPath); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            RequireOnlyOwned();
            foreach (var name in _owned)
            {
                var path = PathOf(name);
                if (!File.Exists(path)) continue;
                BackupFileSystem.RequirePlainFile(path);
                File.Delete(path);
            }
            Directory.Delete(DirectoryPath, recursive: false);
            return null;
        }
        catch (Exception ex) when (BackupFailures.IsExpected(ex))
        {
            return "暂存目录保留在 " + DirectoryPath + "：" + ex.Message;
        }
    }

    /// <summary>
    /// Every entry in the directory must be a recorded name and must pass RequirePlainFile.
    /// </summary>
    private void RequireOnlyOwned()
    {
        BackupFileSystem.RequirePlainDirectory(DirectoryPath);
        var actual = Directory.GetFileSystemEntries(DirectoryPath);
        if (actual.Any(file => !_owned.Contains(Path.GetFileName(file))))
            throw new InvalidDataException("暂存目录包含不属于本次操作的内容。 ");
        foreach (var file in actual) BackupFileSystem.RequirePlainFile(file);
    }
}
