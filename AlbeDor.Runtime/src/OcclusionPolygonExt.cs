using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Polygon helpers of OcclusionMarkingManager's covering of faces.
    /// </summary>
    internal static class OcclusionPolygonExt
    {
        /// <summary>
        /// Groups polygons by their Plane in first seen order, as FusionMarkingManager.GroupPlanes
        /// groups curves: each polygon joins the first group whose leading plane matches.
        /// </summary>
        internal static List<List<Polygon>> GroupPlanes(this ListEx<Polygon> polygons)
        {
            var groups = new List<List<Polygon>>();
            foreach (var polygon in polygons)
            {
                var group = groups.FirstOrDefault(g =>
                    (g[0].Plane == null && polygon.Plane == null) || GeoUtil.PlaneEQ(polygon.Plane, g[0].Plane));
                if (group != null)
                    group.Add(polygon);
                else
                    groups.Add(new List<Polygon> { polygon });
            }
            return groups;
        }

        /// <summary>
        /// The polygon's outline in its plane as a closed run of line segments.
        /// </summary>
        internal static List<Curve2d> ToPolyLine(this Polygon polygon)
        {
            return ViewBuilder.PointsToCurves(polygon.PrjPoints.ToVector2());
        }
    }
}
