/*
 * Gives each thread its own set of reusable scratch objects (a spare ExtendedTriangle,
 * separating-axis bounds, vectors and lines), so geometry routines can avoid allocating
 * temporaries on every call. GetCurrThreadContext looks up the calling thread's managed ID in a
 * static concurrent dictionary, creates the context on the first request and reuses it afterwards.
 * Because a thread only asks for its own ID, two threads never share a context, and its fields
 * need no locking.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    public sealed class ExtendedTriangleContext
    {
        // 静态字典存储每个线程的上下文实例
        private static readonly ConcurrentDictionary<int, ExtendedTriangleContext> Contexts = new ConcurrentDictionary<int, ExtendedTriangleContext>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ExtendedTriangleContext GetCurrThreadContext()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            // GetOrAdd runs the factory more than once for a key only when calls with that key
            // overlap, and that cannot happen here because each key belongs to one thread.
            return Contexts.GetOrAdd(threadId, _ => new ExtendedTriangleContext());
        }


        // Implementation of context objects
        public readonly ExtendedTriangle _saTri2 = new ExtendedTriangle();
        /// <summary>
        /// Readonly fixes the references, not the contents: any routine may overwrite these
        /// objects, so a value must not be expected to survive a call into another routine that
        /// uses the same context.
        /// </summary>
        public readonly SeparatingAxisBounds _cachedSatBounds = new SeparatingAxisBounds();
        public readonly SeparatingAxisBounds _cachedSatBounds2 = new SeparatingAxisBounds();
        public readonly Vector3 _tmpVec = new Vector3();
        public readonly Vector3 _dir1 = new Vector3();
        public readonly Vector3 _dir2 = new Vector3();
        public readonly Vector3 _intersectionLine = new Vector3();
        public readonly Vector3 _tempDir = new Vector3();
        public readonly Vector3 _planeNormal = new Vector3();
        public readonly Line3d _edge1 = new Line3d();
        public readonly Line3d _edge2 = new Line3d();
        public readonly Vector3 _tempPoint = new Vector3();
        public readonly Vector2 _bounds1 = new Vector2();
        public readonly Vector2 _bounds2 = new Vector2();
        public readonly Vector3 _segDelta1 = new Vector3();
        public readonly Vector3 _segDelta2 = new Vector3();
        public readonly Vector3 _segStartDelta = new Vector3();
        public readonly Vector3 _closestPt1 = new Vector3();
        public readonly Vector3 _closestPt2 = new Vector3();
        public readonly Line3d _edgeLine = new Line3d();
        public readonly Vector3 _distPtTarget = new Vector3();
        public readonly Line3d _distTriLine = new Line3d();
        public readonly Vector3 _distTriPt1 = new Vector3();
        public readonly Vector3 _distTriPt2 = new Vector3();
        public readonly Line3d _distTriLine1 = new Line3d();
        public readonly Line3d _distTriLine2 = new Line3d();
    }
}
