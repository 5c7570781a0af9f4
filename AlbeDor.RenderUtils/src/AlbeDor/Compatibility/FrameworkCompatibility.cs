/*
 * Stateless static helpers for number checks, hypotenuse, base-2 log, clamping, enum parsing,
 * relative paths, full-length byte comparison, base64 probing, null guards, UTF-8 file writing and
 * ASCII decoding. No method shares state with another, so they can be called in any order.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace AlbeDor.Compatibility;

/// <summary>
/// Internal compatibility helpers for migrated .NET Framework 4.8 projects.
/// </summary>
internal static class FrameworkCompatibility
{
    internal static bool IsOddInteger(int value)
    {
        // Tests the low bit, which also works for negatives in two's complement: -3 is odd, -4 is
        // even.
        return (value & 1) != 0;
    }

    internal static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    internal static double Hypot(double x, double y)
    {
        x = Math.Abs(x);
        y = Math.Abs(y);

        // Infinity is checked before NaN, so Hypot(infinity, NaN) is positive infinity.
        if (double.IsInfinity(x) || double.IsInfinity(y))
        {
            return double.PositiveInfinity;
        }
        if (double.IsNaN(x) || double.IsNaN(y))
        {
            return double.NaN;
        }

        double max = Math.Max(x, y);
        if (max == 0)
        {
            return 0;
        }

        // Dividing by the larger magnitude keeps the square from overflowing; for 3 and 4: max 4,
        // min 0.75, 4 * sqrt(1.5625) = 4 * 1.25 = 5.
        double min = Math.Min(x, y) / max;
        return max * Math.Sqrt(1 + (min * min));
    }

    internal static double Log2(double value)
    {
        // Zero gives negative infinity and a negative value gives NaN.
        return Math.Log(value, 2);
    }

    internal static double Clamp(double value, double min, double max)
    {
        if (min > max)
        {
            throw new ArgumentException("Minimum cannot exceed maximum.");
        }
        // A NaN value fails both comparisons and comes back as NaN.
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
        // Unknown names throw, and the match is case-sensitive.
        return (T)Enum.Parse(typeof(T), value);
    }

    internal static string GetRelativePath(string relativeTo, string path)
    {
        if (relativeTo == null)
        {
            throw new ArgumentNullException(nameof(relativeTo));
        }

        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        if (relativeTo.Length == 0)
        {
            throw new ArgumentException("Path cannot be empty.", nameof(relativeTo));
        }

        if (path.Length == 0)
        {
            throw new ArgumentException("Path cannot be empty.", nameof(path));
        }

        string base_directory = Path.GetFullPath(relativeTo);
        string full_path = Path.GetFullPath(path);
        // Paths on different roots have no relative form, so the absolute path is returned; roots
        // compare without regard to case.
        if (!string.Equals(Path.GetPathRoot(base_directory), Path.GetPathRoot(full_path), StringComparison.OrdinalIgnoreCase))
        {
            return full_path;
        }

        // Trailing separators are ignored here, so C:\a and C:\a\ both give ".".
        if (string.Equals(
                base_directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                full_path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return ".";
        }

        // Without a trailing separator Uri treats the last segment as a file, so MakeRelativeUri
        // would resolve against its parent; with base C:\a\b it is needed to get "c.txt" for
        // C:\a\b\c.txt.
        if (!base_directory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            base_directory += Path.DirectorySeparatorChar;
        }

        Uri base_uri = new Uri(base_directory);
        Uri full_uri = new Uri(full_path);
        // MakeRelativeUri returns an escaped, slash-separated string, so it is unescaped and the
        // slashes are then swapped for the platform separator.
        string relative = Uri.UnescapeDataString(base_uri.MakeRelativeUri(full_uri).ToString());
        return relative.Replace('/', Path.DirectorySeparatorChar);
    }

    internal static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        int difference = 0;
        for (int index = 0; index < left.Length; index++)
        {
            // Differences are OR-ed together rather than returning at the first mismatch, so every
            // byte of equal-length arrays is visited.
            difference |= left[index] ^ right[index];
        }

        return difference == 0;
    }

    internal static bool IsBase64(string value)
    {
        try
        {
            // A null input is decoded as an empty string instead of raising ArgumentNullException;
            // only FormatException is turned into false.
            Convert.FromBase64String(value ?? string.Empty);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    internal static void ThrowIfNull(object value, string parameterName)
    {
        if (value == null)
        {
            throw new ArgumentNullException(parameterName);
        }
    }

    internal static async Task WriteAllTextAsync(string path, string contents)
    {
        using StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false));
        await writer.WriteAsync(contents).ConfigureAwait(false);
    }

    internal static string GetAsciiString(ReadOnlySpan<byte> bytes)
    {
        // The span is copied to an array for the byte[] overload; bytes above 127 decode as '?'.
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
