using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlbeDor.Compatibility;

/// <summary>
/// Collection members of newer .NET versions that this assembly calls, for .NET Framework 4.8.
/// </summary>
internal static class FrameworkCollectionExtensions {
    /// <summary>
    /// KeyedCollection.TryGetValue (.NET Core 2.0+).
    /// </summary>
    public static bool TryGetValue<TKey, TValue>(this KeyedCollection<TKey, TValue> items, TKey key, out TValue value) {
        if (items.Contains(key)) {
            value = items[key];
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Dictionary.TryAdd (.NET Core 2.0+): adds the pair only when the key is not there yet.
    /// </summary>
    public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> items, TKey key, TValue value) {
        if (items.ContainsKey(key)) return false;
        items.Add(key, value);
        return true;
    }

    /// <summary>
    /// Enumerable.DistinctBy (.NET 6+): the first item of each key, in source order.
    /// </summary>
    public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> selector) {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (selector == null) throw new ArgumentNullException(nameof(selector));
        return DistinctByCore(items, selector);
    }

    private static IEnumerable<T> DistinctByCore<T, TKey>(IEnumerable<T> items, Func<T, TKey> selector) {
        var keys = new HashSet<TKey>();
        foreach (T item in items) {
            if (keys.Add(selector(item))) yield return item;
        }
    }
}
