/*
 * Keeps one set of reusable math scratch objects per managed thread, looked up by thread id in a
 * static concurrent dictionary. Code on a thread can borrow these temporaries without sharing them
 * with other threads. NewId hands out per-thread counters kept in a dictionary the caller
 * supplies.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace AlbeDor.MathLib
{
    public sealed class ThreadContext
    {
        internal static readonly ConcurrentDictionary<int, ThreadContext> Contexts =
            new ConcurrentDictionary<int, ThreadContext>();

        public readonly FrustumContext FrustumCtx = new FrustumContext();
        public readonly Box2Context Box2Ctx = new Box2Context();
        public readonly Box3Context Box3Ctx = new Box3Context();
        public readonly PlaneContext PlaneCtx = new PlaneContext();
        public readonly RayContext RayCtx = new RayContext();
        public readonly Vector3Context Vector3Ctx = new Vector3Context();
        public readonly EulerContext EulerCtx = new EulerContext();
        public readonly Line3Context Line3Ctx = new Line3Context();
        public readonly Matrix3Context Matrix3Ctx = new Matrix3Context();
        public readonly Matrix4Context Matrix4Ctx = new Matrix4Context();
        public readonly SphereContext SphereCtx = new SphereContext();
        public readonly TriangleContext TriangleCtx = new TriangleContext();
        public readonly int id;

        /// <summary>
        /// Scratch vectors meant for use by the owning thread only.
        /// </summary>
        public readonly Vector3 Vector3 = new Vector3();
        public readonly Vector2 Vector2 = new Vector2();

        private ThreadContext()
        {
            this.id = Thread.CurrentThread.ManagedThreadId;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ThreadContext GetCurrThreadContext()
        {
            // Only the calling thread adds its own id, so the constructor, which reads the current
            // thread id, records the same key the context is stored under.
            return Contexts.GetOrAdd(Thread.CurrentThread.ManagedThreadId, id => new ThreadContext());
        }

        public static int NewId(ConcurrentDictionary<int, int> objIndex)
        {
            int id = Thread.CurrentThread.ManagedThreadId;
            // The first call on a thread returns threadId × 10,000,000, and later calls add 1;
            // e.g. thread 3 yields 30000000, then 30000001. The product exceeds int range for
            // thread ids of 215 and above.
            return objIndex.AddOrUpdate(id, Add, Update);
        }

        private static int Add(int threadId)
        {
            return threadId * 10000000;
        }

        private static int Update(int threadId, int currId)
        {
            return currId + 1;
        }
    }
}
