/*
 * The result of checking Windows Error Reporting local-dump settings for a target executable. It
 * includes any repair attempt and its exit code, the candidate dump files and the dump matched to
 * the session. WerDumpArtifact describes that match.
 */
namespace AlbeDor.Diagnostics.Contracts;

public sealed class WerDiagnosticSnapshot
{
    public DateTime CheckedAtUtc { get; set; } = DateTime.UtcNow;

    public string TargetExeName { get; set; } = "AlbeDor.WinForm.exe";

    public bool IsEnabled { get; set; }

    public string? DumpFolder { get; set; }

    public int? DumpType { get; set; }

    public int? DumpCount { get; set; }

    public bool RepairRecommended { get; set; }

    public bool RepairAttempted { get; set; }

    public int? RepairExitCode { get; set; }

    public string? RepairMessage { get; set; }

    public DateTime? RepairAttemptedAtUtc { get; set; }

    public string StatusSummary { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, never null.
    /// </summary>
    public IReadOnlyList<string> CandidateDumpPaths { get; set; } = Array.Empty<string>();

    public WerDumpArtifact? MatchedDump { get; set; }

    public string? DumpFailureReason { get; set; }
}

public sealed class WerDumpArtifact
{
    public string? DumpPath { get; set; }

    public DateTime? CapturedAtUtc { get; set; }

    public long? SizeBytes { get; set; }

    public string? MatchStrategy { get; set; }
}
