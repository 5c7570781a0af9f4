using System;
using System.IO;
using System.Text;
using SoldaTor.Client.Services;
using static SoldaTor.Infrastructure.FsAppShared;

namespace SoldaTor.Client.Utils;

/// <summary>The start-up script that loads the plug-in into a CAD started by the client.</summary>
public static class CadScriptHelper
{
    /// <summary>
    /// Writes a script that NETLOADs the plug-in of this CAD version and returns its path; null
    /// when the installation has no plug-in for it.
    /// </summary>
    public static string? CreatePluginLoadScript(string cadType, string cadVersion)
    {
        var availability = CadRegistrationService.GetPluginAvailability(cadType, cadVersion);
        if (!availability.IsAvailable) return null;

        var directory = Path.Combine(UserProfilePath.CacheFolder, "Scripts");
        Directory.CreateDirectory(directory);
        var safeVersion = string.Join("_", cadVersion.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        var scriptPath = Path.Combine(directory, $"LoadPlugin_{cadType}_{safeVersion}.scr");
        // A script runs line by line as typed commands; the path is quoted for folders with spaces.
        var script = "(setvar \"FILEDIA\" 0)\r\n"
            + "_.NETLOAD \"" + availability.PluginPath!.Replace('\\', '/') + "\"\r\n"
            + "(setvar \"FILEDIA\" 1)\r\n";
        File.WriteAllText(scriptPath, script, Encoding.Default);
        return scriptPath;
    }
}
