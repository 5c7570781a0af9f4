using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// Creates the spatial index of element spaces, of the kind currently chosen; with metrics on,
    /// each index is wrapped so its calls are timed and reported to MetricSink.
    /// </summary>
    public static class SpatialIndexFactory
    {
        public static SpatialIndexKind CurrentKind { get; set; } = SpatialIndexKind.QuadTree;

        public static bool EnableMetrics { get; set; }

        public static Action<SpatialIndexMetric> MetricSink { get; set; }

        public static IGlobalSpatialIndex CreateGlobal()
        {
            IGlobalSpatialIndex index;
            switch (CurrentKind)
            {
                case SpatialIndexKind.QuadTree:
                    index = new QuadTree();
                    break;
                default:
                    throw new NotSupportedException($"No {CurrentKind} spatial index is available.");
            }
            return EnableMetrics ? new ProfilingSpatialIndex(CurrentKind, index, MetricSink) : index;
        }
    }
}
