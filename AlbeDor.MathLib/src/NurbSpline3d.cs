/*
 * Represents a rational B-spline curve in 3D that is defined either directly by control points,
 * knots and weights, or by fit points that an interpolation engine turns into that data.
 * SetControlPoints and SetFromFitPoints both end in UpdateParameters, which takes the parameter
 * domain from the knots and caches Start and End by evaluating the curve. Translate,
 * RotateRoundAxis, ApplyMatrix4 and Reverse change the point lists in place and then call
 * UpdateParameters again. Point queries, sampling, length, tangents and on-curve tests all go
 * through EvaluateNurbs, a weighted sum of recursively computed basis functions. Public point and
 * tangent queries take a fraction from 0 to 1 of the domain, not a raw knot value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib.Hatch;
using AlbeDor.MathLib.Spline;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// NURBS样条曲线类 - 改进版
    /// </summary>
    public class NurbSpline3d : Curve3d
    {
        /// <summary>
        /// 样条线类型定义
        /// </summary>
        public SplineType SplineDefinition { get; set; } = SplineType.ControlPoints;


        /// <summary>
        /// Knot parameterization used for fit-point curves; it is kept so
        /// RebuildFromCurrentFitPoints can reuse it, and it is passed on to the 2D conversions.
        /// </summary>
        public ParameterType FitParameterType { get; set; }
        /// <summary>
        /// 样条阶次
        /// </summary>
        public int Degree { get; set; } = 3;

        /// <summary>
        /// 拟合点
        /// </summary>
        public List<Vector3> FitPoints { get; set; } = new List<Vector3>();

        /// <summary>
        /// 控制点
        /// </summary>
        public List<Vector3> ControlPoints { get; set; } = new List<Vector3>();

        /// <summary>
        /// 节点向量
        /// </summary>
        public List<double> Knots { get; set; } = new List<double>();

        /// <summary>
        /// 权重
        /// </summary>
        public List<double> Weights { get; set; } = new List<double>();

        /// <summary>
        /// 起始参数
        /// </summary>
        public double StartParameter { get; set; }

        /// <summary>
        /// 结束参数
        /// </summary>
        public double EndParameter { get; set; }

        /// <summary>
        /// 是否闭合
        /// </summary>
        public bool IsClosed { get; set; }

        /// <summary>
        /// 是否周期
        /// </summary>
        public bool IsPeriodic { get; set; }

        /// <summary>
        /// 控制点数量
        /// </summary>
        public int NumControlPoints => ControlPoints.Count;

        /// <summary>
        /// 节点数量
        /// </summary>
        public int NumKnots => Knots.Count;

        /// <summary>
        /// 权重数量
        /// </summary>
        public int NumWeights => Weights.Count;

        /// <summary>
        /// 构造函数
        /// </summary>
        public NurbSpline3d()
        {
            Type = Curve3dType.NurbSpline3d;
        }

        /// <summary>
        /// 构造函数（控制点）
        /// </summary>
        public NurbSpline3d(int degree, List<Vector3> controlPoints) : this()
        {
            // Delegates to SetControlPoints, which also resets the weights and builds a knot
            // vector if needed.
            SetControlPoints(controlPoints, degree);
        }

        /// <summary>
        /// 设置控制点
        /// </summary>
        public void SetControlPoints(List<Vector3> controlPoints, int degree)
        {
            Degree = degree;
            // A new list is made, so adding or removing items in the caller's list later does not
            // change this curve.
            ControlPoints = new List<Vector3>(controlPoints);
            SplineDefinition = SplineType.ControlPoints;
            FitPoints.Clear();

            // 初始化权重为1
            Weights = new List<double>();
            // Gives one weight of 1.0 per control point and discards any earlier weights, which
            // makes the curve non-rational.
            for (int i = 0; i < controlPoints.Count; ++i)
            {
                Weights.Add(1.0);
            }

            // 初始化节点向量（如果需要）
            if (Knots.Count == 0 || Knots.Count != degree + controlPoints.Count + 1)
            {
                // Existing knots are kept only when their count is degree + points + 1. For
                // example, 5 points of degree 3 need 9 knots, and a vector of any other length is
                // replaced using the current IsPeriodic flag.
                Knots = CreateKnotVector(controlPoints.Count, degree, IsPeriodic);
            }

            // Must run last, because the domain and the cached end points depend on the new knots
            // and points.
            UpdateParameters();
        }

        /// <summary>
        /// 设置拟合点
        /// </summary>
        public void SetFromFitPoints(List<Vector3> fitPoints, ParameterType parameterType = ParameterType.Chord)
        {
            // With null or fewer than two points the curve is left unchanged.
            if (fitPoints == null || fitPoints.Count < 2)
            {
                return;
            }

            FitParameterType = parameterType;
            // Each point is cloned, so later edits to the caller's vectors do not move the fit
            // data.
            FitPoints = fitPoints.Select(p => p.Clone()).ToList();
            SplineDefinition = SplineType.FitPoints;

            // The interpolation always uses degree 3, whatever the Degree property held before;
            // Degree is overwritten from the result.
            NurbCurve3DImpl impl = new NurbCurve3DImpl(3);
            impl.setFitData(3, ToRegionFitPoints(FitPoints), null);

            // Maps the parameter type to the engine's parameterization; any value not listed falls
            // back to chord length.
            if (parameterType == ParameterType.Chord)
            {
                impl.setFitKnotParameterization(NurbCurve3DImpl.KnotParameterization.kChord);
            }
            else if (parameterType == ParameterType.Square)
            {
                impl.setFitKnotParameterization(NurbCurve3DImpl.KnotParameterization.kSqrtChord);
            }
            else if (parameterType == ParameterType.Unify)
            {
                impl.setFitKnotParameterization(NurbCurve3DImpl.KnotParameterization.kUniform);
            }
            else
            {
                impl.setFitKnotParameterization(NurbCurve3DImpl.KnotParameterization.kChord);
            }

            // Reads back the control points, knots and weights the engine computed and makes them
            // the current definition.
            ApplyDefinitionFromImpl(impl);
        }

        /// <summary>
        /// Copies X, Y and Z of each point into the interpolation engine's point type, keeping the
        /// order.
        /// </summary>
        private static List<RegionPoint3D> ToRegionFitPoints(List<Vector3> fitPoints)
        {
            var result = new List<RegionPoint3D>(fitPoints.Count);
            foreach (var p in fitPoints)
            {
                result.Add(new RegionPoint3D(p.X, p.Y, p.Z));
            }
            return result;
        }

        private void ApplyDefinitionFromImpl(NurbCurve3DImpl impl)
        {
            int degree = 0;
            bool closed = false;
            bool periodic = false;
            KnotVector knots = new KnotVector(1e-9);
            var controlPoints = new List<RegionPoint3D>();
            var weights = new List<double>();

            // The engine fills all six values through the ref arguments.
            impl.getDefinitionData(ref degree, ref closed, ref periodic, ref knots, ref controlPoints, ref weights);

            Degree = degree;
            ControlPoints = controlPoints.Select(p => new Vector3(p.x, p.y, p.z)).ToList();

            var knotArray = knots.getArray();
            // A null knot array gives an empty list, and UpdateParameters then leaves the domain
            // and end points as they were.
            Knots = knotArray != null ? new List<double>(knotArray) : new List<double>();
            // Missing or empty weights become 1.0 for each control point, so the weight count
            // matches the control point count.
            Weights = weights != null && weights.Count > 0 ? new List<double>(weights) : Enumerable.Repeat(1.0, ControlPoints.Count).ToList();

            UpdateParameters();
        }

        /// <summary>
        /// 拟合参数更新后同步样条定义（供交互编辑使用）
        /// </summary>
        public void RebuildFromCurrentFitPoints()
        {
            // Only curves defined by at least two fit points are rebuilt; in every other case this
            // does nothing.
            if (SplineDefinition != SplineType.FitPoints || FitPoints == null || FitPoints.Count < 2)
            {
                return;
            }

            // Passing FitPoints back in works because SetFromFitPoints builds the cloned list
            // before it replaces the property.
            SetFromFitPoints(FitPoints, FitParameterType);
        }

        /// <summary>
        /// 创建节点向量
        /// </summary>
        private List<double> CreateKnotVector(int numControlPoints, int degree, bool isPeriodic)
        {
            // Builds a uniform knot vector. For example, 5 control points of degree 3 give the
            // clamped vector [0,0,0,0,1,2,2,2,2], and in the periodic case they give 12 knots from
            // -1.5 to 4.0 in steps of 0.5.
            List<double> knots = new List<double>();

            // In the clamped form, degree + 1 equal knots sit at each end, so the curve starts at
            // the first control point and ends at the last one. The domain is [0, n - degree].
            if (!isPeriodic)
            {
                // 非周期样条：开区间节点
                int numKnots = numControlPoints + degree + 1;

                // 前degree+1个节点为0
                for (int i = 0; i <= degree; ++i)
                {
                    knots.Add(0.0);
                }

                // 内部节点均匀分布
                for (int i = degree + 1; i < numControlPoints; ++i)
                {
                    // Interior knots are the integers 1 to n - degree - 1.
                    double value = (double)(i - degree);
                    knots.Add(value);
                }

                // 后degree+1个节点为最大值
                for (int i = numControlPoints; i < numKnots; ++i)
                {
                    // Fills the final degree + 1 knots, from index n up to n + degree, with the
                    // maximum value n - degree.
                    knots.Add((double)(numControlPoints - degree));
                }
            }
            else
            {
                // 周期样条：均匀节点
                int numKnots = numControlPoints + 2 * degree + 1;
                // The periodic vector has n + 2·degree + 1 knots spaced 1/(n - degree) apart, with
                // knot index degree at 0.
                double knotStep = 1.0 / (numControlPoints - degree);

                for (int i = 0; i < numKnots; ++i)
                {
                    // Knot i is (i - degree) · step, so the first degree knots are negative.
                    knots.Add((i - degree) * knotStep);
                }
            }

            return knots;
        }

        /// <summary>
        /// 强制刷新参数（在修改控制点或节点后调用）
        /// </summary>
        public void RefreshParameters()
        {
            // Callers that edit ControlPoints, Knots or Weights directly must call this so the
            // domain and cached end points match the new data.
            UpdateParameters();
        }

        /// <summary>
        /// 更新内部参数
        /// </summary>
        private void UpdateParameters()
        {
            // With no knots or no control points nothing is recomputed, and Start and End keep
            // their previous values.
            if (NumKnots > 0 && NumControlPoints > 0)
            {
                // 确保参数范围正确
                if (IsPeriodic)
                {
                    // The domain runs from Knots[degree] to Knots[count - degree - 1]. For
                    // [0,0,0,0,1,2,2,2,2] that is Knots[3] = 0 to Knots[5] = 2.
                    StartParameter = Knots[Degree];
                    EndParameter = Knots[NumKnots - Degree - 1];
                }
                else
                {
                    StartParameter = Knots[Degree];
                    EndParameter = Knots[NumKnots - Degree - 1];
                }

                // 立即更新起点和终点，确保与NURBS曲线完全一致
                if (NumControlPoints > 0)
                {
                    // GetPointAt takes a fraction, so 0 and 1 map to the two ends of the domain.
                    // GetStartPoint and GetEndPoint return these cached values.
                    Start = GetPointAt(0, null);
                    End = GetPointAt(1, null);
                }
            }
        }

        /// <summary>
        /// 复制
        /// </summary>
        public override void Copy(Curve3d src)
        {
            // A source of any other curve type leaves this object untouched.
            if (!(src is NurbSpline3d nurbs))
                return;

            Degree = nurbs.Degree;
            IsClosed = nurbs.IsClosed;
            IsPeriodic = nurbs.IsPeriodic;
            StartParameter = nurbs.StartParameter;
            EndParameter = nurbs.EndParameter;

            // 深拷贝数据
            ControlPoints = new List<Vector3>();
            // Control points and fit points are cloned one by one, so transforming the copy does
            // not move the source.
            for (int i = 0; i < nurbs.NumControlPoints; ++i)
            {
                ControlPoints.Add(nurbs.ControlPoints[i].Clone());
            }

            Knots = new List<double>(nurbs.Knots);
            Weights = new List<double>(nurbs.Weights);
            SplineDefinition = nurbs.SplineDefinition;
            FitParameterType = nurbs.FitParameterType;

            // FitPoints is cleared and refilled in place rather than replaced.
            FitPoints.Clear();
            for (int i = 0; i < nurbs.FitPoints.Count; ++i)
            {
                FitPoints.Add(nurbs.FitPoints[i].Clone());
            }

            // A null Start or End on the source keeps this object's current value.
            if (nurbs.Start != null)
                Start = nurbs.Start.Clone();

            if (nurbs.End != null)
                End = nurbs.End.Clone();

            IsRefLine = nurbs.IsRefLine;
        }

        /// <summary>
        /// 克隆
        /// </summary>
        public override Curve3d Clone()
        {
            // Builds an empty spline and fills it through Copy, so every field Copy sets is
            // duplicated.
            var result = new NurbSpline3d();
            result.Copy(this);
            return result;
        }

        /// <summary>
        /// 平移
        /// </summary>
        public override Curve3d Translate(Vector3 offset)
        {
            // 平移所有控制点
            for (int i = 0; i < NumControlPoints; ++i)
            {
                // Moves each control point in place and returns this same instance, not a new
                // curve.
                ControlPoints[i].Add(offset);
            }

            // Fit points move only for fit-point curves, so the stored fit points of a
            // control-point curve stay where they were.
            if (SplineDefinition == SplineType.FitPoints && FitPoints != null)
            {
                for (int i = 0; i < FitPoints.Count; ++i)
                {
                    FitPoints[i].Add(offset);
                }
            }

            // 更新缓存的起止点
            UpdateParameters();
            return this;
        }

        /// <summary>
        /// 相等性比较
        /// </summary>
        public override bool Equals(Curve3d obj)
        {
            // Fit points, the definition type and the cached end points are not compared. Control
            // points must match exactly through Vector3.Equals, while knots and weights match
            // within 1e-8.
            if (!(obj is NurbSpline3d other))
                return false;

            // 比较核心属性
            if (Degree != other.Degree)
                return false;

            if (NumControlPoints != other.NumControlPoints)
                return false;

            if (IsClosed != other.IsClosed)
                return false;

            if (IsPeriodic != other.IsPeriodic)
                return false;

            // 逐点比较控制点
            for (int i = 0; i < NumControlPoints; ++i)
            {
                if (!ControlPoints[i].Equals(other.ControlPoints[i]))
                    return false;
            }

            // 比较节点向量
            for (int i = 0; i < NumKnots; ++i)
            {
                if (!MathEx.FloatEQ(Knots[i], other.Knots[i], 1e-8))
                    return false;
            }

            // 比较权重
            for (int i = 0; i < NumWeights; ++i)
            {
                if (!MathEx.FloatEQ(Weights[i], other.Weights[i], 1e-8))
                    return false;
            }

            return true;
        }

        // 必须实现的基类方法

        public override Curve3dType Type => Curve3dType.NurbSpline3d;

        /// <summary>
        /// Samples at equal parameter steps, not equal arc length, and returns div + 1 points. For
        /// example, div 4 on the domain [0,2] evaluates at 0, 0.5, 1, 1.5 and 2. A div of zero or
        /// less becomes 20.
        /// </summary>
        public override List<Vector3> GetPoints(int div)
        {
            if (NumControlPoints == 0)
                return new List<Vector3>();

            List<Vector3> points = new List<Vector3>();

            double start = StartParameter;
            double end = EndParameter;
            if (div <= 0)
            {
                div = 20;
            }
            double step = (end - start) / div;

            // 采样曲线
            for (int i = 0; i <= div; ++i)
            {
                double u = start + step * i;
                Vector3 pt = EvaluateNurbs(u);
                points.Add(pt);
            }

            return points;
        }

        /// <summary>
        /// Returns the cached Start object itself when it is set; it falls back to evaluating the
        /// domain start, and then to a default vector with no control points.
        /// </summary>
        public override Vector3 GetStartPoint()
        {
            if (Start != null) return Start;
            if (NumControlPoints > 0) return EvaluateNurbs(StartParameter);
            return new Vector3();
        }

        public override Vector3 GetEndPoint()
        {
            if (End != null) return End;
            if (NumControlPoints > 0) return EvaluateNurbs(EndParameter);
            return new Vector3();
        }

        /// <summary>
        /// u is a fraction of the domain. On [0,2], u = 0.25 evaluates at 0.5, and values outside
        /// 0–1 are clamped to the ends.
        /// </summary>
        public override Vector3 GetPointAt(double u, Vector3 optioinTarget = null)
        {
            // 这里的u是参数值，不是弧长百分比
            // 确保参数在有效范围内
            double param = StartParameter + u * (EndParameter - StartParameter);
            param = Math.Max(param, StartParameter);
            param = Math.Min(param, EndParameter);

            Vector3 result = EvaluateNurbs(param);

            if (optioinTarget != null)
            {
                // When a target is given, the result is written into it and the target is
                // returned.
                optioinTarget.Copy(result);
                return optioinTarget;
            }

            return result;
        }

        /// <summary>
        /// Uses a forward difference over 0.1% of the domain and normalizes it. On [0,2] the two
        /// samples are at 0 and 0.002. With fewer than two control points the result is a zero
        /// vector.
        /// </summary>
        public override Vector3 GetStartTangent()
        {
            if (NumControlPoints < 2)
                return new Vector3();

            // 计算起点切线
            Vector3 p1 = EvaluateNurbs(StartParameter);
            double du = (EndParameter - StartParameter) * 0.001;

            Vector3 p2 = EvaluateNurbs(StartParameter + du);

            return p2.Clone().Sub(p1).Normalize();
        }

        public override Vector3 GetEndTangent()
        {
            if (NumControlPoints < 2)
                return new Vector3();

            // 计算终点切线
            Vector3 p1 = EvaluateNurbs(EndParameter);
            double du = (EndParameter - StartParameter) * 0.001;

            Vector3 p2 = EvaluateNurbs(EndParameter - du);

            // Subtracts the earlier point from the end point, so the tangent points in the
            // direction of travel.
            return p1.Clone().Sub(p2).Normalize();
        }

        /// <summary>
        /// A central difference of ±0.1% of the domain around the mapped parameter. Near either end
        /// one side is clamped, so it becomes one-sided.
        /// </summary>
        public override Vector3 GetTangentAt(double u, Vector3 optioinTarget = null)
        {
            // 这里的u是参数值，不是弧长百分比
            double param = StartParameter + u * (EndParameter - StartParameter);
            param = Math.Max(param, StartParameter);
            param = Math.Min(param, EndParameter);

            double delta = (EndParameter - StartParameter) * 0.001;

            Vector3 p1 = EvaluateNurbs(Math.Max(param - delta, StartParameter));
            Vector3 p2 = EvaluateNurbs(Math.Min(param + delta, EndParameter));

            Vector3 result = p2.Clone().Sub(p1).Normalize();

            if (optioinTarget != null)
            {
                optioinTarget.Copy(result);
                return optioinTarget;
            }

            return result;
        }

        /// <summary>
        /// Approximates the length by 50 chords through 51 samples. Chords are never longer than
        /// the arc they span, so curved parts come out slightly short.
        /// </summary>
        public override double GetLength()
        {
            if (NumControlPoints == 0)
                return 0.0;

            // 数值积分计算长度
            List<Vector3> points = GetPoints(50);
            double length = 0;

            for (int i = 1; i < points.Count; ++i)
            {
                length += points[i - 1].DistanceTo(points[i]);
            }

            return length;
        }

        /// <summary>
        /// Reverses control points, weights and, for fit-point curves, fit points in place.
        /// </summary>
        public override Curve3d Reverse()
        {
            // 反转控制点
            ControlPoints.Reverse();

            // 反转权重
            Weights.Reverse();

            // 反转拟合点
            if (SplineDefinition == SplineType.FitPoints && FitPoints != null && FitPoints.Count > 0)
            {
                FitPoints.Reverse();
            }

            // 反转节点向量
            if (Knots.Count > 0)
            {
                double minKnot = Knots[0];
                double maxKnot = Knots[Knots.Count - 1];

                List<double> newKnots = new List<double>();
                for (int i = Knots.Count - 1; i >= 0; --i)
                {
                    // Mirrors each knot within [min, max] in reverse order. For example,
                    // [0,0,0,0,1,3,3,3,3] becomes [0,0,0,0,2,3,3,3,3], so the reversed curve keeps
                    // the same domain.
                    newKnots.Add(maxKnot - (Knots[i] - minKnot));
                }

                Knots = newKnots;
            }

            // 交换起点和终点
            Vector3 temp = Start;
            // UpdateParameters overwrites this swap whenever knots and points exist. The swapped
            // values remain only when it returns early.
            Start = End;
            End = temp;

            // 更新参数和起止点
            UpdateParameters();

            return this;
        }

        /// <summary>
        /// Rotating the control points rotates the whole curve, because a NURBS curve follows an
        /// affine change of its control points.
        /// </summary>
        public override Curve3d RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            // 旋转所有控制点
            for (int i = 0; i < NumControlPoints; ++i)
            {
                ControlPoints[i].RotateRoundAxis(origin, axis, angle);
            }

            if (SplineDefinition == SplineType.FitPoints && FitPoints != null)
            {
                for (int i = 0; i < FitPoints.Count; ++i)
                {
                    FitPoints[i].RotateRoundAxis(origin, axis, angle);
                }
            }

            // 更新缓存的起止点
            UpdateParameters();
            return this;
        }

        /// <summary>
        /// Transforms control points, and fit points for fit-point curves, in place. For affine
        /// matrices this transforms the curve exactly.
        /// </summary>
        public override Curve3d ApplyMatrix4(Matrix4 matrix)
        {
            // 变换所有控制点
            for (int i = 0; i < NumControlPoints; ++i)
            {
                ControlPoints[i].ApplyMatrix4(matrix);
            }

            if (SplineDefinition == SplineType.FitPoints && FitPoints != null)
            {
                for (int i = 0; i < FitPoints.Count; ++i)
                {
                    FitPoints[i].ApplyMatrix4(matrix);
                }
            }

            // 更新缓存的起止点
            UpdateParameters();

            return this;
        }

        public override Curve2d ToCurve2d()
        {
            // 转换为2D样条（方便绘制）
            var spline2d = new Spline2d();
            // The 2D spline takes the degree, knots, weights, definition type and domain
            // unchanged, and each control point and fit point goes through ToVector2.
            spline2d.Degree = Degree;
            spline2d.Knots = new List<double>(Knots);
            spline2d.Weights = new List<double>(Weights);
            spline2d.SplineType = SplineDefinition;
            spline2d.ParameterType = FitParameterType;

            // 重要：设置起止点为原3D样条的起止点，确保闭合
            spline2d.StartPoint = ControlPoints.FirstOrDefault().ToVector2();
            // The first and last control points serve as the end points; with the clamped knots
            // from CreateKnotVector they are where the curve starts and ends.
            spline2d.EndPoint = ControlPoints.LastOrDefault().ToVector2();

            foreach (var cp in ControlPoints)
            {
                spline2d.ControlPoints.Add(cp.ToVector2());
            }

            foreach (var fp in FitPoints)
            {
                spline2d.FitPoints.Add(fp.ToVector2());
            }

            // 设置参数范围
            spline2d.StartParameter = StartParameter;
            spline2d.EndParameter = EndParameter;

            return spline2d;
        }

        /// <summary>
        /// With no direction given, points are projected along the negated plane normal.
        /// </summary>
        public override Curve2d ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            if (direction == null)
            {
                direction = -plane.Normal;
            }

            List<Vector2> projectedPoints = new List<Vector2>();

            // 投影控制点
            foreach (var cp in ControlPoints)
            {
                // Control points are projected along one fixed direction, which is a parallel
                // projection, and each result is turned into plane coordinates. Points whose
                // projection returns null are left out.
                Vector3 projected = ProjectPointToPlane(cp, plane, direction);
                if (projected != null)
                {
                    projectedPoints.Add(Curve3d.PointToUV(projected, plane));
                }
            }

            // With fewer than two projected control points there is nothing to build, so the
            // result is null.
            if (projectedPoints.Count < 2)
                return null;

            // 创建2D样条
            var spline2d = new Spline2d();
            spline2d.Degree = Degree;
            spline2d.Knots = new List<double>(Knots);
            spline2d.Weights = new List<double>(Weights);
            spline2d.SplineType = SplineDefinition;
            spline2d.ParameterType = FitParameterType;

            // 重要：设置起止点为投影后的起止点
            spline2d.StartPoint = projectedPoints.FirstOrDefault();
            spline2d.EndPoint = projectedPoints.LastOrDefault();
            spline2d.ControlPoints = projectedPoints;

            // 投影拟合点
            foreach (var fp in FitPoints)
            {
                Vector3 projected = ProjectPointToPlane(fp, plane, direction);
                if (projected != null)
                {
                    spline2d.FitPoints.Add(Curve3d.PointToUV(projected, plane));
                }
            }

            // 设置参数范围
            spline2d.StartParameter = StartParameter;
            spline2d.EndParameter = EndParameter;

            return spline2d;
        }

        private static Vector3 ProjectPointToPlane(Vector3 point, Plane plane, Vector3 direction)
        {
            // The ray is made a long line segment 1e6 units both ways along the direction, so a
            // plane farther away than that is not reached.
            Vector3 pointOnLine = point.Clone().AddScaledVector(direction, 1e6);
            var line = new Line3d(point.Clone().AddScaledVector(direction, -1e6), pointOnLine);

            // The result comes straight from the plane intersection, and the callers skip it when
            // it is null.
            var result = plane.IntersectLine(line);

            return result;
        }

        public override bool IsPointOn(Vector3 point, double epsilon = 0.001)
        {
            if (NumControlPoints == 0)
                return false;

            // 精确检查：采样曲线上的点
            List<Vector3> samples = GetPoints(100);
            foreach (var sample in samples)
            {
                if (sample.DistanceTo(point) < epsilon)
                    return true;
            }

            // 在最近采样点两侧的参数区间内三分搜索曲线上的最近点
            int nearest = 0;
            for (int i = 1; i < samples.Count; ++i)
            {
                if (samples[i].DistanceTo(point) < samples[nearest].DistanceTo(point))
                    nearest = i;
            }
            // The search interval spans one sample step on each side of the nearest sample. On
            // [0,2] the step is 0.02, and nearest sample 37 gives [0.72, 0.76].
            double step = (EndParameter - StartParameter) / (samples.Count - 1);
            double lo = StartParameter + step * Math.Max(nearest - 1, 0);
            double hi = StartParameter + step * Math.Min(nearest + 1, samples.Count - 1);
            // Ternary search: each pass keeps two thirds of the interval, so 60 passes shrink it
            // by about 2.7e-11. This assumes the distance has a single minimum inside the
            // interval.
            for (int iter = 0; iter < 60; ++iter)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (EvaluateNurbs(m1).DistanceTo(point) < EvaluateNurbs(m2).DistanceTo(point))
                    hi = m2;
                else
                    lo = m1;
            }

            return EvaluateNurbs((lo + hi) / 2).DistanceTo(point) < epsilon;
        }

        // 私有方法：NURBS求值
        private Vector3 EvaluateNurbs(double u)
        {
            if (NumControlPoints == 0)
                return new Vector3();

            // 参数限制
            u = Math.Max(u, StartParameter);
            u = Math.Min(u, EndParameter);

            // 处理边界条件
            const int MaxAttempts = 8;
            for (int attempt = 0; attempt < MaxAttempts; ++attempt)
            {
                Vector3 numerator = new Vector3();
                double denominator = 0.0;

                // Periodic curves evaluate max(knots - degree - 1, n) basis functions and wrap the
                // extra indices with modulo. For example, 5 points with 12 knots give 8 functions,
                // and functions 5–7 reuse points 0–2.
                int numBasis = IsPeriodic ? Math.Max(NumKnots - Degree - 1, NumControlPoints) : NumControlPoints;
                for (int i = 0; i < numBasis; ++i)
                {
                    int k = i % NumControlPoints;
                    double basis = EvaluateBasisFunction(i, Degree, u);
                    // Control points without a matching weight count as weight 1.0.
                    double weight = k < NumWeights ? Weights[k] : 1.0;

                    denominator += basis * weight;
                    numerator.AddScaledVector(ControlPoints[k], weight * basis);
                }

                // A zero denominator means no basis function covers u, so u is moved and the
                // evaluation tried again.
                if (Math.Abs(denominator) >= double.Epsilon)
                    return numerator.MulScalar(1.0 / denominator);

                double domainSpan = EndParameter - StartParameter;
                // A domain of zero width cannot be nudged, so the first control point is returned.
                if (domainSpan <= 1e-12)
                    return ControlPoints[0].Clone();

                // The nudge is 1e-10 of the domain, but at least 1e-12; on [0,2] it is 2e-10. At
                // an end, u moves inward by that amount, and elsewhere it jumps to the midpoint.
                double nudge = Math.Max(domainSpan * 1e-10, 1e-12);
                if (u >= EndParameter - nudge * 0.5)
                {
                    u = Math.Max(StartParameter, u - nudge);
                }
                else if (u <= StartParameter + nudge * 0.5)
                {
                    u = Math.Min(EndParameter, u + nudge);
                }
                else
                {
                    u = (StartParameter + EndParameter) * 0.5;
                }
            }

            // If all eight attempts fail, a copy of the last control point is returned.
            if (NumControlPoints > 0)
                return ControlPoints[NumControlPoints - 1].Clone();

            return new Vector3();
        }

        // 私有方法：B样条基函数求值（递归实现）
        private double EvaluateBasisFunction(int i, int p, double u)
        {
            if (p <= 0)
            {
                // Degree-0 functions are 1 on the half-open span [Ki, Ki+1). The span ending at
                // the final knot also counts its end point, so u at the domain end is not left
                // with all functions zero.
                if (i < NumKnots - 1 && Knots[i] <= u && u < Knots[i + 1])
                    return 1.0;
                else if (i == NumKnots - 2 && MathEx.FloatEQ(u, Knots[i + 1], 1e-8))
                    return 1.0;
                return 0.0;
            }

            double left = 0.0;
            // A term whose knot difference is zero within 1e-8 is taken as 0 instead of dividing
            // by zero; the same applies to indices past the end of the knot list.
            if (i + p < NumKnots && !MathEx.FloatEQ(Knots[i + p], Knots[i], 1e-8))
            {
                left = (u - Knots[i]) / (Knots[i + p] - Knots[i]);
            }

            double right = 0.0;
            if (i + p + 1 < NumKnots && !MathEx.FloatEQ(Knots[i + p + 1], Knots[i + 1], 1e-8))
            {
                right = (Knots[i + p + 1] - u) / (Knots[i + p + 1] - Knots[i + 1]);
            }

            return left * EvaluateBasisFunction(i, p - 1, u) + right * EvaluateBasisFunction(i + 1, p - 1, u);
        }
    }
}
