using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Creates the global spatial indexes, optionally wrapped to report the time of each call.
    /// </summary>
    public static class SpatialIndexFactory
    {
        /// <summary>
        /// The kind new indexes are reported under. The library has one tree structure, the
        /// QuadTree, which backs every kind.
        /// </summary>
        public static SpatialIndexKind CurrentKind { get; set; } = SpatialIndexKind.QuadTree;

        /// <summary>
        /// When set (with a MetricSink), new indexes report each call to MetricSink.
        /// </summary>
        public static bool EnableMetrics { get; set; }

        public static Action<SpatialIndexMetric> MetricSink { get; set; }

        public static IGlobalSpatialIndex CreateGlobal()
        {
            IGlobalSpatialIndex index = new QuadTree();
            var sink = MetricSink;
            if (EnableMetrics && sink != null)
            {
                index = new ProfilingSpatialIndex(CurrentKind, index, sink);
            }
            return index;
        }
    }
}
