using AlbeDor.Diagnostics.Adapter;
using AlbeDor.Diagnostics.Facade;

namespace AlbeDor.Diagnostics.Runtime;

/// <summary>
/// The running diagnostics of one session: publishes the features to the facades, registers the
/// session with the launcher and starts the heartbeat; Dispose tells the launcher of the shutdown.
/// </summary>
public sealed class AppDiagnosticsRuntime : IDisposable
{
    private readonly DiagnosticSession _session;
    private readonly LauncherDiagnosticsAdapter _launcherAdapter;

    public AppDiagnosticsRuntime(DiagnosticSession session, AppDiagnosticsFeatures features)
    {
        _session = session;
        AppDiagnostics.Features = features;
        _launcherAdapter = new LauncherDiagnosticsAdapter(session.Info.LauncherPipeName, features);
        _launcherAdapter.RegisterSession(session);
        _launcherAdapter.StartHeartbeat(session);
    }

    public void Dispose()
    {
        _launcherAdapter.StopHeartbeat();
        _launcherAdapter.NotifyShutdown(_session);
        _launcherAdapter.Dispose();
    }
}
