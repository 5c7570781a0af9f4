using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Core
{
    /// <summary>Per-thread scratch objects reused by ray casts against the model.</summary>
    public sealed class ThreeThreadContext
    {
        [System.ThreadStatic]
        private static ThreeThreadContext _current;

        /// <summary>Hit list reused by each cast on this thread; cleared before each use.</summary>
        public ListEx<Raycaster.Intersection> RayIntersectionList { get; } = new ListEx<Raycaster.Intersection>();

        public static ThreeThreadContext GetCurrThreadContext() => _current ??= new ThreeThreadContext();
    }
}
