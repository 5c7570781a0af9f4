using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Storage;

namespace AlbeDor.Diagnostics.Runtime;

/// <summary>
/// One run of the app: its folder, session info, manifest, command trace and runtime log. Info and
/// manifest are saved on every change; the command trace is kept in memory until SaveCommandTrace.
/// </summary>
public sealed class DiagnosticSession
{
    private readonly object _syncRoot = new();
    private readonly CrashReportManifest _manifest;
    private readonly List<CommandExecutionSnapshot> _commandTrace = new();

    internal DiagnosticSession(DiagnosticSessionInfo info)
    {
        Info = info;
        SessionPath = DiagnosticPathProvider.GetSessionDirectory(info.SessionId);
        Directory.CreateDirectory(SessionPath);
        _manifest = new CrashReportManifest
        {
            SessionId = info.SessionId,
            BundlePath = SessionPath
        };
        LogSink = new DiagnosticLogSink(DiagnosticPathProvider.GetRuntimeLogPath(info.SessionId));
        JsonFileStore.Save(DiagnosticPathProvider.GetSessionInfoPath(info.SessionId), Info);
        JsonFileStore.Save(DiagnosticPathProvider.GetManifestPath(info.SessionId), _manifest);
    }

    public DiagnosticSessionInfo Info { get; }

    public string SessionPath { get; }

    public DiagnosticLogSink LogSink { get; }

    public void Update(Action<DiagnosticSessionInfo> update)
    {
        lock (_syncRoot)
        {
            update(Info);
            Info.LastUpdatedUtc = DateTime.UtcNow;
            JsonFileStore.Save(DiagnosticPathProvider.GetSessionInfoPath(Info.SessionId), Info);
        }
    }

    public void UpdateManifest(Action<CrashReportManifest> update)
    {
        lock (_syncRoot)
        {
            update(_manifest);
            JsonFileStore.Save(DiagnosticPathProvider.GetManifestPath(Info.SessionId), _manifest);
        }
    }

    public void SaveCommandTrace()
    {
        lock (_syncRoot)
        {
            JsonFileStore.Save(DiagnosticPathProvider.GetCommandTracePath(Info.SessionId), _commandTrace);
        }
    }

    internal void RecordCommand(CommandExecutionSnapshot snapshot)
    {
        lock (_syncRoot)
        {
            _commandTrace.Add(snapshot);
        }
    }
}
