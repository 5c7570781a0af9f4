/*
 * Turns a polygon outline with holes into one hole-free vertex list by cutting a two-way bridge
 * from the outline to each hole in turn. ConvertToNonHoledContour validates the input and passes
 * each hole to MergeContourWithHole. Each merged result becomes the outline for the next hole, so
 * later bridges may land on earlier hole or bridge vertices. Bridge ends are chosen by
 * FindClosestPointIndex, which ranks vertices with GetMinDistanceToPoint, a brute-force
 * vertex-to-vertex distance search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class ContourProcessor
    {
        // 将带孔轮廓转换为无孔轮廓
        public static List<Vector2> ConvertToNonHoledContour(List<Vector2> outerContour, List<List<Vector2>> innerContours)
        {
            // Fewer than three points cannot enclose an area, so a null or degenerate outline is
            // rejected rather than returned.
            if (outerContour == null || outerContour.Count < 3)
            {
                throw new ArgumentException("外环轮廓无效");
            }

            // 复制外环作为结果轮廓
            List<Vector2> resultContour = new List<Vector2>(outerContour);

            // 如果没有内环，直接返回外环
            if (innerContours == null || innerContours.Count == 0)
            {
                return resultContour;
            }

            // 逐个处理每个内环
            foreach (List<Vector2> innerContour in innerContours)
            {
                // Null holes and holes with fewer than three points are skipped silently instead
                // of aborting the whole conversion.
                if (innerContour != null && innerContour.Count >= 3)
                {
                    resultContour = MergeContourWithHole(resultContour, innerContour);
                }
            }

            return resultContour;
        }

        // 合并外环和内环，形成无孔轮廓
        private static List<Vector2> MergeContourWithHole(List<Vector2> outer, List<Vector2> hole)
        {
            // 找到外环和内环中最接近的两个点
            int outerIndex = FindClosestPointIndex(outer, hole);
            // The two ends are picked separately: first the outline vertex nearest any hole
            // vertex, then the hole vertex nearest any outline vertex. For a unique closest pair
            // these are the two ends of that pair.
            Vector2 outerPoint = outer[outerIndex];

            int holeIndex = FindClosestPointIndex(hole, outer);
            Vector2 holePoint = hole[holeIndex];

            // 创建连接线
            List<Vector2> connection = new List<Vector2> { outerPoint, holePoint };

            // 构建新的轮廓：外环点 -> 连接线 -> 内环点（逆序）-> 连接线（逆序）-> 外环点（继续）
            List<Vector2> merged = new List<Vector2>();

            // 添加外环部分（到最接近点为止）
            for (int i = 0; i < outerIndex; i++)
            {
                merged.Add(outer[i]);
            }

            // 添加连接线
            merged.AddRange(connection);

            // 添加内环部分（逆序）
            for (int i = holeIndex - 1; i >= 0; i--)
            {
                merged.Add(hole[i]);
            }

            // With the loop above, this walks the hole backwards from just before holePoint, wraps
            // from index 0 to the last index, and stops just after holePoint, so each hole vertex
            // except holePoint is added once.
            for(int i = hole.Count - 1; i > holeIndex; i--)
            {
                merged.Add(hole[i]);
            }

            // The reversed bridge adds holePoint again and then outerPoint, so both bridge ends
            // appear twice; e.g. a 4-point outline and a 3-point hole give 4 + 3 + 2 = 9 points.
            merged.AddRange(connection.AsEnumerable().Reverse());

            // The reversed connection already repeats the outline vertex, closing the outline's
            // side of the bridge, so the outline continues after outerIndex.
            for (int i = outerIndex + 1; i < outer.Count; i++)
            {
                merged.Add(outer[i]);
            }

            return merged;
        }

        // 找到轮廓中最接近另一个轮廓的点
        private static int FindClosestPointIndex(List<Vector2> fromContour, List<Vector2> toContour)
        {
            double minDistance = double.MaxValue;
            int closestIndex = 0;

            for (int i = 0; i < fromContour.Count; i++)
            {
                double distance = GetMinDistanceToPoint(fromContour[i], toContour);
                // The comparison is strict, so ties keep the earliest index, and an empty list
                // returns 0.
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestIndex = i;
                }
            }

            return closestIndex;
        }

        // 计算点到轮廓的最小距离
        private static double GetMinDistanceToPoint(Vector2 point, List<Vector2> contour)
        {
            double minDist = double.MaxValue;

            foreach (Vector2 v in contour)
            {
                // Only vertices are compared, not edges, so each call costs the product of the two
                // vertex counts.
                double dist = Math.Sqrt(Math.Pow(point.X - v.X, 2) + Math.Pow(point.Y - v.Y, 2));
                if (dist < minDist)
                {
                    minDist = dist;
                }
            }

            return minDist;
        }
    }

}
