using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlbeDor.Compatibility;

internal static class FrameworkCollectionExtensions {
    /// <summary>
    /// KeyedCollection.TryGetValue was added in .NET Core 2.0. This extension provides
    /// the same functionality for any .NET version by combining Contains and the indexer.
    /// </summary>
    public static bool TryGetValue<TKey, TValue>(this KeyedCollection<TKey, TValue> items, TKey key, out TValue value) {
        // This takes two lookups instead of one. A null key throws from Contains.
        if (items.Contains(key)) {
            value = items[key];
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Provides the same functionality as Dictionary.TryAdd (available in .NET Core 2.0+).
    /// Adds a key-value pair only if the key does not already exist.
    /// </summary>
    public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> items, TKey key, TValue value) {
        // A duplicate key leaves the existing value untouched and returns false instead of
        // throwing the way Add does.
        if (items.ContainsKey(key)) return false;
        items.Add(key, value);
        return true;
    }

    /// <summary>
    /// Provides the same functionality as Dictionary.GetValueOrDefault (available in .NET Core 2.0+).
    /// Returns the value for the specified key, or a fallback value if the key does not exist.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> items, TKey key, TValue fallback = default) {
        return items.TryGetValue(key, out TValue value) ? value : fallback;
    }

    /// <summary>
    /// Provides the same functionality as Enumerable.DistinctBy (available in .NET 6+),
    /// returning distinct elements from a sequence using a key selector function.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<T> DistinctBy<T, TKey>(this System.Collections.Generic.IEnumerable<T> items, Func<T, TKey> selector) {
        // Arguments are checked here rather than in the iterator, so null inputs throw at the call
        // and not at first enumeration.
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (selector == null) throw new ArgumentNullException(nameof(selector));
        return DistinctByCore(items, selector);
    }

    private static System.Collections.Generic.IEnumerable<T> DistinctByCore<T, TKey>(System.Collections.Generic.IEnumerable<T> items, Func<T, TKey> selector) {
        System.Collections.Generic.HashSet<TKey> keys = new System.Collections.Generic.HashSet<TKey>();
        foreach (T item in items) {
            // The first item with each key wins and source order is kept. Keys use the default
            // equality comparer.
            if (keys.Add(selector(item))) yield return item;
        }
    }

    /// <summary>
    /// Provides the same functionality as Enumerable.Order (available in .NET 7+),
    /// sorting the elements of a sequence using the default comparer.
    /// </summary>
    public static System.Linq.IOrderedEnumerable<T> Order<T>(this System.Collections.Generic.IEnumerable<T> items) => items.OrderBy(item => item);

    /// <summary>
    /// Determines whether a string contains a specified substring using the specified comparison type.
    /// </summary>
    public static bool Contains(this string source, string value, StringComparison comparison) => source.IndexOf(value, comparison) >= 0;

    /// <summary>
    /// Replaces all occurrences of a specified string with another string using the specified comparison type.
    /// </summary>
    public static string Replace(this string source, string oldValue, string newValue, StringComparison comparison) {
        // This mirrors calling an instance method on a null string.
        if (source == null) throw new NullReferenceException();
        if (oldValue == null) throw new ArgumentNullException(nameof(oldValue));
        // An empty search string would match at every position and the scan would never advance.
        if (oldValue.Length == 0) throw new ArgumentException("The value to replace cannot be empty.", nameof(oldValue));

        int startIndex = 0;
        int position = source.IndexOf(oldValue, comparison);
        // With no match the original instance is returned and no new string is built.
        if (position < 0) return source;

        System.Text.StringBuilder result = new System.Text.StringBuilder();
        while (position >= 0) {
            result.Append(source, startIndex, position - startIndex);
            result.Append(newValue);
            // The scan resumes after each match, so inserted text is never rescanned and
            // overlapping matches count once. Example: "aaa" with "aa" replaced by "x" gives "xa".
            // A null newValue appends nothing, which removes each match.
            startIndex = position + oldValue.Length;
            position = source.IndexOf(oldValue, startIndex, comparison);
        }
        result.Append(source, startIndex, source.Length - startIndex);
        return result.ToString();
    }
}
