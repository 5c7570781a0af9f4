/*
 * Adds an area calculation to Polygon2d using the shoelace formula. Null polygons, null Points and
 * fewer than three vertices all return 0.
 */
using System;

namespace AlbeDor.MathLib
{
    public static class Polygon2dExtensions
    {
        /// <summary>
        /// 计算多边形面积（使用鞋带公式）
        /// </summary>
        /// <param name="polygon">要计算面积的多边形</param>
        /// <returns>多边形的面积</returns>
        public static double CalculateArea(this Polygon2d polygon)
        {
            if (polygon == null || polygon.Points == null || polygon.Points.Length < 3)
            {
                return 0;
            }

            double area = 0;
            int count = polygon.Points.Length;

            for (int i = 0; i < count; i++)
            {
                // The modulo pairs the last vertex with vertex 0, so the closing edge adds its
                // term too.
                int j = (i + 1) % count;
                area += (polygon.Points[i].X * polygon.Points[j].Y);
                area -= (polygon.Points[j].X * polygon.Points[i].Y);
            }

            // Abs makes the result the same for either vertex order. Example: the square (0,0),
            // (2,0), (2,2), (0,2) sums to 8, which gives an area of 4.
            return Math.Abs(area) / 2.0;
        }
    }
}
