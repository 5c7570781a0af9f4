using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;
using Alrato.CAD.Kit.Files.BackupHistory.Calculation;
using Alrato.CAD.Kit.Files.BackupHistory.Models;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

internal static class BackupSourceDirectoryStore
{
    private const int SchemaVersion = 1;
    /// <summary>
    /// Slot 0 is the bare prefix, and slots 1 to 999 carry the suffixes "-001" through "-999".
    /// </summary>
    private const int MaximumSlots = 1000;
    private const int MaximumIdentityBytes = 1024 * 1024;

    /// <summary>
    /// untrustedSlots counts candidate slots whose marker could not be read. Such slots are neither
    /// reused nor overwritten.
    /// </summary>
    internal static string Allocate(
        string root,
        BackupSourceIdentity identity,
        TimeSpan timeout,
        CancellationToken token,
        out int untrustedSlots)
    {
        untrustedSlots = 0;
        // For example, a canonical path ending "Plan.dwg" yields "Plan.dwg_Backup", which meets
        // the ".dwg_Backup" suffix that ValidateSourceDirectory requires.
        var top = Path.GetFileName(identity.CanonicalPath) + "_Backup";
        var control = BackupFileSystem.EnsureDirectories(root, new[] { top, "k1" });
        using var gate = BackupFileSystem.AcquireGate(control, "a.lock", timeout, token);
        var prefix = identity.SourceKey[..16];
        var occupiedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? matched = null;
        // The wildcard also matches files and unrelated names; IsSourceDirectoryName filters them
        // out.
        foreach (var directory in Directory.EnumerateFileSystemEntries(control, prefix + "*"))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            if (!IsSourceDirectoryName(name)) continue;
            // Names are recorded before their markers are read, so a broken slot is never handed
            // out again.
            occupiedNames.Add(name);
            BackupSourceIdentity sourceIdentity;
            try
            {
                sourceIdentity = Read(directory);
            }
            catch (Exception ex) when (ex
                is InvalidDataException or FileNotFoundException or DirectoryNotFoundException)
            {
                untrustedSlots++;
                continue;
            }
            if (!SameIdentity(sourceIdentity, identity)) continue;
            // Two trusted slots for one identity are ambiguous, so the call throws rather than
            // pick one.
            if (matched is not null)
                throw new InvalidDataException("同一来源存在多个可信目录，无法自动选择或清理。 ");
            matched = directory;
        }
        if (matched is not null) return matched;
        for (var slot = 0; slot < MaximumSlots; slot++)
        {
            token.ThrowIfCancellationRequested();
            // Slot 0 gives the bare prefix and slot 7 gives prefix + "-007".
            var name = slot == 0 ? prefix : prefix + "-" + slot.ToString("D3", CultureInfo.InvariantCulture);
            if (occupiedNames.Contains(name)) continue;
            var directory = Path.Combine(control, name);
            // A false result, such as a name created by someone else since the scan, moves on to
            // the next slot.
            if (!BackupFileSystem.TryCreateNewDirectory(directory)) continue;
            BackupFileSystem.RequirePlainDirectory(directory);
            // CreateNew plus Flush(true) puts a complete marker on disk before the slot is
            // returned.
            using var file = new FileStream(Path.Combine(directory, "s.json"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var marker = new SourceData
            {
                SchemaVersion = SchemaVersion,
                SourceKey = identity.SourceKey,
                CanonicalSourcePath = identity.CanonicalPath
            };
            new DataContractJsonSerializer(typeof(SourceData)).WriteObject(file, marker);
            file.Flush(true);
            return directory;
        }
        throw new IOException("无法分配不冲突的备份来源目录。 ");
    }

    internal static BackupSourceIdentity Read(string sourceDirectory)
    {
        var directory = BackupIndexStore.ValidateSourceDirectory(sourceDirectory);
        var sourceInfo = new DirectoryInfo(directory);
        // The null-forgiving operators hold because ValidateSourceDirectory has already required
        // both parent levels to exist.
        var control = sourceInfo.Parent!;
        var top = control.Parent!;
        BackupFileSystem.RequirePlainDirectory(top.FullName);
        BackupFileSystem.RequirePlainDirectory(control.FullName);
        BackupFileSystem.RequirePlainDirectory(sourceInfo.FullName);
        var markerPath = Path.Combine(directory, "s.json");
        BackupFileSystem.RequirePlainFile(markerPath);
        SourceData data;
        try
        {
            using var file = new FileStream(markerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length > MaximumIdentityBytes)
                throw new InvalidDataException("来源清单过大。 ");
            data = (SourceData?)new DataContractJsonSerializer(typeof(SourceData))
                .ReadObject(file) ?? throw new InvalidDataException("来源清单为空。 ");
        }
        catch (Exception ex) when (
            ex is SerializationException or XmlException or FormatException)
        {
            throw new InvalidDataException("来源清单无法解析。", ex);
        }
        BackupSourceIdentity identity;
        try
        {
            identity = BackupSourceIdentityRules.Create(data.CanonicalSourcePath ?? "");
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("来源清单路径无效。", ex);
        }
        // The slot name must start with the key's 16-character prefix, and the top folder must be
        // the source file name plus "_Backup", ignoring case.
        if (data.SchemaVersion != SchemaVersion
            || !string.Equals(identity.SourceKey, data.SourceKey, StringComparison.Ordinal)
            || !string.Equals(identity.CanonicalPath, data.CanonicalSourcePath, StringComparison.OrdinalIgnoreCase)
            || !sourceInfo.Name.StartsWith(identity.SourceKey[..16], StringComparison.Ordinal)
            || !string.Equals(
                top.Name, Path.GetFileName(identity.CanonicalPath) + "_Backup",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("来源清单与目录或完整来源身份不匹配。 ");
        return identity;
    }

    /// <summary>
    /// The key is compared ordinally and the path ignoring case, matching the rules used in Read.
    /// </summary>
    internal static bool SameIdentity(BackupSourceIdentity left, BackupSourceIdentity right) =>
        string.Equals(left.SourceKey, right.SourceKey, StringComparison.Ordinal)
        && string.Equals(left.CanonicalPath, right.CanonicalPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "0123456789abcdef" and "0123456789abcdef-012" pass. Uppercase hex fails, and so
    /// does the "-000" suffix, because slot 0 uses the bare prefix.
    /// </summary>
    internal static bool IsSourceDirectoryName(string name)
    {
        const int prefixLength = 16;
        if (name.Length != prefixLength
            && name.Length != prefixLength + 4) return false;
        if (!BackupMetadataCodec.IsLowerHex(name[..prefixLength], prefixLength))
            return false;
        return name.Length == prefixLength
            || (name[prefixLength] == '-'
                && name.Skip(prefixLength + 1).All(character => character is >= '0' and <= '9')
                && !string.Equals(name[(prefixLength + 1)..], "000", StringComparison.Ordinal));
    }

    /// <summary>
    /// All three members are required, so a marker missing any field fails parsing.
    /// </summary>
    [DataContract]
    private sealed class SourceData
    {
        [DataMember(Name = "schemaVersion", IsRequired = true, Order = 0)]
        public int SchemaVersion { get; set; }
        [DataMember(Name = "sourceKey", IsRequired = true, Order = 1)]
        public string? SourceKey { get; set; }
        [DataMember(Name = "canonicalSourcePath", IsRequired = true, Order = 2)]
        public string? CanonicalSourcePath { get; set; }
    }
}
