using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

/// <summary>Finds running sessions of one CAD executable and lists the modules a session has loaded.</summary>
public static class CadProcessReader
{
    /// <summary>Sessions whose main module is this executable; processes that can't be inspected are left out.</summary>
    public static List<CadProcessInfo> Discover(string executablePath, string displayName)
    {
        var result = new List<CadProcessInfo>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            using (process)
            {
                try
                {
                    if (!SamePath(process.MainModule?.FileName, executablePath)) continue;
                    var title = process.MainWindowTitle;
                    result.Add(new CadProcessInfo
                    {
                        ProcessId = process.Id,
                        StartTime = process.StartTime.ToUniversalTime().ToString("O"),
                        DisplayName = displayName + " · PID " + process.Id + (title.Length > 0 ? " · " + title : "")
                    });
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is NotSupportedException)
                {
                    Trace.TraceWarning("CAD 会话读取失败：{0}；{1}", process.Id, ex.Message);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Throws when the process has exited, or its id now belongs to another start or another
    /// program, so a list is never read from the wrong session.
    /// </summary>
    public static IEnumerable<CadModuleInfo> ReadModules(CadProcessInfo session, string executablePath, CancellationToken token)
    {
        using var process = Process.GetProcessById(session.ProcessId);
        if (process.StartTime.ToUniversalTime().ToString("O") != session.StartTime || !SamePath(process.MainModule?.FileName, executablePath))
            throw new InvalidOperationException("所选 CAD 会话已结束或已变化，请刷新会话。");
        var modules = new List<CadModuleInfo>();
        foreach (ProcessModule module in process.Modules)
        {
            token.ThrowIfCancellationRequested();
            modules.Add(new CadModuleInfo { Name = module.ModuleName, Path = module.FileName, Version = module.FileVersionInfo.FileVersion ?? "" });
        }
        return modules;
    }

    private static bool SamePath(string? a, string b) =>
        a != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
