using System;
using System.Collections.Generic;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// B-spline basis functions over a KnotVector (Cox–de Boor recursion).
    /// </summary>
    internal static class NurbsUtils
    {
        public static double cal_max(double a, double b)
        {
            return Math.Max(a, b);
        }

        /// <summary>
        /// The arrays of this port are managed, so there is nothing to free.
        /// </summary>
        public static void delete2DArrayD(double[,] array)
        {
        }

        /// <summary>
        /// Index of the knot span holding u (the last non-empty span for u at the end).
        /// </summary>
        public static int findSpan(KnotVector knots, int degree, double u)
        {
            int n = knots.length() - degree - 2;
            if (u >= knots[n + 1]) return n;
            if (u <= knots[degree]) return degree;
            int low = degree, high = n + 1;
            int mid = (low + high) / 2;
            while (u < knots[mid] || u >= knots[mid + 1])
            {
                if (u < knots[mid]) high = mid;
                else low = mid;
                mid = (low + high) / 2;
            }
            return mid;
        }

        /// <summary>
        /// The non-zero basis functions at u and their derivatives up to order n:
        /// ders[k, j] is the k-th derivative of N(span - degree + j). Returns the span.
        /// </summary>
        public static int dersBasisFunctions(KnotVector knots, int degree, double u, int n, double[,] ders)
        {
            int span = findSpan(knots, degree, u);
            LightNurbsUtils.BasisDerivatives(i => knots[i], span, u, degree, n, (k, j, v) => ders[k, j] = v);
            return span;
        }

        /// <summary>
        /// Value of the basis function N(i, degree) at u.
        /// </summary>
        public static double deBoor(KnotVector knots, int i, int degree, double u)
        {
            return Derivative(knots, i, degree, u, 0);
        }

        /// <summary>
        /// Second derivative of the basis function N(i, degree) at u.
        /// </summary>
        public static double deBoor2Der(KnotVector knots, int i, int degree, double u)
        {
            return Derivative(knots, i, degree, u, 2);
        }

        private static double Derivative(KnotVector knots, int i, int p, double u, int order)
        {
            if (order == 0) return Basis(knots, i, p, u);
            if (p == 0) return 0;
            double result = 0;
            double d1 = knots[i + p] - knots[i];
            double d2 = knots[i + p + 1] - knots[i + 1];
            if (d1 != 0) result += p / d1 * Derivative(knots, i, p - 1, u, order - 1);
            if (d2 != 0) result -= p / d2 * Derivative(knots, i + 1, p - 1, u, order - 1);
            return result;
        }

        private static double Basis(KnotVector knots, int i, int p, double u)
        {
            if (p == 0)
            {
                double a = knots[i], b = knots[i + 1];
                if (a <= u && u < b) return 1;
                // At the very end the last non-empty span is taken as closed.
                double last = knots[knots.length() - 1];
                return u == last && a < b && b == last ? 1 : 0;
            }
            double result = 0;
            double d1 = knots[i + p] - knots[i];
            double d2 = knots[i + p + 1] - knots[i + 1];
            if (d1 != 0) result += (u - knots[i]) / d1 * Basis(knots, i, p - 1, u);
            if (d2 != 0) result += (knots[i + p + 1] - u) / d2 * Basis(knots, i + 1, p - 1, u);
            return result;
        }
    }

    /// <summary>
    /// NURBS curve algorithms on views of knot, point and weight arrays: span search, basis
    /// derivatives, rational derivatives, knot insertion, splitting and clamping.
    /// </summary>
    internal static class LightNurbsUtils
    {
        /// <summary>
        /// Index of the knot span holding u; u within tol of either end gives the first or the
        /// last span. With bLeftSpan, u on an inner knot gives the span to its left.
        /// </summary>
        public static int findSpan(double u, int degree, ArrayView<double> knots, double tol, bool bLeftSpan)
        {
            int n = knots.size() - degree - 2;
            if (u >= knots[n + 1] - tol) return n;
            if (u <= knots[degree] + tol) return degree;
            int span = degree;
            for (int i = degree; i <= n; i++)
            {
                if (knots[i] <= u + (bLeftSpan ? -tol : tol)) span = i;
                else break;
            }
            // Skip empty spans so that knots[span] < knots[span + 1].
            while (span > degree && knots[span] >= knots[span + 1]) span--;
            return span;
        }

        /// <summary>
        /// The span holding u and how many knots equal u within tol.
        /// </summary>
        public static void findSpanMult(double u, int degree, ArrayView<double> knots, ref int span, ref int mult, double tol)
        {
            span = findSpan(u, degree, knots, tol, false);
            mult = 0;
            for (int i = 0; i < knots.size(); i++)
            {
                if (Math.Abs(knots[i] - u) <= tol) mult++;
            }
        }

        /// <summary>
        /// ders[k][j] = k-th derivative of N(span - degree + j) at u, for k up to nDeriv (orders
        /// above the degree stay zero).
        /// </summary>
        public static void calcBasisFuncsDeBoor(double u, int degree, int nDeriv, int span, ArrayView<double> knots, MatrixView<double> ders)
        {
            BasisDerivatives(i => knots[i], span, u, degree, nDeriv, (k, j, v) => ders[k][j] = v);
        }

        // The non-zero basis functions and their derivatives (The NURBS Book, A2.3).
        internal static void BasisDerivatives(Func<int, double> U, int span, double u, int p, int n, Action<int, int, double> write)
        {
            var ndu = new double[p + 1, p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            ndu[0, 0] = 1.0;
            for (int j = 1; j <= p; j++)
            {
                left[j] = u - U(span + 1 - j);
                right[j] = U(span + j) - u;
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    double temp = ndu[j, r] == 0 ? 0 : ndu[r, j - 1] / ndu[j, r];
                    ndu[r, j] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                ndu[j, j] = saved;
            }
            int top = Math.Min(n, p);
            var ders = new double[top + 1, p + 1];
            for (int j = 0; j <= p; j++) ders[0, j] = ndu[j, p];

            var a = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1;
                a[0, 0] = 1.0;
                for (int k = 1; k <= top; k++)
                {
                    double d = 0.0;
                    int rk = r - k, pk = p - k;
                    if (r >= k)
                    {
                        a[s2, 0] = ndu[pk + 1, rk] == 0 ? 0 : a[s1, 0] / ndu[pk + 1, rk];
                        d = a[s2, 0] * ndu[rk, pk];
                    }
                    int j1 = rk >= -1 ? 1 : -rk;
                    int j2 = (r - 1 <= pk) ? k - 1 : p - r;
                    for (int j = j1; j <= j2; j++)
                    {
                        a[s2, j] = ndu[pk + 1, rk + j] == 0 ? 0 : (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j];
                        d += a[s2, j] * ndu[rk + j, pk];
                    }
                    if (r <= pk)
                    {
                        a[s2, k] = ndu[pk + 1, r] == 0 ? 0 : -a[s1, k - 1] / ndu[pk + 1, r];
                        d += a[s2, k] * ndu[r, pk];
                    }
                    ders[k, r] = d;
                    (s1, s2) = (s2, s1);
                }
            }
            double factor = p;
            for (int k = 1; k <= top; k++)
            {
                for (int j = 0; j <= p; j++) ders[k, j] *= factor;
                factor *= p - k;
            }
            for (int k = 0; k <= top; k++)
            {
                for (int j = 0; j <= p; j++) write(k, j, ders[k, j]);
            }
        }

        /// <summary>
        /// Homogeneous sum of the span's control points with the basis values of one derivative
        /// order: oDerivatives[iDer] = Σ N·w·P and wDerivatives[iWDer] = Σ N·w (w = 1 without
        /// weights).
        /// </summary>
        public static void blendControlPointsCurve(int span, int degree, ArrayView<RegionPoint3D> points, ArrayView<double> weights,
            ArrayView<double> basis, ref ArrayView<RegionVector3D> oDerivatives, int iDer, ref ArrayView<double> wDerivatives, int iWDer)
        {
            double x = 0, y = 0, z = 0, w = 0;
            bool rational = !weights.isEmpty();
            for (int j = 0; j <= degree; j++)
            {
                int idx = span - degree + j;
                double wj = rational ? weights[idx] : 1.0;
                double b = basis[j] * wj;
                var p = points[idx];
                x += b * p.x;
                y += b * p.y;
                z += b * p.z;
                w += b;
            }
            oDerivatives[iDer] = new RegionVector3D(x, y, z);
            wDerivatives[iWDer] = w;
        }

        /// <summary>
        /// Turns homogeneous derivatives (A, w) into the derivatives of the rational curve, in
        /// place: C(k) = (A(k) − Σ binom(k,i)·w(i)·C(k−i)) / w(0).
        /// </summary>
        public static void projectHomogeneousDerivativesCurve(ArrayView<RegionVector3D> derivatives, ArrayView<double> wDerivatives)
        {
            int n = derivatives.size();
            for (int k = 0; k < n; k++)
            {
                var v = new RegionVector3D(derivatives[k]);
                double binom = 1;
                for (int i = 1; i <= k; i++)
                {
                    binom = binom * (k - i + 1) / i;
                    v = v - derivatives[k - i] * (binom * wDerivatives[i]);
                }
                derivatives[k] = v / wDerivatives[0];
            }
        }

        /// <summary>
        /// Splits at u by inserting it until it is a full (degree + 1) knot. cps holds the
        /// r + 1 control points the insertion changes (knots starts at the first of them); on
        /// return cps holds the prefix's new last points and oSuffixPoints[0..r] the suffix's new
        /// first points (weights likewise when given).
        /// </summary>
        public static void curveSplitEvalDeBoor(int order, int r, double u, ListWrapper<double> knots,
            ListWrapper<RegionPoint3D> cps, ListWrapper<double> weights, ListWrapper<RegionPoint3D> oSuffixPoints, ListWrapper<double> oSuffixWeights)
        {
            int p = order - 1;
            bool rational = weights != null;
            var R = new double[r + 1, 4];
            for (int i = 0; i <= r; i++)
            {
                double w = rational ? weights[i] : 1.0;
                R[i, 0] = cps[i].x * w;
                R[i, 1] = cps[i].y * w;
                R[i, 2] = cps[i].z * w;
                R[i, 3] = w;
            }

            var prefix = new double[r + 1, 4];
            var suffix = new double[r + 1, 4];
            for (int c = 0; c < 4; c++)
            {
                prefix[0, c] = R[0, c];
                suffix[r, c] = R[r, c];
            }
            for (int j = 1; j <= r; j++)
            {
                for (int i = 0; i <= r - j; i++)
                {
                    double denom = knots[i + p + 1] - knots[j + i];
                    double alpha = denom == 0 ? 0 : (u - knots[j + i]) / denom;
                    for (int c = 0; c < 4; c++) R[i, c] = alpha * R[i + 1, c] + (1 - alpha) * R[i, c];
                }
                for (int c = 0; c < 4; c++)
                {
                    prefix[j, c] = R[0, c];
                    suffix[r - j, c] = R[r - j, c];
                }
            }

            for (int i = 0; i <= r; i++)
            {
                cps[i] = FromHomogeneous(prefix, i);
                oSuffixPoints[i] = FromHomogeneous(suffix, i);
                if (rational)
                {
                    weights[i] = prefix[i, 3];
                    oSuffixWeights[i] = suffix[i, 3];
                }
            }
        }

        private static RegionPoint3D FromHomogeneous(double[,] h, int i)
        {
            double w = h[i, 3] == 0 ? 1 : h[i, 3];
            return new RegionPoint3D(h[i, 0] / w, h[i, 1] / w, h[i, 2] / w);
        }

        /// <summary>
        /// True when the first and the last degree + 1 knots are each equal within tol.
        /// </summary>
        public static bool isKnotsClamped(ArrayView<double> knots, int degree, double tol)
        {
            int m = knots.size();
            if (m < 2 * (degree + 1)) return false;
            for (int i = 1; i <= degree; i++)
            {
                if (Math.Abs(knots[i] - knots[0]) > tol) return false;
                if (Math.Abs(knots[m - 1 - i] - knots[m - 1]) > tol) return false;
            }
            return true;
        }

        /// <summary>
        /// Makes both ends clamped (degree + 1 equal knots) without changing the curve, by knot
        /// insertion at the ends of the domain and dropping what lies outside it.
        /// </summary>
        public static bool clampCurve3d(int degree, KnotVector knots, List<RegionPoint3D> points, List<double> weights)
        {
            int p = degree;
            var U = new List<double>();
            for (int i = 0; i < knots.length(); i++) U.Add(knots[i]);
            int nPoints = points.Count;
            if (U.Count != nPoints + p + 1) return false;
            bool rational = weights != null && weights.Count == nPoints;
            var Pw = new List<double[]>();
            for (int i = 0; i < nPoints; i++)
            {
                double w = rational ? weights[i] : 1.0;
                Pw.Add(new[] { points[i].x * w, points[i].y * w, points[i].z * w, w });
            }

            double a = U[p];
            while (Count(U, a) < p + 1) InsertKnot(p, U, Pw, a);
            int first = U.IndexOf(a);
            U.RemoveRange(0, first);
            Pw.RemoveRange(0, first);

            double b = U[U.Count - p - 1];
            while (Count(U, b) < p + 1) InsertKnot(p, U, Pw, b);
            int last = U.LastIndexOf(b);
            int drop = U.Count - 1 - last;
            U.RemoveRange(last + 1, drop);
            Pw.RemoveRange(Pw.Count - drop, drop);

            knots.CopyFrom(U);
            points.Clear();
            if (rational) weights.Clear();
            foreach (var h in Pw)
            {
                points.Add(new RegionPoint3D(h[0] / h[3], h[1] / h[3], h[2] / h[3]));
                if (rational) weights.Add(h[3]);
            }
            return true;
        }

        private static int Count(List<double> U, double v)
        {
            int c = 0;
            foreach (var k in U) if (k == v) c++;
            return c;
        }

        // Inserts u once (Boehm), in homogeneous coordinates.
        private static void InsertKnot(int p, List<double> U, List<double[]> Pw, double u)
        {
            int n = Pw.Count - 1;
            int k = p;
            for (int i = p; i <= n; i++)
            {
                if (U[i] <= u) k = i;
            }
            var Q = new List<double[]>();
            for (int i = 0; i <= n + 1; i++)
            {
                if (i <= k - p) Q.Add((double[])Pw[i].Clone());
                else if (i > k) Q.Add((double[])Pw[i - 1].Clone());
                else
                {
                    double denom = U[i + p] - U[i];
                    double alpha = denom == 0 ? 0 : (u - U[i]) / denom;
                    var q = new double[4];
                    for (int c = 0; c < 4; c++) q[c] = alpha * Pw[i][c] + (1 - alpha) * Pw[i - 1][c];
                    Q.Add(q);
                }
            }
            U.Insert(k + 1, u);
            Pw.Clear();
            Pw.AddRange(Q);
        }

        /// <summary>
        /// Where an inner knot is repeated more than degree times and the curve is continuous
        /// there (the two control points on either side coincide), one knot and one of the two
        /// points are removed; the curve is unchanged.
        /// </summary>
        public static void fixOverMultipleKnots(int degree, ref KnotVector knots, ref List<RegionPoint3D> points, ref List<double> weights,
            bool checkContinuous, NurbCurve3DImpl.KnotParameterization knotParameterization)
        {
            var U = new List<double>();
            for (int i = 0; i < knots.length(); i++) U.Add(knots[i]);
            bool changed = false;
            int idx = degree + 1;
            while (idx < U.Count - degree - 1)
            {
                int mult = 1;
                while (idx + mult < U.Count && U[idx + mult] == U[idx]) mult++;
                if (mult > degree && idx + mult < U.Count - degree - 1 && idx >= 1 && idx < points.Count)
                {
                    var before = points[idx - 1];
                    var after = points[idx];
                    if (before.distanceTo(after) <= knots.tolerance())
                    {
                        U.RemoveAt(idx);
                        points.RemoveAt(idx);
                        if (weights != null && weights.Count > idx) weights.RemoveAt(idx);
                        changed = true;
                        continue;
                    }
                }
                idx += mult;
            }
            if (changed) knots.CopyFrom(U);
        }
    }

    /// <summary>
    /// Linear systems of the spline code.
    /// </summary>
    internal static class LinearEqSys
    {
        /// <summary>
        /// Solves the tridiagonal system a·x = d (Thomas algorithm); false when a pivot is zero.
        /// a.at(column, row).
        /// </summary>
        public static bool solveThomas(TriDiagonalMatrix a, List<RegionPoint3D> d, List<RegionPoint3D> x)
        {
            int n = d.Count;
            var c = new double[n];
            var dx = new double[n];
            var dy = new double[n];
            var dz = new double[n];
            double b0 = a.at(0, 0);
            if (b0 == 0) return false;
            c[0] = n > 1 ? a.at(1, 0) / b0 : 0;
            dx[0] = d[0].x / b0;
            dy[0] = d[0].y / b0;
            dz[0] = d[0].z / b0;
            for (int i = 1; i < n; i++)
            {
                double ai = a.at(i - 1, i);
                double m = a.at(i, i) - ai * c[i - 1];
                if (m == 0) return false;
                c[i] = i < n - 1 ? a.at(i + 1, i) / m : 0;
                dx[i] = (d[i].x - ai * dx[i - 1]) / m;
                dy[i] = (d[i].y - ai * dy[i - 1]) / m;
                dz[i] = (d[i].z - ai * dz[i - 1]) / m;
            }
            for (int i = n - 2; i >= 0; i--)
            {
                dx[i] -= c[i] * dx[i + 1];
                dy[i] -= c[i] * dy[i + 1];
                dz[i] -= c[i] * dz[i + 1];
            }
            for (int i = 0; i < n; i++) x[i] = new RegionPoint3D(dx[i], dy[i], dz[i]);
            return true;
        }
    }
}
