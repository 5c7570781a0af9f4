/*
 * Supplies small helpers for the preview code: a full-turn constant, finiteness and null or
 * disposal guards, clamping, stepping a double to a neighbouring representable value, a SHA-256
 * digest of a stream, and path checks. GetFullPath uses IsPathFullyQualified to decide which of
 * its resolution cases applies.
 */
namespace DwgPreview.AlbeDor;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

/// <summary>Small replacements for APIs missing from this repository's supported .NET versions.</summary>
internal static class PreviewCompatibility
{
    /// <summary>
    /// Two pi, one full turn in radians.
    /// </summary>
    internal const double Tau = 6.283185307179586476925286766559;
    internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static void ThrowIfNull([NotNull] object? value, [CallerArgumentExpression(nameof(value))] string? name = null) { if (value == null) throw new ArgumentNullException(name); }
    internal static void ThrowIfDisposed(bool disposed, object instance) { if (disposed) throw new ObjectDisposedException(instance.GetType().FullName); }
    internal static int ProcessId { get { using var process = System.Diagnostics.Process.GetCurrentProcess(); return process.Id; } }
    internal static double Clamp(double value, double min, double max)
    { if (min > max) throw new ArgumentException("Minimum must not exceed maximum."); return value < min ? min : value > max ? max : value; }
    /// <summary>
    /// Moves to the next larger double through the raw bits: positive values add one, negative
    /// values subtract one to shrink their magnitude, and negative zero (bits equal to
    /// long.MinValue) jumps to double.Epsilon; NaN and positive infinity come back unchanged.
    /// </summary>
    internal static double BitIncrement(double value)
    { if (double.IsNaN(value) || value == double.PositiveInfinity) return value; long bits = BitConverter.DoubleToInt64Bits(value); if (bits == long.MinValue) return double.Epsilon; return BitConverter.Int64BitsToDouble(bits + (bits < 0 ? -1 : 1)); }
    /// <summary>
    /// Mirrors BitIncrement: positive zero goes to -double.Epsilon, and positive infinity steps
    /// down to double.MaxValue.
    /// </summary>
    internal static double BitDecrement(double value)
    { if (double.IsNaN(value) || value == double.NegativeInfinity) return value; long bits = BitConverter.DoubleToInt64Bits(value); if (bits == 0) return -double.Epsilon; return BitConverter.Int64BitsToDouble(bits + (bits < 0 ? 1 : -1)); }
    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex characters
    /// without dashes.
    /// </summary>
    internal static string Sha256(Stream stream) { using var hash = SHA256.Create(); return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// UNC-style "\\x" or drive-rooted "C:\", and on Unix any path from "/"; "C:x" and "\x" are not
    /// fully qualified.
    /// </summary>
    internal static bool IsPathFullyQualified(string path) { static bool Separator(char value) => value is '\\' or '/'; return path.Length >= 2 && Separator(path[0]) && Separator(path[1]) || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2]) || Path.DirectorySeparatorChar == '/' && path.Length >= 1 && path[0] == '/'; }
    internal static string GetFullPath(string path, string basePath)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (basePath == null) throw new ArgumentNullException(nameof(basePath));
        if (!IsPathFullyQualified(basePath)) throw new ArgumentException("Base path must be fully qualified.", nameof(basePath));
        // An already qualified path ignores the base and is only normalized.
        if (IsPathFullyQualified(path)) return Path.GetFullPath(path);
        // A path rooted without a drive keeps the base's root, so "\a" against base "C:\work"
        // gives "C:\a".
        if (path.Length > 0 && (path[0] == '\\' || path[0] == '/')) return Path.GetFullPath(Path.Combine(Path.GetPathRoot(basePath)!, path.TrimStart('\\', '/')));
        if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
        {
            string drive = path.Substring(0, 2);
            // A drive-relative path resolves against the base only when the base is on the same
            // drive, ignoring case; otherwise it resolves against that drive's root, so "C:x" with
            // base "D:\work" becomes "C:\x".
            string drivePath = string.Equals(Path.GetPathRoot(basePath)?.TrimEnd('\\', '/'), drive, StringComparison.OrdinalIgnoreCase) ? basePath : drive + "\\";
            return Path.GetFullPath(Path.Combine(drivePath, path.Substring(2)));
        }
        return Path.GetFullPath(Path.Combine(basePath, path));
    }
}
