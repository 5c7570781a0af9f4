using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SoldaTor.Infrastructure;

namespace SoldaTor.Client.Services;

/// <summary>
/// An AutoCAD release found in the machine registry: one per release key under
/// HKLM\SOFTWARE\Autodesk\AutoCAD (R23.0 to R26.x, AutoCAD 2019 to 2027) that has a product
/// configuration with an install location holding acad.exe.
/// </summary>
public sealed class AutoCADInstallInfo
{
    private const string AutoCadKeyPath = @"SOFTWARE\Autodesk\AutoCAD";

    /// <summary>Release key, for example R24.1.</summary>
    public string Version { get; private set; } = string.Empty;

    /// <summary>For example "AutoCAD 2022".</summary>
    public string ReadableVersion { get; private set; } = string.Empty;

    /// <summary>Full path of acad.exe.</summary>
    public string InstallPath { get; private set; } = string.Empty;

    /// <summary>The product configuration keys of the release, for example ACAD-5101:804.</summary>
    public IReadOnlyList<string> Configs { get; private set; } = [];

    public static IReadOnlyList<AutoCADInstallInfo> GetInstalledAutoCADVersions()
    {
        var result = new List<AutoCADInstallInfo>();
        using var root = Registry.LocalMachine.OpenSubKey(AutoCadKeyPath);
        if (root is null) return result;

        foreach (var release in root.GetSubKeyNames().OrderBy(static n => n, StringComparer.OrdinalIgnoreCase))
        {
            // Only releases with a plug-in platform (2019 to 2027) are offered.
            if (CadPlatformCatalog.GetAutoCadPlatform(release) is null) continue;
            using var releaseKey = root.OpenSubKey(release);
            if (releaseKey is null) continue;

            var configs = new List<string>();
            string? executable = null;
            string? productName = null;
            foreach (var config in releaseKey.GetSubKeyNames())
            {
                using var configKey = releaseKey.OpenSubKey(config);
                var location = configKey?.GetValue("AcadLocation") as string;
                if (string.IsNullOrWhiteSpace(location)) continue;
                var exe = Path.Combine(location, "acad.exe");
                if (!File.Exists(exe)) continue;
                configs.Add(config);
                executable ??= exe;
                productName ??= configKey!.GetValue("ProductName") as string;
            }

            if (executable is null) continue;
            result.Add(new AutoCADInstallInfo
            {
                Version = release,
                ReadableVersion = CadPlatformCatalog.GetAutoCadDisplayName(release) ?? productName ?? "AutoCAD " + release,
                InstallPath = executable,
                Configs = configs
            });
        }

        return result;
    }
}

/// <summary>
/// A ZWCAD version found in the machine registry under HKLM\SOFTWARE\ZWSOFT\ZWCAD\&lt;year&gt;\&lt;language&gt;
/// whose install location holds ZWCAD.exe.
/// </summary>
public sealed class ZWCADInstallInfo
{
    private const string ZwCadKeyPath = @"SOFTWARE\ZWSOFT\ZWCAD";

    /// <summary>Version key relative to the ZWCAD key, for example 2024\zh-CN.</summary>
    public string Ver { get; private set; } = string.Empty;

    /// <summary>For example "ZWCAD 2024".</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Full path of ZWCAD.exe.</summary>
    public string CadLocation { get; private set; } = string.Empty;

    /// <summary>Versions whose year key lies between <paramref name="minYear"/> and <paramref name="maxYear"/>.</summary>
    public static List<ZWCADInstallInfo> GetInstalledZWCADs(float minYear, float maxYear)
    {
        var result = new List<ZWCADInstallInfo>();
        using var root = Registry.LocalMachine.OpenSubKey(ZwCadKeyPath);
        if (root is null) return result;

        foreach (var yearName in root.GetSubKeyNames().OrderBy(static n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (!float.TryParse(yearName, NumberStyles.Float, CultureInfo.InvariantCulture, out var year)
                || year < minYear || year > maxYear) continue;
            using var yearKey = root.OpenSubKey(yearName);
            if (yearKey is null) continue;

            foreach (var language in yearKey.GetSubKeyNames())
            {
                using var languageKey = yearKey.OpenSubKey(language);
                var location = (languageKey?.GetValue("Location") ?? languageKey?.GetValue("InstallPath")) as string;
                if (string.IsNullOrWhiteSpace(location)) continue;
                var exe = Path.Combine(location, "ZWCAD.exe");
                if (!File.Exists(exe)) continue;
                result.Add(new ZWCADInstallInfo
                {
                    Ver = yearName + "\\" + language,
                    Name = languageKey!.GetValue("ProductName") as string ?? "ZWCAD " + yearName,
                    CadLocation = exe
                });
                break;
            }
        }

        return result;
    }
}
