using System;
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Files.BackupHistory.Models;

/// <summary>
/// A DWG backup entry.
/// </summary>
public sealed record BackupEntry(
    Guid EntryId,
    BackupSourceIdentity Source,
    BackupKind Kind,
    DateTimeOffset CapturedAtUtc,
    long ByteLength,
    string Sha256,
    string SourceDirectory,
    string EntryDirectory,
    string DrawingPath);

/// <summary>
/// Result of explicitly discovering and validating backup history locations.
/// </summary>
public sealed record BackupHistoryResult(
    IReadOnlyList<BackupEntry> Entries,
    IReadOnlyList<BackupInvalidEntry> InvalidEntries,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Whether uninspectable entries or discovery diagnostics may have concealed additional backup history.
    /// </summary>
    public bool IsPartial =>
        InvalidEntries.Count > 0 ||
        Diagnostics.Count > 0;
}

/// <summary>
/// An ignored backup-shaped entry with a user-displayable explanation.
/// </summary>
public sealed record BackupInvalidEntry(
    string Path,
    string Reason);

/// <summary>
/// Explicit roots and optional filters for backup-history discovery.
/// </summary>
public sealed record BackupHistoryQuery(
    IReadOnlyList<string> BackupRoots,
    string? IndexDirectory = null,
    BackupSourceIdentity? Source = null,
    DateTimeOffset? FromUtc = null,
    DateTimeOffset? ToUtc = null);

/// <summary>
/// Per-step capture result.
/// </summary>
public sealed record BackupCaptureResult(
    BackupEntry? Entry,
    BackupStepResult Capture,
    BackupStepResult Index,
    BackupStepResult Cleanup)
{
    /// <summary>
    /// Whether the immutable backup entry was published.
    /// </summary>
    public bool Published => Entry is not null;
}
