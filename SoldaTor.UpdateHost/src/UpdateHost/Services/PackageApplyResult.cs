namespace SoldaTor.UpdateHost.Services;

/// <summary>
/// The outcome of one installer run. ExitCode is null when the installer never ran to its end, and
/// Cancelled means the elevation prompt was declined before anything started.
/// </summary>
internal sealed class PackageApplyResult
{
    public PackageApplyResult(bool started, bool cancelled, int? exitCode, string? errorMessage, string logPath)
    {
        Started = started;
        Cancelled = cancelled;
        ExitCode = exitCode;
        ErrorMessage = errorMessage;
        LogPath = logPath;
    }

    public bool Started { get; }
    public bool Cancelled { get; }
    public int? ExitCode { get; }
    public string? ErrorMessage { get; }
    public string LogPath { get; }
}
