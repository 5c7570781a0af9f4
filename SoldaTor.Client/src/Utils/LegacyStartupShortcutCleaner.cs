using System;
using System.IO;

namespace SoldaTor.Client.Utils;

/// <summary>
/// Removes the start-with-Windows shortcut that older clients put in the user's Startup folder;
/// the client no longer starts itself.
/// </summary>
public static class LegacyStartupShortcutCleaner
{
    public static void Cleanup()
    {
        var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        if (string.IsNullOrEmpty(startup) || !Directory.Exists(startup)) return;
        foreach (var name in new[] { App.ProductDisplayName, App.AppName })
        {
            var shortcut = Path.Combine(startup, name + ".lnk");
            if (File.Exists(shortcut)) File.Delete(shortcut);
        }
    }
}
