/*
 * Immutable records that carry a source identity, snapshot requests, step results and storage
 * settings.
 */
using System;

namespace Alrato.CAD.Kit.Files.BackupHistory.Models;

/// <summary>
/// SourceKey is the lowercase hex hash that BackupSourceIdentityRules.Create derives from
/// CanonicalPath.
/// </summary>
public sealed record BackupSourceIdentity(string CanonicalPath, string SourceKey);

public sealed record BackupSnapshotRequest(
    BackupSourceIdentity Source,
    string SourceFile,
    BackupKind Kind,
    DateTimeOffset CapturedAtUtc);

public sealed record BackupStepResult(
    BackupStepStatus Status,
    string Message,
    int AffectedItems = 0);

public sealed record BackupStorageOptions(
    string BackupRoot,
    string IndexDirectory,
    int KeepLatestCount,
    TimeSpan GateTimeout);
