/*
 * Serializes and validates the entry.json metadata that sits beside drawing.dwg in each backup
 * entry directory. WriteEntry maps a BackupEntry onto EntryData JSON. ReadEntry reverses the
 * mapping and checks the result in stages: the source directory marker, the entry's exact file
 * set, the metadata fields, the rebuilt source identity, and then the drawing's length and
 * optionally its SHA-256. Hash, Hex and IsLowerHex are shared helpers, and IsLowerHex also defines
 * slot names in BackupSourceDirectoryStore.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Xml;
using Alrato.CAD.Kit.Files.BackupHistory.Calculation;
using Alrato.CAD.Kit.Files.BackupHistory.Models;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

internal static class BackupMetadataCodec
{
    internal const int SchemaVersion = 1;
    /// <summary>
    /// 1 MiB cap on entry.json, checked before parsing.
    /// </summary>
    private const int MaxMetadataBytes = 1024 * 1024;
    /// <summary>
    /// Read buffer size for hashing.
    /// </summary>
    private const int BufferSize = 81920;
    /// <summary>
    /// Stored kind strings; WriteEntry and ReadEntry map BackupKind to and from these values only.
    /// </summary>
    private const string BeforeSaveKind = "BeforeSave";
    private const string CompletedAutoSaveKind = "CompletedAutoSave";

    /// <summary>
    /// Writes to the caller's stream without flushing or disposing it. An unknown kind throws
    /// before anything is written. The id is stored as 32 hex digits without hyphens, and the
    /// capture time as round-trip "O" text in UTC.
    /// </summary>
    internal static void WriteEntry(Stream file, BackupEntry entry)
    {
        var kind = entry.Kind switch
        {
            BackupKind.BeforeSave => BeforeSaveKind,
            BackupKind.CompletedAutoSave => CompletedAutoSaveKind,
            _ => throw new InvalidDataException("历史备份类型无效。")
        };
        var data = new EntryData
        {
            SchemaVersion = SchemaVersion,
            EntryId = entry.EntryId.ToString("N"),
            SourceKey = entry.Source.SourceKey,
            CanonicalSourcePath = entry.Source.CanonicalPath,
            Kind = kind,
            CapturedAtUtc = entry.CapturedAtUtc
                .ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture),
            DrawingFile = "drawing.dwg",
            ByteLength = entry.ByteLength,
            Sha256 = entry.Sha256
        };
        new DataContractJsonSerializer(typeof(EntryData)).WriteObject(file, data);
    }

    /// <summary>
    /// With isStaging the directory name carries a "~" prefix. With verifyHash false the drawing
    /// length is still checked, but its content is not hashed.
    /// </summary>
    internal static BackupEntry ReadEntry(
        string sourceDirectory,
        string entryDirectory,
        CancellationToken token,
        bool verifyHash = true,
        bool isStaging = false)
    {
        token.ThrowIfCancellationRequested();
        // Reading the source marker first makes a damaged source directory fail before the entry
        // itself is inspected.
        var sourceIdentity = BackupSourceDirectoryStore.Read(sourceDirectory);
        BackupFileSystem.RequirePlainDirectory(entryDirectory);
        var publicEntries = Directory.GetFileSystemEntries(entryDirectory);
        // The directory must hold exactly two entries, named drawing.dwg and entry.json with
        // ordinal case. Any extra or missing item is rejected.
        if (publicEntries.Length != 2
            || !publicEntries.Any(file => string.Equals(
                Path.GetFileName(file), "drawing.dwg", StringComparison.Ordinal))
            || !publicEntries.Any(file => string.Equals(
                Path.GetFileName(file), "entry.json", StringComparison.Ordinal)))
            throw new InvalidDataException("历史目录包含缺失或额外的文件，不能作为可信记录清理。 ");
        var metadataPath = Path.Combine(entryDirectory, "entry.json");
        var drawingPath = Path.Combine(entryDirectory, "drawing.dwg");
        BackupFileSystem.RequirePlainFile(metadataPath);
        BackupFileSystem.RequirePlainFile(drawingPath);
        EntryData metadata;
        try
        {
            using var input = new FileStream(
                metadataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length > MaxMetadataBytes)
                throw new InvalidDataException("历史元数据过大。 ");
            metadata = (EntryData?)new DataContractJsonSerializer(typeof(EntryData))
                .ReadObject(input) ?? throw new InvalidDataException("历史元数据为空。 ");
        }
        catch (Exception ex) when (
            ex is SerializationException
            or XmlException
            or FormatException)
        {
            throw new InvalidDataException("历史元数据无法解析。", ex);
        }
        BackupKind? kind = metadata.Kind switch
        {
            BeforeSaveKind => BackupKind.BeforeSave,
            CompletedAutoSaveKind => BackupKind.CompletedAutoSave,
            _ => null
        };
        // TryParse calls let a malformed id or timestamp fall into the single combined check
        // below.
        var validEntryId = Guid.TryParseExact(metadata.EntryId, "N", out var entryId);
        var validCaptured = DateTimeOffset.TryParseExact(
            metadata.CapturedAtUtc, "O", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var capturedAtUtc);
        // The directory name must be the first 16 hex digits of the id. An id of
        // 0123456789abcdef0123456789abcdef gives "0123456789abcdef", or "~0123456789abcdef" when
        // staged. The short-circuit on validEntryId keeps an unparsed id from reaching the name
        // test.
        if (metadata.SchemaVersion != SchemaVersion
            || !validEntryId
            || !string.Equals(
                (isStaging ? "~" : "") + entryId.ToString("N")[..16], Path.GetFileName(entryDirectory), StringComparison.Ordinal)
            || !string.Equals(metadata.DrawingFile, "drawing.dwg", StringComparison.Ordinal)
            || metadata.ByteLength <= 0
            || !IsLowerHex(metadata.Sha256, 64)
            || !kind.HasValue
            || !validCaptured
            || capturedAtUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("历史元数据版本、路径、类型或内容字段无效。 ");
        BackupSourceIdentity source;
        try
        {
            // A null stored path is passed as an empty string, and any ArgumentException from
            // Create is reported as invalid data.
            source = BackupSourceIdentityRules.Create(metadata.CanonicalSourcePath ?? "");
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("历史来源路径无效。", ex);
        }
        // The identity rebuilt from the stored path must reproduce both stored fields and equal
        // the identity recorded in the source directory's marker.
        if (!string.Equals(source.CanonicalPath, metadata.CanonicalSourcePath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(source.SourceKey, metadata.SourceKey, StringComparison.Ordinal)
            || !BackupSourceDirectoryStore.SameIdentity(source, sourceIdentity))
            throw new InvalidDataException("历史来源路径、键与目录不匹配。 ");
        using var drawing = new FileStream(
            drawingPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The cheap length check runs first, so a file of the wrong size is never hashed.
        if (drawing.Length != metadata.ByteLength)
            throw new InvalidDataException("历史 DWG 长度或哈希不匹配。 ");
        if (verifyHash
            && !string.Equals(
                Hash(drawing, token), metadata.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("历史 DWG 长度或哈希不匹配。 ");
        return new BackupEntry(
            entryId,
            source,
            kind.Value,
            capturedAtUtc,
            metadata.ByteLength,
            metadata.Sha256,
            sourceDirectory,
            entryDirectory,
            drawingPath);
    }
    /// <summary>
    /// Hashes from the stream's current position to its end and checks the token after every block.
    /// It returns 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(Stream stream, CancellationToken token)
    {
        using var sha = SHA256.Create();
        var buffer = new byte[BufferSize];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            token.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, read, buffer, 0);
        }
        token.ThrowIfCancellationRequested();
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Hex(sha.Hash!);
    }

    /// <summary>
    /// For example, bytes {0xAB, 0x01} give "AB-01" and then "ab01".
    /// </summary>
    internal static string Hex(byte[] bytes) =>
        BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Null, a wrong length and uppercase letters all return false.
    /// </summary>
    internal static bool IsLowerHex(string value, int length) =>
        value is not null
        && value.Length == length
        && value.All(character =>
            character is >= '0' and <= '9'
            || character is >= 'a' and <= 'f');

    /// <summary>
    /// Every member is required; field order follows the Order values.
    /// </summary>
    [DataContract]
    private sealed class EntryData
    {
        [DataMember(Name = "schemaVersion", IsRequired = true, Order = 0)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "entryId", IsRequired = true, Order = 1)]
        public string? EntryId { get; set; }

        [DataMember(Name = "sourceKey", IsRequired = true, Order = 2)]
        public string? SourceKey { get; set; }

        [DataMember(Name = "canonicalSourcePath", IsRequired = true, Order = 3)]
        public string? CanonicalSourcePath { get; set; }

        [DataMember(Name = "kind", IsRequired = true, Order = 4)]
        public string? Kind { get; set; }

        [DataMember(Name = "capturedAtUtc", IsRequired = true, Order = 5)]
        public string? CapturedAtUtc { get; set; }

        [DataMember(Name = "drawingFile", IsRequired = true, Order = 6)]
        public string? DrawingFile { get; set; }

        [DataMember(Name = "byteLength", IsRequired = true, Order = 7)]
        public long ByteLength { get; set; }

        [DataMember(Name = "sha256", IsRequired = true, Order = 8)]
        public string? Sha256 { get; set; }
    }
}
