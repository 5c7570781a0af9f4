using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>Tolerances for comparing drawing geometry.</summary>
    public static class Precision
    {
        /// <summary>Two points closer than this on each axis are the same point (GeoUtil's default).</summary>
        public const double POINT_TOLERANCE = GeoUtil.EPSILON;
    }
}
