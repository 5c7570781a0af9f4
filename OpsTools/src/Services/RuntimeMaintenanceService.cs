/*
 * Installs supported runtimes by downloading and running a vendor installer through
 * DownloadInstallHelper with fixed silent-install arguments. Recognized ids are net48, webview2,
 * and "core-" or "desktop-" followed by major 8, 9 or 10.
 */
using System;
using System.Threading.Tasks;
using OpsTools.Helpers;

namespace OpsTools.Services
{
    public sealed class RuntimeMaintenanceService
    {
        public static bool Supports(string id) => id == "net48" || id == "webview2" || TryModern(id, out _, out _);
        public bool CanInstall(string id) => Supports(id);

        public Task<InstallResult> InstallAsync(string id, IProgress<string> progress)
        {
            if (id == "net48") return DownloadInstallHelper.DownloadAndInstallAsync("https://go.microsoft.com/fwlink/?linkid=2088631", "ndp48-x86-x64-allos-enu.exe", "/passive /norestart", progress);
            if (id == "webview2") return DownloadInstallHelper.DownloadAndInstallAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703", "MicrosoftEdgeWebview2Setup.exe", "/silent /install", progress);
            // The modern runtime URL and file name are built from the channel and the major
            // version. Any other id throws ArgumentException.
            if (TryModern(id, out var desktop, out var major))
            {
                var channel = desktop ? "windowsdesktop-runtime" : "dotnet-runtime";
                return DownloadInstallHelper.DownloadAndInstallAsync($"https://aka.ms/dotnet/{major}.0/{channel}-win-x64.exe", $"{channel}-{major}-win-x64.exe", "/install /passive /norestart", progress);
            }
            throw new ArgumentException("不支持的安装组件：" + id);
        }

        /// <summary>
        /// "desktop-9" gives desktop true and major 9, and "core-10" gives desktop false and major
        /// 10. "core-7" and "desktop-x" return false.
        /// </summary>
        private static bool TryModern(string id, out bool desktop, out int major)
        {
            desktop = id.StartsWith("desktop-", StringComparison.Ordinal);
            var prefix = desktop ? "desktop-" : "core-"; major = 0;
            return id.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(id.Substring(prefix.Length), out major) && (major == 8 || major == 9 || major == 10);
        }
    }
}
