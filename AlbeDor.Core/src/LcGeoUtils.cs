using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// A closed polyline in a containment tree: Parent is the smallest polyline around it,
    /// Children the ones it directly contains.
    /// </summary>
    public class ContainTreeNode
    {
        public LcPolyLine Element { get; set; }
        public Polyline2d Polyline2 { get; set; }
        public ContainTreeNode Parent { get; set; }
        public List<ContainTreeNode> Children { get; } = new List<ContainTreeNode>();

        /// <summary>Nesting depth: 0 for an outermost loop, 1 for a hole in it, and so on.</summary>
        public int Depth => Parent == null ? 0 : Parent.Depth + 1;

        /// <summary>This loop as the outer boundary, its direct children as holes.</summary>
        public Profile2 GetProfile()
        {
            return new Profile2(Polyline2, Children.Select(c => c.Polyline2).ToList());
        }
    }

    /// <summary>Geometry helpers on drawing elements.</summary>
    public static class LcGeoUtils
    {
        /// <summary>
        /// Builds the containment tree of the closed polylines and returns the nodes at even depth
        /// (outer loops, islands in holes), each with its holes as children.
        /// </summary>
        public static List<ContainTreeNode> ConstructContainNodes(List<LcPolyLine> polylines)
        {
            var nodes = new List<(ContainTreeNode Node, Vector2[] Points, double Area)>();
            foreach (var polyline in polylines ?? new List<LcPolyLine>())
            {
                var curve = polyline?.PolyLine;
                if (curve == null)
                    continue;
                var points = curve.GetPoints(1);
                if (points == null || points.Length < 3)
                    continue;
                nodes.Add((new ContainTreeNode { Element = polyline, Polyline2 = curve }, points, Math.Abs(SignedArea(points))));
            }
            // Larger loops first; scanning back from each loop, the first larger loop holding it
            // is the smallest one around it, its parent.
            nodes.Sort((a, b) => b.Area.CompareTo(a.Area));
            for (int i = 0; i < nodes.Count; i++)
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    if (nodes[j].Area > nodes[i].Area && Polygon2d.ContainPolygon(nodes[j].Points, nodes[i].Points))
                    {
                        nodes[i].Node.Parent = nodes[j].Node;
                        nodes[j].Node.Children.Add(nodes[i].Node);
                        break;
                    }
                }
            }
            return nodes.Select(n => n.Node).Where(n => n.Depth % 2 == 0).ToList();
        }

        private static double SignedArea(Vector2[] points)
        {
            double area = 0;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
                area += (points[j].X * points[i].Y) - (points[i].X * points[j].Y);
            return area / 2;
        }

        /// <summary>Whether the ray enters or touches the polygon.</summary>
        public static bool IsPolygonIntersectRay(Vector2[] polygon, LcRay ray)
        {
            return IsPolygonIntersectLine(polygon, ray.StartPoint, ray.Direction, 0, double.PositiveInfinity);
        }

        /// <summary>Whether the infinite construction line crosses or touches the polygon.</summary>
        public static bool IsPolygonIntersectXLine(Vector2[] polygon, LcXLine xline)
        {
            return IsPolygonIntersectLine(polygon, xline.StartPoint, xline.Direction, double.NegativeInfinity, double.PositiveInfinity);
        }

        /// <summary>Where the ray enters and leaves the box (its start point when it starts inside); empty when it misses.</summary>
        public static List<Vector2> IntersectRayBox(LcRay ray, Box2 box)
        {
            return ClipLineToBox(ray.StartPoint, ray.Direction, 0, double.PositiveInfinity, box);
        }

        /// <summary>The two points where the infinite construction line crosses the box edges; empty when it misses.</summary>
        public static List<Vector2> IntersectXLineBox(LcXLine xline, Box2 box)
        {
            return ClipLineToBox(xline.StartPoint, xline.Direction, double.NegativeInfinity, double.PositiveInfinity, box);
        }

        /// <summary>Clips origin + t·dir, t in [tMin, tMax], to the box and returns the two end points of the part inside.</summary>
        private static List<Vector2> ClipLineToBox(Vector2 origin, Vector2 dir, double tMin, double tMax, Box2 box)
        {
            var result = new List<Vector2>();
            double[] o = { origin.X, origin.Y }, d = { dir.X, dir.Y };
            double[] min = { box.Min.X, box.Min.Y }, max = { box.Max.X, box.Max.Y };
            for (int axis = 0; axis < 2; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-12)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis])
                        return result;
                    continue;
                }
                double t1 = (min[axis] - o[axis]) / d[axis];
                double t2 = (max[axis] - o[axis]) / d[axis];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax)
                    return result;
            }
            if (double.IsInfinity(tMin) || double.IsInfinity(tMax))
                return result;
            result.Add(new Vector2(origin.X + dir.X * tMin, origin.Y + dir.Y * tMin));
            result.Add(new Vector2(origin.X + dir.X * tMax, origin.Y + dir.Y * tMax));
            return result;
        }

        /// <summary>
        /// Tests the line origin + t·dir, t in [tMin, tMax], against the polygon: an origin inside
        /// counts, as does any crossing of an edge.
        /// </summary>
        private static bool IsPolygonIntersectLine(Vector2[] polygon, Vector2 origin, Vector2 dir, double tMin, double tMax)
        {
            if (polygon == null || polygon.Length == 0 || origin == null || dir == null)
                return false;
            if (tMin <= 0 && tMax >= 0 && polygon.Length >= 3 && Polygon2d.ContainPoint(polygon, origin))
                return true;
            for (int i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                var edge = new Vector2(b.X - a.X, b.Y - a.Y);
                double denom = dir.X * edge.Y - dir.Y * edge.X;
                var ao = new Vector2(a.X - origin.X, a.Y - origin.Y);
                if (Math.Abs(denom) < 1e-12)
                {
                    // Parallel: only a collinear edge can touch the line.
                    if (Math.Abs(ao.X * dir.Y - ao.Y * dir.X) > 1e-9)
                        continue;
                    double dd = dir.X * dir.X + dir.Y * dir.Y;
                    double ta = (ao.X * dir.X + ao.Y * dir.Y) / dd;
                    double tb = ((b.X - origin.X) * dir.X + (b.Y - origin.Y) * dir.Y) / dd;
                    if (Math.Max(ta, tb) >= tMin && Math.Min(ta, tb) <= tMax)
                        return true;
                    continue;
                }
                double t = (ao.X * edge.Y - ao.Y * edge.X) / denom;
                double s = (ao.X * dir.Y - ao.Y * dir.X) / denom;
                if (s >= 0 && s <= 1 && t >= tMin && t <= tMax)
                    return true;
            }
            return false;
        }
    }
}
