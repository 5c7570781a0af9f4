using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Runtime;
using AlbeDor.Diagnostics.Transport;

namespace AlbeDor.Diagnostics.Hang;

/// <summary>
/// Sends a heartbeat to the launcher at a fixed interval, so the launcher can tell a hung app by
/// heartbeats that stop. When started on a thread with a synchronization context (the UI thread),
/// each heartbeat is sent through that context, so a blocked UI thread stops the heartbeats.
/// </summary>
public sealed class AppHeartbeatService : IDisposable
{
    private const int IntervalMilliseconds = 5000;
    private const int SendTimeoutMilliseconds = 1000;

    private readonly DiagnosticSession _session;
    private readonly LauncherClient _launcherClient;
    private readonly Timer _timer;
    private SynchronizationContext? _context;

    public AppHeartbeatService(DiagnosticSession session, LauncherClient launcherClient)
    {
        _session = session;
        _launcherClient = launcherClient;
        _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// The first heartbeat goes out at once.
    /// </summary>
    public void Start()
    {
        _context = SynchronizationContext.Current;
        _timer.Change(0, IntervalMilliseconds);
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public void Dispose()
    {
        _timer.Dispose();
    }

    private void Tick()
    {
        if (_context != null)
        {
            _context.Post(_ => SendHeartbeat(), null);
        }
        else
        {
            SendHeartbeat();
        }
    }

    private void SendHeartbeat()
    {
        _launcherClient.Send(
            LauncherMessage.Create(LauncherMessageType.Heartbeat, _session.Info.SessionId, _session.Info.ProcessId),
            SendTimeoutMilliseconds);
    }
}
