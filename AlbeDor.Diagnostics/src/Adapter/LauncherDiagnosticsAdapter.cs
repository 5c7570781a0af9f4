/*
 * Reports a diagnostic session's lifecycle to a launcher process through one LauncherClient:
 * registration, heartbeats, terminating crashes and shutdown. Each public method checks the
 * feature flags first, then tries to connect, and returns quietly if the client is still not
 * connected. Payloads are serialized to JSON and wrapped with the session id and process id. The
 * heartbeat service is created lazily and shares the same client.
 */
using System.Text.Json;
using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Facade;
using AlbeDor.Diagnostics.Hang;
using AlbeDor.Diagnostics.Runtime;
using AlbeDor.Diagnostics.Transport;

namespace AlbeDor.Diagnostics.Adapter;

internal sealed class LauncherDiagnosticsAdapter : IDisposable
{
    /// <summary>
    /// Fixed at construction, and checked by every public method before it does any launcher work.
    /// </summary>
    private readonly AppDiagnosticsFeatures _features;
    private readonly LauncherClient _launcherClient;
    private AppHeartbeatService? _heartbeatService;

    public LauncherDiagnosticsAdapter(string? launcherPipeName, AppDiagnosticsFeatures features)
    {
        _features = features;
        _launcherClient = new LauncherClient(launcherPipeName);
    }

    public void RegisterSession(DiagnosticSession session)
    {
        if (!_features.EnableDiagnostics || !_features.EnableLauncher)
        {
            return;
        }

        EnsureConnected();
        if (!_launcherClient.IsConnected)
        {
            return;
        }

        var payload = new
        {
            session.SessionPath,
            session.Info.Version,
            session.Info.FileVersion,
            session.Info.CurrentDocumentPath,
            session.Info.MainWindowMode,
            session.Info.MainWindowTitle,
            session.Info.ExitIntent
        };

        SendMessage(session, LauncherMessageType.AppSessionRegister, payload);
    }

    public void StartHeartbeat(DiagnosticSession session)
    {
        if (!_features.EnableDiagnostics || !_features.EnableLauncher || !_features.EnableHeartbeat)
        {
            return;
        }

        EnsureConnected();
        if (!_launcherClient.IsConnected)
        {
            return;
        }

        // The service is created on the first successful start and reused after that, so a later
        // call with a different session keeps the service built for the first one.
        _heartbeatService ??= new AppHeartbeatService(session, _launcherClient);
        _heartbeatService.Start();
    }

    public void StopHeartbeat()
    {
        _heartbeatService?.Stop();
    }

    public void NotifyCrash(DiagnosticSession session, ExceptionSnapshot snapshot)
    {
        // Only terminating exceptions are forwarded; a snapshot built with the default
        // isTerminating of false sends nothing.
        if (!_features.EnableDiagnostics || !_features.EnableLauncher || !snapshot.IsTerminating)
        {
            return;
        }

        SendMessage(session, LauncherMessageType.CrashEvent, snapshot);
    }

    public void NotifyShutdown(DiagnosticSession session)
    {
        if (!_features.EnableDiagnostics || !_features.EnableLauncher)
        {
            return;
        }

        var payload = new
        {
            session.Info.ExitIntent,
            session.Info.LastEventType,
            session.Info.CurrentDocumentPath,
            session.Info.MainWindowMode,
            session.Info.MainWindowTitle
        };
        SendMessage(session, LauncherMessageType.ShutdownEvent, payload);
    }

    public void Dispose()
    {
        // The heartbeat service is disposed before the client it sends through.
        _heartbeatService?.Dispose();
        _heartbeatService = null;
        _launcherClient.Dispose();
    }

    private void EnsureConnected()
    {
        // A new connection attempt is made on every call while the client is disconnected, so each
        // report repeats Connect(3000) when no launcher is present.
        if (!_launcherClient.IsConnected)
        {
            _launcherClient.Connect(3000);
        }
    }

    private void SendMessage(DiagnosticSession session, LauncherMessageType messageType, object? payload)
    {
        EnsureConnected();
        if (!_launcherClient.IsConnected)
        {
            return;
        }

        var payloadJson = JsonSerializer.Serialize(payload);
        // The message timestamp comes from LauncherMessage.Create at send time, not from when the
        // session data was read.
        _launcherClient.Send(LauncherMessage.Create(messageType, session.Info.SessionId, session.Info.ProcessId, payloadJson), 1000);
    }
}
