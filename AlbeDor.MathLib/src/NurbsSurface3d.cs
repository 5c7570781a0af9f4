/*
 * Represents a tensor-product NURBS surface as two orders, two knot lists of cvCount+order-2
 * entries each, and a grid of control points. Evaluation finds one knot span per direction and
 * builds local basis values and their derivatives with triangular Cox–de Boor tables. It then sums
 * the order×order active control points, in homogeneous form when rational, and applies the
 * quotient rule. Points, partials, normals, the tessellation in Trianglate and the isocurves all
 * use this span-and-basis path, and each evaluator first clamps its parameters into the
 * knot-defined domain. Split instead packs each row of control points into one long vector, treats
 * the surface as a curve in the chosen direction, and cuts that curve with one-sided de Boor
 * blending. The transform methods change control-point locations and leave knots and weights
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 3D NURBS曲面类 - 对应rhino.js的NurbsSurface
    /// </summary>
    public class NurbsSurface3d : Surface3d
    {
        #region 属性 - 对应rhino.js的属性名

        /// <summary>
        /// U方向阶数 - 对应rhino.js的order[0]
        /// </summary>
        public int OrderU { get; set; }

        /// <summary>
        /// V方向阶数 - 对应rhino.js的order[1]
        /// </summary>
        public int OrderV { get; set; }

        /// <summary>
        /// U方向次数
        /// </summary>
        public int DegreeU => OrderU - 1;

        /// <summary>
        /// V方向次数
        /// </summary>
        public int DegreeV => OrderV - 1;

        /// <summary>
        /// U方向节点向量 - 对应rhino.js的knots[0]
        /// </summary>
        public NurbsSurfaceKnotList KnotsU { get; set; }

        /// <summary>
        /// V方向节点向量 - 对应rhino.js的knots[1]
        /// </summary>
        public NurbsSurfaceKnotList KnotsV { get; set; }

        /// <summary>
        /// 控制点网格 - 对应rhino.js的cvs
        /// </summary>
        public NurbsSurfacePointList Points { get; set; }

        /// <summary>
        /// 是否为有理曲面 - 对应rhino.js的isRational
        /// </summary>
        public bool IsRational { get; set; }

        /// <summary>
        /// U方向是否闭合 - 对应rhino.js的m_isClosed(0)
        /// </summary>
        public bool IsClosedU { get; set; }

        /// <summary>
        /// V方向是否闭合 - 对应rhino.js的m_isClosed(1)
        /// </summary>
        public bool IsClosedV { get; set; }

        /// <summary>
        /// U方向是否周期性 - 对应rhino.js的m_is_periodic(0)
        /// </summary>
        public bool IsPeriodicU { get; set; }

        /// <summary>
        /// V方向是否周期性 - 对应rhino.js的m_is_periodic(1)
        /// </summary>
        public bool IsPeriodicV { get; set; }

        /// <summary>
        /// 是否有效 - 对应rhino.js的isValid
        /// </summary>
        public bool IsValid => Validate();

        /// <summary>
        /// U方向定义域起点
        /// </summary>
        public double DomainUStart
        {
            // The domain starts at knot[order-2], the first knot of the evaluation range under the
            // cvCount+order-2 knot-count rule. If the order, grid or knot list cannot support
            // that, the getter returns 0.0, which together with the end getter's 1.0 gives the
            // fallback interval [0,1]. Example: order 3 with knots [0,0,1,2,2] starts at knots[1]
            // = 0.
            get
            {
                if (OrderU < 2 || Points == null || Points.CountU < OrderU ||
                    KnotsU == null || KnotsU.Count < Points.CountU + OrderU - 2)
                {
                    return 0.0;
                }

                return KnotsU[OrderU - 2];
            }
        }

        /// <summary>
        /// U方向定义域终点
        /// </summary>
        public double DomainUEnd
        {
            // The domain ends at knot[cvCount-1]. For 4 control points of order 3 with knots
            // [0,0,1,2,2], that is knots[3] = 2, so the domain is [0,2].
            get
            {
                if (OrderU < 2 || Points == null || Points.CountU < OrderU ||
                    KnotsU == null || KnotsU.Count < Points.CountU + OrderU - 2)
                {
                    return 1.0;
                }

                return KnotsU[Points.CountU - 1];
            }
        }

        /// <summary>
        /// V方向定义域起点
        /// </summary>
        public double DomainVStart
        {
            // Uses the same rule as the U start, applied to the V order, the V control-point count
            // and the V knots.
            get
            {
                if (OrderV < 2 || Points == null || Points.CountV < OrderV ||
                    KnotsV == null || KnotsV.Count < Points.CountV + OrderV - 2)
                {
                    return 0.0;
                }

                return KnotsV[OrderV - 2];
            }
        }

        /// <summary>
        /// V方向定义域终点
        /// </summary>
        public double DomainVEnd
        {
            // Uses the same rule as the U end, applied to the V order, the V control-point count
            // and the V knots.
            get
            {
                if (OrderV < 2 || Points == null || Points.CountV < OrderV ||
                    KnotsV == null || KnotsV.Count < Points.CountV + OrderV - 2)
                {
                    return 1.0;
                }

                return KnotsV[Points.CountV - 1];
            }
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public NurbsSurface3d()
        {
            // Orders start at 1 (degree 0) and the lists start empty. These values are only
            // placeholders until Create, CreateSurfaceLike or a caller assigns real orders, knots
            // and points.
            OrderU = 1;
            OrderV = 1;
            KnotsU = new NurbsSurfaceKnotList();
            KnotsV = new NurbsSurfaceKnotList();
            Points = new NurbsSurfacePointList();
            IsRational = false;
            IsClosedU = false;
            IsClosedV = false;
            IsPeriodicU = false;
            IsPeriodicV = false;
        }

        /// <summary>
        /// 创建NURBS曲面 - 对应rhino.js的NurbsSurface.create
        /// </summary>
        public static NurbsSurface3d Create(int dimension, bool isRational, int orderU, int orderV, int controlPointCountU, int controlPointCountV)
        {
            // The knot lists are constructed with the cvCount+order-2 figure that Validate
            // expects. Their contents come from InitializeKnotVectors, which clears and refills
            // them.
            var surface = new NurbsSurface3d
            {
                OrderU = orderU,
                OrderV = orderV,
                IsRational = isRational,
                KnotsU = new NurbsSurfaceKnotList(controlPointCountU + orderU - 2),
                KnotsV = new NurbsSurfaceKnotList(controlPointCountV + orderV - 2),
                Points = new NurbsSurfacePointList(controlPointCountU, controlPointCountV)
            };

            // This call must come after Points is assigned, because the knot counts are read from
            // Points.CountU and Points.CountV.
            surface.InitializeKnotVectors();
            return surface;
        }

        /// <summary>
        /// Builds clamped uniform knots in each direction. Entries order-2 through cvCount-1
        /// receive 0,1,2,… and ClampEndKnots copies the first and last of these over the leading
        /// and trailing entries. Example: 4 control points of order 3 need 5 knots; indices 1..3
        /// get 0,1,2, and clamping yields [0,0,1,2,2], whose domain is [0,2].
        /// </summary>
        private void InitializeKnotVectors()
        {
            int cvCountU = Points.CountU;
            int cvCountV = Points.CountV;

            // The list is cleared and refilled with zeros so that its count is exactly
            // cvCount+order-2 whatever it held before. This keeps the indexed writes below within
            // range.
            KnotsU.Clear();
            for (int i = 0; i < cvCountU + OrderU - 2; i++)
            {
                KnotsU.Add(0.0);
            }

            // Uniform values are assigned only when there are at least order control points.
            // Otherwise every knot stays zero.
            if (cvCountU >= OrderU && KnotsU.Count > 0)
            {
                int uStart = OrderU - 2;
                int uValue = 0;
                for (int i = uStart; i < cvCountU; i++)
                {
                    KnotsU[i] = uValue;
                    uValue++;
                }
                ClampEndKnots(KnotsU, OrderU, cvCountU);
            }

            // The V direction repeats the same steps on KnotsV, OrderV and the V control-point
            // count.
            KnotsV.Clear();
            for (int i = 0; i < cvCountV + OrderV - 2; i++)
            {
                KnotsV.Add(0.0);
            }

            if (cvCountV >= OrderV && KnotsV.Count > 0)
            {
                int vStart = OrderV - 2;
                int vValue = 0;
                for (int i = vStart; i < cvCountV; i++)
                {
                    KnotsV[i] = vValue;
                    vValue++;
                }
                ClampEndKnots(KnotsV, OrderV, cvCountV);
            }
        }

        /// <summary>
        /// 验证曲面 - 对应rhino.js的isValid逻辑
        /// </summary>
        private bool Validate()
        {
            // Validation checks only counts: each order is at least 1, each direction has at least
            // order control points, neither knot list is null, and each knot list holds exactly
            // cvCount+order-2 entries. Knot values themselves are not inspected, and the span
            // search assumes they are non-decreasing.
            if (OrderU < 1 || OrderV < 1)
                return false;

            if (Points.CountU < OrderU || Points.CountV < OrderV)
                return false;

            if (KnotsU == null || KnotsV == null)
                return false;

            // Example: a 4×3 grid with orders 3 and 2 needs 5 U knots and 3 V knots.
            int expectedKnotCountU = Points.CountU + OrderU - 2;
            int expectedKnotCountV = Points.CountV + OrderV - 2;

            if (KnotsU.Count != expectedKnotCountU || KnotsV.Count != expectedKnotCountV)
                return false;

            return true;
        }

        /// <summary>
        /// Clamps the knots that lie outside the domain to the domain ends. Indices 0..order-3 copy
        /// knots[order-2], and indices cvCount..cvCount+order-3 copy knots[cvCount-1]. Example:
        /// order 4 and cvCount 5 give 7 knots, so [5,5,0,1,2,5,5] becomes [0,0,0,1,2,2,2].
        /// </summary>
        private static void ClampEndKnots(NurbsSurfaceKnotList knots, int order, int cvCount)
        {
            // If the order is below 2 or there are fewer control points than the order, the list
            // is left unchanged.
            if (knots == null || order < 2 || cvCount < order)
            {
                return;
            }

            int startDegreeKnotCount = order - 2;
            for (int i = 0; i < startDegreeKnotCount; i++)
            {
                knots[i] = knots[startDegreeKnotCount];
            }

            int knotCount = cvCount + order - 2;
            int endKnotIndex = cvCount - 1;
            for (int i = endKnotIndex + 1; i < knotCount; i++)
            {
                knots[i] = knots[endKnotIndex];
            }
        }

        #endregion
        #region 基本方法 - 对应rhino.js的方法

        /// <summary>
        /// 获取指定方向的次数 - 对应rhino.js的degree方法
        /// </summary>
        public int Degree(int direction)
        {
            // Any direction other than 0 is treated as V. The same holds for IsClosed and
            // IsPeriodic.
            return direction == 0 ? DegreeU : DegreeV;
        }

        /// <summary>
        /// 检查指定方向是否闭合
        /// </summary>
        public bool IsClosed(int direction)
        {
            return direction == 0 ? IsClosedU : IsClosedV;
        }

        /// <summary>
        /// 检查指定方向是否周期性
        /// </summary>
        public bool IsPeriodic(int direction)
        {
            return direction == 0 ? IsPeriodicU : IsPeriodicV;
        }

        /// <summary>
        /// 计算曲面上指定参数处的点 - 对应rhino.js的pointAt方法
        /// </summary>
        public Vector3 PointAt(double u, double v)
        {
            // Delegates to the order-0 entry of the derivative table. The parameters are therefore
            // clamped into the domain, and the result is null when Validate fails.
            return EvaluateSurface(u, v);
        }

        /// <summary>
        /// 计算曲面上指定参数处的法向量
        /// </summary>
        public Vector3 NormalAt(double u, double v)
        {
            // The normal is the cross product Su × Sv, normalized, so its side follows the
            // U-then-V order. Each partial runs a full evaluation of its own. Where a partial
            // vanishes or the two partials are parallel there is no defined direction, and
            // Trianglate replaces NaN or near-zero normals.
            Vector3 du = EvaluateDerivativeU(u, v);
            Vector3 dv = EvaluateDerivativeV(u, v);
            return du.Clone().Cross(dv).Normalize();
        }

        /// <summary>
        /// 计算U方向导数
        /// </summary>
        public Vector3 DerivativeU(double u, double v)
        {
            return EvaluateDerivativeU(u, v);
        }

        /// <summary>
        /// 计算V方向导数
        /// </summary>
        public Vector3 DerivativeV(double u, double v)
        {
            return EvaluateDerivativeV(u, v);
        }

        /// <summary>
        /// 复制曲面 - 对应rhino.js的duplicate方法
        /// </summary>
        public NurbsSurface3d Duplicate()
        {
            // Knot and point lists are duplicated through their Clone methods, and a null list
            // stays null. The closed and periodic flags are carried over unchanged.
            return new NurbsSurface3d
            {
                OrderU = this.OrderU,
                OrderV = this.OrderV,
                IsRational = this.IsRational,
                IsClosedU = this.IsClosedU,
                IsClosedV = this.IsClosedV,
                IsPeriodicU = this.IsPeriodicU,
                IsPeriodicV = this.IsPeriodicV,
                KnotsU = this.KnotsU?.Clone(),
                KnotsV = this.KnotsV?.Clone(),
                Points = this.Points?.Clone()
            };
        }
        #endregion

        #region 核心算法 - De Boor算法实现

        /// <summary>
        /// Evaluates every non-zero B-spline basis function of every degree from 0 to order-1 on
        /// one span, using the Cox–de Boor triangle. knot is the local window of 2·degree knots,
        /// whose middle pair knot[degree-1]..knot[degree] bounds the span, and N must hold
        /// order·order values. Degree-d values land in row degree-d, starting at column degree-d.
        /// The full-degree values therefore end up in N[0..degree], and the lower degrees remain
        /// below them for EvaluateNurbsBasisDerivatives to reuse.
        /// </summary>
        private void EvaluateNurbsBasis(int order, double[] knot, double t, double[] N)
        {
            // Clearing first means the early returns leave all zeros and cells off the triangle
            // hold no stale values.
            Array.Clear(N, 0, N.Length);

            int degree = order - 1;
            // For degree 0, the single basis function equals 1 on its span.
            if (degree <= 0)
            {
                if (N.Length > 0)
                    N[0] = 1.0;
                return;
            }

            // A zero-length span gives the basis no support, so the table is left all zero.
            if (knot[degree - 1] == knot[degree])
            {
                return;
            }

            double[] leftDistance = new double[degree];
            double[] rightDistance = new double[degree];
            // The walk starts at the last cell, the degree-0 function with value 1. For each
            // higher degree it moves up one row and left one column, which is back by order+1
            // cells.
            int Nindex = order * order - 1;
            N[Nindex] = 1.0;
            int kListIndexLow = degree;
            int kListIndexHigh = kListIndexLow - 1;
            for (int i = 0; i < degree; i++)
            {
                int lowerOrderIndex = Nindex;
                Nindex -= order + 1;
                // leftDistance[i] is t minus the i-th knot left of the span, and rightDistance[i]
                // is the i-th knot right of the span minus t. The post-decrement and
                // post-increment widen the window by one knot on each side per degree.
                leftDistance[i] = t - knot[kListIndexHigh--];
                rightDistance[i] = knot[kListIndexLow++] - t;
                double partition = 0.0;
                // Each lower-degree value, divided by (l+r), gives c. The right share r·c goes to
                // function j, and the left share l·c is carried through partition into function
                // j+1. Example: degree 1 on knots [0,1] at t = 0.25 gives l = 0.25, r = 0.75 and c
                // = 1, so N = 0.75, 0.25.
                for (int j = 0; j <= i; j++)
                {
                    double l = leftDistance[i - j];
                    double r = rightDistance[j];
                    double c = N[lowerOrderIndex + j] / (l + r);
                    N[Nindex + j] = partition + r * c;
                    partition = l * c;
                }
                N[Nindex + i + 1] = partition;
            }

            // The tail snaps end values that rounding left just short of 1. If one end value lies
            // within sqrt(machine epsilon) of 1 and every other value is exactly zero, that end
            // value becomes 1.0, so evaluation at a clamped end reproduces the end control point
            // exactly. Values already equal to 1, or beyond 1+sqrt(epsilon), are left alone.
            const double knotTolerance = 2.2204460492503131E-16;
            double singularityLimit = 1.0 - Math.Sqrt(knotTolerance);
            // This branch handles the last function N[degree] when N[0] is clearly below 1. It
            // snaps only if N[0..degree-1] are all exactly zero.
            if (N[0] < singularityLimit)
            {
                if (N[degree] < singularityLimit)
                    return;
                if (N[degree] == 1.0 || N[degree] > 1.0 + Math.Sqrt(knotTolerance))
                    return;

                bool pure = true;
                for (int j = 0; j < degree; j++)
                {
                    if (N[j] != 0.0)
                    {
                        pure = false;
                        break;
                    }
                }
                if (pure)
                    N[degree] = 1.0;
                return;
            }

            // This branch handles N[0] near 1. It snaps only if N[1..degree] are all exactly zero.
            if (N[0] == 1.0 || N[0] > 1.0 + Math.Sqrt(knotTolerance))
                return;

            bool pureStart = true;
            for (int i = 1; i <= degree; i++)
            {
                if (N[i] != 0.0)
                {
                    pureStart = false;
                    break;
                }
            }
            if (pureStart)
                N[0] = 1.0;
        }

        /// <summary>
        /// 计算所有非零基函数值（使用局部节点向量）- 对应rhino.js的evaluateAllBasisFunctions
        /// </summary>
        private double[] EvaluateAllBasisFunctions(int degree, double u, NurbsSurfaceKnotList knots)
        {
            // Builds a local window from the global knot list. The span comes from the FindSpan
            // overload that derives the control-point count from the knot count, and 2·order-2
            // knots are taken from index span, with indices clamped to the list bounds. The
            // full-degree values are read from startIdx, which is always 0 because order·order-1
            // equals degree·(order+1); for order 3 that is 8 - 2·4.
            int order = degree + 1;

            // 找到节点跨度
            int span = FindSpan(degree, u, knots);

            // 构建局部节点向量
            double[] localKnots = new double[2 * order - 2];
            for (int i = 0; i < localKnots.Length; i++)
            {
                int idx = span + i;
                if (idx < 0) idx = 0;
                if (idx >= knots.Count) idx = knots.Count - 1;
                localKnots[i] = knots[idx];
            }

            // 使用全局NurbsBasis评估
            double[] N = new double[order * order];
            EvaluateNurbsBasis(order, localKnots, u, N);

            // 提取结果
            double[] result = new double[order];
            int startIdx = order * order - 1 - degree * (order + 1);
            for (int i = 0; i < order; i++)
            {
                result[i] = N[startIdx + i];
            }

            return result;
        }

        /// <summary>
        /// 查找节点跨度 - 对应rhino.js的m_knot[0].findSpan
        /// </summary>
        private int FindSpan(int degree, double u, NurbsSurfaceKnotList knots)
        {
            // cvCount is inferred as knots.Count-order+2 from the knot-count rule. The search uses
            // side 1, so a parameter lying on an interior knot picks the span that starts at that
            // knot.
            int order = degree + 1;
            int cvCount = knots != null ? knots.Count - order + 2 : 0;
            return FindSpan(order, cvCount, knots, u, 1);
        }

        /// <summary>
        /// Returns a span index relative to knot[order-2]: span s means knot[order-2+s] ≤ t &lt;
        /// knot[order-1+s]. The same s is the index of the first of the order active control points
        /// and the start of the 2·order-2 local knot window. Results are clamped to
        /// 0..cvCount-order; for knots [0,0,1,2,2] of order 3, t = 1.5 gives 1 and t = 2 is clamped
        /// from 2 to 1. With side &lt; 0 and t exactly on a knot, the result steps left to the span
        /// that ends at t.
        /// </summary>
        private int FindSpan(int order, int cvCount, NurbsSurfaceKnotList knots, double t, int side)
        {
            // Any inconsistent input yields span 0 instead of an exception, including a knot count
            // other than cvCount+order-2.
            if (order < 2 || cvCount < order || knots == null || knots.Count != cvCount + order - 2)
            {
                return 0;
            }

            int start = order - 2;
            int length = cvCount - order + 2;
            int span = SearchMonotoneArray(knots, start, length, t);
            if (span < 0)
            {
                span = 0;
            }
            else if (span >= length - 1)
            {
                span = length - 2;
            }
            else if (side < 0)
            {
                while (span > 0 && t == knots[start + span])
                {
                    span--;
                }
            }

            return span;
        }

        /// <summary>
        /// Binary search over values[start..start+length-1], which must be non-decreasing. It
        /// returns -1 when t lies below the first value and length-1 when t is at or above the
        /// last. Otherwise it returns the largest i with values[start+i] ≤ t, so within a run of
        /// equal knots it picks the last one. Example: values 0,1,1,2 with t = 1 give 2.
        /// </summary>
        private static int SearchMonotoneArray(IReadOnlyList<double> values, int start, int length, double t)
        {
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

            int lo = 0;
            int hi = length - 1;
            // The loop keeps values[start+lo] ≤ t < values[start+hi] and stops once lo and hi are
            // adjacent.
            while (lo + 1 < hi)
            {
                int mid = (lo + hi) / 2;
                if (t < values[start + mid])
                    hi = mid;
                else
                    lo = mid;
            }

            return lo;
        }

        /// <summary>
        /// Computes the whole local basis row and picks entry i. Here i counts from the first
        /// function active on u's span, not from the start of the global control-point list. An
        /// out-of-range i gives 0.
        /// </summary>
        private double EvaluateBasisFunction(int i, int p, double u, NurbsSurfaceKnotList knots)
        {
            double[] basisValues = EvaluateAllBasisFunctions(p, u, knots);
            return i >= 0 && i < basisValues.Length ? basisValues[i] : 0.0;
        }

        /// <summary>
        /// 计算曲面上任意参数处的点 - 对应rhino.js的evaluateSurface
        /// </summary>
        private Vector3 EvaluateSurface(double u, double v)
        {
            // Point evaluation is derivative order 0, so the result is the [0,0] table entry.
            return EvaluateSurfaceDerivatives(u, v, 0)[0, 0];
        }

        /// <summary>
        /// Returns the order non-zero basis values at u for a span the caller has already found,
        /// taken from the first row of the Cox–de Boor table. If the order is below 2 or the knot
        /// count is inconsistent, it returns an all-zero array of length order. GetLocalKnots does
        /// no bounds clamping, so span must come from FindSpan on the same list.
        /// </summary>
        private double[] EvaluateBasisFunctionsInSpan(int degree, double u, NurbsSurfaceKnotList knots, int span)
        {
            int order = degree + 1;
            int cvCount = knots != null ? knots.Count - order + 2 : 0;
            if (order < 2 || cvCount < order || knots == null || knots.Count != cvCount + order - 2)
            {
                return new double[order];
            }

            double[] localKnots = GetLocalKnots(knots, span, order);
            double[] basisMatrix = new double[order * order];
            EvaluateNurbsBasis(order, localKnots, u, basisMatrix);

            double[] basis = new double[order];
            Array.Copy(basisMatrix, 0, basis, 0, order);
            return basis;
        }

        /// <summary>
        /// Fills basis[j,k] with the k-th derivative of the j-th active basis function, for k up to
        /// min(derCount, order-1); higher columns stay zero. The first 2·order-2 entries of knots
        /// form the local window. Values come from EvaluateNurbsBasis and are turned into
        /// derivatives in place; row k of that flat table, at offset k·order, is then transposed
        /// into column k. Too few knots or an order below 2 leaves everything zero.
        /// </summary>
        private void EvaluateNurbsBasisDerivatives(int order, IList<double> knots, double t, int derCount, double[,] basis)
        {
            Array.Clear(basis, 0, basis.Length);
            int degree = Math.Min(derCount, order - 1);

            if (order < 2 || knots == null || knots.Count < 2 * order - 2)
            {
                return;
            }

            double[] firstDerivativeBasis = new double[order * order];
            double[] localKnots = new double[2 * order - 2];
            for (int i = 0; i < localKnots.Length; i++)
            {
                localKnots[i] = knots[i];
            }

            EvaluateNurbsBasis(order, localKnots, t, firstDerivativeBasis);
            // Derivatives are computed only when at least one is requested and the degree allows
            // one. Otherwise only row 0, holding the values, is copied out.
            if (degree > 0)
            {
                EvaluateNurbsBasisDerivatives(order, localKnots, degree, firstDerivativeBasis);
            }

            for (int index = 0; index <= degree; index++)
            {
                int offset = index * order;
                for (int j = 0; j < order; j++)
                {
                    basis[j, index] = firstDerivativeBasis[offset + j];
                }
            }
        }

        /// <summary>
        /// 计算U方向偏导数
        /// </summary>
        private Vector3 EvaluateDerivativeU(double u, double v)
        {
            // Evaluates a first-order table; its [1,0] entry is ∂S/∂u.
            return EvaluateSurfaceDerivatives(u, v, 1)[1, 0];
        }

        /// <summary>
        /// 计算V方向偏导数
        /// </summary>
        private Vector3 EvaluateDerivativeV(double u, double v)
        {
            // Evaluates a first-order table; its [0,1] entry is ∂S/∂v.
            return EvaluateSurfaceDerivatives(u, v, 1)[0, 1];
        }

        /// <summary>
        /// Copies 2·order-2 knots starting at span without a bounds check. This is valid when span
        /// ≤ cvCount-order, as FindSpan guarantees, because the last index read is then
        /// cvCount+order-3, the final knot.
        /// </summary>
        private double[] GetLocalKnots(NurbsSurfaceKnotList knots, int span, int order)
        {
            double[] localKnots = new double[2 * order - 2];
            for (int i = 0; i < localKnots.Length; i++)
            {
                localKnots[i] = knots[span + i];
            }
            return localKnots;
        }

        /// <summary>
        /// Converts the table built by EvaluateNurbsBasis into derivatives in place. Afterwards row
        /// k, at offset k·order, holds the k-th derivatives of the order full-degree functions, for
        /// k up to min(derCount, degree). On entry, row k holds the degree-(degree-k) values, with
        /// lower-degree function i in column i+k. Each k-th derivative is a weighted sum of those
        /// values, using coefficients built from reciprocal knot widths. Rows are overwritten
        /// column by column, which works because column j reads only columns j and higher of the
        /// same row.
        /// </summary>
        private void EvaluateNurbsBasisDerivatives(int order, double[] knot, int derCount, double[] N)
        {
            int degree = order - 1;
            int du = Math.Min(derCount, degree);
            if (degree <= 0 || du <= 0)
            {
                return;
            }

            double[] N0 = new double[order];
            double[] Ninc = new double[order];
            // Uspan[k][j] = 1/(knot[degree+j] - knot[k-1+j]) for j < degree-k+1. These are the
            // reciprocal widths used at derivative order k.
            double[][] Uspan = new double[du + 1][];
            for (int index = 0; index < du; index++)
            {
                int p = degree - index;
                Uspan[index + 1] = new double[p];
                for (int j = 0; j < p; j++)
                {
                    Uspan[index + 1][j] = 1.0 / (knot[degree + j] - knot[index + j]);
                }
            }

            // Here spanIndex is the index of the full-degree function being differentiated. N0
            // holds the coefficients of the previous derivative order, starting from the single
            // coefficient 1, and Ninc receives the next order's coefficients. The two arrays swap
            // after each order.
            for (int spanIndex = 0; spanIndex < order; spanIndex++)
            {
                Array.Clear(N0, 0, N0.Length);
                Array.Clear(Ninc, 0, Ninc.Length);
                N0[0] = 1.0;

                int rowOffset = order;
                for (int kder = 1; kder <= du; kder++)
                {
                    double sum = 0.0;
                    int j0 = kder - spanIndex;
                    int spanLimit = degree - spanIndex;

                    // When spanIndex ≥ kder, the leftmost lower-degree function exists and
                    // contributes through N0[0] alone. Otherwise terms start at j0 =
                    // kder-spanIndex, skipping functions with negative index. The rightmost term,
                    // -N0[kder-1], exists only when spanIndex+kder ≤ degree; the else branch stops
                    // at the window edge instead.
                    if (j0 <= 0)
                    {
                        sum = (Ninc[0] = N0[0] * Uspan[kder][spanIndex - kder]) * N[rowOffset + spanIndex];
                        j0 = 1;
                    }

                    if (spanLimit >= kder)
                    {
                        while (j0 < kder)
                        {
                            sum += (Ninc[j0] = (N0[j0] - N0[j0 - 1]) * Uspan[kder][spanIndex + j0 - kder]) *
                                   N[rowOffset + spanIndex + j0];
                            j0++;
                        }
                        sum += (Ninc[kder] = -N0[kder - 1] * Uspan[kder][spanIndex]) *
                               N[rowOffset + spanIndex + kder];
                    }
                    else
                    {
                        while (j0 <= spanLimit)
                        {
                            sum += (Ninc[j0] = (N0[j0] - N0[j0 - 1]) * Uspan[kder][spanIndex + j0 - kder]) *
                                   N[rowOffset + spanIndex + j0];
                            j0++;
                        }
                    }

                    // Row kder, column spanIndex, now holds the unscaled kder-th derivative, and
                    // rowOffset moves on to the next row.
                    N[rowOffset + spanIndex] = sum;
                    rowOffset += order;
                    double[] tmp = N0;
                    N0 = Ninc;
                    Ninc = tmp;
                }
            }

            // The recurrence leaves out the falling-factorial factor, so row k is multiplied by
            // degree·(degree-1)···(degree-k+1). For degree 3, row 1 is multiplied by 3, row 2 by 6
            // and row 3 by 6.
            double prd = degree;
            double prd0 = prd;
            int stride = order;
            for (int kder = du; kder > 0; kder--)
            {
                for (int spanIndex = 0; spanIndex < order; spanIndex++)
                {
                    N[stride + spanIndex] *= prd0;
                }

                prd--;
                prd0 *= prd;
                stride += order;
            }
        }

        /// <summary>
        /// Returns S[k,l] = ∂^(k+l)S/∂u^k∂v^l for k+l ≤ derCount, in a (derCount+1)² array. For an
        /// invalid surface, every entry is null. Otherwise u and v are clamped, the spans and
        /// basis-derivative tables are built, and each entry sums uBasis[i,k]·vBasis[j,l] over the
        /// order×order active control points, weighted by w when rational. In the non-rational
        /// case, entries with k above DegreeU, l above DegreeV, or k+l above derCount stay null.
        /// </summary>
        private Vector3[,] EvaluateSurfaceDerivatives(double u, double v, int derCount)
        {
            int maxOrder = Math.Max(0, derCount);
            Vector3[,] derivatives = new Vector3[maxOrder + 1, maxOrder + 1];
            if (!Validate())
            {
                return derivatives;
            }

            // Clamping keeps evaluation inside the knot range. Without it, a parameter outside the
            // domain would be evaluated with the end span's polynomials, extrapolating past the
            // edge.
            u = ClampToDomain(u, DomainUStart, DomainUEnd);
            v = ClampToDomain(v, DomainVStart, DomainVEnd);

            int uSpan = FindSpan(OrderU, Points.CountU, KnotsU, u, 1);
            int vSpan = FindSpan(OrderV, Points.CountV, KnotsV, v, 1);
            // Derivatives above the degree are identically zero, so the basis tables are built
            // only up to min(derCount, degree) columns.
            int uMaxOrder = Math.Min(maxOrder, DegreeU);
            int vMaxOrder = Math.Min(maxOrder, DegreeV);

            double[,] uBasis = new double[OrderU, uMaxOrder + 1];
            double[,] vBasis = new double[OrderV, vMaxOrder + 1];
            EvaluateBasisDerivativesInSpan(DegreeU, u, KnotsU, uSpan, uMaxOrder, uBasis);
            EvaluateBasisDerivativesInSpan(DegreeV, v, KnotsV, vSpan, vMaxOrder, vBasis);

            Vector3[,] SKL = new Vector3[maxOrder + 1, maxOrder + 1];
            double[,] wders = new double[maxOrder + 1, maxOrder + 1];

            for (int kU = 0; kU <= uMaxOrder; kU++)
            {
                // The kU+kV ≤ maxOrder bound matches the triangle of mixed partials that the
                // rational projection reads and writes.
                for (int kV = 0; kV <= vMaxOrder && kU + kV <= maxOrder; kV++)
                {
                    Vector3 result = new Vector3();
                    double weightResult = 0.0;

                    for (int i = 0; i < OrderU; i++)
                    {
                        // Control point (uSpan+i, vSpan+j) pairs with the i-th U basis value and
                        // the j-th V basis value of the span. Points outside the grid, or missing
                        // ones, are skipped.
                        int pointUIndex = uSpan + i;
                        if (pointUIndex < 0 || pointUIndex >= Points.CountU)
                        {
                            continue;
                        }

                        for (int j = 0; j < OrderV; j++)
                        {
                            int pointVIndex = vSpan + j;
                            if (pointVIndex < 0 || pointVIndex >= Points.CountV)
                            {
                                continue;
                            }

                            NurbsControlPoint cp = Points.GetControlPoint(pointUIndex, pointVIndex);
                            if (cp == null)
                            {
                                continue;
                            }

                            double ijBasis = uBasis[i, kU] * vBasis[j, kV];
                            // Rational points accumulate in homogeneous form: the location sum is
                            // Σ N·M·w·P, and weightResult is Σ N·M·w, the matching derivative of
                            // the weight function. Non-rational sums leave the weight table at
                            // zero.
                            if (IsRational)
                            {
                                result.AddScaledVector(cp.Location, ijBasis * cp.Weight);
                                weightResult += ijBasis * cp.Weight;
                            }
                            else
                            {
                                result.AddScaledVector(cp.Location, ijBasis);
                            }
                        }
                    }

                    SKL[kU, kV] = result;
                    wders[kU, kV] = weightResult;
                }
            }

            // For rational surfaces, the projection turns the homogeneous derivatives into
            // derivatives of the rational surface itself.
            if (IsRational)
            {
                ProjectHomogeneousDerivativesSurface(SKL, wders, maxOrder);
                return SKL;
            }

            return SKL;
        }

        /// <summary>
        /// Applies the rational quotient rule in place. Every entry with k+l ≤ maxOrder is first
        /// divided by w = weights[0,0], which makes derivatives[0,0] the point itself and
        /// weights[0,0] equal to 1. Each higher entry then subtracts binomially weighted products
        /// of the scaled weight derivatives with lower entries that are already final, processed by
        /// increasing total order. Example: A00 = (2,0,0), w = 2, A10 = (4,2,0), w10 = 2 give S =
        /// (1,0,0) and Su = (2,1,0) - 1·(1,0,0) = (1,1,0).
        /// </summary>
        private void ProjectHomogeneousDerivativesSurface(Vector3[,] derivatives, double[,] weights, int maxOrder)
        {
            double w = weights[0, 0];
            // A weight sum within machine epsilon of zero is replaced by ±1e-12 with the same
            // sign, zero counting as positive. This avoids a division by zero at the cost of very
            // large values.
            if (Math.Abs(w) < 2.2204460492503131E-16)
            {
                w = w < 0 ? -1e-12 : 1e-12;
            }

            double oow = 1.0 / w;

            for (int total = 0; total <= maxOrder; total++)
            {
                for (int v = 0; v <= total; v++)
                {
                    int u = total - v;
                    // Null entries, which are derivatives above a direction's degree, become zero
                    // vectors so the later additions have a target.
                    if (derivatives[u, v] == null)
                    {
                        derivatives[u, v] = new Vector3();
                    }

                    derivatives[u, v].MulScalar(oow);
                    weights[u, v] *= oow;
                }
            }

            if (maxOrder <= 0)
            {
                return;
            }

            // Orders 1 and 2 are written out explicitly, using the already scaled A and w: Su = Au
            // - wu·S and Suu = Auu - wuu·S - 2wu·Su. The mixed term is Suv = Auv - wuv·S - wv·Su -
            // wu·Sv, and Sv, Svv follow the same pattern.
            double wu = -weights[1, 0];
            double wv = -weights[0, 1];
            derivatives[1, 0].AddScaledVector(derivatives[0, 0], wu);
            derivatives[0, 1].AddScaledVector(derivatives[0, 0], wv);

            if (maxOrder > 1)
            {
                double wuu = -weights[2, 0];
                double wuv = -weights[1, 1];
                double wvv = -weights[0, 2];

                derivatives[2, 0]
                    .AddScaledVector(derivatives[0, 0], wuu)
                    .AddScaledVector(derivatives[1, 0], 2.0 * wu);
                derivatives[1, 1]
                    .AddScaledVector(derivatives[0, 0], wuv)
                    .AddScaledVector(derivatives[1, 0], wv)
                    .AddScaledVector(derivatives[0, 1], wu);
                derivatives[0, 2]
                    .AddScaledVector(derivatives[0, 0], wvv)
                    .AddScaledVector(derivatives[0, 1], 2.0 * wv);

                // From total order 3 on, the general form subtracts
                // C(u,i)·C(v,j)·w[i,j]·S[u-i,v-j] for every (i,j) except (0,0). The first
                // component loop skips (0,0) by starting componentV at 1 when componentU is 0.
                for (int total = 3; total <= maxOrder; total++)
                {
                    for (int v = 0; v <= total; v++)
                    {
                        int u = total - v;
                        Vector3 value = derivatives[u, v];
                        for (int componentU = 0; componentU <= u; componentU++)
                        {
                            double binomialU = Binomial(u, componentU);
                            int firstComponentV = componentU <= 0 ? 1 : 0;
                            for (int componentV = firstComponentV; componentV <= v; componentV++)
                            {
                                double weight = -binomialU * Binomial(v, componentV) *
                                                weights[componentU, componentV];
                                value.AddScaledVector(derivatives[u - componentU, v - componentV], weight);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes an exact integer binomial with the multiplicative formula, iterating over the
        /// smaller of k and n-k. After step i the running value is C(n-k+i, i), so the integer
        /// division never truncates. Example (5,2): 1·4/1 = 4, then 4·5/2 = 10. A k outside 0..n
        /// gives 0.
        /// </summary>
        private static int Binomial(int n, int k)
        {
            if (k < 0 || k > n) return 0;
            if (k == 0 || k == n) return 1;
            if (k > n - k) k = n - k;
            int result = 1;
            for (int i = 1; i <= k; i++)
            {
                result = result * (n - k + i) / i;
            }
            return result;
        }

        private static double ClampToDomain(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Builds the local window for the given span and fills basis with value and derivative
        /// columns up to derCount. span must come from FindSpan on the same knots.
        /// </summary>
        private void EvaluateBasisDerivativesInSpan(int degree, double u, NurbsSurfaceKnotList knots, int span, int derCount, double[,] basis)
        {
            int order = degree + 1;
            double[] localKnots = GetLocalKnots(knots, span, order);
            EvaluateNurbsBasisDerivatives(order, localKnots, u, derCount, basis);
        }

        #endregion

        #region 三角化 - 对应rhino.js的trianglate方法

        /// <summary>
        /// 三角化曲面 - 对应rhino.js的trianglate方法
        /// </summary>
        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            // If either direction has fewer than two control points, the result holds empty
            // vertex, index, normal and UV arrays.
            if (Points == null || Points.CountU < 2 || Points.CountV < 2)
            {
                return new TrianglateResult(new double[0], new int[0], new double[0], new double[0]);
            }
            
            // 根据细分级别确定UV方向上的细分数
            int uDivisions = GetDivisions(lod, Points.CountU);
            // Division counts come from GetDivisions and are then raised to at least 2 per
            // direction. Example: 4×3 control points at Middle give 36×24 quads.
            int vDivisions = GetDivisions(lod, Points.CountV);
            
            // 确保至少有基本的细分
            uDivisions = Math.Max(uDivisions, 2);
            vDivisions = Math.Max(vDivisions, 2);
            
            var vertices = new List<double>();
            var normals = new List<double>();
            var uvs = new List<double>();
            var indices = new List<int>();
            
            // 获取曲面的UV定义域范围
            // 注意：必须使用 DomainUStart/End 和 DomainVStart/End，而不是 KnotsU[0] 和 KnotsU[Count-1]
            // 因为节点向量中对于闭合或周期曲面，节点向量可能按端点数量重复
            double uMin = DomainUStart;
            double uMax = DomainUEnd;
            double vMin = DomainVStart;
            double vMax = DomainVEnd;
            
            // A range below 1e-8 means a degenerate domain or the getters' fallback. The code then
            // tries the full knot extent and finally [0,1]. Parameters from these fallbacks may
            // lie outside the true domain, but PointAt and NormalAt clamp them before evaluating.
            double uRange = uMax - uMin;
            double vRange = vMax - vMin;
            
            // 如果计算出的范围无效，使用节点向量的首尾作为备选
            if (uRange < 1e-8)
            {
                if (KnotsU != null && KnotsU.Count > 0)
                {
                    uMin = KnotsU[0];
                    uMax = KnotsU[KnotsU.Count - 1];
                    uRange = uMax - uMin;
                }
                // 如果仍然无效，使用默认范围 [0, 1]
                if (uRange < 1e-8)
                {
                    uMin = 0.0;
                    uMax = 1.0;
                    uRange = 1.0;
                }
            }
            if (vRange < 1e-8)
            {
                if (KnotsV != null && KnotsV.Count > 0)
                {
                    vMin = KnotsV[0];
                    vMax = KnotsV[KnotsV.Count - 1];
                    vRange = vMax - vMin;
                }
                // 如果仍然无效，使用默认范围 [0, 1]
                if (vRange < 1e-8)
                {
                    vMin = 0.0;
                    vMax = 1.0;
                    vRange = 1.0;
                }
            }
            
            // 生成顶点、法向量和UV
            for (int i = 0; i <= uDivisions; i++)
            {
                // Vertices are laid out row by row with u outer, so vertex (i,j) has index
                // i·(vDivisions+1)+j. Vertices, normals and UVs stay aligned at 3, 3 and 2 numbers
                // per vertex, and the grid holds (uDivisions+1)·(vDivisions+1) vertices.
                for (int j = 0; j <= vDivisions; j++)
                {
                    // 计算参数坐标（在UV定义域范围内均匀分布）
                    double u = uMin + (double)i / uDivisions * uRange;
                    double v = vMin + (double)j / vDivisions * vRange;
                    
                    // 确保参数在有效范围内
                    u = Math.Max(uMin, Math.Min(u, uMax));
                    v = Math.Max(vMin, Math.Min(v, vMax));
                    
                    // 计算顶点
                    Vector3 point = PointAt(u, v);
                    
                    // 检查并处理NaN值
                    if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsNaN(point.Z))
                    {
                        // Replacing NaN with the origin keeps one vertex per grid sample, so the
                        // index math below stays valid.
                        point = new Vector3(0.0, 0.0, 0.0);
                    }
                    
                    vertices.Add(point.X);
                    vertices.Add(point.Y);
                    vertices.Add(point.Z);
                    
                    // 计算法向量
                    Vector3 normal = NormalAt(u, v);
                    
                    // 检查并处理NaN值
                    if (double.IsNaN(normal.X) || double.IsNaN(normal.Y) || double.IsNaN(normal.Z))
                    {
                        // 默认法向量（向上）
                        normal = new Vector3(0.0, 0.0, 1.0);
                    }
                    else
                    {
                        // 归一化法向量，确保长度为1.0
                        double length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
                        if (length > 1e-8)
                        {
                            normal = normal.MulScalar(1.0 / length);
                        }
                        else
                        {
                            // 如果长度接近0，使用默认法向量
                            normal = new Vector3(0.0, 0.0, 1.0);
                        }
                    }
                    
                    normals.Add(normal.X);
                    normals.Add(normal.Y);
                    normals.Add(normal.Z);
                    
                    // 计算UV坐标
                    double uvU = uRange > 1e-8 ? (u - uMin) / uRange : 0.0;
                    double uvV = vRange > 1e-8 ? (v - vMin) / vRange : 0.0;
                    
                    uvs.Add(uvU);
                    uvs.Add(uvV);
                }
            }
            
            // 生成索引（三角形）
            for (int i = 0; i < uDivisions; i++)
            {
                for (int j = 0; j < vDivisions; j++)
                {
                    // In quad (i,j), "right" is the next v sample and "top" the next u sample. The
                    // triangles (current, top, right) and (right, top, topRight) share the
                    // top–right diagonal and have the same winding. The whole grid yields
                    // 2·uDivisions·vDivisions triangles.
                    int currentIndex = i * (vDivisions + 1) + j;
                    int rightIndex = currentIndex + 1;
                    int topIndex = currentIndex + vDivisions + 1;
                    int topRightIndex = topIndex + 1;
                    
                    // 确保索引在有效范围内
                    if (rightIndex < (uDivisions + 1) * (vDivisions + 1) &&
                        topIndex < (uDivisions + 1) * (vDivisions + 1) &&
                        topRightIndex < (uDivisions + 1) * (vDivisions + 1))
                    {
                        // 第一个三角形
                        indices.Add(currentIndex);
                        indices.Add(topIndex);
                        indices.Add(rightIndex);
                        
                        // 第二个三角形
                        indices.Add(rightIndex);
                        indices.Add(topIndex);
                        indices.Add(topRightIndex);
                    }
                }
            }
            
            return new TrianglateResult(
                vertices.ToArray(),
                indices.ToArray(),
                normals.ToArray(),
                uvs.ToArray()
            );
        }
        
        /// <summary>
        /// 根据LOD级别获取细分数
        /// </summary>
        private int GetDivisions(ModelLOD lod, int controlPointCount)
        {
            // 基于控制点数量和LOD级别确定细分数
            int baseDivisions = Math.Max(controlPointCount - 1, 1);
            
            // baseDivisions is max(control-point count - 1, 1), scaled by the LOD: Low ×1, Middle
            // ×12, High ×24, and any other value ×6. Example: 5 control points at High give 96
            // divisions.
            switch (lod)
            {
                case ModelLOD.Low:
                    return baseDivisions;
                case ModelLOD.Middle:
                    return baseDivisions * 12;
                case ModelLOD.High:
                    return baseDivisions * 24;
                default:
                    return baseDivisions * 6;
            }
        }

        #endregion

        #region 变换方法

        /// <summary>
        /// 平移曲面 - 对应rhino.js的translate方法
        /// </summary>
        public override void Translate(Vector3 offset)
        {
            // Only control-point locations change; knots and weights are untouched. Null control
            // points are skipped.
            if (Points == null) return;
            
            for (int i = 0; i < Points.CountU; i++)
            {
                for (int j = 0; j < Points.CountV; j++)
                {
                    NurbsControlPoint cp = Points.GetControlPoint(i, j);
                    if (cp != null)
                    {
                        cp.Location.Add(offset);
                    }
                }
            }
        }

        /// <summary>
        /// 绕轴旋转 - 对应rhino.js的rotateRoundAxis方法
        /// </summary>
        public override void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            // Rotation is applied to each control-point location only. Because rotation is affine
            // and the weights are unchanged, this rotates the evaluated surface as well.
            if (Points == null) return;
            
            // 对每个控制点进行旋转
            for (int i = 0; i < Points.CountU; i++)
            {
                for (int j = 0; j < Points.CountV; j++)
                {
                    NurbsControlPoint cp = Points.GetControlPoint(i, j);
                    if (cp != null)
                    {
                        cp.Location.RotateRoundAxis(origin, axis, angle);
                    }
                }
            }
        }

        /// <summary>
        /// 应用变换矩阵 - 对应rhino.js的applyMatrix4方法
        /// </summary>
        public void ApplyMatrix4(Matrix4 matrix)
        {
            // Each location receives the matrix while knots and weights stay as they are. For an
            // affine matrix this maps the evaluated surface by the same transform.
            if (Points == null) return;
            
            for (int i = 0; i < Points.CountU; i++)
            {
                for (int j = 0; j < Points.CountV; j++)
                {
                    NurbsControlPoint cp = Points.GetControlPoint(i, j);
                    if (cp != null)
                    {
                        cp.Location.ApplyMatrix4(matrix);
                    }
                }
            }
        }
        #endregion

        #region 曲面特征方法 - 对应rhino.js曲面特有功能

        /// <summary>
        /// 获取指定方向的等参曲线 - 对应rhino.js的isoCurve方法
        /// </summary>
        public NurbsCurve3d IsoCurve(int direction, double parameter)
        {
            // Direction 0 fixes v = parameter and returns a curve running along U; any other
            // direction fixes u.
            if (direction == 0)
            {
                return CreateIsoCurveU(parameter);
            }
            else
            {
                return CreateIsoCurveV(parameter);
            }
        }

        /// <summary>
        /// Builds the isocurve at a fixed v. The V basis at v blends each U row of control points
        /// into one curve control point, in homogeneous form when rational. The curve reuses the U
        /// order, the U knots and the U closed and periodic flags. For each uIndex, only the OrderV
        /// points of the active V span contribute.
        /// </summary>
        private NurbsCurve3d CreateIsoCurveU(double v)
        {
            v = ClampToDomain(v, DomainVStart, DomainVEnd);
            // Because v is the same for every row, the V span and its basis values are computed
            // once.
            int vSpan = FindSpan(OrderV, Points.CountV, KnotsV, v, 1);
            double[] vBasis = EvaluateBasisFunctionsInSpan(DegreeV, v, KnotsV, vSpan);

            NurbsCurve3d curve = NurbsCurve3d.Create(3, IsRational, OrderU, Points.CountU);
            curve.IsClosed = IsClosedU;
            curve.IsPeriodic = IsPeriodicU;
            // The curve gets its own knot list built from KnotsU.
            curve.Knots = new NurbsCurveKnotList(KnotsU);

            for (int uIndex = 0; uIndex < Points.CountU; uIndex++)
            {
                Vector3 location = new Vector3();
                double weight = 0.0;

                for (int vIndex = 0; vIndex < OrderV; vIndex++)
                {
                    int pointVIndex = vSpan + vIndex;
                    if (pointVIndex < 0 || pointVIndex >= Points.CountV)
                    {
                        continue;
                    }

                    NurbsControlPoint cp = Points.GetControlPoint(uIndex, pointVIndex);
                    if (cp == null)
                    {
                        continue;
                    }

                    double basis = vBasis[vIndex];
                    if (IsRational)
                    {
                        location.AddScaledVector(cp.Location, basis * cp.Weight);
                        weight += basis * cp.Weight;
                    }
                    else
                    {
                        location.AddScaledVector(cp.Location, basis);
                    }
                }

                if (IsRational)
                {
                    // A combined weight within machine epsilon of zero produces a control point at
                    // the origin with weight 0.
                    if (Math.Abs(weight) < 2.2204460492503131E-16)
                    {
                        curve.Points.SetControlPoint(uIndex, new NurbsControlPoint(new Vector3(), 0.0));
                    }
                    else
                    {
                        // Dividing by the summed weight returns to Euclidean coordinates, and the
                        // summed weight becomes the point's weight. Example: (0,0,0) with w 1 and
                        // (2,0,0) with w 3, each with basis 0.5, sum to (3,0,0) with weight 2,
                        // giving a location of (1.5,0,0).
                        curve.Points.SetControlPoint(uIndex, new NurbsControlPoint(location.MulScalar(1.0 / weight), weight));
                    }
                }
                else
                {
                    curve.Points.SetControlPoint(uIndex, new NurbsControlPoint(location, 1.0));
                }
            }

            return curve;
        }

        /// <summary>
        /// Mirrors CreateIsoCurveU with the roles of U and V swapped: u is fixed and each V column
        /// of control points is blended.
        /// </summary>
        private NurbsCurve3d CreateIsoCurveV(double u)
        {
            u = ClampToDomain(u, DomainUStart, DomainUEnd);
            int uSpan = FindSpan(OrderU, Points.CountU, KnotsU, u, 1);
            double[] uBasis = EvaluateBasisFunctionsInSpan(DegreeU, u, KnotsU, uSpan);

            NurbsCurve3d curve = NurbsCurve3d.Create(3, IsRational, OrderV, Points.CountV);
            curve.IsClosed = IsClosedV;
            curve.IsPeriodic = IsPeriodicV;
            curve.Knots = new NurbsCurveKnotList(KnotsV);

            for (int vIndex = 0; vIndex < Points.CountV; vIndex++)
            {
                Vector3 location = new Vector3();
                double weight = 0.0;

                for (int uIndex = 0; uIndex < OrderU; uIndex++)
                {
                    int pointUIndex = uSpan + uIndex;
                    if (pointUIndex < 0 || pointUIndex >= Points.CountU)
                    {
                        continue;
                    }

                    NurbsControlPoint cp = Points.GetControlPoint(pointUIndex, vIndex);
                    if (cp == null)
                    {
                        continue;
                    }

                    double basis = uBasis[uIndex];
                    if (IsRational)
                    {
                        location.AddScaledVector(cp.Location, basis * cp.Weight);
                        weight += basis * cp.Weight;
                    }
                    else
                    {
                        location.AddScaledVector(cp.Location, basis);
                    }
                }

                if (IsRational)
                {
                    if (Math.Abs(weight) < 2.2204460492503131E-16)
                    {
                        curve.Points.SetControlPoint(vIndex, new NurbsControlPoint(new Vector3(), 0.0));
                    }
                    else
                    {
                        curve.Points.SetControlPoint(vIndex, new NurbsControlPoint(location.MulScalar(1.0 / weight), weight));
                    }
                }
                else
                {
                    curve.Points.SetControlPoint(vIndex, new NurbsControlPoint(location, 1.0));
                }
            }

            return curve;
        }

        /// <summary>
        /// Views the surface as a curve in one direction. Each of the CvCount curve vertices is a
        /// whole row of the grid, flattened into PackedDimension = CvSize·OrthogonalCount numbers,
        /// so a knot operation on this curve applies to every row at once.
        /// </summary>
        private sealed class PackedSurfaceCurve
        {
            public int Order { get; set; }
            public int CvCount { get; set; }
            /// <summary>
            /// CvSize is 3 for x,y,z, or 4 for the homogeneous form x·w, y·w, z·w, w.
            /// </summary>
            public int CvSize { get; set; }
            /// <summary>
            /// The number of control points in one packed row, counted across the split direction.
            /// </summary>
            public int OrthogonalCount { get; set; }
            public int PackedDimension { get; set; }
            public NurbsCurveKnotList Knots { get; set; }
            /// <summary>
            /// Indexed as ControlVertices[span][orth·CvSize + component].
            /// </summary>
            public double[][] ControlVertices { get; set; }
        }

        /// <summary>
        /// For direction 0, vertex i holds points (i, 0..CountV-1); for direction 1, vertex j holds
        /// points (0..CountU-1, j). The knot list is copied from the chosen direction. Example: a
        /// rational 4×3 grid packed along U gives 4 vertices of 12 numbers each, with point (i,j)
        /// at [i][4j..4j+3].
        /// </summary>
        private PackedSurfaceCurve CreatePackedSurfaceCurve(int direction)
        {
            int spanCount = direction == 0 ? Points.CountU : Points.CountV;
            int orthogonalCount = direction == 0 ? Points.CountV : Points.CountU;
            int cvSize = IsRational ? 4 : 3;
            int packedDimension = cvSize * orthogonalCount;

            PackedSurfaceCurve result = new PackedSurfaceCurve
            {
                Order = direction == 0 ? OrderU : OrderV,
                CvCount = spanCount,
                CvSize = cvSize,
                OrthogonalCount = orthogonalCount,
                PackedDimension = packedDimension,
                Knots = direction == 0 ? new NurbsCurveKnotList(KnotsU) : new NurbsCurveKnotList(KnotsV),
                ControlVertices = CreatePackedControlVertexStorage(spanCount, packedDimension)
            };

            for (int span = 0; span < spanCount; span++)
            {
                for (int orth = 0; orth < orthogonalCount; orth++)
                {
                    NurbsControlPoint cp = direction == 0 ? Points.GetControlPoint(span, orth) : Points.GetControlPoint(orth, span);
                    PackSurfaceControlPoint(cp, result.ControlVertices[span], orth * cvSize);
                }
            }

            return result;
        }

        /// <summary>
        /// Each control vertex gets its own array, so one vertex can be replaced without touching
        /// the others, as the de Boor step does.
        /// </summary>
        private static double[][] CreatePackedControlVertexStorage(int cvCount, int packedDimension)
        {
            double[][] storage = new double[cvCount][];
            for (int i = 0; i < cvCount; i++)
            {
                storage[i] = new double[packedDimension];
            }
            return storage;
        }

        /// <summary>
        /// Rational points are stored premultiplied as (x·w, y·w, z·w, w), the form in which de
        /// Boor blending is linear. A null control point is packed from a default-constructed one,
        /// and a null location is packed as the origin.
        /// </summary>
        private void PackSurfaceControlPoint(NurbsControlPoint cp, double[] packed, int offset)
        {
            if (cp == null)
            {
                cp = new NurbsControlPoint();
            }

            Vector3 location = cp.Location ?? new Vector3();
            if (IsRational)
            {
                double weight = cp.Weight;
                packed[offset] = location.X * weight;
                packed[offset + 1] = location.Y * weight;
                packed[offset + 2] = location.Z * weight;
                packed[offset + 3] = weight;
            }
            else
            {
                packed[offset] = location.X;
                packed[offset + 1] = location.Y;
                packed[offset + 2] = location.Z;
            }
        }

        /// <summary>
        /// Reverses PackSurfaceControlPoint by dividing the first three numbers by the weight. A
        /// weight within machine epsilon of zero gives the origin with weight 0, and non-rational
        /// points get weight 1.
        /// </summary>
        private NurbsControlPoint UnpackSurfaceControlPoint(double[] packed, int offset)
        {
            if (IsRational)
            {
                double weight = packed[offset + 3];
                if (Math.Abs(weight) < 2.2204460492503131E-16)
                {
                    return new NurbsControlPoint(new Vector3(), 0.0);
                }

                return new NurbsControlPoint(
                    new Vector3(packed[offset] / weight, packed[offset + 1] / weight, packed[offset + 2] / weight),
                    weight);
            }

            return new NurbsControlPoint(new Vector3(packed[offset], packed[offset + 1], packed[offset + 2]), 1.0);
        }

        /// <summary>
        /// Creates an empty piece for Split. Flags come from this surface, along with the order and
        /// a copy of the knots for the direction not being split. The split direction gets order 1,
        /// an empty knot list and splitCount rows, all replaced afterwards by
        /// ApplyPackedCurveToSurface.
        /// </summary>
        private NurbsSurface3d CreateSurfaceLike(int direction, int splitCount)
        {
            NurbsSurface3d result = new NurbsSurface3d
            {
                IsRational = IsRational,
                IsClosedU = IsClosedU,
                IsClosedV = IsClosedV,
                IsPeriodicU = IsPeriodicU,
                IsPeriodicV = IsPeriodicV,
                OrderU = direction == 0 ? 1 : OrderU,
                OrderV = direction == 1 ? 1 : OrderV,
                KnotsU = direction == 0 ? new NurbsSurfaceKnotList() : (KnotsU?.Clone() ?? new NurbsSurfaceKnotList()),
                KnotsV = direction == 1 ? new NurbsSurfaceKnotList() : (KnotsV?.Clone() ?? new NurbsSurfaceKnotList()),
                Points = direction == 0
                    ? new NurbsSurfacePointList(splitCount, Points.CountV)
                    : new NurbsSurfacePointList(Points.CountU, splitCount)
            };
            return result;
        }

        /// <summary>
        /// Writes a split packed curve into target. The split direction takes its order and knots
        /// from the curve, and its closed and periodic flags are cleared for the piece. Every
        /// packed vertex is then unpacked back into its place in the grid.
        /// </summary>
        private void ApplyPackedCurveToSurface(NurbsSurface3d target, PackedSurfaceCurve curve, int direction)
        {
            if (direction == 0)
            {
                target.OrderU = curve.Order;
                target.IsClosedU = false;
                target.IsPeriodicU = false;
                target.KnotsU = curve.Knots?.Count > 0 ? new NurbsSurfaceKnotList(curve.Knots) : new NurbsSurfaceKnotList();
                for (int span = 0; span < curve.CvCount; span++)
                {
                    for (int orth = 0; orth < curve.OrthogonalCount; orth++)
                    {
                        target.Points.SetControlPoint(span, orth, UnpackSurfaceControlPoint(curve.ControlVertices[span], orth * curve.CvSize));
                    }
                }
                return;
            }

            target.OrderV = curve.Order;
            target.IsClosedV = false;
            target.IsPeriodicV = false;
            target.KnotsV = curve.Knots?.Count > 0 ? new NurbsSurfaceKnotList(curve.Knots) : new NurbsSurfaceKnotList();
            for (int span = 0; span < curve.CvCount; span++)
            {
                for (int orth = 0; orth < curve.OrthogonalCount; orth++)
                {
                    // Direction 1 indexes the grid as (orth, span), undoing the transposed packing
                    // done by CreatePackedSurfaceCurve.
                    target.Points.SetControlPoint(orth, span, UnpackSurfaceControlPoint(curve.ControlVertices[span], orth * curve.CvSize));
                }
            }
        }

        /// <summary>
        /// The knot-count rule used throughout: cvCount+order-2, for example 5 knots for 4 control
        /// points of order 3.
        /// </summary>
        private static int PackedKnotCount(int order, int cvCount)
        {
            return cvCount + order - 2;
        }

        private static int FindSplitSpan(int order, int cvCount, IReadOnlyList<double> knots, double t, int side)
        {
            return FindSplitSpan(order, cvCount, knots, t, side, 0);
        }

        /// <summary>
        /// Applies the same span rule as FindSpan but is static and works on any read-only knot
        /// list. If t already lies in [knot[order-2+hint], knot[order-1+hint]), the hint is used
        /// without searching. Results are clamped to 0..cvCount-order, and side &lt; 0 steps left
        /// off a knot equal to t.
        /// </summary>
        private static int FindSplitSpan(int order, int cvCount, IReadOnlyList<double> knots, double t, int side, int hint)
        {
            if (order < 2 || cvCount < order || knots == null || knots.Count != cvCount + order - 2)
            {
                return 0;
            }

            int start = order - 2;
            int length = cvCount - order + 2;
            int span;
            if (hint >= 0 && hint < length && t >= knots[start + hint] && t < knots[start + hint + 1])
            {
                span = hint;
            }
            else
            {
                span = SearchMonotoneArray(knots, start, length, t);
            }
            if (span < 0)
            {
                span = 0;
            }
            else if (span >= length - 1)
            {
                span = length - 2;
            }
            else if (side < 0)
            {
                while (span > 0 && t == knots[start + span])
                {
                    span--;
                }
            }

            return span;
        }

        /// <summary>
        /// Snaps t onto k0 or k1 when it lies strictly inside the span but within minLoss of one
        /// end and more than 16·minLoss from the other, so a split does not leave a sliver piece.
        /// minLoss is the larger of (k1-k0)·sqrt(machine epsilon) and 8·machine
        /// epsilon·(|k0|+|k1|). Example: k0 = 0 and k1 = 1 give minLoss ≈ 1.49e-8, so t = 1e-9
        /// becomes 0 and true is returned.
        /// </summary>
        private static bool TweakSplitTrimParameter(double k0, double k1, ref double t)
        {
            bool tweaked = false;
            if (k0 < t && t < k1)
            {
                const double sqrtEpsilon = 1.4901161193847656E-08;
                const double machineEpsilon = 2.2204460492503131E-16;
                double tolerance = (k1 - k0) * sqrtEpsilon;
                double numericalTolerance = (Math.Abs(k0) + Math.Abs(k1)) * 8.0 * machineEpsilon;
                double minLoss = Math.Max(tolerance, numericalTolerance);
                if (t - k0 <= minLoss && k1 - t > 16.0 * minLoss)
                {
                    t = k0;
                    tweaked = true;
                }
                else if (k1 - t <= minLoss && t - k0 > 16.0 * minLoss)
                {
                    t = k1;
                    tweaked = true;
                }
            }

            return tweaked;
        }

        /// <summary>
        /// Clamps curve knot lists the same way ClampEndKnots does: entries before index order-2
        /// take that knot's value, and entries after index cvCount-1 take that knot's value.
        /// </summary>
        private static void ClampCurveEndKnots(NurbsCurveKnotList knots, int order, int cvCount)
        {
            if (knots == null || order < 2 || cvCount < order)
            {
                return;
            }

            int startDegreeKnotCount = order - 2;
            for (int i = 0; i < startDegreeKnotCount; i++)
            {
                knots[i] = knots[startDegreeKnotCount];
            }

            int knotCount = cvCount + order - 2;
            int endKnotIndex = cvCount - 1;
            for (int i = endKnotIndex + 1; i < knotCount; i++)
            {
                knots[i] = knots[endKnotIndex];
            }
        }

        /// <summary>
        /// Copies the local window of 2·order-2 knots from span without a bounds check, relying on
        /// a span from FindSplitSpan.
        /// </summary>
        private static double[] GetLocalCurveKnots(IReadOnlyList<double> knots, int span, int order)
        {
            double[] localKnots = new double[2 * order - 2];
            for (int i = 0; i < localKnots.Length; i++)
            {
                localKnots[i] = knots[span + i];
            }

            return localKnots;
        }

        /// <summary>
        /// Computes target = alpha0·left + alpha1·right, element by element. target may be the same
        /// array as left or right, because each element is read before it is written.
        /// </summary>
        private static void BlendPackedControlVertex(double[] target, double[] left, double[] right, double alpha0, double alpha1)
        {
            for (int i = 0; i < target.Length; i++)
            {
                double l = left[i];
                double r = right[i];
                target[i] = l * alpha0 + r * alpha1;
            }
        }

        /// <summary>
        /// Performs a one-sided de Boor step on span spanIndex, blending vertices
        /// spanIndex..spanIndex+degree so the span's piece on one side of t is described with t as
        /// a fully repeated knot. With side &lt; 0 the piece left of t is kept and the last vertex
        /// becomes the curve point at t; with side &gt; 0 the piece right of t is kept and the
        /// first vertex becomes that point. Knots are left for the caller to overwrite. The result
        /// is false only for a zero-length span.
        /// </summary>
        private static bool EvaluatePackedNurbsDeBoorSegment(PackedSurfaceCurve curve, int spanIndex, int side, double t)
        {
            int degree = curve.Order - 1;
            if (degree <= 0)
            {
                return true;
            }

            double[] k = GetLocalCurveKnots(curve.Knots, spanIndex, curve.Order);
            double[][] c = new double[curve.Order][];
            for (int i = 0; i < curve.Order; i++)
            {
                // The blends work on copies and are written back only at the end, so a false
                // return leaves the curve unchanged.
                c[i] = (double[])curve.ControlVertices[spanIndex + i].Clone();
            }

            if (k[degree - 1] == k[degree])
            {
                return false;
            }

            if (side < 0)
            {
                // There is nothing to do when t is already the span's right end and that knot is
                // already fully repeated.
                if (t == k[degree] && k[degree] == k[2 * degree - 1])
                {
                    return true;
                }

                bool find0 = false;
                double k0 = k[degree - 1];
                // find0 lets every blend use a single left knot k0. That happens for side -2,
                // which treats the left end as fully repeated with value 0, or when the left knots
                // already repeat (k[degree-1] == k[0]).
                if (side == -2)
                {
                    k0 = 0.0;
                    find0 = true;
                }
                else if (k0 == k[0])
                {
                    find0 = true;
                }

                if (!find0)
                {
                    // In the general case alpha[i] = t - k[degree-1-i]. Each of the degree passes
                    // replaces vertices from the back with blends of their left neighbour, moving
                    // right to left so each blend reads the neighbour's value from before the
                    // pass. A zero denominator sets a0 to 0, which copies the left neighbour.
                    double[] alpha = new double[degree];
                    for (int i = 0; i < degree; i++)
                    {
                        alpha[i] = t - k[degree - 1 - i];
                    }

                    int r = curve.Order;
                    while (--r > 0)
                    {
                        int m = 0;
                        int cOffset = curve.Order - r;
                        int limit = r - 1;
                        for (int dim = limit; dim >= 0; dim--)
                        {
                            double denom = k[degree + dim] - k[dim + cOffset - 1];
                            double a0 = denom != 0.0 ? alpha[m] / denom : 0.0;
                            double a1 = 1.0 - a0;
                            int index = dim + cOffset;
                            BlendPackedControlVertex(c[index], c[index - 1], c[index], a1, a0);
                            m++;
                        }
                    }
                }
                else
                {
                    // In this simplified form every denominator is k[degree+dim] - k0. Example:
                    // knots [0,0,1,2] at t = 1 leave c[1] unchanged and set c[2] to the midpoint
                    // of c[1] and c[2].
                    double alpha0 = t - k0;
                    int r = curve.Order;
                    while (--r > 0)
                    {
                        int cOffset = curve.Order - r;
                        for (int dim = r - 1; dim >= 0; dim--)
                        {
                            double denom = k[degree + dim] - k0;
                            double a0 = denom != 0.0 ? alpha0 / denom : 0.0;
                            double a1 = 1.0 - a0;
                            int index = dim + cOffset;
                            BlendPackedControlVertex(c[index], c[index - 1], c[index], a1, a0);
                        }
                    }
                }
            }
            else
            {
                // There is nothing to do when t is already the span's left end and the left knots
                // are fully repeated.
                if (t == k[degree - 1] && k[degree - 1] == k[0])
                {
                    return true;
                }

                bool find1 = false;
                double k1 = k[degree];
                // side 2 mirrors side -2, using a right knot value of 0. Equal right knots give
                // the same simplification.
                if (side == 2)
                {
                    k1 = 0.0;
                    find1 = true;
                }
                else if (k1 == k[2 * degree - 1])
                {
                    find1 = true;
                }

                if (!find1)
                {
                    // Here beta[i] = k[degree+i] - t. The passes work left to right, replacing
                    // c[dim] with a blend of itself and c[dim+1], so each blend reads its right
                    // neighbour before that neighbour changes.
                    double[] beta = new double[degree];
                    for (int i = 0; i < degree; i++)
                    {
                        beta[i] = k[degree + i] - t;
                    }

                    int r = curve.Order;
                    while (--r > 0)
                    {
                        for (int dim = 0; dim < r; dim++)
                        {
                            double denom = k[degree + dim] - k[degree - r + dim];
                            double a1 = denom != 0.0 ? beta[dim] / denom : 0.0;
                            double a0 = 1.0 - a1;
                            BlendPackedControlVertex(c[dim], c[dim], c[dim + 1], a1, a0);
                        }
                    }
                }
                else
                {
                    // Example: knots [0,1,2,2] at t = 1 set c[0] to the midpoint of c[0] and c[1]
                    // and leave c[1] unchanged.
                    double beta0 = k1 - t;
                    int r = curve.Order;
                    while (--r > 0)
                    {
                        for (int dim = 0; dim < r; dim++)
                        {
                            double denom = k1 - k[degree - r + dim];
                            double a1 = denom != 0.0 ? beta0 / denom : 0.0;
                            double a0 = 1.0 - a1;
                            BlendPackedControlVertex(c[dim], c[dim], c[dim + 1], a1, a0);
                        }
                    }
                }
            }

            // Only the order vertices of this span are replaced, each by a new array.
            for (int i = 0; i < curve.Order; i++)
            {
                curve.ControlVertices[spanIndex + i] = c[i];
            }

            return true;
        }

        /// <summary>
        /// Splits the packed curve at t into two clamped curves that meet at the curve point at t.
        /// It rejects t outside the open domain, finds the span, may snap t onto a nearby knot, and
        /// copies the vertices and knots each side needs. One-sided de Boor steps then end the left
        /// piece and start the right piece at t, the knots at the cut are set to t, and the far
        /// ends are re-clamped. Example: order 3, knots [0,0,1,2,2], t = 1 give a left piece with
        /// knots [0,0,1,1] and a right piece with knots [1,1,2,2], meeting at the midpoint of
        /// vertices 1 and 2.
        /// </summary>
        private static bool SplitPackedSurfaceCurve(PackedSurfaceCurve source, double t,
            out PackedSurfaceCurve leftCurve, out PackedSurfaceCurve rightCurve)
        {
            leftCurve = null;
            rightCurve = null;
            if (source == null || source.Order < 2 || source.CvCount < source.Order ||
                source.Knots == null || source.Knots.Count != PackedKnotCount(source.Order, source.CvCount))
            {
                return false;
            }

            // Only a t strictly between knot[order-2] and knot[cvCount-1] can be split; both
            // source and result use the cvCount+order-2 knot-count rule.
            double domainStart = source.Knots[source.Order - 2];
            double domainEnd = source.Knots[source.CvCount - 1];
            if (t <= domainStart || t >= domainEnd)
            {
                return false;
            }

            int span = FindSplitSpan(source.Order, source.CvCount, source.Knots, t, 1);
            double trimT = t;
            // A snapped parameter must still lie strictly inside the domain. The span is then
            // searched again, using the old span as a hint.
            if (TweakSplitTrimParameter(source.Knots[span + source.Order - 2], source.Knots[span + source.Order - 1], ref trimT))
            {
                if (trimT <= domainStart || trimT >= domainEnd)
                {
                    return false;
                }

                span = FindSplitSpan(source.Order, source.CvCount, source.Knots, trimT, 1, span);
            }

            // The left piece needs vertices 0..span+degree. When trimT equals existing knots
            // ending at the span start, one vertex is dropped per equal knot counted leftward.
            // Example: knots[2] = 1 equals t but knots[1] = 0 does not, so 4 becomes 3.
            int leftCvCount = source.Order + span;
            if (span > 0 && trimT == source.Knots[span + source.Order - 2])
            {
                for (int i = 0; leftCvCount >= source.Order && i <= span + source.Order - 2; leftCvCount--, i++)
                {
                    if (trimT != source.Knots[span + source.Order - 2 - i])
                        break;
                }
            }
            // The right piece starts at vertex span and keeps all the vertices after it.
            int rightCvCount = source.CvCount - span;
            if (leftCvCount < source.Order || rightCvCount < source.Order)
            {
                return false;
            }

            leftCurve = new PackedSurfaceCurve
            {
                Order = source.Order,
                CvCount = leftCvCount,
                CvSize = source.CvSize,
                OrthogonalCount = source.OrthogonalCount,
                PackedDimension = source.PackedDimension,
                Knots = new NurbsCurveKnotList(leftCvCount + source.Order - 2),
                ControlVertices = CreatePackedControlVertexStorage(leftCvCount, source.PackedDimension)
            };
            rightCurve = new PackedSurfaceCurve
            {
                Order = source.Order,
                CvCount = rightCvCount,
                CvSize = source.CvSize,
                OrthogonalCount = source.OrthogonalCount,
                PackedDimension = source.PackedDimension,
                Knots = new NurbsCurveKnotList(rightCvCount + source.Order - 2),
                ControlVertices = CreatePackedControlVertexStorage(rightCvCount, source.PackedDimension)
            };

            for (int i = 0; i < leftCvCount; i++)
            {
                Array.Copy(source.ControlVertices[i], leftCurve.ControlVertices[i], source.PackedDimension);
            }
            // The left piece takes the first cvCount+order-2 source knots, and the right piece
            // takes the same number starting at index span.
            for (int i = 0; i < PackedKnotCount(source.Order, leftCvCount); i++)
            {
                leftCurve.Knots.Add(source.Knots[i]);
            }

            for (int i = 0; i < rightCvCount; i++)
            {
                Array.Copy(source.ControlVertices[i + span], rightCurve.ControlVertices[i], source.PackedDimension);
            }
            for (int i = 0; i < PackedKnotCount(source.Order, rightCvCount); i++)
            {
                rightCurve.Knots.Add(source.Knots[i + span]);
            }

            // The left piece's last span is cut at trimT from the right side (side -1), so its
            // last vertex lands on the curve point at the cut.
            int leftSpanIndex = leftCurve.CvCount - leftCurve.Order;
            if (!EvaluatePackedNurbsDeBoorSegment(leftCurve, leftSpanIndex, -1, trimT))
            {
                leftCurve = null;
                rightCurve = null;
                return false;
            }

            // The left piece's last order-1 knots, from its domain end onward, become t.
            for (int i = leftCurve.CvCount - 1; i < PackedKnotCount(leftCurve.Order, leftCurve.CvCount); i++)
            {
                leftCurve.Knots[i] = t;
            }
            // The first span is then made clamped at its domain start, which does nothing when
            // that end is already clamped. ClampCurveEndKnots makes the leading knots equal to the
            // start.
            EvaluatePackedNurbsDeBoorSegment(leftCurve, 0, 1, leftCurve.Knots[leftCurve.Order - 2]);
            ClampCurveEndKnots(leftCurve.Knots, leftCurve.Order, leftCurve.CvCount);

            // The right piece mirrors the left: its first span is cut at trimT from the left side,
            // so its first vertex lands on the cut.
            if (!EvaluatePackedNurbsDeBoorSegment(rightCurve, 0, 1, trimT))
            {
                leftCurve = null;
                rightCurve = null;
                return false;
            }

            // The right piece's first order-1 knots, up to its domain start, become t.
            for (int i = 0; i <= rightCurve.Order - 2; i++)
            {
                rightCurve.Knots[i] = t;
            }
            EvaluatePackedNurbsDeBoorSegment(rightCurve, rightCurve.CvCount - rightCurve.Order, -1, rightCurve.Knots[rightCurve.CvCount - 1]);
            ClampCurveEndKnots(rightCurve.Knots, rightCurve.Order, rightCurve.CvCount);

            return true;
        }

        /// <summary>
        /// Cuts the surface at a parameter strictly inside the domain: direction 0 cuts at a u
        /// value and direction 1 at a v value. Both pieces end on the cut isocurve. It returns
        /// false for other directions, an invalid surface, a parameter on or outside the domain
        /// ends, or a failed curve split. Otherwise the result says whether both pieces validate,
        /// and the outputs stay assigned even when that check fails.
        /// </summary>
        public bool Split(int direction, double parameter, out NurbsSurface3d leftOrBottom, out NurbsSurface3d rightOrTop)
        {
            leftOrBottom = null;
            rightOrTop = null;
            if (direction < 0 || direction > 1 || !Validate())
            {
                return false;
            }

            double domainStart = direction == 0 ? DomainUStart : DomainVStart;
            double domainEnd = direction == 0 ? DomainUEnd : DomainVEnd;
            if (parameter <= domainStart || parameter >= domainEnd)
            {
                return false;
            }

            // All rows are split together through one packed curve, so both pieces keep a common
            // knot vector in the split direction.
            PackedSurfaceCurve sourceCurve = CreatePackedSurfaceCurve(direction);
            if (!SplitPackedSurfaceCurve(sourceCurve, parameter, out PackedSurfaceCurve leftCurve, out PackedSurfaceCurve rightCurve))
            {
                return false;
            }

            leftOrBottom = CreateSurfaceLike(direction, leftCurve.CvCount);
            rightOrTop = CreateSurfaceLike(direction, rightCurve.CvCount);
            ApplyPackedCurveToSurface(leftOrBottom, leftCurve, direction);
            ApplyPackedCurveToSurface(rightOrTop, rightCurve, direction);
            return leftOrBottom.Validate() && rightOrTop.Validate();
        }

        /// <summary>
        /// 获取边界曲线 - 对应rhino.js的boundaryCurves方法
        /// </summary>
        public NurbsCurve3d[] GetBoundaryCurves()
        {
            // Returns the four edges in order: v at its start (a U curve), u at its end (a V
            // curve), v at its end, then u at its start, going around the parameter rectangle.
            // Each curve runs in its own parameter direction.
            return new NurbsCurve3d[]
            {
                IsoCurve(0, DomainVStart),
                IsoCurve(1, DomainUEnd),
                IsoCurve(0, DomainVEnd),
                IsoCurve(1, DomainUStart)
            };
        }

        public void EvaluateWithDerivatives(double u, double v, Vector3[,] derivatives)
        {
            // Fills derivatives[k,l] with ∂^(k+l)S/∂u^k∂v^l up to a total order one less than the
            // larger array dimension, and leaves cells beyond that order unchanged. Example: a 2×2
            // array gives order 1, so [0,0], [1,0] and [0,1] are filled and [1,1] is not.
            int orderRequired = Math.Max(derivatives.GetLength(0), derivatives.GetLength(1)) - 1;
            Vector3[,] SKL = EvaluateSurfaceDerivatives(u, v, Math.Max(0, orderRequired));
            for (int k = 0; k < derivatives.GetLength(0); k++)
            {
                for (int l = 0; l < derivatives.GetLength(1); l++)
                {
                    if (k + l <= orderRequired)
                    {
                        derivatives[k, l] = SKL[k, l];
                    }
                }
            }
        }

        #endregion
    }
}
