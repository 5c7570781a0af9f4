/*
 * Describes the CAD platforms and products the diagnostics can target, and looks them up by id.
 * Each product lists platform ids, which Platform resolves to CadPlatformProfile entries. A
 * platform recognizes an installed executable's file version through MatchesVersion, which
 * normalizes the version with ReleaseVersion before comparing its prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpsTools.Constants;

/// <summary>某款 CAD 的运行时特征；不同产品可复用。</summary>
public sealed class CadPlatformProfile
{
    public CadPlatformProfile(string id, string name, string executable, string releasePrefix, bool modern)
    {
        Id = id;
        Name = name;
        Executable = executable;
        ReleasePrefix = releasePrefix;
        ModernDotNet = modern;
    }

    public string Id { get; }
    public string Name { get; }
    public string Executable { get; }
    /// <summary>
    /// Derived from Executable, so a process lookup by this name has no extension: "acad.exe" gives
    /// "acad".
    /// </summary>
    public string ProcessName => Path.GetFileNameWithoutExtension(Executable);
    public string ReleasePrefix { get; }
    public bool ModernDotNet { get; }
    /// <summary>
    /// Exact, case-sensitive comparison that decides which set of shared library file names
    /// Libraries returns.
    /// </summary>
    public bool IsZwCad => Executable == "zwcad.exe";

    public string[] Libraries => IsZwCad
        ? new[] { "FsCadCore.zrx", "FsAecBase.zrx", "FsAecBaseMgd.dll" }
        : new[] { "FsCadCore.arx", "FsAecBase.dbx", "FsAecBaseMgd.dll" };

    /// <summary>
    /// An empty prefix matches every version; otherwise the comparison ignores case. For example,
    /// prefix "24." accepts "R24.1.0" once the R is stripped, but rejects "23.1".
    /// </summary>
    public bool MatchesVersion(string fileVersion)
        => ReleasePrefix.Length == 0
           || ReleaseVersion(fileVersion).StartsWith(ReleasePrefix, StringComparison.OrdinalIgnoreCase);

    public static string ReleaseVersion(string fileVersion)
    {
        var text = fileVersion.Length > 1 && (fileVersion[0] == 'R' || fileVersion[0] == 'r')
                   && char.IsDigit(fileVersion[1])
            ? fileVersion.Substring(1)
            : fileVersion;
        var parts = text.Split('.');
        return parts.Length <= 4 ? text : string.Join(".", parts.Take(4));
    }

    public override string ToString() => Name;
}

public sealed class ProductDiagnosticProfile
{
    public ProductDiagnosticProfile(string id, string name, string registryPath, string folder,
                                     params string[] platforms)
    {
        Id = id;
        Name = name;
        RegistryPath = registryPath;
        InstallFolder = folder;
        Platforms = platforms;
    }

    public string Id { get; }
    public string Name { get; }
    public string RegistryPath { get; }
    public string InstallFolder { get; }
    public IReadOnlyList<string> Platforms { get; }
    public bool RequiresFramework48 => Id != "general";
    public bool UsesWebView2 => Id != "general";
    public override string ToString() => Name;
}

public static class DiagnosticProfiles
{
    public const string ZwCad2022DownloadUrl =
        "https://pan.baidu.com/s/SHARE_ID_PLACEHOLDER?pwd=PASSWORD_PLACEHOLDER";

    /// <summary>
    /// Product profiles and DiagnosticContext.PlatformId refer to these ids. The entry with an
    /// empty prefix accepts any file version.
    /// </summary>
    public static IReadOnlyList<CadPlatformProfile> Platforms { get; } = new[]
    {
        new CadPlatformProfile("ZW_2022", "中望 CAD", "zwcad.exe", "", false),
        new CadPlatformProfile("AC_2019", "AutoCAD 2019–2020", "acad.exe", "23.", false),
        new CadPlatformProfile("AC_2021", "AutoCAD 2021–2024", "acad.exe", "24.", false),
        new CadPlatformProfile("AC_2025", "AutoCAD 2025–2026", "acad.exe", "25.", true),
        new CadPlatformProfile("AC_2027", "AutoCAD 2027", "acad.exe", "26.", true),
    };

    /// <summary>
    /// The "general" entry covers every platform above, and it is the only product for which
    /// RequiresFramework48 and UsesWebView2 are false.
    /// </summary>
    public static IReadOnlyList<ProductDiagnosticProfile> Products { get; } = new[]
    {
        new ProductDiagnosticProfile("general", "环境检查", "", "", Platforms.Select(p => p.Id).ToArray()),
        new ProductDiagnosticProfile("valrerex", "鸿路CAD", @"SOFTWARE\Fs\ValreRex", "ValreRex",
                                     "ZW_2022", "AC_2019"),
        new ProductDiagnosticProfile("lightningcad", "闪电围护", @"SOFTWARE\Alrato\LightningCAD",
                                     "LightningCAD", "ZW_2022", "AC_2019", "AC_2021", "AC_2025", "AC_2027"),
    };

    /// <summary>
    /// Lookups match ids exactly and case-sensitively. An unknown id throws ArgumentException
    /// instead of returning null.
    /// </summary>
    public static CadPlatformProfile Platform(string id)
        => Platforms.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("不支持的基础库平台：" + id);

    public static ProductDiagnosticProfile Product(string id)
        => Products.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("不支持的产品：" + id);
}
