using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace AlbeDor.Compatibility;

internal static class FrameworkCompatibility {
    /// <summary>
    /// Determines whether an integer value is odd.
    /// </summary>
    /// <param name="value">Integer value to inspect.</param>
    internal static bool IsOddInteger(int value) => (value & 1) != 0;

    /// <summary>
    /// Returns true if the value is neither infinity nor NaN.
    /// </summary>
    internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Computes sqrt(x² + y²) without intermediate overflow.
    /// .NET Framework does not provide a hypot function.
    /// </summary>
    /// <param name="x">First operand.</param>
    /// <param name="y">Second operand.</param>
    internal static double Hypot(double x, double y) {
        // Signs are dropped first so that the ratio below lies in [0, 1].
        x = Math.Abs(x);
        y = Math.Abs(y);
        // Infinity is checked before NaN, so Hypot(∞, NaN) gives +∞ rather than NaN.
        if (double.IsInfinity(x) || double.IsInfinity(y)) return double.PositiveInfinity;
        if (double.IsNaN(x) || double.IsNaN(y)) return double.NaN;

        double max = Math.Max(x, y);
        // Both operands are zero here. Returning early avoids the 0/0 division, which would give
        // NaN.
        if (max == 0.0) return 0.0;
        // Dividing by the larger magnitude keeps ratio² at most 1, so nothing is squared out of
        // range. Example: x = 3, y = 4 gives max 4, ratio 0.75, sqrt(1.5625) = 1.25, result 5.
        double ratio = Math.Min(x, y) / max;
        return max * Math.Sqrt(1.0 + ratio * ratio);
    }

    /// <summary>
    /// Computes log₂(x) using the change-of-base formula: Math.Log(value, 2).
    /// .NET Framework does not provide Math.Log2.
    /// </summary>
    /// <param name="value">Operand.</param>
    internal static double Log2(double value) => Math.Log(value, 2.0);

    /// <summary>
    /// Clamps a value within a range.
    /// </summary>
    /// <param name="value">Value to clamp.</param>
    /// <param name="min">Inclusive lower bound.</param>
    /// <param name="max">Inclusive upper bound.</param>
    internal static double Clamp(double value, double min, double max) {
        if (min > max) throw new ArgumentException("Minimum cannot exceed maximum.");
        // With a NaN value both comparisons are false, so NaN is returned unchanged.
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// Parses an enum value from its name or numeric text.
    /// </summary>
    /// <typeparam name="T">Enum type.</typeparam>
    /// <param name="value">Enum name or integer text.</param>
    internal static T ParseEnum<T>(string value) where T : struct, Enum => (T)Enum.Parse(typeof(T), value);

    /// <summary>
    /// Computes a relative path from one directory to a file or directory.
    /// Mirrors Path.GetRelativePath(string, string), which .NET Framework lacks.
    /// </summary>
    /// <param name="relativeTo">Base directory path.</param>
    /// <param name="path">Target file or directory path.</param>
    internal static string GetRelativePath(string relativeTo, string path) {
        if (relativeTo == null) throw new System.ArgumentNullException(nameof(relativeTo));
        if (path == null) throw new System.ArgumentNullException(nameof(path));
        if (relativeTo.Length == 0) throw new System.ArgumentException("Path cannot be empty.", nameof(relativeTo));
        if (path.Length == 0) throw new System.ArgumentException("Path cannot be empty.", nameof(path));

        string baseFullPath = System.IO.Path.GetFullPath(relativeTo);
        string targetFullPath = System.IO.Path.GetFullPath(path);

        // Paths on different roots, such as other drives or UNC shares, have no relative form, so
        // the absolute target is returned. The comparison ignores case.
        if (!string.Equals(System.IO.Path.GetPathRoot(baseFullPath), System.IO.Path.GetPathRoot(targetFullPath), StringComparison.OrdinalIgnoreCase)) {
            return targetFullPath;
        }

        // Identical directories, ignoring trailing separators, map to ".".
        if (string.Equals(
                baseFullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                targetFullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) {
            return ".";
        }

        // Uri resolves against the last "/" segment. Without a trailing separator the base's final
        // folder would be treated as a file name and dropped. Example: base C:\a\b and target
        // C:\a\b\c.txt give "c.txt" only because the base becomes C:\a\b\.
        if (!baseFullPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
            baseFullPath += System.IO.Path.DirectorySeparatorChar;
        }

        Uri baseUri = new Uri(baseFullPath);
        Uri targetUri = new Uri(targetFullPath);
        Uri relativeUri = baseUri.MakeRelativeUri(targetUri);
        // MakeRelativeUri uses '/' and percent-escapes characters such as spaces, so both are
        // turned back into file-system form.
        return Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Compares two byte arrays in constant time with respect to their contents.
    /// Avoids early termination on the first mismatching byte, preventing
    /// timing side-channels during cryptographic comparisons.
    /// </summary>
    /// <param name="left">First byte array.</param>
    /// <param name="right">Second byte array.</param>
    internal static bool FixedTimeEquals(byte[] left, byte[] right) {
        // Only the contents are compared in fixed time. Unequal lengths return at once, and null
        // arrays throw NullReferenceException.
        if (left.Length != right.Length) return false;
        int difference = 0;
        for (int i = 0; i < left.Length; i++) {
            // OR-ing the XOR of every pair keeps any differing bit set, so the loop never needs to
            // stop early.
            difference |= left[i] ^ right[i];
        }
        return difference == 0;
    }

    /// <summary>
    /// Determines whether a string contains valid base-64 encoded data.
    /// .NET Framework does not provide a non-throwing base-64 check.
    /// </summary>
    internal static bool IsBase64(string value) {
        try {
            // Null is passed on as an empty string, so it never raises ArgumentNullException. Only
            // FormatException is caught.
            Convert.FromBase64String(value ?? string.Empty);
            return true;
        } catch (FormatException) {
            return false;
        }
    }

    /// <summary>
    /// Throws an ArgumentNullException if the value is null.
    /// ArgumentNullException.ThrowIfNull was added in .NET 6.
    /// </summary>
    /// <param name="value">Value to check.</param>
    /// <param name="parameterName">Name of the parameter being validated.</param>
    internal static void ThrowIfNull(object value, string parameterName) {
        if (value == null) {
            throw new ArgumentNullException(parameterName);
        }
    }

    /// <summary>
    /// Writes text to a file asynchronously using UTF-8 without a byte-order mark.
    /// .NET Framework does not provide File.WriteAllTextAsync.
    /// </summary>
    internal static async Task WriteAllTextAsync(string path, string contents) {
        using StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false));
        // Passing false truncates an existing file. Buffered text is flushed when the writer is
        // disposed at the end of the method.
        await writer.WriteAsync(contents).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts a span of bytes to an ASCII string.
    /// .NET Framework's Encoding.ASCII.GetString does not accept Span&lt;byte&gt;.
    /// </summary>
    internal static string GetAsciiString(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes.ToArray());
}
