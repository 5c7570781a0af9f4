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
}
