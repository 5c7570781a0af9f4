/*
 * Compares objects by identity only, hashing with the runtime identity hash so any overridden
 * Equals or GetHashCode is ignored.
 */
namespace DwgPreview.AlbeDor;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
{
    internal static readonly ReferenceEqualityComparer Instance = new();
    public bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
}
