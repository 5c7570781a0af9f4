/*
 * Maps runtime component ids to Microsoft download pages and opens them through the shell.
 */
using System;
using System.Diagnostics;

namespace SoldaTor.Support.Services
{
    public sealed class RuntimeHelpService
    {
        /// <summary>
        /// Accepts the three fixed ids and desktop- or core- ids that name major 8, 9 or 10.
        /// </summary>
        public static bool Supports(string id) => id == "net48" || id == "webview2" || id == "vcredist" || ModernMajor(id) > 0;
        public static string Page(string id)
        {
            if (id == "net48") return "https://dotnet.microsoft.com/download/dotnet-framework/net48";
            if (id == "webview2") return "https://developer.microsoft.com/microsoft-edge/webview2/";
            if (id == "vcredist") return "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist";
            int major = ModernMajor(id);
            // Unsupported ids throw here, so Open starts nothing for them.
            if (major <= 0) throw new ArgumentException("没有对应的微软组件页面。", nameof(id));
            return "https://dotnet.microsoft.com/download/dotnet/" + major + ".0";
        }
        public void Open(string id) => Process.Start(new ProcessStartInfo(Page(id)) { UseShellExecute = true });
        private static int ModernMajor(string id)
        {
            // For example, desktop-9 gives 9, while core-7, desktop-x or any other prefix gives 0.
            if (!id.StartsWith("desktop-", StringComparison.Ordinal) && !id.StartsWith("core-", StringComparison.Ordinal)) return 0;
            int major;
            if (!int.TryParse(id.Substring(id.IndexOf('-') + 1), out major) || (major != 8 && major != 9 && major != 10)) return 0;
            return major;
        }
    }
}
