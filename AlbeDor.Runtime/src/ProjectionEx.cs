/*
 * Splits polygons into clusters in two passes: first into groups whose plane constants match a
 * running group average, then, inside each group, into sets whose 2D bounding boxes touch or
 * overlap, directly or through chains of other members. GroupPolysByBox drives both passes and
 * calls FindAdjPoly repeatedly to grow each cluster. ConstantKeyInfo keeps each group's running
 * average.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public static class ProjectionEx
    {
        public static List<List<Polygon>> GroupPolysByBox(this List<Polygon> polys)
        {
            // 分组数据结构
            Dictionary<ConstantKeyInfo, List<Polygon>> keyPairs = new Dictionary<ConstantKeyInfo, List<Polygon>>();

            // 第一阶段：按高程分组
            for (int i = 0; i < polys.Count; i++)
            {
                Polygon poly = polys[i];

                double? groupConstant = poly.GetGroupPlaneConstant();
                // A polygon without a plane constant is grouped as if its constant were 0.
                double self_constant = groupConstant.HasValue ? groupConstant.Value : 0;
                bool hasGroup = false;
                foreach (var item in keyPairs)
                {
                    ConstantKeyInfo keyInfo = item.Key;
                    double PreGroupConstant = keyInfo.averageVal;

                    // Comparison is against the group's running average, so a group's centre moves
                    // as members join; the first matching group in enumeration order wins.
                    if (MathEx.FloatEQ(self_constant, PreGroupConstant, 5))
                    {
                        keyInfo.addNewConstant(self_constant);
                        item.Value.Add(poly);
                        hasGroup = true;
                        break;
                    }
                }
                if (!hasGroup)
                {
                    // 当前回退线不在同一个回退线上
                    ConstantKeyInfo keyInfo = new ConstantKeyInfo();
                    keyInfo.addNewConstant(self_constant);
                    keyPairs[keyInfo] = new List<Polygon>() { poly };
                }
            }

            // 第二阶段：平面内按分布范围分组
            List<List<Polygon>> result = new List<List<Polygon>>();
            foreach (var group in keyPairs)
            {
                // Copied so that removing clustered polygons leaves the dictionary's list
                // untouched.
                List<Polygon> planePolys = group.Value.ToList();

                // 空间聚类
                while (planePolys.Count > 0)
                {
                    List<Polygon> clusterPolys = new List<Polygon>();
                    clusterPolys.Add(planePolys[0]);

                    // Cloned so the in-place Union calls in FindAdjPoly act on the cluster's own
                    // box.
                    Box2 clusterBox = planePolys[0].Box2.Clone();

                    planePolys.RemoveAt(0); // 已经参与分组的多边形移除掉

                    // 迭代式空间聚类
                    bool newMemberFound;
                    // Repeated because a polygon skipped in one pass may touch the box after it
                    // has grown; each pass either adds a polygon or ends the loop, so it
                    // terminates.
                    do
                    {
                        newMemberFound = FindAdjPoly(clusterBox, clusterPolys, planePolys); // 如果找到相邻的 就将clusterBox和clusterPolys，更新
                    } while (newMemberFound);

                    result.Add(clusterPolys);
                }
            }
            return result;
        }

        /// <summary>
        /// Makes one pass over the ungrouped polygons; a polygon joins when its box lies beyond the
        /// cluster box on no side by more than delta per FloatGT, and the box is enlarged at once,
        /// so later checks in the same pass use the grown box.
        /// </summary>
        private static bool FindAdjPoly(Box2 currBox, List<Polygon> currPolys, List<Polygon> polys)
        {
            const double delta = 1;
            bool newMemberFound = false;
            for (int i = polys.Count - 1; i >= 0; i--) // 倒序遍历以便，polys中移除已经分组的元素
            {
                var poly = polys[i];
                var box = poly.Box2;
                var ixMinX = box.Min.X;
                var ixMinY = box.Min.Y;
                var ixMaxX = box.Max.X;
                var ixMaxY = box.Max.Y;

                if (!MathEx.FloatGT(ixMinX, currBox.Max.X, delta) &&
                    !MathEx.FloatGT(ixMinY, currBox.Max.Y, delta) &&
                    !MathEx.FloatGT(currBox.Min.X, ixMaxX, delta) &&
                    !MathEx.FloatGT(currBox.Min.Y, ixMaxY, delta))
                {
                    currBox.Union(box);
                    polys.RemoveAt(i);
                    currPolys.Add(poly);
                    newMemberFound = true;
                }
            }
            return newMemberFound;
        }
    }

    /// <summary>
    /// Used as a dictionary key by reference, since it overrides neither Equals nor GetHashCode, so
    /// changing averageVal after insertion does not affect lookup.
    /// </summary>
    internal class ConstantKeyInfo
    {
        internal double averageVal;
        internal double totalVal;
        internal void addNewConstant(double constant)
        {
            valList.Add(constant);
            totalVal = totalVal + constant;
            // Adding 10 and then 13 gives totalVal 23 over 2 values, so averageVal becomes 11.5.
            averageVal = totalVal / valList.Count;
        }
        internal List<double> valList = new List<double>();
    }
}
