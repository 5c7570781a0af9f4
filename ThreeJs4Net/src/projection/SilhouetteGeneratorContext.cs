/*
 * Gives each managed thread its own reusable set of a triangle and three vectors for silhouette
 * work. Contexts are created on first request and stored in a concurrent map keyed by thread id.
 */
using AlbeDor.MathLib;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ThreeJs4Net.projection;

public sealed class SilhouetteGeneratorContext
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SilhouetteGeneratorContext GetCurrThreadContext()
    {
        // The static lambda captures nothing. Under a race, GetOrAdd may build an extra instance,
        // but only one is stored and returned to every caller.
        return Contexts.GetOrAdd(Thread.CurrentThread.ManagedThreadId, static id => new SilhouetteGeneratorContext());
    }

    private static readonly ConcurrentDictionary<int, SilhouetteGeneratorContext> Contexts = new();

    /// <summary>
    /// Only the references are readonly. Callers on the same thread share and overwrite these
    /// objects' contents.
    /// </summary>
    public readonly Triangle Triangle = new();
    public readonly Vector3 Normal = new();
    public readonly Vector3 Center = new();
    public readonly Vector3 Vector = new();
}
