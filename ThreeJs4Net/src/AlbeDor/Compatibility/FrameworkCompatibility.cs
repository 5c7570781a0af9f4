/*
 * Stateless static helpers that stand in for newer framework APIs: numeric tests and math, path
 * relativization through Uri, a byte comparison whose loop length does not depend on content,
 * argument guards, little-endian float conversions over spans, UTF-8 file writing, and extension
 * methods for dictionaries, sequences and strings. The helpers are independent of each other,
 * apart from DistinctBy handing its work to DistinctByCore, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AlbeDor.Compatibility;

/// <summary>
/// Small helpers that keep source-compatible code paths from the older
/// framework working unchanged on .NET 48.
/// </summary>
internal static class FrameworkCompatibility {
    /// <summary>
    /// Tests the lowest bit, which also works for negatives: -3 has its lowest bit set under two's
    /// complement, so it counts as odd.
    /// </summary>
    internal static bool IsOddInteger(int value)
        => (value & 1) != 0;

    internal static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Scales by the larger magnitude instead of squaring both inputs, so values near
    /// double.MaxValue give a finite result rather than overflowing.
    /// </summary>
    internal static double Hypot(double x, double y) {
        x = Math.Abs(x);
        y = Math.Abs(y);

        if (double.IsInfinity(x) || double.IsInfinity(y))
            return double.PositiveInfinity;
        if (double.IsNaN(x) || double.IsNaN(y))
            return double.NaN;

        double max = Math.Max(x, y);
        if (max == 0.0)
            return 0.0;

        // For x = 3 and y = 4: max = 4, ratio = 0.75, and 4 * sqrt(1 + 0.5625) = 4 * 1.25 = 5.
        double ratio = Math.Min(x, y) / max;
        return max * Math.Sqrt(1.0 + ratio * ratio);
    }

    internal static double Log2(double value)
        => Math.Log(value, 2.0);

    internal static double Clamp(double value, double min, double max) {
        // Inverted bounds throw before the value is looked at; a NaN value fails both comparisons
        // below and comes back unchanged.
        if (min > max)
            throw new ArgumentException("Minimum cannot exceed maximum.");

        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    internal static T ParseEnum<T>(string value) where T : struct, Enum
        => (T)Enum.Parse(typeof(T), value);

    internal static string GetRelativePath(string relativeTo, string path) {
        if (relativeTo is null)
            throw new ArgumentNullException(nameof(relativeTo));
        if (path is null)
            throw new ArgumentNullException(nameof(path));
        if (relativeTo.Length == 0)
            throw new ArgumentException("Path cannot be empty.", nameof(relativeTo));
        if (path.Length == 0)
            throw new ArgumentException("Path cannot be empty.", nameof(path));

        var fromPath = Path.GetFullPath(relativeTo);
        var toPath = Path.GetFullPath(path);

        // Paths on different roots, such as two drives, have no relative form, so the absolute
        // target is returned; the root comparison ignores case.
        if (!string.Equals(
                Path.GetPathRoot(fromPath),
                Path.GetPathRoot(toPath),
                StringComparison.OrdinalIgnoreCase)) {
            return toPath;
        }

        // The same location, with or without trailing separators, yields a single dot.
        if (string.Equals(
                fromPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar),
                toPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) {
            return ".";
        }

        // MakeRelativeUri resolves from the folder that holds the last segment unless the base
        // ends in a separator; with it, going from C:\a\b to C:\a\b\c\d.txt gives c\d.txt instead
        // of b\c\d.txt.
        if (!fromPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            fromPath += Path.DirectorySeparatorChar;

        var fromUri = new Uri(fromPath);
        var toUri = new Uri(toPath);
        var relativeUri = fromUri.MakeRelativeUri(toUri);
        // The relative URI is escaped and slash-separated, so escapes such as %20 are decoded and
        // slashes are mapped back to the platform separator.
        return Uri.UnescapeDataString(relativeUri.ToString())
            .Replace('/', Path.DirectorySeparatorChar);
    }

    internal static bool FixedTimeEquals(byte[] left, byte[] right) {
        // Only differing lengths return early; otherwise every byte pair is XORed into difference,
        // so the loop runs the full length wherever the first mismatch lies.
        if (left.Length != right.Length)
            return false;

        var difference = 0;
        for (var i = 0; i < left.Length; i++)
            difference |= left[i] ^ right[i];

        return difference == 0;
    }

    internal static bool IsBase64(string value) {
        try {
            Convert.FromBase64String(value ?? string.Empty);
            return true;
        } catch (FormatException) {
            return false;
        }
    }

    internal static void ThrowIfNull(object value, string parameterName) {
        if (value is null)
            throw new ArgumentNullException(parameterName);
    }

    internal static void ThrowIfDisposed(bool disposed, string objectName) {
        if (disposed)
            throw new ObjectDisposedException(objectName);
    }

    /// <summary>
    /// Reads eight bytes as little-endian whatever the machine byte order, then reinterprets the
    /// bits; a shorter span throws.
    /// </summary>
    internal static double ReadDoubleLittleEndian(ReadOnlySpan<byte> source)
        => BitConverter.Int64BitsToDouble(System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(source));

    internal static void WriteDoubleLittleEndian(Span<byte> destination, double value)
        => System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination, BitConverter.DoubleToInt64Bits(value));

    internal static unsafe float ReadSingleLittleEndian(ReadOnlySpan<byte> source) {
        int bits = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(source);
        return *(float*)&bits;
    }

    internal static unsafe void WriteSingleLittleEndian(Span<byte> destination, float value)
        => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(destination, *(int*)&value);

    internal static async Task WriteAllTextAsync(string path, string contents) {
        // Overwrites any existing file and writes UTF-8 without a byte order mark; the using
        // declaration disposes the writer, and so flushes it, after the awaited write.
        using var writer = new StreamWriter(path, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        await writer.WriteAsync(contents).ConfigureAwait(false);
    }

    internal static string GetAsciiString(ReadOnlySpan<byte> bytes)
        => Encoding.ASCII.GetString(bytes.ToArray());
}

/// <summary>
/// LINQ helpers that are not present in every .NET Framework version.
/// </summary>
internal static class FrameworkCollectionExtensions {
    public static bool TryGetValue<TKey, TValue>(
            this System.Collections.ObjectModel.KeyedCollection<TKey, TValue> items,
            TKey key,
            out TValue value) {
        if (items.Contains(key)) {
            value = items[key];
            return true;
        }

        value = default(TValue)!;
        return false;
    }

    public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> items, TKey key, TValue value) {
        if (items.ContainsKey(key)) return false;
        items.Add(key, value);
        return true;
    }

    public static TValue GetValueOrDefault<TKey, TValue>(
            this IReadOnlyDictionary<TKey, TValue> items,
            TKey key,
            TValue fallback = default!) {
        return items.TryGetValue(key, out var value) ? value : fallback;
    }

    public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> selector) {
        // The argument checks sit outside the iterator so they throw at call time; inside
        // DistinctByCore they would wait until the first enumeration.
        if (items is null) throw new ArgumentNullException(nameof(items));
        if (selector is null) throw new ArgumentNullException(nameof(selector));

        return DistinctByCore(items, selector);
    }

    private static IEnumerable<T> DistinctByCore<T, TKey>(IEnumerable<T> items, Func<T, TKey> selector) {
        var keys = new HashSet<TKey>();
        foreach (var item in items) {
            // HashSet.Add returns false for a key already seen, so only the first item for each
            // key is yielded and source order is kept.
            if (keys.Add(selector(item)))
                yield return item;
        }
    }

    public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items)
        => items.OrderBy(item => item);

    public static bool Contains(this string source, string value, StringComparison comparison)
        => source.IndexOf(value, comparison) >= 0;

    public static string Replace(this string source, string oldValue, string newValue, StringComparison comparison) {
        if (source is null)
            throw new NullReferenceException();
        if (oldValue is null)
            throw new ArgumentNullException(nameof(oldValue));
        // An empty oldValue would match at index with zero length, so index would never advance
        // and the loop below would not end.
        if (oldValue.Length == 0)
            throw new ArgumentException("The value to replace cannot be empty.", nameof(oldValue));

        var index = 0;
        var match = source.IndexOf(oldValue, comparison);
        if (match < 0)
            return source;

        var result = new StringBuilder();
        while (match >= 0) {
            result.Append(source, index, match - index);
            result.Append(newValue);
            // The search resumes after the whole match, so replaced text is not rescanned and
            // overlaps are not counted: "aaa" with "aa" gets one replacement.
            index = match + oldValue.Length;
            match = source.IndexOf(oldValue, index, comparison);
        }

        result.Append(source, index, source.Length - index);
        return result.ToString();
    }
}
