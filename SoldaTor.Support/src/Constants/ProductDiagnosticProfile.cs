/*
 * Describes the product under diagnosis and the CAD platforms it can load into, as fixed profiles.
 * DiagnosticProfiles holds one product, Current, and five CadPlatformProfile entries; Platform and
 * Product resolve an id to these instances or throw ArgumentException. Each platform decides from
 * its release prefix whether a module file version belongs to it, and which shared library file
 * names it loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoldaTor.Support.Constants;

public sealed class ProductDiagnosticProfile(string id, string name, string registryPath, string folder,
    params string[] platforms) {
    public string Id {
        get;
    } = id;
    public string Name {
        get;
    } = name;
    public string RegistryPath {
        get;
    } = registryPath;
    public string InstallFolder {
        get;
    } = folder;
    /// <summary>
    /// Holds platform Id strings, which DiagnosticProfiles.Platform resolves to CadPlatformProfile
    /// entries.
    /// </summary>
    public IReadOnlyList<string> Platforms {
        get;
    } = platforms;

    // CAD plug-ins and the installed client process require Framework 4.8 and the VC++ runtime.
    public bool RequiresFramework48 => true;
    public bool RequiresVcRedist => true;
    public bool UsesWebView2 => true;
    public override string ToString() => Name;
}

public sealed class CadPlatformProfile(string id, string name, string executable,
    string releasePrefix, bool modern) {
    public string Id {
        get;
    } = id;
    public string Name {
        get;
    } = name;
    public string Executable {
        get;
    } = executable;
    /// <summary>
    /// The file name without extension, e.g. "acad.exe" gives "acad".
    /// </summary>
    public string ProcessName => Path.GetFileNameWithoutExtension(Executable);
    public string ReleasePrefix {
        get;
    } = releasePrefix;
    public bool ModernDotNet {
        get;
    } = modern;
    public bool IsZwCad => Executable == "zwcad.exe";
    /// <summary>
    /// The zwcad.exe platform loads the .zrx pair, every other platform loads .arx and .dbx, and
    /// the managed DLL is common to both.
    /// </summary>
    public string[] Libraries => IsZwCad
        ? ["FsCadCore.zrx","FsAecBase.zrx","FsAecBaseMgd.dll"]
        : ["FsCadCore.arx","FsAecBase.dbx","FsAecBaseMgd.dll"];
    public bool MatchesVersion(string fileVersion) => ReleasePrefix.Length == 0 ||
        ReleaseVersion(fileVersion).StartsWith(ReleasePrefix, System.StringComparison.OrdinalIgnoreCase);

    // Some AutoCAD modules expose build details after the four-part release
    // number; do not misreport a version 26 CAD as unsupported merely because
    // a module carries appended build metadata.
    public static string ReleaseVersion(string fileVersion) {
        // A leading R or r is dropped only when a digit follows; an empty or one-character string
        // is returned unchanged.
        var value = fileVersion.Length > 1 && (fileVersion[0] == 'R' || fileVersion[0] == 'r') && char.IsDigit(fileVersion[1])
            ? fileVersion.Substring(1)
            : fileVersion;
        var parts = value.Split('.');
        return parts.Length <= 4 ? value : string.Join(".", parts.Take(4));
    }
    public override string ToString() => Name;
}

public static class DiagnosticProfiles {
    public const string ZwCad2022DownloadUrl="https://downloads.example/zwcad-2022";
    /// <summary>
    /// Exact, case-sensitive Id comparison; an unknown id throws instead of returning null.
    /// </summary>
    public static CadPlatformProfile Platform(string id) =>
        Platforms.FirstOrDefault(p=>p.Id==id)
        ?? throw new ArgumentException("不支持的基础库平台："+id);
    /// <summary>
    /// Only the single Current profile is known; any other id throws.
    /// </summary>
    public static ProductDiagnosticProfile Product(string id)=>id==Current.Id?Current:
        throw new ArgumentException("不支持的产品："+id);

    public static IReadOnlyList<CadPlatformProfile> Platforms { get; } = new CadPlatformProfile[] {
        new("ZW_2022","中望 CAD","zwcad.exe","",false),
        new("AC_2019","AutoCAD 2019–2020","acad.exe","23.",false),
        new("AC_2021","AutoCAD 2021–2024","acad.exe","24.",false),
        new("AC_2025","AutoCAD 2025–2026","acad.exe","25.",true),
        new("AC_2027","AutoCAD 2027","acad.exe","26.",true)
    };
    public static ProductDiagnosticProfile Current { get; } = new(
        "lightningcad","闪电围护",@"SOFTWARE\Alrato\LightningCAD","LightningCAD",
        "ZW_2022","AC_2019","AC_2021","AC_2025","AC_2027");
}
