/*
 * Holds one edge of an offset result: the offset curve, the part of its parameter range that is
 * kept, a cached bounding box, and a link to the base curve it came from together with that
 * curve's range and direction. Endpoint evaluation and the normal test map offset-curve positions
 * back onto the base range, mirroring them when BaseReversed is set. ExtendInterval lengthens the
 * kept range at one end, and TrimByOtherEdgeExtended shortens it at the end that meets a
 * neighbouring edge.
 */
using AlbeDor.MathLib.Hatch;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AlbeDor.MathLib.Offset
{
    // 用于表示偏移边的结构
    internal class OffsetEdge
    {
        public RegionCurve Curve { get; set; }      // 偏移后的曲线
        public InterRange Range { get; set; }       // 曲线的参数范围（扩展后）
        public RegionExtents Extents { get; set; }  // 曲线的外接框（扩展后）
        public int ComponentIdx { get; set; } = -1; // 所属连通分量索引，-1表示未分配
        // 新增：记录原始边信息
        public RegionCurve BaseCurve { get; set; }  // 原始曲线（未偏移）
        public InterRange BaseRange { get; set; }   // 原始曲线的参数范围
        public bool BaseReversed { get; set; }      // 原始曲线是否反向
        public bool ConnectedWithNext { get; set; } // 当前边是否与下一条边相交
        public bool Alive { get; set; }             // 边是否存活（未被删除）
        public bool Virtual { get; set; }           // 是否为虚拟边
        public bool Auxiliary { get; set; }         // 是否为辅助性边（对可见性的经验判断，用于在无公共区域时，强行连接两个分量）

        /// <summary>
        /// Only the curve and range are set here; BaseCurve stays null until assigned, so base
        /// lookups fall back to the offset curve.
        /// </summary>
        public OffsetEdge(RegionCurve curve, InterRange range)
        {
            Curve = curve;
            Range = range;
            Extents = new RegionExtents();
            ConnectedWithNext = false;
            Alive = true;
            Virtual = false;
            Auxiliary = false;
        }

        // 获取边的一个端点 (idx: 0表示Range.Min处的点, 1表示Range.Max处的点)
        public RegionPoint2D GetEndPoint(int idx, bool isBase = false)
        {
            // idx 0 reads Range.Min and any other value reads Range.Max. With a base curve the end
            // is read on the base range and mirrored when BaseReversed is set: for BaseRange [2,
            // 6], idx 0 evaluates the base curve at 6.
            if (isBase && BaseCurve != null)
            {
                // 计算对应的原始曲线参数
                double baseParam = idx == 0 ? BaseRange.Min : BaseRange.Max;
                if (BaseReversed)
                    baseParam = BaseRange.Min + BaseRange.Max - baseParam;
                Debug.Assert(BaseCurve != null, $"BaseCurve 为空！ idx={idx}, ComponentIdx={ComponentIdx}");
                return BaseCurve.evalPoint(baseParam);
            }

            double param = idx == 0 ? Range.Min : Range.Max;
            return Curve.evalPoint(param);
        }

        // 获取边的一个端点 (idx: 0表示Range.Min处的点, 1表示Range.Max处的点)
        public RegionPoint2D GetEndPoint(int idx, List<RegionVector2D> derivs, bool isBase = false)
        {
            // Evaluates exactly as the overload above.
            if (isBase && BaseCurve != null)
            {
                // 计算对应的原始曲线参数
                double baseParam = idx == 0 ? BaseRange.Min : BaseRange.Max;
                if (BaseReversed)
                    baseParam = BaseRange.Min + BaseRange.Max - baseParam;
                Debug.Assert(BaseCurve != null, $"BaseCurve 为空！ idx={idx}, ComponentIdx={ComponentIdx}");
                return BaseCurve.evalPoint(baseParam);
            }

            double param = idx == 0 ? Range.Min : Range.Max;
            return Curve.evalPoint(param);
        }

        // 计算外接框（带扩展）
        public RegionExtents GetExtents(bool recalculate = false)
        {
            // The cached box is replaced when a recalculation is asked for or when it is not valid
            // at zero tolerance.
            if (recalculate || !Extents.isValid(0.0))
            {
                Extents = Curve.getOrthoExtents();
            }
            return Extents;
        }

        // 修改扩展边界的方法
        public void ExtendInterval(double length, bool posDir)
        {
            // For Range [0, 1] and length 0.5, the positive direction gives [0, 1.5] and the
            // negative one gives [-0.5, 1].
            if (posDir)
            {
                Range = new InterRange(Range.Min, Range.Max + length);
            }
            else
            {
                Range = new InterRange(Range.Min - length, Range.Max);
            }
        }

        // 判断法线是否发生剧烈方向变化（参考 BorderIsChange）
        public bool IsNormalChanged(double offsetCurveParam)
        {
            if (BaseCurve == null || Curve == null)
                return false;

            // 计算原始曲线上对应的参数
            double baseParam;
            // Parameters outside Range are clamped to the base endpoints, and those are
            // mirrored when BaseReversed is set.
            if (offsetCurveParam <= Range.Min)
                baseParam = BaseReversed ? BaseRange.Max : BaseRange.Min;
            else if (offsetCurveParam >= Range.Max)
                baseParam = BaseReversed ? BaseRange.Min : BaseRange.Max;
            else
            {
                // Inside the range the parameter maps linearly: Range [0, 10], BaseRange [0, 4]
                // and parameter 2.5 give ratio 0.25 and base parameter 1, or 3 when BaseReversed
                // is set. This branch runs only when Min < param < Max, so the division never
                // meets a zero-width range.
                double ratio = (offsetCurveParam - Range.Min) / (Range.Max - Range.Min);
                baseParam = BaseRange.Min + ratio * (BaseRange.Max - BaseRange.Min);
                if (BaseReversed)
                    baseParam = BaseRange.Min + BaseRange.Max - baseParam;
            }

            // 计算法向量
            RegionVector2D baseNormal = BaseCurve.FirstDerivative(baseParam);
            // Despite their names, both vectors are first derivatives, so the test compares the
            // directions of travel of the two curves.
            RegionVector2D offsetNormal = Curve.FirstDerivative(offsetCurveParam);

            System.Diagnostics.Debug.WriteLine($"[IsNormalChanged] baseNormal={baseNormal}");
            System.Diagnostics.Debug.WriteLine($"[IsNormalChanged] offsetNormal={offsetNormal}");

            baseNormal.normalize(null);
            offsetNormal.normalize(null);

            if (BaseReversed)
            {
                // 如果方向翻转（BaseReversed = true），则表示原始法线应均与偏移曲线法线取反
                baseNormal = -baseNormal;
            }

            System.Diagnostics.Debug.WriteLine($"[IsNormalChanged] baseNormal={baseNormal}");
            System.Diagnostics.Debug.WriteLine($"[IsNormalChanged] offsetNormal={offsetNormal}");

            // 计算内积
            double dotProduct = baseNormal.x * offsetNormal.x + baseNormal.y * offsetNormal.y;
            // A dot product below -0.5 between unit vectors means the two directions are more than
            // 120 degrees apart.
            System.Diagnostics.Debug.WriteLine($"[IsNormalChanged] dotProduct={dotProduct}");

            // 如果内积小于阈值（-0.5），则法线发生显著变化
            return dotProduct < -0.5;
        }

        // 使用逆向扩张求交点并处理对应修剪
        public bool TrimByOtherEdgeExtended(OffsetEdge otherEdge, bool otherIsNext, CommonTol tol, RegionInterval inter1, RegionInterval inter2)
        {
            // Returns true whenever an accepted intersection exists, even when it lies outside
            // Range and the range is left unchanged. Returns false for a null curve, no
            // intersection, or no hit inside both intervals.
            if (otherEdge == null || Curve == null || otherEdge.Curve == null)
                return false;
            List<double> intParams = new List<double>();     // 存储所有交点参数值
            List<double> otherIntParams = new List<double>(); // 存储对应的另一条曲线上的交点参数值
            // 计算交点（对于直线与圆弧都是不超过2个交点）
            RegionCurveCurveInt inter = new RegionCurveCurveInt(Curve, otherEdge.Curve, inter1, inter2, tol);
            int numPoints = inter.numIntPoints();

            if (numPoints == 0)
                return false; // 没有交点，无需修剪

            double trimParamValue = 0;
            bool valid = false;

            // 遍历所有交点
            double p1 = 0, p2 = 0;
            for (int i = 0; i < numPoints; i++)
            {
                inter.getIntParams(i, ref p1, ref p2);
                intParams.Add(p1);
                otherIntParams.Add(p2);
            }
            for (int i = 0; i < numPoints; i++)
            { 
                // Each hit must lie within inter1 on this curve and within inter2 on the other,
                // each widened by tol.equalPoint(), so the intervals may reach beyond Range.
                double param1 = intParams[i];
                double param2 = otherIntParams[i];
                // 检查交点是否在两条曲线的有效范围内
                bool onCurve1 = param1 >= (inter1.lowerBound() - tol.equalPoint())
                             && param1 <= (inter1.upperBound() + tol.equalPoint());
                       bool onCurve2 = param2 >= (inter2.lowerBound() - tol.equalPoint())
                             && param2 <= (inter2.upperBound() + tol.equalPoint());
                // Toward the next edge the largest accepted parameter on this curve is kept, and
                // toward the previous edge the smallest, so the cut lands on the outermost
                // crossing on that neighbour's side.
                if (onCurve1 && onCurve2)
                {
                    // 选择当前边需要修剪的参数值
                    if (otherIsNext)
                    {
                        // 如果未来信息已知，排除不合理组合
                        if (!valid || param1 > trimParamValue)
                            trimParamValue = param1;
                    }
                    else
                    {
                        if (!valid || param1 < trimParamValue)
                            trimParamValue = param1;
                    }
                    valid = true;

                }
            }
            if (!valid)
                return false;

            //根据情况，修改本边曲线参数范围
            if (otherIsNext)
            {              
                // Only a shortening is applied: for Range [0, 10] and hits at 3 and 7 toward the
                // next edge, Range becomes [0, 7], while a hit at 12 leaves it unchanged.
                if (trimParamValue < Range.Max)  // 修剪当前边的末端（缩短）
                {
                    Range = new InterRange(Range.Min, trimParamValue);
                    Debug.Assert(Range.Min < Range.Max);
                }
            }
            else
            {
                if (trimParamValue > Range.Min)  // 修剪当前边的起点（缩短）
                {
                    Range = new InterRange(trimParamValue, Range.Max);
                    Debug.Assert(Range.Min < Range.Max);
                }
            }

            return true;
        }
    }
}
