/*
 * Maps CAD release strings of the form "R<major>.<minor>" to plugin platform codes and display
 * names, and lists the platform codes as arrays. The platform lookup matches only the
 * major-version prefix, while the name lookup needs the exact release string. As a result, several
 * releases share one platform but each has its own name.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Infrastructure;

public static class CadPlatformCatalog
{
    public const string AutoCad2019 = "AC_2019";
    public const string AutoCad2021 = "AC_2021";
    public const string AutoCad2025 = "AC_2025";
    public const string AutoCad2027 = "AC_2027";
    public const string ZwCad2022 = "ZW_2022";

    public static readonly string[] AutoCadPluginPlatforms =
    {
        AutoCad2019,
        AutoCad2021,
        AutoCad2025,
        AutoCad2027
    };

    public static readonly string[] AllPluginPlatforms =
    {
        AutoCad2019,
        AutoCad2021,
        AutoCad2025,
        AutoCad2027,
        ZwCad2022
    };

    /// <summary>
    /// Returns the first platform whose "R&lt;major&gt;." prefix the version starts with, ignoring
    /// case. For example "r24.3" gives AC_2021. Null or blank input, an unlisted major such as
    /// "R22.0", or a bare "R24" with no dot all give null.
    /// </summary>
    public static string GetAutoCadPlatform(string releaseVersion)
    {
        if (string.IsNullOrWhiteSpace(releaseVersion))
        {
            return null;
        }

        if (releaseVersion.StartsWith("R23.", StringComparison.OrdinalIgnoreCase))
        {
            return AutoCad2019;
        }

        if (releaseVersion.StartsWith("R24.", StringComparison.OrdinalIgnoreCase))
        {
            return AutoCad2021;
        }

        if (releaseVersion.StartsWith("R25.", StringComparison.OrdinalIgnoreCase))
        {
            return AutoCad2025;
        }

        if (releaseVersion.StartsWith("R26.", StringComparison.OrdinalIgnoreCase))
        {
            return AutoCad2027;
        }

        return null;
    }

    /// <summary>
    /// Needs an exact key, compared ignoring case, so "R24.3" gives "AutoCAD 2024". An unlisted
    /// string gives null, but a null string makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public static string GetAutoCadDisplayName(string releaseVersion)
    {
        return AutoCadDisplayNames.TryGetValue(releaseVersion, out string displayName)
            ? displayName
            : null;
    }

    private static readonly IReadOnlyDictionary<string, string> AutoCadDisplayNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "R23.0", "AutoCAD 2019" },
            { "R23.1", "AutoCAD 2020" },
            { "R24.0", "AutoCAD 2021" },
            { "R24.1", "AutoCAD 2022" },
            { "R24.2", "AutoCAD 2023" },
            { "R24.3", "AutoCAD 2024" },
            { "R25.0", "AutoCAD 2025" },
            { "R25.1", "AutoCAD 2026" },
            { "R26.0", "AutoCAD 2027" }
        };
}
