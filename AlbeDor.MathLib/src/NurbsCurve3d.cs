/*
 * Represents a NURBS curve as an order, a knot vector holding cvCount + Order - 2 values, and a
 * fixed-size list of weighted control points, and implements the Curve3d operations on top of
 * that. Evaluation clamps t to the knot-defined domain, locates a span with FindSpan, builds the
 * local basis and its derivatives in one order-by-order buffer, and blends the span's control
 * points; rational curves are combined in homogeneous form and then projected back. Trim and Split
 * copy slices of the point and knot lists and use a one-sided de Boor step to rewrite the control
 * points at the cut. After such a step the knots on that side are set to the cut parameter.
 * Translate works on a duplicate, while ApplyMatrix4, Trim and Copy change this instance.
 * NurbsCurveKnotList wraps a growable list of doubles, and NurbsCurvePointList wraps a fixed array
 * whose accessors ignore out-of-range indices.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// NURBS 曲线 - C# 实现
    /// </summary>
    public class NurbsCurve3d : Curve3d
    {
        /// <summary>
        /// Machine epsilon of double. Its square root, about 1.5e-8, is the relative tolerance in
        /// basis rounding and parameter snapping, and the value itself is the near-zero test for
        /// weights.
        /// </summary>
        private const double DoubleEpsilon = 2.220446049250313e-16;

        // ========== 核心属性 ==========

        /// <summary>阶数 (t_order)，阶数 = 度数 + 1</summary>
        public int Order { get; set; }

        /// <summary>
        /// 度数 = Order - 1
        /// </summary>
        public int Degree => Order - 1;

        /// <summary>节点向量</summary>
        public NurbsCurveKnotList Knots { get; set; }

        /// <summary>控制点列表（含权重）</summary>
        public NurbsCurvePointList Points { get; set; }

        /// <summary>是否为有理曲线（带权重）</summary>
        public bool IsRational { get; set; }

        /// <summary>是否闭合</summary>
        public bool IsClosed { get; set; }

        /// <summary>是否为周期曲线</summary>
        public bool IsPeriodic { get; set; }

        /// <summary>
        /// 曲线是否有效（阶数 >= 1 且节点数正确）
        /// </summary>
        public bool IsValid => Validate();

        /// <summary>
        /// 参数域起点
        /// </summary>
        public double DomainStart
        {
            // The domain starts at Knots[Order-2]. If the order, point count or knot count cannot
            // support that index, it falls back to 0. Example: order 4, knots [0,0,0,1,2,2,2]
            // gives Knots[2] = 0.
            get
            {
                if (Order < 2 || Points == null || Points.Count < Order
                    || Knots == null || Knots.Count < Points.Count + Order - 2)
                {
                    return 0;
                }

                return Knots[Order - 2];
            }
        }

        /// <summary>
        /// 参数域终点
        /// </summary>
        public double DomainEnd
        {
            // The domain ends at Knots[cvCount-1], with a fallback of 1 under the same guard as
            // DomainStart. For order 4, five points and knots [0,0,0,1,2,2,2], this is Knots[4] =
            // 2.
            get
            {
                if (Order < 2 || Points == null || Points.Count < Order
                    || Knots == null || Knots.Count < Points.Count + Order - 2)
                {
                    return 1;
                }

                return Knots[Points.Count - 1];
            }
        }

        /// <summary>控制点维度</summary>
        public int Dimension { get; set; } = 3;

        // ========== 构造函数 ==========

        public NurbsCurve3d()
        {
            // An order of 1 with empty lists fails Validate, because it needs at least Order
            // points, until points and knots are supplied.
            Order = 1;
            Knots = new NurbsCurveKnotList();
            Points = new NurbsCurvePointList();
            IsRational = false;
            IsClosed = false;
            IsPeriodic = false;
        }

        /// <summary>
        /// 创建 NURBS 曲线（不初始化控制点）
        /// </summary>
        /// <param name="dimension">控制点维度（2D或3D）</param>
        /// <param name="isRational">是否为有理曲线</param>
        /// <param name="order">阶数</param>
        /// <param name="controlPointCount">控制点数量</param>
        public static NurbsCurve3d Create(
            int dimension,
            bool isRational,
            int order,
            int controlPointCount)
        {
            // The knot list is only given capacity here. Its values come from
            // InitializeKnotVector, which reads Points.Count, so the points must be sized first.
            // The points are fresh NurbsControlPoint instances whose coordinates are not set by
            // this method.
            var curve = new NurbsCurve3d
            {
                Dimension = dimension,
                Order = order,
                IsRational = isRational,
                Knots = new NurbsCurveKnotList(controlPointCount + order - 2),
                Points = new NurbsCurvePointList(controlPointCount)
            };

            curve.InitializeKnotVector();

            return curve;
        }

        /// <summary>
        /// 初始化节点向量
        /// </summary>
        private void InitializeKnotVector()
        {
            // Fills exactly cvCount + Order - 2 knots. The domain knots Knots[Order-2..cvCount-1]
            // get 0, 1, 2, and so on, and ClampEndKnots then repeats the end values. Example:
            // order 4 with 5 points gives [0,0,0,1,2,2,2], a domain of 0 to 2. With fewer points
            // than Order, every knot stays 0.
            int cvCount = Points.Count;
            Knots.Clear();

            // 初始化节点为 0
            for (int i = 0; i < cvCount + Order - 2; i++)
            {
                Knots.Add(0.0);
            }

            if (cvCount >= Order && Knots.Count > 0)
            {
                // 创建内部节点
                int i0 = Order - 2;
                double x = 0;
                for (int j = i0; j < cvCount; j++)
                {
                    Knots[j] = x;
                    x += 1.0;
                }
                // 调整两端节点
                ClampEndKnots(Knots, Order, cvCount);
            }
        }

        /// <summary>
        /// 验证曲线有效性
        /// </summary>
        private bool Validate()
        {
            // A valid curve needs Order >= 1, at least Order points and exactly cvCount + Order -
            // 2 knots. The evaluators and editors return early or produce zero vectors when this
            // fails. An order-1 curve can pass, and then evaluates to control point 0 for any t,
            // because FindSpan returns 0 and the basis is the single value 1.
            if (Order < 1) return false;
            if (Points == null || Points.Count < Order) return false;
            if (Knots == null) return false;

            int expectedKnots = Points.Count + Order - 2;
            return Knots.Count == expectedKnots;
        }

        private static void ClampEndKnots(NurbsCurveKnotList knots, int order, int cvCount)
        {
            // Copies the first domain knot into the Order-2 knots before it, and the last domain
            // knot into the Order-2 knots after it. The result has full multiplicity at both ends,
            // so the curve interpolates its end control points.
            if (knots == null || order < 2 || cvCount < order)
            {
                return;
            }

            // 左端：knots[0..order-3] = knots[order-2]
            int left_count = order - 2;
            for (int i = 0; i < left_count; i++)
            {
                // knots[Order-2] is the domain start, so it is read rather than written in this
                // loop.
                knots[i] = knots[left_count];
            }

            // 右端
            int right_count = cvCount + order - 2;
            int last = cvCount - 1;
            // Indices cvCount through cvCount+Order-3 follow the domain end Knots[cvCount-1],
            // which ClampEndKnots leaves unchanged.
            for (int i = last + 1; i < right_count; i++)
            {
                knots[i] = knots[last];
            }
        }

        #region Curve3d - 继承接口

        public override Curve3dType Type => Curve3dType.NurbSpline3d;

        public override Curve3d Clone() => Duplicate();

        public override void Copy(Curve3d src)
        {
            // Only a NurbsCurve3d source is copied. Any other Curve3d leaves this instance
            // untouched, with no error.
            if (src is NurbsCurve3d nurbs)
            {
                Order = nurbs.Order;
                IsRational = nurbs.IsRational;
                IsClosed = nurbs.IsClosed;
                IsPeriodic = nurbs.IsPeriodic;
                Dimension = nurbs.Dimension;

                // The lists are cloned so that editing this curve, for example by Trim, does not
                // resize the source's lists.
                Knots = nurbs.Knots?.Clone();
                Points = nurbs.Points?.Clone();
            }
        }

        public override bool Equals(Curve3d obj)
        {
            if (obj is NurbsCurve3d other)
            {
                // This compares structure only: order, the rational flag and the point and knot
                // counts. Coordinates, weights, knot values and the closed or periodic flags do
                // not take part.
                return Order == other.Order
                    && IsRational == other.IsRational
                    && Points.Count == other.Points.Count
                    && Knots.Count == other.Knots.Count;
            }
            return false;
        }

        public override Curve3d Translate(Vector3 offset)
        {
            // Works on a Duplicate and returns it, adding the offset to each control point
            // location. Missing (null) control points are skipped.
            var nurbs = Duplicate();
            for (int i = 0; i < nurbs.Points.Count; i++)
            {
                var cp = nurbs.Points.GetControlPoint(i);
                if (cp != null)
                {
                    cp.Location.Add(offset);
                }
            }
            return nurbs;
        }

        public override Curve3d ApplyMatrix4(Matrix4 matrix)
        {
            // Unlike Translate, this transforms the locations of this instance in place and
            // returns this. Weights and knots are untouched.
            if (matrix == null || Points == null)
            {
                return this;
            }

            for (int i = 0; i < Points.Count; i++)
            {
                Points.GetControlPoint(i)?.Location?.ApplyMatrix4(matrix);
            }

            return this;
        }

        /// <summary>
        /// The end queries evaluate at the knot-defined domain ends. EvaluateCurveDerivatives
        /// clamps to the same bounds, so DomainStart and DomainEnd are the extreme reachable
        /// parameters.
        /// </summary>
        public override Vector3 GetStartPoint() => PointAt(DomainStart);

        public override Vector3 GetEndPoint() => PointAt(DomainEnd);

        public override Vector3 GetStartTangent() => TangentAt(DomainStart);

        public override Vector3 GetEndTangent() => TangentAt(DomainEnd);

        /// <summary>
        /// The target argument is not used; the result comes straight from PointAt.
        /// </summary>
        public override Vector3 GetPointAt(double u, Vector3 optioinTarget = null)
        {
            return PointAt(u);
        }

        public override Vector3 GetTangentAt(double u, Vector3 optioinTarget = null)
        {
            return TangentAt(u);
        }

        public override bool TryGetClosestParameter(Vector3 point, out double parameter, bool clampToCurve = true)
        {
            parameter = 0;

            // Closest-parameter search is only supported when the curve is an exact straight
            // segment, as checked by TryGetStrictLinearLine. Any other curve returns false with
            // parameter 0.
            if (point == null || !TryGetStrictLinearLine(out var start, out var end, out var domainStart, out var domainEnd))
            {
                return false;
            }

            if (!new Line3d(start, end).TryGetClosestParameter(point, out var lineParameter, clampToCurve))
            {
                return false;
            }

            // The line parameter is treated as a fraction from start to end and mapped linearly
            // into the knot domain. Example: domain [2,6] and line parameter 0.25 give 3.
            parameter = domainStart + lineParameter * (domainEnd - domainStart);
            if (clampToCurve)
            {
                parameter = MathEx.Clamp(parameter, domainStart, domainEnd);
            }

            return true;
        }

        #endregion

        #region 基础操作

        /// <summary>
        /// 复制 NURBS 曲线
        /// </summary>
        public NurbsCurve3d Duplicate()
        {
            // This is the copy used by Clone and Translate. Knot and point lists are cloned, so
            // resizing operations on the copy do not touch this curve's lists.
            return new NurbsCurve3d
            {
                Dimension = Dimension,
                Order = Order,
                IsRational = IsRational,
                IsClosed = IsClosed,
                IsPeriodic = IsPeriodic,
                Knots = Knots?.Clone(),
                Points = Points?.Clone()
            };
        }

        // ========== 求值 ==========

        /// <summary>
        /// 获取指定参数位置的点
        /// </summary>
        /// <param name="t">参数值</param>
        /// <returns>对应点的三维坐标</returns>
        public Vector3 PointAt(double t)
        {
            return EvaluateCurve(t);
        }

        /// <summary>
        /// 获取指定参数位置的切线
        /// </summary>
        public Vector3 TangentAt(double t)
        {
            // The first derivative is normalised, so the result carries only direction. At a span
            // boundary the right-hand span is used, as described for FindSpan.
            return EvaluateDerivative(t, 1).Normalize();
        }

        /// <summary>
        /// 获取指定参数位置的导数
        /// </summary>
        /// <param name="t">参数值</param>
        /// <param name="derivativeOrder">导数阶数</param>
        /// <returns>指定阶数的导数向量</returns>
        public Vector3 DerivativeAt(double t, int derivativeOrder)
        {
            return EvaluateDerivative(t, derivativeOrder);
        }

        // ========== 曲线编辑 ==========

        /// <summary>
        /// 裁剪曲线到指定参数区间
        /// </summary>
        /// <param name="interval">参数区间</param>
        /// <returns>是否成功</returns>
        public bool Trim(Interval interval)
        {
            // Requires an increasing interval and a valid curve. The interval is not checked
            // against the domain here.
            if (!interval.IsIncreasing || !Validate())
            {
                return false;
            }

            // Exact equality with both domain ends means nothing to cut, so the curve is left
            // unchanged.
            if (interval.T0 == DomainStart && interval.T1 == DomainEnd)
            {
                return true;
            }

            double t1 = interval.T1;
            int side = -1;
            // side -1 makes FindSpan pick the span to the left when t1 lands exactly on a knot, so
            // the kept part ends with a span that contains t1 as its right end.
            int spanIndex = FindSpan(Order, Points.Count, Knots, t1, side);
            double k0 = Knots[spanIndex + Order - 2];
            double k1 = Knots[spanIndex + Order - 1];
            double t = t1;
            // If t1 is only rounding noise away from a span end, it is snapped to that knot and
            // the span is looked up again, using the old span as a hint.
            if (TweakSplitTrimParameter(k0, k1, ref t))
            {
                spanIndex = FindSpan(Order, Points.Count, Knots, t, side, spanIndex);
            }

            // A failure here returns before anything is written, so the curve is still unchanged
            // at this point.
            if (!EvaluateNurbsDeBoorSegment(spanIndex, side, t))
            {
                return false;
            }

            // Span s is influenced by control points s through s+Order-1, so everything after that
            // can be dropped. In the example [0,0,0,1,2,2,2] with order 4, t1 = 1.5 falls in span
            // 1, which keeps all 5 points.
            int cv_count = spanIndex + Order;
            NurbsCurvePointList points = new NurbsCurvePointList(cv_count);
            for (int i = 0; i < cv_count; i++)
            {
                points.SetControlPoint(i, Points.GetControlPoint(i)?.Clone() ?? new NurbsControlPoint());
            }

            NurbsCurveKnotList knots = new NurbsCurveKnotList(cv_count + Order - 2);
            for (int i = 0; i < cv_count + Order - 2; i++)
            {
                knots.Add(Knots[i]);
            }

            // This overwrites the knots from the new domain end, index cv_count-1, to the last one
            // with t1. It sets the new DomainEnd and clamps the right end. In the example the
            // knots become [0,0,0,1,1.5,1.5,1.5].
            for (int i = KnotCount(Order, cv_count) - 1; i >= cv_count - 1; i--)
            {
                knots[i] = t1;
            }

            // From here on the right-end cut is committed. A false return below leaves the curve
            // already shortened at t1.
            Points = points;
            Knots = knots;

            double t0 = interval.T0;
            side = 1;
            // The private FindSpan overload uses side 1, so when t0 lies on a knot the span to its
            // right is chosen. That span begins at t0.
            spanIndex = this.FindSpan(t0);
            t = t0;
            if (TweakSplitTrimParameter(Knots[spanIndex + Order - 2], Knots[spanIndex + Order - 1], ref t))
            {
                spanIndex = FindSpan(Order, Points.Count, Knots, t, side, spanIndex);
            }

            if (!EvaluateNurbsDeBoorSegment(spanIndex, side, t))
            {
                return false;
            }

            // The first spanIndex control points lie wholly left of t0 and are dropped. When
            // spanIndex is 0, nothing is removed.
            int remaining_count = Points.Count - spanIndex;
            if (remaining_count < Points.Count)
            {
                NurbsCurvePointList remaining_points = new NurbsCurvePointList(remaining_count);
                for (int i = 0; i < remaining_count; i++)
                {
                    remaining_points.SetControlPoint(i, Points.GetControlPoint(i + spanIndex)?.Clone() ?? new NurbsControlPoint());
                }

                NurbsCurveKnotList remaining_knots = new NurbsCurveKnotList(remaining_count + Order - 2);
                // The bound uses the old point count, but the index guard stops at the end of
                // Knots. The result is every knot from spanIndex on, which is remaining_count +
                // Order - 2 values.
                for (int i = 0; i < KnotCount(Order, Points.Count); i++)
                {
                    if (i + spanIndex < Knots.Count)
                    {
                        remaining_knots.Add(Knots[i + spanIndex]);
                    }
                }

                Points = remaining_points;
                Knots = remaining_knots;
            }

            // Sets knots 0 through Order-2 to t0, which makes t0 the new DomainStart. Continuing
            // the example with t0 = 0.5 gives [0.5,0.5,0.5,1,1.5,1.5,1.5].
            for (int i = 0; i <= Order - 2; i++)
            {
                Knots[i] = t0;
            }

            // Re-applies the end clamping so the repeated end knots match the domain ends just
            // written.
            ClampEnds();
            return true;
        }

        /// <summary>
        /// 在指定参数处分割曲线
        /// </summary>
        /// <param name="t">分割参数</param>
        /// <param name="leftCurve">左侧曲线</param>
        /// <param name="rightCurve">右侧曲线</param>
        /// <returns>是否成功</returns>
        public bool Split(double t, out NurbsCurve3d leftCurve, out NurbsCurve3d rightCurve)
        {
            leftCurve = null;
            rightCurve = null;

            // t must lie strictly inside the domain; a split at an end would leave one side empty.
            // On any false return both out values are null.
            if (!Validate() || t <= DomainStart || t >= DomainEnd)
            {
                return false;
            }

            int side = 1;
            // side 1 selects the span starting at t when t is a knot. Example: order 4 and knots
            // [0,0,0,1,2,2,2] with t = 1 give span 1.
            int spanIndex = FindSpan(Order, Points.Count, Knots, t, side);

            double clamped_t = t;
            // Snapping moves t to a span end only when it is within rounding distance of that end.
            // If the snapped value reaches a domain end, the split is refused.
            TweakSplitTrimParameter(Knots[spanIndex + Order - 2], Knots[spanIndex + Order - 1], ref clamped_t);
            if (clamped_t != t)
            {
                if (clamped_t <= DomainStart || clamped_t >= DomainEnd)
                {
                    return false;
                }

                spanIndex = FindSpan(Order, Points.Count, Knots, clamped_t, side, spanIndex);
            }

            int cv_count = spanIndex + Order;
            // When the cut lies on a knot, the left piece needs fewer points: one less for each
            // equal knot found going left. In the example, Knots[3] = 1 matches and Knots[2] = 0
            // does not, so the left piece keeps 4 points instead of 5.
            if (spanIndex > 0 && clamped_t == Knots[spanIndex + Order - 2])
            {
                for (int i = 0; i <= spanIndex + Order - 2 && cv_count >= Order; i++)
                {
                    if (clamped_t != Knots[spanIndex + Order - 2 - i])
                    {
                        break;
                    }
                    cv_count--;
                }
            }

            int remaining_count = Points.Count - spanIndex;
            // Each piece needs at least Order control points to be valid. A cut that leaves too
            // few on either side returns false before any curve is built.
            if (cv_count < Order || remaining_count < Order)
            {
                return false;
            }

            // Both pieces are created open and non-periodic, whatever flags the source carries.
            leftCurve = new NurbsCurve3d
            {
                Dimension = Dimension,
                Order = Order,
                IsRational = IsRational,
                IsClosed = false,
                IsPeriodic = false,
                Points = new NurbsCurvePointList(cv_count),
                Knots = new NurbsCurveKnotList(cv_count + Order - 2)
            };

            rightCurve = new NurbsCurve3d
            {
                Dimension = Dimension,
                Order = Order,
                IsRational = IsRational,
                IsClosed = false,
                IsPeriodic = false,
                Points = new NurbsCurvePointList(remaining_count),
                Knots = new NurbsCurveKnotList(remaining_count + Order - 2)
            };

            // The left piece takes the first cv_count control points, cloned, and its first
            // cv_count + Order - 2 knots. In the example these are [0,0,0,1,2,2].
            for (int i = 0; i < cv_count; i++)
            {
                leftCurve.Points.SetControlPoint(i, Points.GetControlPoint(i)?.Clone() ?? new NurbsControlPoint());
            }
            for (int i = 0; i < KnotCount(Order, cv_count); i++)
            {
                leftCurve.Knots.Add(Knots[i]);
            }

            // The right piece starts at control point spanIndex, and its knots start at the same
            // index. In the example it gets points 1 to 4 and knots [0,0,1,2,2,2].
            for (int i = 0; i < remaining_count; i++)
            {
                rightCurve.Points.SetControlPoint(i, Points.GetControlPoint(i + spanIndex)?.Clone() ?? new NurbsControlPoint());
            }
            for (int i = 0; i < KnotCount(Order, remaining_count); i++)
            {
                rightCurve.Knots.Add(Knots[i + spanIndex]);
            }

            // The left piece's last span is the one ending at the cut. side -1 rewrites its
            // control points so the cut point becomes the end point.
            int left_span_index = leftCurve.Points.Count - leftCurve.Order;
            if (!leftCurve.EvaluateNurbsDeBoorSegment(left_span_index, -1, clamped_t))
            {
                leftCurve = null;
                rightCurve = null;
                return false;
            }
            // The knots from the left piece's domain end onward are set to t, here [0,0,0,1,1,1].
            // The original t is written rather than the snapped value.
            for (int i = leftCurve.Points.Count - 1; i < KnotCount(leftCurve.Order, leftCurve.Points.Count); i++)
            {
                leftCurve.Knots[i] = t;
            }
            leftCurve.ClampEnds();

            // On the right piece, span 0 begins at the cut. side 1 rewrites its first control
            // points, and the knots 0 through Order-2 then become t, giving [1,1,1,2,2,2] in the
            // example.
            if (!rightCurve.EvaluateNurbsDeBoorSegment(0, 1, clamped_t))
            {
                leftCurve = null;
                rightCurve = null;
                return false;
            }
            for (int i = 0; i <= rightCurve.Order - 2; i++)
            {
                rightCurve.Knots[i] = t;
            }
            rightCurve.ClampEnds();

            return true;
        }

        #endregion

        #region 求值实现

        /// <summary>
        /// 二分搜索节点区间
        /// </summary>
        private static int SearchMonotoneArray(IReadOnlyList<double> values, int start, int length, double t)
        {
            // Returns an index relative to start: -1 when t is below the first value, length-1
            // when t is at or past the last, and otherwise the lo with values[start+lo] <= t <
            // values[start+lo+1].
            if (values == null || length <= 0)
            {
                return -1;
            }

            if (t < values[start])
            {
                return -1;
            }

            if (t >= values[start + length - 1])
            {
                return length - 1;
            }

            // Bisection keeps values[start+lo] <= t < values[start+hi]. Example: values [0,1,2,3]
            // and t = 1.5 narrow to lo = 1.
            int lo = 0;
            int hi = length - 1;
            while (lo + 1 < hi)
            {
                int mid = (lo + hi) / 2;
                if (t < values[start + mid])
                {
                    hi = mid;
                }
                else
                {
                    lo = mid;
                }
            }

            return lo;
        }

        private static int FindSpan(int order, int cvCount, IReadOnlyList<double> knots, double t, int side)
        {
            return FindSpan(order, cvCount, knots, t, side, 0);
        }

        private static int FindSpan(int order, int cvCount, IReadOnlyList<double> knots, double t, int side, int hint)
        {
            // A curve with an inconsistent size yields span 0 rather than an error.
            if (order < 2 || cvCount < order || knots == null || knots.Count != cvCount + order - 2)
            {
                return 0;
            }

            // Only the domain knots Knots[Order-2..cvCount-1] are searched. There are
            // cvCount-Order+2 of them, which gives cvCount-Order+1 spans, numbered 0 to count-2.
            int startIndex = order - 2;
            int count = cvCount - order + 2;
            int span;

            // The hint is accepted only if t lies inside that span's half-open interval. Otherwise
            // a full bisection is done.
            if (hint >= 0 && hint < count && t >= knots[startIndex + hint] && t < knots[startIndex + hint + 1])
            {
                span = hint;
            }
            else
            {
                span = SearchMonotoneArray(knots, startIndex, count, t);
            }

            // Parameters below the domain map to the first span. Parameters at or past the last
            // domain knot map to the last span, so DomainEnd evaluates in a real span.
            if (span < 0)
            {
                span = 0;
            }
            else if (span >= count - 1)
            {
                span = count - 2;
            }
            else if (side < 0)
            {
                // For side < 0, the index steps left past spans that start exactly at t. A knot
                // parameter then belongs to the span ending at it. Example: knots [0,0,0,1,2,2,2]
                // with t = 1 gives span 0 instead of 1.
                for (; span > 0 && t == knots[startIndex + span]; span--)
                {
                }
            }

            return span;
        }

        private int FindSpan(double t)
        {
            return FindSpan(Order, Points.Count, Knots, t, 1);
        }

        /// <summary>
        /// Span s uses the 2*Order-2 knots starting at Knots[s]. loc[Order-2] and loc[Order-1]
        /// bound the span itself. The caller must pass a span from FindSpan so the reads stay in
        /// range.
        /// </summary>
        private static double[] GetLocalKnots(IReadOnlyList<double> knots, int span, int order)
        {
            double[] loc = new double[2 * order - 2];
            for (int i = 0; i < loc.Length; i++)
            {
                loc[i] = knots[span + i];
            }

            return loc;
        }

        /// <summary>
        /// Computes the Order non-zero B-spline basis values for one span with the triangular
        /// Cox–de Boor recurrence, using only the local knots. On return N[0..d] holds the degree-d
        /// values. Row r of the order-by-order buffer holds the degree d-r values starting at
        /// column r, and EvaluateNurbsBasisDerivatives reads them from there.
        /// </summary>
        private void EvaluateNurbsBasis(int order, double[] knot, double t, double[] N)
        {
            System.Array.Clear(N, 0, N.Length);
            int d = order - 1;

            if (d <= 0)
            {
                if (N.Length > 0)
                {
                    N[0] = 1.0;
                }
                return;
            }

            // A zero-length span leaves every basis value 0.
            if (knot[d - 1] == knot[d])
            {
                return;
            }

            double[] left = new double[d];
            double[] right = new double[d];
            // The recurrence starts from the degree-0 value 1 in the last cell. Each pass moves up
            // one row and one column, ending at row 0, column 0.
            int Nrow = order * order - 1;
            N[Nrow] = 1.0;

            int k = d;
            int ki = k - 1;
            for (int jj = 0; jj < d; jj++)
            {
                int i = Nrow;
                Nrow -= order + 1;
                left[jj] = t - knot[ki--];
                right[jj] = knot[k++] - t;
                double saved = 0.0;
                for (int r = 0; r <= jj; r++)
                {
                    double l = left[jj - r];
                    double rr = right[r];
                    // Example for order 2 with local knots [0,2] and t = 0.5: temp = 1/2, N[0] =
                    // 1.5 × 0.5 = 0.75 and N[1] = 0.5 × 0.5 = 0.25.
                    double temp = N[i + r] / (l + rr);
                    N[Nrow + r] = saved + rr * temp;
                    saved = l * temp;
                }
                N[Nrow + jj + 1] = saved;
            }

            // 消除舍入误差：接近 1 的端点基函数取 1
            double tolerance = Math.Sqrt(DoubleEpsilon);
            // At the domain ends an end basis value can come out a few ulps off 1 while the rest
            // are exactly 0. It is then set to exactly 1, so the curve passes exactly through the
            // end control point. The N[d] case is only checked when N[0] is below the bound.
            double lowerBound = 1.0 - tolerance;
            if (N[0] >= lowerBound)
            {
                if (N[0] != 1.0 && N[0] <= 1.0 + tolerance)
                {
                    bool othersZero = true;
                    for (int i = 1; i <= d; i++)
                    {
                        if (N[i] != 0.0)
                        {
                            othersZero = false;
                            break;
                        }
                    }
                    if (othersZero)
                    {
                        N[0] = 1.0;
                        return;
                    }
                }
            }
            else if (N[d] >= lowerBound && N[d] != 1.0 && N[d] <= 1.0 + tolerance)
            {
                bool othersZero = true;
                for (int i = 0; i < d; i++)
                {
                    if (N[i] != 0.0)
                    {
                        othersZero = false;
                        break;
                    }
                }
                if (othersZero)
                {
                    N[d] = 1.0;
                }
            }
        }

        /// <summary>
        /// Replaces rows 1 through der of N with the first through der-th basis derivatives. It
        /// reads the lower-degree values that EvaluateNurbsBasis left in those rows. Derivatives
        /// above the degree are not computed, because they are identically zero for the polynomial
        /// basis.
        /// </summary>
        private void EvaluateNurbsBasisDerivatives(int order, double[] knot, int derCount, double[] N)
        {
            int d = order - 1;
            int der = Math.Min(derCount, d);

            if (d <= 0 || der <= 0)
            {
                return;
            }

            double[] left = new double[order];
            double[] right = new double[order];
            double[][] ndu = new double[der + 1][];

            for (int j = 0; j < der; j++)
            {
                int row_count = d - j;
                ndu[j + 1] = new double[row_count];
                for (int i = 0; i < row_count; i++)
                {
                    // Reciprocals of the knot differences used by each derivative level, computed
                    // once so the inner loops only multiply.
                    ndu[j + 1][i] = 1.0 / (knot[d + i] - knot[j + i]);
                }
            }

            for (int k = 0; k < order; k++)
            {
                System.Array.Clear(left, 0, left.Length);
                System.Array.Clear(right, 0, right.Length);
                left[0] = 1.0;

                int k0 = order;
                for (int r = 1; r <= der; r++)
                {
                    double Ndk0 = 0.0;
                    int p1 = r - k;
                    if (p1 <= 0)
                    {
                        // left and right are swapped after each level, so right holds the
                        // coefficients of the current level and left those of the previous one.
                        Ndk0 = (right[0] = left[0] * ndu[r][k - r]) * N[k0 + k];
                        p1 = 1;
                    }

                    int p2 = d - k;
                    if (p2 >= r)
                    {
                        for (; p1 < r; p1++)
                        {
                            Ndk0 += (right[p1] = (left[p1] - left[p1 - 1]) * ndu[r][k + p1 - r]) * N[k0 + k + p1];
                        }

                        Ndk0 += (right[r] = -left[r - 1] * ndu[r][k]) * N[k0 + k + r];
                    }
                    else
                    {
                        for (; p1 <= p2; p1++)
                        {
                            Ndk0 += (right[p1] = (left[p1] - left[p1 - 1]) * ndu[r][k + p1 - r]) * N[k0 + k + p1];
                        }
                    }

                    N[k0 + k] = Ndk0;
                    k0 += order;
                    double[] tmp = left;
                    left = right;
                    right = tmp;
                }
            }

            // The recurrence leaves out the degree factors. Row 1 is scaled by d, row 2 by d(d-1),
            // and so on. For a cubic, the second derivatives are multiplied by 6.
            double m = d;
            double m1 = m;
            int kk = order;
            for (int r = der; r > 0; r--)
            {
                for (int ctr = 0; ctr < order; ctr++)
                {
                    N[kk + ctr] *= m1;
                }

                m--;
                m1 *= m;
                kk += order;
            }
        }

        /// <summary>
        /// Returns only row 0 of the basis buffer: the Order basis values for control points span
        /// through span+Order-1.
        /// </summary>
        private double[] EvaluateBasisFunctionsInSpan(double t, int span)
        {
            int order = Order;
            if (order < 1)
            {
                return Array.Empty<double>();
            }

            double[] local_knots = GetLocalKnots(Knots, span, order);
            double[] N = new double[order * order];
            EvaluateNurbsBasis(order, local_knots, t, N);
            double[] result = new double[order];
            Array.Copy(N, 0, result, 0, order);
            return result;
        }

        /// <summary>
        /// 在参数 t 处求值曲线及其各阶导数
        /// </summary>
        private Vector3[] EvaluateCurveDerivatives(double t, int derCount)
        {
            int requestedDerCount = Math.Max(0, derCount);
            Vector3[] result = new Vector3[requestedDerCount + 1];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new Vector3();
            }

            // Every derivative is a zero vector for an invalid curve.
            if (!Validate())
            {
                return result;
            }

            // The parameter is clamped to the domain, so a value outside it evaluates the end
            // point and end derivatives. The side-1 span lookup means a parameter on an interior
            // knot uses the span to its right.
            t = ClampToDomain(t, DomainStart, DomainEnd);
            int span = FindSpan(t);

            // Basis derivatives above the degree are zero. For a non-rational curve, derivatives
            // above the degree therefore stay zero vectors.
            int maxDer = Math.Min(requestedDerCount, Degree);
            double[,] basis = new double[Order, maxDer + 1];
            EvaluateBasisDerivativesInSpan(t, span, maxDer, basis);

            Vector3[] projectedDerivatives = new Vector3[requestedDerCount + 1];
            double[] weightDerivatives = new double[requestedDerCount + 1];
            for (int i = 0; i <= requestedDerCount; i++)
            {
                projectedDerivatives[i] = new Vector3();
            }

            for (int d = 0; d <= maxDer; d++)
            {
                Vector3 point = new Vector3();
                double weight = 0;

                for (int j = 0; j < Order; j++)
                {
                    int cvIndex = span + j;
                    if (cvIndex < 0 || cvIndex >= Points.Count)
                    {
                        continue;
                    }

                    NurbsControlPoint cp = Points.GetControlPoint(cvIndex);
                    if (cp == null)
                    {
                        continue;
                    }

                    double n = basis[j, d];
                    // A rational curve sums weighted locations and weights, which gives the
                    // derivatives of the homogeneous numerator and of the weight function. A
                    // non-rational curve uses the locations directly and leaves the weights
                    // unused.
                    if (IsRational)
                    {
                        point.AddScaledVector(cp.Location, n * cp.Weight);
                        weight += n * cp.Weight;
                    }
                    else
                    {
                        point.AddScaledVector(cp.Location, n);
                    }
                }

                projectedDerivatives[d] = point;
                weightDerivatives[d] = weight;
            }

            if (IsRational)
            {
                // The projection also fills orders above maxDer, where the homogeneous terms are
                // zero. For rational curves those derivatives come from the weight terms alone.
                ProjectHomogeneousCurveDerivatives(projectedDerivatives, weightDerivatives, requestedDerCount);
            }

            for (int i = 0; i <= requestedDerCount; i++)
            {
                result[i] = projectedDerivatives[i] ?? new Vector3();
            }

            return result;
        }

        private void EvaluateBasisDerivativesInSpan(double t, int span, int derCount, double[,] basis)
        {
            System.Array.Clear(basis, 0, basis.Length);
            int der = Math.Min(derCount, Order - 1);
            if (der < 0)
            {
                return;
            }

            double[] localKnots = GetLocalKnots(Knots, span, Order);
            double[] n = new double[Order * Order];
            EvaluateNurbsBasis(Order, localKnots, t, n);

            if (der > 0)
            {
                EvaluateNurbsBasisDerivatives(Order, localKnots, der, n);
            }

            for (int deriv = 0; deriv <= der; deriv++)
            {
                int rowStart = deriv * Order;
                for (int j = 0; j < Order; j++)
                {
                    basis[j, deriv] = n[rowStart + j];
                }
            }
        }

        /// <summary>
        /// Converts homogeneous derivatives A_i and weight derivatives w_i into Euclidean
        /// derivatives C_i = (A_i − Σ_{j=1..i} C(i,j)·w_j·C_{i−j}) / w_0, in increasing order. The
        /// terms C_{i−j} have already been converted when they are used. Example: C_1 = (A_1 −
        /// w_1·C_0) / w_0.
        /// </summary>
        private void ProjectHomogeneousCurveDerivatives(
            Vector3[] derivatives,
            double[] weights,
            int maxOrder)
        {
            double w = weights[0];
            if (Math.Abs(w) < DoubleEpsilon)
            {
                // A near-zero total weight is replaced by ±1e-12 with the same sign. This avoids
                // dividing by zero, at the cost of very large results.
                w = w < 0.0 ? -1e-12 : 1e-12;
            }

            for (int i = 0; i <= maxOrder; i++)
            {
                Vector3 temp = derivatives[i].Clone();
                for (int j = 1; j <= i; j++)
                {
                    temp.Sub(derivatives[i - j].Clone().MulScalar(Binomial(i, j) * weights[j]));
                }

                derivatives[i] = temp.MulScalar(1.0 / w);
            }
        }

        private static int Binomial(int n, int k)
        {
            if (k < 0 || k > n)
            {
                return 0;
            }

            if (k == 0 || k == n)
            {
                return 1;
            }

            // C(n,k) equals C(n,n−k), so the smaller k is used to keep the loop short.
            if (k > n - k)
            {
                k = n - k;
            }

            int result = 1;
            for (int i = 1; i <= k; i++)
            {
                // Each partial result is itself a binomial coefficient, so the integer division is
                // exact. Example for Binomial(5,2): 1×4/1 = 4, then 4×5/2 = 10.
                result = result * (n - k + i) / i;
            }

            return result;
        }

        private static double ClampToDomain(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Knot vectors here carry cvCount + Order - 2 values, with no extra knot at either end.
        /// </summary>
        private static int KnotCount(int order, int cvCount)
        {
            return cvCount + order - 2;
        }

        /// <summary>
        /// Only a t strictly inside (k0, k1) is considered. It is snapped to the nearer knot when
        /// within trimEps of it and more than 16·trimEps from the other. Example: k0 = 0, k1 = 1
        /// and t = 1e-9 give trimEps ≈ 1.5e-8, so t becomes 0 and the method returns true.
        /// </summary>
        private static bool TweakSplitTrimParameter(double k0, double k1, ref double t)
        {
            bool changed = false;
            if (k0 < t && t < k1)
            {
                double scaleEps = (k1 - k0) * Math.Sqrt(DoubleEpsilon);
                // An absolute tolerance in the spirit of machine epsilon, scaled by the knot
                // magnitudes. It wins over the relative one when the span is tiny compared with
                // its knot values.
                double knotScaleEps = (Math.Abs(k0) + Math.Abs(k1)) * 8.0 * DoubleEpsilon;
                double trimEps = Math.Max(scaleEps, knotScaleEps);
                if (t - k0 <= trimEps && (k1 - t) > 16.0 * trimEps)
                {
                    t = k0;
                    changed = true;
                }
                else if (k1 - t <= trimEps && (t - k0) > 16.0 * trimEps)
                {
                    t = k1;
                    changed = true;
                }
            }

            return changed;
        }

        private Vector3 EvaluateCurve(double t)
        {
            return EvaluateCurveDerivatives(t, 0)[0];
        }

        /// <summary>
        /// 在参数 t 处求 k 阶导数
        /// </summary>
        private Vector3 EvaluateDerivative(double t, int derivativeOrder)
        {
            // Negative orders are treated as 0, which returns the point itself.
            int order = Math.Max(0, derivativeOrder);
            return EvaluateCurveDerivatives(t, order)[order];
        }

        private bool TryGetStrictLinearLine(out Vector3 start, out Vector3 end, out double domainStart, out double domainEnd)
        {
            start = null;
            end = null;
            domainStart = 0.0;
            domainEnd = 1.0;

            // Accepts only a valid, open, non-periodic, non-rational curve of order 2 with exactly
            // two control points. Such a curve is the straight segment between them.
            if (!Validate() || IsRational || IsClosed || IsPeriodic || Order != 2 || Points.Count != 2)
            {
                return false;
            }

            domainStart = DomainStart;
            domainEnd = DomainEnd;
            if (domainEnd <= domainStart)
            {
                return false;
            }

            start = Points.GetControlPoint(0)?.Location;
            end = Points.GetControlPoint(1)?.Location;
            // Coincident end points do not form a line, so they are rejected.
            return start != null && end != null && start.DistanceToSquared(end) > 0.0;
        }

        private void ClampEnds()
        {
            ClampEndKnots(Knots, Order, Points.Count);
        }

        /// <summary>
        /// Rewrites the Order control points of span spanIndex in place, using the de Boor
        /// recurrence in homogeneous form. Callers then set the knots on one side to t. side &lt; 0
        /// works toward the span's right end (the curve will end at t), and side &gt; 0 toward its
        /// left end. Nothing is written unless the whole recurrence succeeds.
        /// </summary>
        private bool EvaluateNurbsDeBoorSegment(int spanIndex, int side, double t)
        {
            int degree = Degree;
            if (degree <= 0)
            {
                return true;
            }

            double[] loc = GetLocalKnots(Knots, spanIndex, Order);
            // The recurrence runs on clones, so a failure leaves the curve's points as they were.
            NurbsControlPoint[] Cw = new NurbsControlPoint[Order];
            for (int i = 0; i < Order; i++)
            {
                Cw[i] = Points.GetControlPoint(i + spanIndex)?.Clone() ?? new NurbsControlPoint();
            }

            // A zero-length span cannot be re-expressed, so it is refused before any write.
            if (loc[degree - 1] == loc[degree])
            {
                return false;
            }

            if (side < 0)
            {
                // If t is already the right end knot with full multiplicity, the control points
                // already end at t.
                if (t == loc[degree] && loc[degree] == loc[2 * degree - 1])
                {
                    return true;
                }

                bool produce_pointC = false;
                double base_param = loc[degree - 1];
                // side -2 or a fully repeated left end knot lets every blend be measured from one
                // base parameter. This simpler path uses that single base parameter instead of the
                // per-knot distances.
                if (side == -2)
                {
                    base_param = 0.0;
                    produce_pointC = true;
                }
                else if (base_param == loc[0])
                {
                    produce_pointC = true;
                }

                if (!produce_pointC)
                {
                    double[] denom = new double[degree];
                    for (int i = 0; i < degree; i++)
                    {
                        denom[i] = t - loc[degree - 1 - i];
                    }

                    for (int k = Order; --k > 0;)
                    {
                        int delta = 0;
                        int delta_i = Order - k;
                        // Indices run downward so that Cw[j-1] is still the previous level's value
                        // when Cw[j] is overwritten.
                        for (int i = k - 1; i >= 0; i--, delta++)
                        {
                            double d0 = loc[degree + i] - loc[i + delta_i - 1];
                            double alpha0 = d0 != 0.0 ? denom[delta] / d0 : 0.0;
                            double alpha1 = 1.0 - alpha0;
                            int j = i + delta_i;
                            BlendControlPoint(Cw[j], Cw[j - 1], Cw[j], alpha1, alpha0);
                        }
                    }
                }
                else
                {
                    double delta = t - base_param;
                    for (int k = Order; --k > 0;)
                    {
                        var delta_i = Order - k;
                        for (int i = k - 1; i >= 0; i--)
                        {
                            double d0 = loc[degree + i] - base_param;
                            double alpha0 = d0 != 0.0 ? delta / d0 : 0.0;
                            double alpha1 = 1.0 - alpha0;
                            var j = i + delta_i;
                            BlendControlPoint(Cw[j], Cw[j - 1], Cw[j], alpha1, alpha0);
                        }
                    }
                }
            }
            else
            {
                // If t is already the fully repeated left end knot, the control points already
                // start at t.
                if (t == loc[degree - 1] && loc[degree - 1] == loc[0])
                {
                    return true;
                }

                bool produce_pointC = false;
                double base_param = loc[degree];
                if (side == 2)
                {
                    base_param = 0.0;
                    produce_pointC = true;
                }
                else if (base_param == loc[2 * degree - 1])
                {
                    produce_pointC = true;
                }

                if (!produce_pointC)
                {
                    double[] denom = new double[degree];
                    for (int i = 0; i < degree; i++)
                    {
                        denom[i] = loc[degree + i] - t;
                    }

                    // The mirror of the left-side case: indices run upward so Cw[i+1] still holds
                    // the previous level when Cw[i] is replaced.
                    for (int k = Order; --k > 0;)
                    {
                        for (int i = 0; i < k; i++)
                        {
                            var d0 = loc[degree + i] - loc[degree - k + i];
                            double alpha1 = d0 != 0.0 ? denom[i] / d0 : 0.0;
                            double alpha0 = 1.0 - alpha1;
                            BlendControlPoint(Cw[i], Cw[i], Cw[i + 1], alpha1, alpha0);
                        }
                    }
                }
                else
                {
                    double delta = base_param - t;
                    for (int k = Order; --k > 0;)
                    {
                        for (int i = 0; i < k; i++)
                        {
                            double d0 = base_param - loc[degree - k + i];
                            double alpha1 = d0 != 0.0 ? delta / d0 : 0.0;
                            double alpha0 = 1.0 - alpha1;
                            BlendControlPoint(Cw[i], Cw[i], Cw[i + 1], alpha1, alpha0);
                        }
                    }
                }
            }

            // The blended points replace the span's entries. SetControlPoint ignores indices
            // outside the list.
            for (int i = 0; i < Order; i++)
            {
                Points.SetControlPoint(spanIndex + i, Cw[i]);
            }

            return true;
        }

        /// <summary>
        /// Blends two weighted control points in homogeneous space and divides back by the combined
        /// weight. Both inputs are read before target is written, so target may be the same object
        /// as left or right.
        /// </summary>
        private static void BlendControlPoint(
            NurbsControlPoint target,
            NurbsControlPoint left,
            NurbsControlPoint right,
            double alpha0,
            double alpha1)
        {
            Vector3 leftWeighted = left.Location.Clone().MulScalar(left.Weight);
            Vector3 rightWeighted = right.Location.Clone().MulScalar(right.Weight);
            double w = left.Weight * alpha0 + right.Weight * alpha1;
            Vector3 P = leftWeighted.MulScalar(alpha0).Add(rightWeighted.MulScalar(alpha1));

            // A combined weight near zero has no Euclidean image. The result is set to the origin
            // with weight 0.
            if (Math.Abs(w) < DoubleEpsilon)
            {
                target.Location = new Vector3();
                target.Weight = 0.0;
                return;
            }

            target.Location = P.MulScalar(1.0 / w);
            target.Weight = w;
        }

        #endregion
    }

    /// <summary>
    /// NURBS 节点向量
    /// </summary>
    public class NurbsCurveKnotList : IList<double>, IReadOnlyList<double>
    {
        /// <summary>
        /// Holds knot values in order. The NURBS code relies on them being non-decreasing, but this
        /// class does not check it.
        /// </summary>
        private List<double> _knots;

        public int Count => _knots.Count;

        public double this[int index]
        {
            get => _knots[index];
            set => _knots[index] = value;
        }

        bool ICollection<double>.IsReadOnly => false;

        public NurbsCurveKnotList()
        {
            _knots = new List<double>();
        }

        public NurbsCurveKnotList(int capacity)
        {
            _knots = new List<double>(capacity);
        }

        public NurbsCurveKnotList(IEnumerable<double> knots)
        {
            _knots = new List<double>(knots);
        }

        public void Add(double knot)
        {
            _knots.Add(knot);
        }

        void ICollection<double>.Add(double knot)
        {
            Add(knot);
        }

        public void Insert(int index, double knot)
        {
            _knots.Insert(index, knot);
        }

        public bool Remove(double knot)
        {
            return _knots.Remove(knot);
        }

        public void RemoveAt(int index)
        {
            _knots.RemoveAt(index);
        }

        public void Clear()
        {
            _knots.Clear();
        }

        public bool Contains(double knot)
        {
            return _knots.Contains(knot);
        }

        public void CopyTo(double[] array, int arrayIndex)
        {
            _knots.CopyTo(array, arrayIndex);
        }

        public int IndexOf(double knot)
        {
            return _knots.IndexOf(knot);
        }

        public IEnumerator<double> GetEnumerator()
        {
            return _knots.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _knots.GetEnumerator();
        }

        /// <summary>
        /// 复制节点向量
        /// </summary>
        public NurbsCurveKnotList Clone()
        {
            // The clone gets its own list, so adding or removing knots on one copy does not affect
            // the other.
            return new NurbsCurveKnotList(new List<double>(_knots));
        }
    }

    /// <summary>
    /// NURBS 控制点列表
    /// </summary>
    public class NurbsCurvePointList
    {
        /// <summary>
        /// The size is fixed when the list is created. The class offers no way to add or remove
        /// points, so resizing means building a new list.
        /// </summary>
        private NurbsControlPoint[] _points;

        public int Count => _points?.Length ?? 0;

        public NurbsControlPoint this[int index]
        {
            get => GetControlPoint(index);
            set => SetControlPoint(index, value);
        }

        public NurbsCurvePointList()
        {
            _points = new NurbsControlPoint[0];
        }

        /// <summary>
        /// Each slot starts with its own new control point, so GetControlPoint on a fresh list does
        /// not return null.
        /// </summary>
        public NurbsCurvePointList(int count)
        {
            _points = new NurbsControlPoint[count];
            for (int i = 0; i < count; i++)
            {
                _points[i] = new NurbsControlPoint();
            }
        }

        /// <summary>
        /// 获取指定索引的控制点
        /// </summary>
        public NurbsControlPoint GetControlPoint(int index)
        {
            // Out-of-range indices return null instead of throwing, which is why callers use ?.
            // and ?? on the result.
            if (_points == null || index < 0 || index >= Count)
                return null;
            return _points[index];
        }

        /// <summary>
        /// 设置指定索引的控制点
        /// </summary>
        public void SetControlPoint(int index, NurbsControlPoint cp)
        {
            // Out-of-range writes are silently ignored.
            if (_points == null || index < 0 || index >= Count)
                return;
            _points[index] = cp;
        }

        /// <summary>
        /// 复制控制点列表
        /// </summary>
        public NurbsCurvePointList Clone()
        {
            // Slots that were null stay null in the copy. Every other slot gets the result of
            // NurbsControlPoint.Clone.
            NurbsCurvePointList result = new NurbsCurvePointList(Count);
            for (int i = 0; i < Count; i++)
            {
                result._points[i] = _points[i]?.Clone();
            }
            return result;
        }
    }
}
