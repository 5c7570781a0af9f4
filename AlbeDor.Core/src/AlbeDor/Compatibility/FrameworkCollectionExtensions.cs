using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Compatibility;

/// <summary>
/// Internal compatibility extensions for migrated .NET Framework 4.8 projects (this assembly's
/// own copy, as in the other parts).
/// </summary>
internal static class FrameworkCollectionExtensions
{
    public static bool TryGetValue<TKey, TValue>(
        this KeyedCollection<TKey, TValue> items,
        TKey key,
        out TValue value)
    {
        if (items.Contains(key))
        {
            value = items[key];
            return true;
        }

        value = default;
        return false;
    }

    public static bool TryAdd<TKey, TValue>(
        this IDictionary<TKey, TValue> items,
        TKey key,
        TValue value)
    {
        if (items.ContainsKey(key))
        {
            return false;
        }

        items.Add(key, value);
        return true;
    }

    public static TValue GetValueOrDefault<TKey, TValue>(
        this IReadOnlyDictionary<TKey, TValue> items,
        TKey key,
        TValue fallback = default)
    {
        return items.TryGetValue(key, out TValue value) ? value : fallback;
    }

    public static IEnumerable<T> DistinctBy<T, TKey>(
        this IEnumerable<T> items,
        Func<T, TKey> selector)
    {
        if (items == null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        if (selector == null)
        {
            throw new ArgumentNullException(nameof(selector));
        }

        return DistinctByCore(items, selector);
    }

    private static IEnumerable<T> DistinctByCore<T, TKey>(
        IEnumerable<T> items,
        Func<T, TKey> selector)
    {
        HashSet<TKey> keys = new HashSet<TKey>();
        foreach (T item in items)
        {
            // The first item for each key is kept, in source order.
            if (keys.Add(selector(item)))
            {
                yield return item;
            }
        }
    }
    public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items)
    {
        return items.OrderBy(item => item);
    }

    public static bool Contains(
        this string source,
        string value,
        StringComparison comparison)
    {
        return source.IndexOf(value, comparison) >= 0;
    }

    public static string Replace(
        this string source,
        string oldValue,
        string newValue,
        StringComparison comparison)
    {
        if (source == null)
        {
            // Throws as an instance method call on null would, rather than ArgumentNullException.
            throw new NullReferenceException();
        }

        if (oldValue == null)
        {
            throw new ArgumentNullException(nameof(oldValue));
        }

        if (oldValue.Length == 0)
        {
            throw new ArgumentException("The value to replace cannot be empty.", nameof(oldValue));
        }

        int start = 0;
        int index = source.IndexOf(oldValue, comparison);
        if (index < 0)
        {
            return source;
        }

        StringBuilder builder = new StringBuilder();
        while (index >= 0)
        {
            builder.Append(source, start, index - start);
            builder.Append(newValue);
            start = index + oldValue.Length;
            index = source.IndexOf(oldValue, start, comparison);
        }

        builder.Append(source, start, source.Length - start);
        return builder.ToString();
    }
}
