using System.Diagnostics;
using System.Linq;

namespace SoldaTor.Client.Services;

/// <summary>Whether a CAD that may hold the plug-in is running (AutoCAD or ZWCAD).</summary>
public static class CadInstancesService
{
    private static readonly string[] CadProcessNames = ["acad", "zwcad"];

    public static bool IsCadRunning()
    {
        foreach (var name in CadProcessNames)
        {
            var processes = Process.GetProcessesByName(name);
            var running = processes.Length > 0;
            foreach (var process in processes) process.Dispose();
            if (running) return true;
        }

        return false;
    }
}
