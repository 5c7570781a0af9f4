namespace AlbeDor.Diagnostics.Storage;

/// <summary>
/// Each session has its own folder under %LOCALAPPDATA%\AlbeDor\Diagnostics\Sessions, named by the
/// session id; the file names are the defaults of CrashReportManifest.
/// </summary>
public static class DiagnosticPathProvider
{
    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlbeDor",
        "Diagnostics",
        "Sessions");

    public static string GetSessionDirectory(string sessionId) => Path.Combine(RootDirectory, sessionId);

    public static string GetSessionInfoPath(string sessionId) => Path.Combine(GetSessionDirectory(sessionId), "session.json");

    public static string GetManifestPath(string sessionId) => Path.Combine(GetSessionDirectory(sessionId), "manifest.json");

    public static string GetRuntimeLogPath(string sessionId) => Path.Combine(GetSessionDirectory(sessionId), "runtime.log");

    public static string GetExceptionPath(string sessionId) => Path.Combine(GetSessionDirectory(sessionId), "exception.json");

    public static string GetHangPath(string sessionId) => Path.Combine(GetSessionDirectory(sessionId), "hang.json");

    public static string GetCommandTracePath(string sessionId) => Path.Combine(GetSessionDirectory(sessionId), "command-trace.json");
}
