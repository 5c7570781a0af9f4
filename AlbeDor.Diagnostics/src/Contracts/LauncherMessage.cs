/*
 * The message format exchanged with the launcher. Each message carries a type, the session id and
 * process id, a UTC timestamp and an optional JSON payload string.
 */
namespace AlbeDor.Diagnostics.Contracts;

public enum LauncherMessageType
{
    Unknown = 0,
    LauncherHello = 1,
    AppSessionRegister = 2,
    Heartbeat = 3,
    CrashEvent = 4,
    ShutdownEvent = 5,
    RequestDiagnosticSnapshot = 6,
    DiagnosticSnapshotReady = 7,
    Ping = 8
}

public sealed class LauncherMessage
{
    public string SessionId { get; set; } = string.Empty;

    public int ProcessId { get; set; }

    public LauncherMessageType Type { get; set; } = LauncherMessageType.Unknown;

    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string? PayloadJson { get; set; }

    /// <summary>
    /// The timestamp is set when the message is created, replacing the construction-time default.
    /// </summary>
    public static LauncherMessage Create(LauncherMessageType type, string sessionId, int processId, string? payloadJson = null)
    {
        return new LauncherMessage
        {
            Type = type,
            SessionId = sessionId,
            ProcessId = processId,
            PayloadJson = payloadJson,
            TimestampUtc = DateTime.UtcNow
        };
    }
}
