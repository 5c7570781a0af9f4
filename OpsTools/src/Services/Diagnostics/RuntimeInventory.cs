using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

/// <summary>
/// Reads what is installed, from the places the installers register it. Each reader returns
/// evidence with Installed and Version set, or with Error set and Status Unknown; judging against
/// a requirement is left to the caller.
/// </summary>
public static class RuntimeInventory
{
    private const string FrameworkKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
    private const string WebViewKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private const string VcRedistKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    private const string DotNetKey = @"SOFTWARE\dotnet\Setup\InstalledVersions\x64";
    /// <summary>The Release value of .NET Framework 4.8 as first shipped.</summary>
    private const int Framework48Release = 528040;

    public static RuntimeEvidence ReadFramework()
    {
        var evidence = new RuntimeEvidence { Id = "net48", Name = ".NET Framework 4.8", Path = @"HKLM\" + FrameworkKey };
        return Guard(evidence, () =>
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(FrameworkKey);
            int release = key?.GetValue("Release") is int value ? value : 0;
            string version = key?.GetValue("Version") as string ?? "";
            evidence.Installed = release >= Framework48Release;
            evidence.Version = release == 0 ? "未安装" : version;
            evidence.Inventory = "Release=" + release + "; Version=" + version;
        });
    }

    /// <summary>name is "Microsoft.NETCore.App" or "Microsoft.WindowsDesktop.App"; the newest version of that major is taken.</summary>
    public static RuntimeEvidence ReadModern(string name, int major)
    {
        bool desktop = name == "Microsoft.WindowsDesktop.App";
        var evidence = new RuntimeEvidence { Id = (desktop ? "desktop-" : "core-") + major, Name = name + " " + major };
        return Guard(evidence, () =>
        {
            var directory = Path.Combine(DotNetRoot(), "shared", name);
            evidence.Path = directory;
            var versions = Directory.Exists(directory) ? Directory.GetDirectories(directory).Select(Path.GetFileName).ToList() : new List<string>();
            var latest = LatestVersion(versions, major);
            evidence.Installed = latest.Length > 0;
            evidence.Version = evidence.Installed ? latest : "未安装";
            evidence.Inventory = versions.Count > 0 ? string.Join(", ", versions) : "（无）";
        });
    }

    public static RuntimeEvidence ReadWebView2()
    {
        var evidence = new RuntimeEvidence { Id = "webview2", Name = "WebView2 Runtime" };
        return Guard(evidence, () =>
        {
            var found = new List<string>();
            string machine = "", user = "";
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = root.OpenSubKey(WebViewKey))
                machine = key?.GetValue("pv") as string ?? "";
            using (var key = Registry.CurrentUser.OpenSubKey(WebViewKey))
                user = key?.GetValue("pv") as string ?? "";
            var version = new[] { machine, user }.Where(ValidWebViewVersion).OrderByDescending(Version.Parse).FirstOrDefault();
            evidence.Installed = version != null;
            evidence.Version = version ?? "未安装";
            evidence.Path = @"HKLM\" + WebViewKey;
            evidence.Inventory = "HKLM pv=" + machine + "; HKCU pv=" + user;
        });
    }

    public static RuntimeEvidence ReadVcRedist()
    {
        var evidence = new RuntimeEvidence { Id = "vcredist", Name = "Microsoft Visual C++ 2015-2022 x64 运行库", Path = @"HKLM\" + VcRedistKey };
        return Guard(evidence, () =>
        {
            // The x64 runtime registers in the 32-bit view on 64-bit Windows; the 64-bit view is the fallback.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = root.OpenSubKey(VcRedistKey);
                if (key == null) continue;
                evidence.Installed = key.GetValue("Installed") is int installed && installed == 1;
                evidence.Version = key.GetValue("Version") as string ?? "";
                evidence.Inventory = view + ": Installed=" + key.GetValue("Installed") + "; Version=" + evidence.Version;
                if (evidence.Installed) return;
            }
            if (!evidence.Installed) evidence.Version = "未安装";
        });
    }

    /// <summary>The newest entry whose major matches, e.g. ["8.0.2","8.0.11","9.0.0"] with 8 gives "8.0.11"; "" when none.</summary>
    public static string LatestVersion(IEnumerable<string> names, int major) => names
        .Select(n => (Name: n, Version: Version.TryParse(n.Split('-')[0], out var v) ? v : null))
        .Where(x => x.Version != null && x.Version.Major == major)
        .OrderByDescending(x => x.Version).ThenBy(x => x.Name.Contains('-') ? 1 : 0)
        .Select(x => x.Name).FirstOrDefault() ?? "";

    /// <summary>An uninstalled WebView2 can leave "0.0.0.0" or an empty pv behind.</summary>
    public static bool ValidWebViewVersion(string value) =>
        !string.IsNullOrWhiteSpace(value) && Version.TryParse(value, out var version) && version > new Version(0, 0, 0, 0);

    private static string DotNetRoot()
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var key = root.OpenSubKey(DotNetKey))
            if (key?.GetValue("InstallLocation") is string location && location.Length > 0) return location;
        var programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
        return Path.Combine(string.IsNullOrEmpty(programFiles) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : programFiles, "dotnet");
    }

    private static RuntimeEvidence Guard(RuntimeEvidence evidence, Action read)
    {
        try { read(); }
        catch (Exception ex)
        {
            evidence.Error = ex.Message;
            evidence.Status = DiagnosticStatus.Unknown;
            evidence.Version = "读取未完成";
        }
        return evidence;
    }
}

public static class WindowsVersionReader
{
    /// <summary>The build from the registry (Environment.OSVersion is capped for unmanifested programs) and the OS architecture.</summary>
    public static WindowsVersionEvidence ReadEnvironment()
    {
        var evidence = new WindowsVersionEvidence();
        try
        {
            evidence.Architecture = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64", Architecture.X86 => "x86", Architecture.Arm64 => "arm64", Architecture.Arm => "arm",
                var other => other.ToString().ToLowerInvariant()
            };
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var build = key?.GetValue("CurrentBuildNumber") as string;
            if (int.TryParse(build, out var number)) evidence.BuildNumber = number;
            else evidence.Error = "未读取到 Windows Build。";
        }
        catch (Exception ex) { evidence.Error = ex.Message; }
        return evidence;
    }
}
