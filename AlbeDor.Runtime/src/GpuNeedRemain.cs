/*
 * Predicate over one Mesh that returns a bool for the caller to act on.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public delegate bool GpuNeedRemain(Mesh mesh);
}
