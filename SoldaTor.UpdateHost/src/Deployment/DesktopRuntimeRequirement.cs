/*
 * Loads the pinned desktop runtime contract from an embedded props resource once, validating
 * version, download URL and hash before anything uses them, and probes the machine for an
 * installed runtime that satisfies it. FindInstalledVersion gathers candidate dotnet roots, and
 * FindInstalledVersionAt accepts a Desktop version at a root only when a Core framework at least
 * as new sits beside it. Both rely on IsCompatible to keep versions inside the contract's
 * major.minor band.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SoldaTor.Deployment;

/*
 * The WPF client depends on the full WindowsDesktop runtime, which includes its Microsoft.NETCore.App dependency.
 * This read-only contract describes the exact x64 runtime version, its download location and its SHA-512 hash.
 */
public sealed class DesktopRuntimeRequirement
{
    /// <summary>
    /// Load runs in the static initializer, so a missing or invalid contract throws on first access
    /// of the type instead of later during a download.
    /// </summary>
    public static DesktopRuntimeRequirement Current { get; } = Load();

    public Version MinimumVersion { get; }
    public Uri DownloadUrl { get; }
    public string Sha512 { get; }
    public string CoreFileVersion { get; private set; } = "";
    public string DesktopFileVersion { get; private set; } = "";

    private DesktopRuntimeRequirement(Version version, Uri url, string sha512)
    {
        MinimumVersion = version;
        DownloadUrl = url;
        Sha512 = sha512;
    }

    private static DesktopRuntimeRequirement Load()
    {
        using var stream = typeof(DesktopRuntimeRequirement).Assembly
            .GetManifestResourceStream("ClientDesktopRuntime.props")
            ?? throw new InvalidDataException("The desktop runtime contract is missing.");
        // Only the first PropertyGroup under the root is read; a missing element makes the
        // null-forgiving access throw.
        var values = XDocument.Load(stream).Root!.Element("PropertyGroup")!;
        var version = Version.Parse(values.Element("ClientDesktopRuntimeVersion")!.Value);
        var url = new Uri(values.Element("ClientDesktopRuntimeDownloadUrl")!.Value, UriKind.Absolute);
        var hash = values.Element("ClientDesktopRuntimeSha512")!.Value;
        // Build < 0 means the version had only two parts. The URL must be exactly the HTTPS path
        // built from the version, e.g. 10.0.3 gives
        // /dotnet/WindowsDesktop/10.0.3/windowsdesktop-runtime-10.0.3-win-x64.exe, and the hash
        // must be 128 hex characters, the length of a SHA-512 digest.
        if (version.Major != 10 || version.Minor != 0 || version.Build < 0 ||
            url.Scheme != Uri.UriSchemeHttps || url.Host != "builds.dotnet.microsoft.com" ||
            url.AbsolutePath != $"/dotnet/WindowsDesktop/{version}/windowsdesktop-runtime-{version}-win-x64.exe" ||
            url.Query.Length != 0 || url.Fragment.Length != 0 || url.UserInfo.Length != 0 || !url.IsDefaultPort ||
            hash.Length != 128 || hash.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The desktop runtime contract is invalid.");
        }
        // The file versions are parsed and re-formatted, so a malformed value fails here rather
        // than at use.
        return new DesktopRuntimeRequirement(version, url, hash)
        {
            CoreFileVersion = Version.Parse(values.Element("ClientDesktopRuntimeCoreFileVersion")!.Value).ToString(),
            DesktopFileVersion = Version.Parse(values.Element("ClientDesktopRuntimeDesktopFileVersion")!.Value).ToString(),
        };
    }

    /// <summary>
    /// Shared Core and Desktop frameworks roll forward only within their current feature major.minor band.
    /// </summary>
    public bool IsCompatible(string? version)
    {
        // With a minimum of 10.0.3, 10.0.5 passes, while 10.0.2, 10.1.0, null and any folder name
        // Version cannot parse fail.
        return Version.TryParse(version, out var installed) && installed.Major == MinimumVersion.Major &&
               installed.Minor == MinimumVersion.Minor && installed >= MinimumVersion;
    }

    public Version? FindInstalledVersion()
    {
        /*
         * Probe the registered x64 install location and Program Files\dotnet, whatever the bitness of this process;
         * a root counts only when the matching Core framework required by Desktop is present as well.
         */
        if (!Environment.Is64BitOperatingSystem) return null;
        // The case-insensitive set lets the registry location and Program Files\dotnet count once
        // when they name the same folder.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var dotnet = root.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64"))
        {
            if (dotnet?.GetValue("InstallLocation") is string location && Path.IsPathRooted(location)) roots.Add(location);
        }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(programFiles)) roots.Add(Path.Combine(programFiles, "dotnet"));
        // Roots with no usable runtime yield null and are dropped; the highest version across
        // roots wins, or null when none qualify.
        return roots.Select(FindInstalledVersionAt).Where(version => version is not null)
                    .OrderByDescending(version => version).FirstOrDefault();
    }

    public Version? FindInstalledVersionAt(string root)
    {
        if (!File.Exists(Path.Combine(root, "dotnet.exe"))) return null;
        var coreRoot = Path.Combine(root, "shared", "Microsoft.NETCore.App");
        var desktopRoot = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
        if (!Directory.Exists(coreRoot) || !Directory.Exists(desktopRoot)) return null;
        // A Core folder counts only when its name is a compatible version and it holds coreclr.dll
        // and its deps file.
        var cores = Directory.GetDirectories(coreRoot).Where(path =>
            IsCompatible(Path.GetFileName(path)) &&
            File.Exists(Path.Combine(path, "coreclr.dll")) &&
            File.Exists(Path.Combine(path, "Microsoft.NETCore.App.deps.json")))
            .Select(path => Version.Parse(Path.GetFileName(path))).ToArray();
        // Desktop folders need PresentationFramework.dll and their deps file, and a Desktop
        // version is kept only if some Core version is at least as high, e.g. Desktop 10.0.3 with
        // only Core 10.0.2 is rejected.
        return Directory.GetDirectories(desktopRoot).Where(path =>
            IsCompatible(Path.GetFileName(path)) &&
            File.Exists(Path.Combine(path, "PresentationFramework.dll")) &&
            File.Exists(Path.Combine(path, "Microsoft.WindowsDesktop.App.deps.json")))
            .Select(path => Version.Parse(Path.GetFileName(path)))
            .Where(desktopVersion => cores.Any(coreVersion => coreVersion >= desktopVersion))
            .OrderByDescending(version => version).FirstOrDefault();
    }
}
