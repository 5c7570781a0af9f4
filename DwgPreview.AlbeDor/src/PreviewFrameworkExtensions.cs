using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DwgPreview.AlbeDor;

/// <summary>String and collection members of newer .NET versions that the preview calls on .NET Framework 4.8.</summary>
internal static class PreviewFrameworkExtensions
{
    internal static bool Contains(this string source, string value, StringComparison comparison) =>
        source.IndexOf(value, comparison) >= 0;

    /// <summary>Replaces every occurrence of oldValue found under the given comparison.</summary>
    internal static string Replace(this string source, string oldValue, string newValue, StringComparison comparison)
    {
        if (oldValue is null) throw new ArgumentNullException(nameof(oldValue));
        if (oldValue.Length == 0) throw new ArgumentException("The string to replace must not be empty.", nameof(oldValue));
        var result = new StringBuilder(source.Length);
        int start = 0, index;
        while ((index = source.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(source, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(source, start, source.Length - start).ToString();
    }

    internal static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> items, TKey key, TValue value)
    {
        if (items.ContainsKey(key)) return false;
        items.Add(key, value);
        return true;
    }

    internal static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> selector,
        IEqualityComparer<TKey>? comparer = null)
    {
        var seen = new HashSet<TKey>(comparer ?? EqualityComparer<TKey>.Default);
        foreach (var item in items)
            if (seen.Add(selector(item))) yield return item;
    }

    internal static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items, IComparer<T> comparer) =>
        items.OrderBy(item => item, comparer);

    internal static bool TryPop<T>(this Stack<T> stack, out T result)
    {
        if (stack.Count == 0) { result = default!; return false; }
        result = stack.Pop();
        return true;
    }

    internal static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
