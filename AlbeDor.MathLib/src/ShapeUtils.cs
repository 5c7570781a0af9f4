using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// What triangulateShape reports besides the faces.
    /// </summary>
    public class TriangulateOutput
    {
        /// <summary>
        /// Index in the combined vertex list (contour, then each hole) where each hole starts.
        /// </summary>
        public ListEx<int> holeIndices;
    }

    /// <summary>
    /// Polygon helpers in the manner of three.js ShapeUtils; the triangulation is done by the
    /// Clipper2 package.
    /// </summary>
    public static class ShapeUtils
    {
        /// <summary>
        /// Signed area: positive when the points run counter-clockwise.
        /// </summary>
        public static double area(ListEx<Vector2> contour)
        {
            int n = contour.Count;
            double a = 0.0;
            for (int p = n - 1, q = 0; q < n; p = q++)
            {
                a += contour[p].X * contour[q].Y - contour[q].X * contour[p].Y;
            }
            return a * 0.5;
        }

        public static bool isClockWise(ListEx<Vector2> pts)
        {
            return area(pts) < 0;
        }

        /// <summary>
        /// Triangles covering the contour less the holes, each as three indexes into the combined
        /// list of the contour's points followed by each hole's points; a point repeated in that
        /// list is referred to by its first index. Triangles turn the same way as the contour.
        /// Empty when the outline cannot be triangulated (for example crossing edges).
        /// </summary>
        public static ListEx<ListEx<int>> triangulateShape(ListEx<Vector2> contour, ListEx<ListEx<Vector2>> holes, TriangulateOutput output = null)
        {
            holes ??= new ListEx<ListEx<Vector2>>();
            var vertices = new List<Vector2>(contour);
            var holeIndices = new ListEx<int>();
            foreach (var hole in holes)
            {
                holeIndices.Add(vertices.Count);
                vertices.AddRange(hole);
            }
            if (output != null) output.holeIndices = holeIndices;

            var faces = new ListEx<ListEx<int>>();
            if (contour.Count < 3) return faces;

            // Integer coordinates for Clipper2: offset to the lower-left corner and scaled so the
            // larger side spans about 1e9 units.
            var box = new Box2().SetFromPoints(vertices);
            double extent = Math.Max(box.Width, box.Height);
            if (extent <= 0 || double.IsNaN(extent) || double.IsInfinity(extent)) return faces;
            double scale = 1e9 / extent;
            var min = box.Min;
            Point64 ToPoint(Vector2 v) => new Point64((long)Math.Round((v.X - min.X) * scale), (long)Math.Round((v.Y - min.Y) * scale));

            var indexOf = new Dictionary<(long, long), int>();
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = ToPoint(vertices[i]);
                if (!indexOf.ContainsKey((p.X, p.Y))) indexOf.Add((p.X, p.Y), i);
            }

            bool contourCcw = !isClockWise(contour);
            var paths = new Paths64 { ToPath(contour, ToPoint, true) };
            foreach (var hole in holes)
            {
                if (hole.Count >= 3) paths.Add(ToPath(hole, ToPoint, false));
            }

            if (Clipper.Triangulate(paths, out Paths64 triangles) != TriangulateResult.success || triangles == null)
            {
                return faces;
            }

            foreach (var tri in triangles)
            {
                if (tri.Count != 3) continue;
                var face = new ListEx<int>(3);
                foreach (var p in tri)
                {
                    if (!indexOf.TryGetValue((p.X, p.Y), out int index)) break;
                    face.Add(index);
                }
                if (face.Count != 3) continue;
                bool ccw = (vertices[face[1]] - vertices[face[0]]).Cross(vertices[face[2]] - vertices[face[0]]) > 0;
                if (ccw != contourCcw) face.Reverse();
                faces.Add(face);
            }
            return faces;
        }

        // The path with repeated neighbours dropped, counter-clockwise for an outline and
        // clockwise for a hole.
        private static Path64 ToPath(ListEx<Vector2> points, Func<Vector2, Point64> toPoint, bool counterClockwise)
        {
            var path = new Path64(points.Count);
            foreach (var v in points)
            {
                var p = toPoint(v);
                if (path.Count > 0 && path[path.Count - 1] == p) continue;
                path.Add(p);
            }
            if (path.Count > 1 && path[0] == path[path.Count - 1]) path.RemoveAt(path.Count - 1);
            if (Clipper.IsPositive(path) != counterClockwise) path.Reverse();
            return path;
        }
    }
}
