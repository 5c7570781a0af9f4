/*
 * A record of a detected hang: last heartbeat time, timeout, responsiveness and window title.
 */
namespace AlbeDor.Diagnostics.Contracts;

public sealed class HangSnapshot
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public DateTime LastHeartbeatUtc { get; set; } = DateTime.UtcNow;

    public double HeartbeatTimeoutSeconds { get; set; }

    public bool IsProcessResponding { get; set; }

    public string? WindowTitle { get; set; }

    public string? Details { get; set; }
}
