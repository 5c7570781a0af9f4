/*
 * The mutable record of one diagnostic session. It covers process identity, version, launcher
 * linkage, main-window and document state, the last event, exit intent and any Windows Error
 * Reporting dump found. Machine name, user name and both timestamps default to values read at
 * construction. CrashArtifactWriter updates LastEventType, LastErrorSummary and ExitIntent on a
 * crash or hang.
 */
namespace AlbeDor.Diagnostics.Contracts;

public sealed class DiagnosticSessionInfo
{
    public string SessionId { get; set; } = string.Empty;

    public int ProcessId { get; set; }

    public string ProcessName { get; set; } = string.Empty;

    public string ExePath { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string FileVersion { get; set; } = string.Empty;

    public string MachineName { get; set; } = Environment.MachineName;

    public string UserName { get; set; } = Environment.UserName;

    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? EndedAtUtc { get; set; }

    public string? LauncherPipeName { get; set; }

    public string? LauncherProcessPath { get; set; }

    public string? MainWindowTitle { get; set; }

    public string? MainWindowMode { get; set; }

    public string? CurrentDocumentPath { get; set; }

    public bool IsDirtyDocument { get; set; }

    public DiagnosticEventType LastEventType { get; set; } = DiagnosticEventType.None;

    public bool IsUploaded { get; set; }

    /// <summary>
    /// Starts as "Running"; a crash write sets "Crash" only when markExitAsCrash is true, and a
    /// hang write always sets "Hang".
    /// </summary>
    public string ExitIntent { get; set; } = "Running";

    public string? LastErrorSummary { get; set; }

    public bool WerDumpDetected { get; set; }

    public string? WerDumpPath { get; set; }

    public DateTime? WerDumpCapturedAtUtc { get; set; }

    public long? WerDumpSizeBytes { get; set; }

    public string? WerDumpMatchStrategy { get; set; }

    public string? WerStatusSummary { get; set; }
}
