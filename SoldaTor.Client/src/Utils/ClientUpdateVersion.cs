using System;
using System.Globalization;

namespace SoldaTor.Client.Utils;

/// <summary>
/// Client versions as the update feed and the update host use them: exactly three non-negative
/// numeric parts, for example 2.4.1.
/// </summary>
public static class ClientUpdateVersion
{
    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        var parts = (value ?? string.Empty).Split('.');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var build))
        {
            return false;
        }

        version = new Version(major, minor, build);
        return true;
    }

    /// <summary>Keeps major.minor.build; a missing build counts as 0.</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));

    public static bool IsNewerThan(Version candidate, Version installed) =>
        Normalize(candidate) > Normalize(installed);
}
