/*
 * The manifest of a crash-report bundle. It holds the session id, event type, exit intent and
 * upload state, plus the default relative names of each artifact file in the bundle. ExitIntent
 * starts as "Running", and a crash or hang write overwrites it.
 */
using AlbeDor.Diagnostics.Upload;

namespace AlbeDor.Diagnostics.Contracts;

public sealed class CrashReportManifest
{
    public string SessionId { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DiagnosticEventType EventType { get; set; } = DiagnosticEventType.None;

    public string ExitIntent { get; set; } = "Running";

    public string BundlePath { get; set; } = string.Empty;

    public string RuntimeLogFileName { get; set; } = "runtime.log";

    public string ExceptionFileName { get; set; } = "exception.json";

    public string HangFileName { get; set; } = "hang.json";

    public string EnvironmentFileName { get; set; } = "env.json";

    public string CommandTraceFileName { get; set; } = "command-trace.json";

    public string WerFileName { get; set; } = "wer.json";

    public string UploadStateFileName { get; set; } = "upload.state.json";

    public bool IsUploaded { get; set; }

    public DiagnosticPackageExportMetadata? ExportMetadata { get; set; }

    public string? FinalizedReason { get; set; }

    public DateTime? ReporterStartRequestedAtUtc { get; set; }

    public DateTime? ReporterCompletedAtUtc { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<DiagnosticPackageEntry> PackageEntries { get; set; } = new();
}
