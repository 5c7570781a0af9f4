using System;

namespace AlbeDor.Compatibility;

/// <summary>
/// Internal compatibility helpers for migrated .NET Framework 4.8 projects (this assembly's own
/// copy, as in the other parts).
/// </summary>
internal static class FrameworkCompatibility
{
    internal static double Clamp(double value, double min, double max)
    {
        if (min > max)
        {
            throw new ArgumentException("Minimum cannot exceed maximum.");
        }
        if (value < min)
        {
            return min;
        }
        if (value > max)
        {
            return max;
        }
        return value;
    }

    internal static T ParseEnum<T>(string value)
        where T : struct, Enum
    {
        return (T)Enum.Parse(typeof(T), value);
    }

    internal static bool IsBase64(string value)
    {
        try
        {
            // A null value is tested as the empty string.
            Convert.FromBase64String(value ?? string.Empty);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
