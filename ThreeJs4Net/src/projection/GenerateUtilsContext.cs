/*
 * Keeps one set of GenerateUtils scratch objects per managed thread. The first request from a
 * thread id creates a context, and later requests from that id get the same one, so objects are
 * reused across calls without being shared between threads running at once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection;

public sealed class GenerateUtilsContext
{
    private static readonly ConcurrentDictionary<int, GenerateUtilsContext> Contexts = new();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static GenerateUtilsContext GetCurrThreadContext()
    {
        int threadId = Environment.CurrentManagedThreadId;
        return Contexts.GetOrAdd(threadId, id =>
        {
            return new GenerateUtilsContext();
        });
    }

    //GenerateEdges
    public readonly Vector3 V0Scratch = new Vector3();
    public readonly Vector3 V1Scratch = new Vector3();
    public readonly Vector3 NormalScratch = new Vector3();
    public readonly Triangle TriangleScratch = new Triangle(null, null, null);
    public readonly Triangle TriangleLocalScratch = new Triangle(null, null, null);
    /// <summary>
    /// Used only by GenerateEdgesGenerator, which copies the up vector into it at the start of each
    /// run.
    /// </summary>
    public readonly Vector3 LocalProjection = new Vector3();
    public readonly Matrix4 InverseMatrix = new Matrix4();

    //GenerateIntersectionEdges
    public readonly Line3d IntersectionLine = new Line3d();
}
