/*
 * Keeps a JSON index of known backup source directories inside an index directory. Read parses the
 * index file, checks its size and schema version, and runs every entry through
 * ValidateSourceDirectory. Add takes a gate lock on the index directory and calls Read while
 * holding it. It then appends and sorts the new directory, writes the list to a uniquely named
 * temp file and swaps that file into place. ValidateSourceDirectory is also used by
 * BackupSourceDirectoryStore.Read, so the path-shape rule it enforces is shared by both stores.
 */
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Alrato.CAD.Kit.Files.BackupHistory.Calculation;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

internal static class BackupIndexStore
{
    /// <summary>
    /// Written into every index; Read rejects a file carrying any other value.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// 16 MiB cap, checked against the stream length before the serializer reads anything.
    /// </summary>
    private const int MaxIndexBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Returns an empty list when the file or its directory is missing. Other I/O errors and
    /// invalid data propagate. One malformed entry fails the whole read, and case-insensitive
    /// duplicates collapse to their first occurrence.
    /// </summary>
    internal static IReadOnlyList<string> Read(string indexDirectory)
    {
        var directory = BackupSourceIdentityRules.NormalizeDirectory(indexDirectory);
        var path = Path.Combine(directory, "known-roots.v1.json");
        try
        {
            BackupFileSystem.RequirePlainFile(path);
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length > MaxIndexBytes)
                throw new InvalidDataException("备份目录索引过大。 ");
            // Serializer parse errors are not caught here and reach the caller unchanged.
            var tracked = (IndexData?)new DataContractJsonSerializer(typeof(IndexData))
                .ReadObject(file) ?? throw new InvalidDataException("备份目录索引为空。 ");
            if (tracked.SchemaVersion != SchemaVersion || tracked.SourceDirectories is null)
                throw new InvalidDataException("备份目录索引版本或目录列表无效。 ");
            return tracked.SourceDirectories
                .Select(ValidateSourceDirectory)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (FileNotFoundException) { return Array.Empty<string>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Returns false when the directory is already listed, ignoring case, and true once the
    /// rewritten index is in place.
    /// </summary>
    internal static bool Add(
        string indexDirectory,
        string sourceDirectory,
        TimeSpan timeout,
        CancellationToken token)
    {
        var directory = BackupSourceIdentityRules.NormalizeDirectory(indexDirectory);
        // Created first so that both the gate lock file and the index have somewhere to live.
        Directory.CreateDirectory(directory);
        using var gate = BackupFileSystem.AcquireGate(
            directory, "known-roots.gate.lock", timeout, token);
        // Read runs under the gate, so the list it returns is the latest committed file.
        var values = Read(directory).ToList();
        // A malformed source directory throws here, before any file is written.
        var normalized = ValidateSourceDirectory(sourceDirectory);
        if (values.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            return false;
        values.Add(normalized);
        // Sorting case-insensitively makes the file content independent of insertion order: adding
        // "…\b" then "…\A" stores "…\A", "…\b".
        values.Sort(StringComparer.OrdinalIgnoreCase);
        var data = new IndexData { SchemaVersion = SchemaVersion, SourceDirectories = values };
        var target = Path.Combine(directory, "known-roots.v1.json");
        // The temp file sits in the same directory as the target, so Replace or Move only renames
        // within one folder.
        var pending = Path.Combine(
            directory, ".known-roots-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Set only after CreateNew succeeds, so a file this call did not create is never deleted.
        // It is cleared once the temp has been renamed onto the target.
        var ownsPending = false;
        Exception? failure = null;
        try
        {
            token.ThrowIfCancellationRequested();
            using (var file = new FileStream(
                pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                ownsPending = true;
                new DataContractJsonSerializer(typeof(IndexData)).WriteObject(file, data);
                // Flush(true) pushes the bytes to disk before the rename makes them visible.
                file.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            if (File.Exists(target))
            {
                BackupFileSystem.RequirePlainFile(target);
                File.Replace(pending, target, null);
            }
            else
            {
                File.Move(pending, target);
            }
            ownsPending = false;
        }
        catch (Exception ex) when (BackupFailures.IsExpected(ex))
        {
            failure = ex;
        }
        // If deleting the temp fails, the IOException names the temp path and wraps the earlier
        // failure when there was one.
        if (ownsPending)
        {
            try { File.Delete(pending); }
            catch (Exception ex) when (BackupFailures.IsExpected(ex))
            {
                failure = new IOException("索引临时文件清理失败：" + pending + "；" + ex.Message, failure ?? ex);
            }
        }
        // Capture rethrows with the original stack trace intact.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return true;
    }


    /// <summary>
    /// Requires the path to already be in normalized form, compared ignoring case, and shaped as
    /// "&lt;name&gt;.dwg_Backup\k1\&lt;slot&gt;". An example is
    /// "…\Plan.dwg_Backup\k1\0123456789abcdef". The slot name must pass IsSourceDirectoryName.
    /// </summary>
    internal static string ValidateSourceDirectory(string path)
    {
        var sourceDirectory = BackupSourceIdentityRules.NormalizeDirectory(path);
        if (!string.Equals(sourceDirectory, path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("索引包含非规范路径。 ");
        var directory = new DirectoryInfo(sourceDirectory);
        var control = directory.Parent;
        var backup = control?.Parent;
        if (!BackupSourceDirectoryStore.IsSourceDirectoryName(directory.Name)
            || control is null
            || !string.Equals(control.Name, "k1", StringComparison.Ordinal)
            || backup is null
            || !backup.Name.EndsWith(".dwg_Backup", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("索引来源目录格式无效：" + sourceDirectory);
        return sourceDirectory;
    }



    /// <summary>
    /// Both members are required, so JSON missing either one fails deserialization.
    /// </summary>
    [DataContract]
    private sealed class IndexData
    {
        [DataMember(Name = "schemaVersion", IsRequired = true, Order = 0)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "sourceDirectories", IsRequired = true, Order = 1)]
        public List<string>? SourceDirectories { get; set; }
    }
}
