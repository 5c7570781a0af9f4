/*
 * Holds the platform codes and turns AutoCAD release version strings into a platform code or a
 * display name. GetAutoCadPlatform groups releases by major prefix, so several releases share one
 * code. GetAutoCadDisplayName needs an exact release key. The two lookups are independent and read
 * only the static tables.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Infrastructure;

public static class CadPlatformCatalog
{
    /// <summary>
    /// ReleasePluginPlatforms is assigned from this field and holds the same array instance. This
    /// declaration must therefore stay above it in the static initializer order, and any change to
    /// the elements shows through both names.
    /// </summary>
    public static readonly string[] AutoCadPluginPlatforms = { "AC_2019", "AC_2021", "AC_2025", "AC_2027" };
    public static readonly string[] AllPluginPlatforms = { "AC_2019", "AC_2021", "AC_2025", "AC_2027", ZwCad2022 };

    // Release grouping covers the AutoCAD platforms only; ZwCAD is not included.
    public static readonly string[] ReleasePluginPlatforms = AutoCadPluginPlatforms;

    private static readonly IReadOnlyDictionary<string, string> AutoCadDisplayNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["R23.0"] = "AutoCAD 2019",
            ["R23.1"] = "AutoCAD 2020",
            ["R24.0"] = "AutoCAD 2021",
            ["R24.1"] = "AutoCAD 2022",
            ["R24.2"] = "AutoCAD 2023",
            ["R24.3"] = "AutoCAD 2024",
            ["R25.0"] = "AutoCAD 2025",
            ["R25.1"] = "AutoCAD 2026",
            ["R26.0"] = "AutoCAD 2027"
        };

    public const string AutoCad2019 = "AC_2019";
    public const string AutoCad2021 = "AC_2021";
    public const string AutoCad2025 = "AC_2025";
    public const string AutoCad2027 = "AC_2027";
    public const string ZwCad2022 = "ZW_2022";

    /// <summary>
    /// Only the "Rnn." prefix is tested, case-insensitively. "R24.3" starts with "R24." and returns
    /// AC_2021. "R22.0" and "24.0" match no branch and return null, as do null, empty and
    /// whitespace input.
    /// </summary>
    public static string? GetAutoCadPlatform(string releaseVersion)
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
    /// Unlike GetAutoCadPlatform, an unlisted minor release such as "R24.4" returns null here, and
    /// a null argument throws ArgumentNullException from Dictionary.TryGetValue.
    /// </summary>
    public static string? GetAutoCadDisplayName(string releaseVersion)
    {
        return AutoCadDisplayNames.TryGetValue(releaseVersion, out var displayName)
            ? displayName
            : null;
    }
}
