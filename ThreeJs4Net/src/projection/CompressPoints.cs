/*
 * Thins a 2D polyline in place, using only X and Y. Compress walks the list and, after each kept
 * point, removes the points that follow it within 100 units. It then removes middle points while
 * the kept point and the next two stay in nearly the same direction.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace ThreeJs4Net.projection
{
    public static class CompressPoints
    {
        private const double DIRECTION_EPSILON = 0.001;

        private const double DIST_EPSILON = 100.0;

        /// <summary>
        /// Compares dx/dy slopes of the two steps. When both steps are near-horizontal, they match
        /// only when their x steps share a sign, and when just one is near-horizontal they don't
        /// match. For example, (0,0), (1,2), (2,4) gives 0.5 twice with dy of the same sign, so the
        /// steps match.
        /// </summary>
        private static bool SameDirection(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            var x = p1.X - p0.X;
            var y = p1.Y - p0.Y;
            var x1 = p2.X - p1.X;
            var y1 = p2.Y - p1.Y;
            if (Math.Abs(y) < 0.0000000001 && Math.Abs(y1) < 0.0000000001)
                return x * x1 > 0;
            if (Math.Abs(y) < 0.0000000001 || Math.Abs(y1) < 0.0000000001)
                return false;

            var m0 = x / y;
            var m1 = x1 / y1;
            return y * y1 > 0 && Math.Abs(m0 - m1) < DIRECTION_EPSILON;
        }

        private static bool AreClose(Vector3 p0, Vector3 p1)
        {
            var x = p1.X - p0.X;
            var y = p1.Y - p0.Y;
            return Math.Sqrt(x * x + y * y) < DIST_EPSILON;
        }

        private static bool AreEqual(Vector3 p0, Vector3 p1)
        {
            return p0.X == p1.X && p0.Y == p1.Y;
        }

        /// <summary>
        /// 压缩2d的共线点及相邻相同的点
        /// </summary>
        public static void Compress(List<Vector3> points)
        {
            for (var i = 0; i < points.Count; i++)
            {
                var p0 = points[i];
                // For example, after (0,0), a point at (60,79) is removed (distance about 99.2),
                // but one at (60,80) is kept (distance exactly 100).
                while (i + 1 < points.Count && (AreEqual(p0, points[i + 1]) || AreClose(p0, points[i + 1])))
                {
                    points.RemoveAt(i + 1);
                }
                // Removing the middle point makes the one after it the new neighbour, so a
                // collinear run collapses to its two ends. i advances only past p0.
                while (i + 2 < points.Count && SameDirection(p0, points[i + 1], points[i + 2]))
                {
                    points.RemoveAt(i + 1);
                }
            }
        }
    }
}
