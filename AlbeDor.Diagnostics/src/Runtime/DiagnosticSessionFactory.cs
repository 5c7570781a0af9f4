using System.Diagnostics;
using System.Reflection;
using AlbeDor.Diagnostics.Contracts;

namespace AlbeDor.Diagnostics.Runtime;

public static class DiagnosticSessionFactory
{
    /// <summary>
    /// Creates a session for the running process, with a new id and folder, and makes it the
    /// current one.
    /// </summary>
    public static DiagnosticSession CreateAndSetCurrent(string? launcherPipeName)
    {
        using var process = Process.GetCurrentProcess();
        Assembly? entryAssembly = Assembly.GetEntryAssembly();
        string exePath = entryAssembly?.Location ?? string.Empty;

        var info = new DiagnosticSessionInfo
        {
            SessionId = Guid.NewGuid().ToString("N"),
            ProcessId = process.Id,
            ProcessName = process.ProcessName,
            ExePath = exePath,
            Version = entryAssembly?.GetName().Version?.ToString() ?? string.Empty,
            FileVersion = exePath.Length > 0 ? FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? string.Empty : string.Empty,
            LauncherPipeName = launcherPipeName
        };

        var session = new DiagnosticSession(info);
        DiagnosticContextAccessor.Current = session;
        return session;
    }
}
