/*
 * Approximates a parameter interval of a NURBS curve by a clamped cubic NURBS built from Bezier
 * spans. InterpSourceCurve_ToNurbs copies the curve's definition data once and evaluates a point
 * and a first derivative at any parameter. HermiteCurveInterpolator3d needs init first, then an
 * optional minimal sample count, then run, then createNurb3d. run fills m_params with sorted
 * breakpoints, and createNurb3d turns consecutive breakpoints into spans. Breakpoints come from
 * recursive halving, which compares the Hermite midpoint of a piece with the true curve point
 * against the source tolerance.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// Classes with no members; they serve only as type names and as the base class of
    /// InterpSourceCurve_ToNurbs.
    /// </summary>
    class SourceCurve2
    {
        public SourceCurve2()
        {
        }
    }

    class CommonAlloc
    {
        public CommonAlloc() 
        {
        }

    }

    /// <summary>
    /// Approximates a source curve by a clamped cubic NURBS: cubic Hermite pieces (end points and
    /// end derivatives of each piece) written as Bezier spans, each piece halved until its middle
    /// point is within the source tolerance.
    /// </summary>
    class HermiteCurveInterpolator3d
    {
        /// <summary>
        /// Once m_params holds this many values, every interval still pending is accepted without
        /// further splitting, which bounds the recursion.
        /// </summary>
        private const int MaxSpans = 1024;

        private InterpSourceCurve_ToNurbs m_source;
        private int m_minimalSamples = 1;
        private readonly List<double> m_params = new List<double>();

        public void init(InterpSourceCurve_ToNurbs source)
        {
            m_source = source;
            m_params.Clear();
        }

        public void setMinimalSamplesCount(int count)
        {
            // The number of equal starting intervals, clamped to at least 1 so that the division
            // in run never uses zero.
            m_minimalSamples = Math.Max(1, count);
        }

        public void run()
        {
            m_params.Clear();
            double a = m_source.StartParam, b = m_source.EndParam;
            var work = new List<double>();
            // Example: a=0, b=2 and 2 samples give 0, 1 and 2.
            for (int i = 0; i <= m_minimalSamples; i++) work.Add(a + (b - a) * i / m_minimalSamples);
            m_params.Add(work[0]);
            // Refine appends only right ends, so the first start is added by hand. Calling the
            // pieces left to right keeps m_params sorted.
            for (int i = 1; i < work.Count; i++) Refine(work[i - 1], work[i]);
        }

        private void Refine(double t0, double t1)
        {
            double tm = (t0 + t1) / 2;
            // The count test comes first, so once the cap is reached no more curve evaluations are
            // made.
            bool fine = m_params.Count >= MaxSpans ||
                        HermitePoint(t0, t1, 0.5).distanceTo(m_source.Point(tm)) <= m_source.Tolerance;
            if (fine)
            {
                m_params.Add(t1);
                return;
            }
            // The left half is refined before the right half, so the appended ends stay in
            // increasing order.
            Refine(t0, tm);
            Refine(tm, t1);
        }

        private RegionPoint3D HermitePoint(double t0, double t1, double s)
        {
            var p0 = m_source.Point(t0);
            var p1 = m_source.Point(t1);
            double h = t1 - t0;
            // The end derivatives are scaled by the piece length h so that the Hermite parameter s
            // runs over [0,1] instead of [t0,t1].
            var d0 = m_source.Derivative(t0) * h;
            var d1 = m_source.Derivative(t1) * h;
            // At s=0.5 the weights are h00=h01=0.5, h10=0.125 and h11=-0.125.
            double h00 = 2 * s * s * s - 3 * s * s + 1, h10 = s * s * s - 2 * s * s + s;
            double h01 = -2 * s * s * s + 3 * s * s, h11 = s * s * s - s * s;
            return p0 * h00 + d0 * h10 + (p1.asVector() * h01) + d1 * h11;
        }

        /// <summary>
        /// The result: degree 3, end knots four times, inner knots three times.
        /// </summary>
        public void createNurb3d(out NurbCurve3d curve)
        {
            var knots = new List<double>();
            var points = new List<RegionPoint3D>();
            for (int i = 0; i < 4; i++) knots.Add(m_params[0]);
            points.Add(m_source.Point(m_params[0]));
            // A Hermite piece becomes a Bezier span with inner control points P0+D0·h/3 and
            // P1−D1·h/3. Each span adds three control points and three copies of its end knot.
            // Example: params [0,1] give knots [0,0,0,0,1,1,1,1] and 4 points.
            for (int i = 1; i < m_params.Count; i++)
            {
                double t0 = m_params[i - 1], t1 = m_params[i];
                double h = t1 - t0;
                var p0 = m_source.Point(t0);
                var p1 = m_source.Point(t1);
                points.Add(p0 + m_source.Derivative(t0) * (h / 3));
                points.Add(p1 - m_source.Derivative(t1) * (h / 3));
                points.Add(p1);
                for (int k = 0; k < 3; k++) knots.Add(t1);
            }
            // This gives the last knot four copies, which matches points plus degree plus one.
            knots.Add(m_params[m_params.Count - 1]);
            // The empty weight list makes the result non-rational.
            curve = new NurbCurve3d(3, new KnotVector(knots), points, new List<double>());
        }
    }

    /// <summary>
    /// A NURBS curve over a parameter interval, giving points and first derivatives to the
    /// interpolator.
    /// </summary>
    class InterpSourceCurve_ToNurbs : SourceCurve2
    {
        private readonly int m_degree;
        private readonly KnotVector m_knots = new KnotVector();
        private readonly List<RegionPoint3D> m_points = new List<RegionPoint3D>();
        private readonly List<double> m_weights = new List<double>();

        public double StartParam { get; }
        public double EndParam { get; }
        public double Tolerance { get; }

        public InterpSourceCurve_ToNurbs(NurbCurve3d curve, RegionInterval interval, double tolerance)
        {
            int degree = 0;
            bool rational = false, periodic = false;
            var knots = m_knots;
            var points = m_points;
            var weights = m_weights;
            // getDefinitionData fills the lists through ref, and the filled lists then become the
            // fields.
            curve.getDefinitionData(ref degree, ref rational, ref periodic, ref knots, ref points, ref weights);
            m_degree = degree;
            m_knots = knots;
            m_points = points;
            // Weights are kept only for rational curves. An empty list makes Evaluate use weight
            // 1.
            m_weights = rational ? weights : new List<double>();
            StartParam = interval.lowerBound();
            EndParam = interval.upperBound();
            Tolerance = tolerance;
        }

        public RegionPoint3D Point(double t)
        {
            Evaluate(t, out var point, out _);
            return point;
        }

        public RegionVector3D Derivative(double t)
        {
            Evaluate(t, out _, out var derivative);
            return derivative;
        }

        private void Evaluate(double t, out RegionPoint3D point, out RegionVector3D derivative)
        {
            int p = m_degree;
            var ders = new double[2, p + 1];
            // Row 0 is used as the basis values and row 1 as their first derivatives, for control
            // points span−p through span.
            int span = NurbsUtils.dersBasisFunctions(m_knots, p, t, 1, ders);
            double[] A = new double[3], dA = new double[3];
            double w = 0, dw = 0;
            for (int j = 0; j <= p; j++)
            {
                int idx = span - p + j;
                double wj = m_weights.Count > 0 ? m_weights[idx] : 1.0;
                var pt = m_points[idx];
                double[] c = { pt.x, pt.y, pt.z };
                for (int k = 0; k < 3; k++)
                {
                    A[k] += ders[0, j] * wj * c[k];
                    dA[k] += ders[1, j] * wj * c[k];
                }
                w += ders[0, j] * wj;
                dw += ders[1, j] * wj;
            }
            // Quotient rule: C = A/w and C' = (A' − w'·C)/w. A weight sum of zero would divide by
            // zero.
            point = new RegionPoint3D(A[0] / w, A[1] / w, A[2] / w);
            derivative = new RegionVector3D((dA[0] - dw * point.x) / w, (dA[1] - dw * point.y) / w, (dA[2] - dw * point.z) / w);
        }
    }
}
