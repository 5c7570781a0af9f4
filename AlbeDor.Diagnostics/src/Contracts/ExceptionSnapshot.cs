/*
 * A captured exception or thrown object, with its thread, timestamp and whether the runtime was
 * terminating.
 */
namespace AlbeDor.Diagnostics.Contracts;

public sealed class ExceptionSnapshot
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string EventName { get; set; } = string.Empty;

    public string ExceptionType { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? StackTrace { get; set; }

    public string? BriefInfo { get; set; }

    /// <summary>
    /// LauncherDiagnosticsAdapter.NotifyCrash forwards a snapshot only when this is true.
    /// </summary>
    public bool IsTerminating { get; set; }

    public string ThreadName { get; set; } = string.Empty;

    public int ThreadId { get; set; }
}
