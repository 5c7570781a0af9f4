// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Geometry (not the real library):
// parametric 3D curves (lines, segments, circular arcs, NURBS), intervals and curve/curve intersection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Entity3d : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
        public virtual Entity3d TransformBy(Matrix3d m) => throw new NotSupportedException("TransformBy of " + GetType().Name + " is not in the stand-in.");
        public virtual object Clone() => MemberwiseClone();
    }

    public abstract class Entity2d : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    public class Interval : IDisposable
    {
        public Interval() : this(0, 0, Geometry.Tolerance.Global.EqualPoint) { }
        public Interval(double lower, double upper, double tolerance)
        {
            LowerBound = lower;
            UpperBound = upper;
            Tolerance = tolerance;
        }

        public double LowerBound { get; }
        public double UpperBound { get; }
        public double Tolerance { get; }
        public double Length => UpperBound - LowerBound;
        public bool Contains(double value) => value >= LowerBound - Tolerance && value <= UpperBound + Tolerance;
        public void Dispose() { }
    }

    public abstract class Curve3d : Entity3d
    {
        public abstract Interval GetInterval();
        public abstract Point3d EvaluatePoint(double parameter);

        public virtual Point3d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public virtual Point3d EndPoint => EvaluatePoint(GetInterval().UpperBound);
        public virtual bool IsClosed() => StartPoint.IsEqualTo(EndPoint);

        /// <summary>Curve between two parameters of this one.</summary>
        internal abstract Curve3d Between(double from, double to);

        /// <summary>Points at which the chord stays within <paramref name="approxEps"/> of the curve.</summary>
        internal virtual Point3d[] SamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            const int steps = 64;
            var points = new Point3d[steps + 1];
            for (int i = 0; i <= steps; i++) points[i] = EvaluatePoint(fromParameter + (toParameter - fromParameter) * i / steps);
            return points;
        }

        /// <summary>Points along the curve whose chords stay within <paramref name="approxEps"/> of it.</summary>
        public PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps) =>
            SamplePoints(fromParameter, toParameter, approxEps).Select(p => new PointOnCurve3d(this, ClosestParameter(p))).ToArray();

        internal Point3d[] SamplePoints(int numSample)
        {
            var iv = GetInterval();
            var n = Math.Max(2, numSample);
            var points = new Point3d[n];
            for (int i = 0; i < n; i++) points[i] = EvaluatePoint(iv.LowerBound + iv.Length * i / (n - 1));
            return points;
        }

        public Curve3d[] GetSplitCurves(double parameter)
        {
            var iv = GetInterval();
            if (parameter <= iv.LowerBound || parameter >= iv.UpperBound) return new[] { (Curve3d)Clone(), null };
            return new[] { Between(iv.LowerBound, parameter), Between(parameter, iv.UpperBound) };
        }

        public bool IsLinear(ref Line3d line)
        {
            if (this is LinearEntity3d linear)
            {
                line = new Line3d(linear.PointOnLine, linear.Direction);
                return true;
            }
            var samples = SamplePoints(16);
            var start = samples[0];
            var dir = samples[samples.Length - 1] - start;
            if (dir.IsZeroLength()) return false;
            var u = dir.GetNormal();
            foreach (var p in samples)
            {
                var v = p - start;
                if ((v - u * v.DotProduct(u)).Length > Tolerance.Global.EqualPoint) return false;
            }
            line = new Line3d(start, u);
            return true;
        }

        public PointOnCurve3d GetClosestPointTo(Point3d point)
        {
            var t = ClosestParameter(point);
            return new PointOnCurve3d(this, t);
        }

        public virtual double GetLength(double fromParameter, double toParameter, double tolerance)
        {
            var pts = SamplePoints(fromParameter, toParameter, tolerance);
            double l = 0;
            for (int i = 1; i < pts.Length; i++) l += pts[i].DistanceTo(pts[i - 1]);
            return l;
        }

        /// <summary>Numeric search for the closest parameter: sampling, then golden-section refinement.</summary>
        internal virtual double ClosestParameter(Point3d point)
        {
            var iv = GetInterval();
            const int n = 256;
            double best = iv.LowerBound, bestD = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                var t = iv.LowerBound + iv.Length * i / n;
                var d = EvaluatePoint(t).DistanceTo(point);
                if (d < bestD) { bestD = d; best = t; }
            }
            double a = Math.Max(iv.LowerBound, best - iv.Length / n), b = Math.Min(iv.UpperBound, best + iv.Length / n);
            for (int k = 0; k < 80; k++)
            {
                double m1 = a + (b - a) * 0.382, m2 = a + (b - a) * 0.618;
                if (EvaluatePoint(m1).DistanceTo(point) < EvaluatePoint(m2).DistanceTo(point)) b = m2; else a = m1;
            }
            return (a + b) / 2;
        }
    }

    public sealed class PointOnCurve3d : Entity3d
    {
        public PointOnCurve3d(Curve3d curve, double parameter)
        {
            Curve = curve;
            Parameter = parameter;
        }

        public Curve3d Curve { get; }
        public double Parameter { get; }
        public Point3d Point => Curve.EvaluatePoint(Parameter);
        public Point3d GetPoint() => Point;
        public double GetParameter() => Parameter;
    }

    public abstract class LinearEntity3d : Curve3d
    {
        protected LinearEntity3d(Point3d point, Vector3d direction)
        {
            PointOnLine = point;
            Direction = direction;
        }

        public Point3d PointOnLine { get; protected set; }
        /// <summary>Not normalised: for a segment it runs from start to end.</summary>
        public Vector3d Direction { get; protected set; }

        public bool IsColinearTo(LinearEntity3d other, Tolerance tol)
        {
            if (!Direction.IsParallelTo(other.Direction, tol)) return false;
            var v = other.PointOnLine - PointOnLine;
            var u = Direction.GetNormal();
            return (v - u * v.DotProduct(u)).Length <= tol.EqualPoint;
        }

        public bool IsParallelTo(LinearEntity3d other) => Direction.IsParallelTo(other.Direction);

        internal override double ClosestParameter(Point3d point)
        {
            var iv = GetInterval();
            var l2 = Direction.LengthSqrd;
            var t = l2 == 0 ? 0 : (point - PointOnLine).DotProduct(Direction) / l2;
            return Math.Max(iv.LowerBound, Math.Min(iv.UpperBound, t));
        }

        public override Point3d EvaluatePoint(double parameter) => PointOnLine + Direction * parameter;

        internal override Point3d[] SamplePoints(double fromParameter, double toParameter, double approxEps) =>
            new[] { EvaluatePoint(fromParameter), EvaluatePoint(toParameter) };

        public override double GetLength(double fromParameter, double toParameter, double tolerance) =>
            Math.Abs(toParameter - fromParameter) * Direction.Length;

        public override Entity3d TransformBy(Matrix3d m)
        {
            var end = (PointOnLine + Direction).TransformBy(m);
            PointOnLine = PointOnLine.TransformBy(m);
            Direction = end - PointOnLine;
            return this;
        }
    }

    /// <summary>An unbounded line; parameter t gives PointOnLine + t * Direction.</summary>
    public class Line3d : LinearEntity3d
    {
        public Line3d() : base(Point3d.Origin, Vector3d.XAxis) { }
        public Line3d(Point3d point, Vector3d direction) : base(point, direction) { }
        public Line3d(Point3d point1, Point3d point2) : base(point1, point2 - point1) { }

        public override Interval GetInterval() => new Interval(-1e100, 1e100, Tolerance.Global.EqualPoint);
        internal override Curve3d Between(double from, double to) => new LineSegment3d(EvaluatePoint(from), EvaluatePoint(to));
    }

    /// <summary>A bounded segment; parameter runs 0..1 from start to end.</summary>
    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d() : base(Point3d.Origin, Vector3d.XAxis) { }
        public LineSegment3d(Point3d start, Point3d end) : base(start, end - start) { }

        public override Interval GetInterval() => new Interval(0, 1, Tolerance.Global.EqualPoint);
        public override Point3d StartPoint => PointOnLine;
        public override Point3d EndPoint => PointOnLine + Direction;
        public double Length => Direction.Length;
        public Point3d MidPoint => PointOnLine + Direction * 0.5;
        internal override Curve3d Between(double from, double to) => new LineSegment3d(EvaluatePoint(from), EvaluatePoint(to));
    }

    /// <summary>A circular arc about Center in the plane of Normal, from StartAngle to EndAngle counterclockwise,
    /// angles measured from ReferenceVector. The parameter is the angle.</summary>
    public class CircularArc3d : Curve3d
    {
        public CircularArc3d() : this(Point3d.Origin, Vector3d.ZAxis, 1) { }

        public CircularArc3d(Point3d center, Vector3d normal, double radius)
            : this(center, normal, normal.GetPerpendicularVector(), radius, 0, 2 * Math.PI) { }

        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Normal = normal.GetNormal();
            ReferenceVector = referenceVector.GetNormal();
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        /// <summary>The arc through three points.</summary>
        public CircularArc3d(Point3d start, Point3d middle, Point3d end)
        {
            var a = middle - start; var b = end - start;
            var n = a.CrossProduct(b);
            if (n.IsZeroLength()) throw new ArgumentException("The three points are collinear.");
            var c = start + (b.CrossProduct(n) * a.LengthSqrd + n.CrossProduct(a) * b.LengthSqrd) / (2 * n.LengthSqrd);
            Center = c;
            Normal = n.GetNormal();
            Radius = c.DistanceTo(start);
            ReferenceVector = (start - c).GetNormal();
            StartAngle = 0;
            EndAngle = AngleOf(end);
        }

        public Point3d Center { get; private set; }
        public Vector3d Normal { get; private set; }
        public Vector3d ReferenceVector { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }

        Vector3d YRef => Normal.CrossProduct(ReferenceVector);

        public override Interval GetInterval() => new Interval(StartAngle, EndAngle, Tolerance.Global.EqualVector);

        public override Point3d EvaluatePoint(double angle) =>
            Center + ReferenceVector * (Radius * Math.Cos(angle)) + YRef * (Radius * Math.Sin(angle));

        internal double AngleOf(Point3d point)
        {
            var v = point - Center;
            var a = Math.Atan2(v.DotProduct(YRef), v.DotProduct(ReferenceVector));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        internal bool ContainsAngle(double angle, double tol)
        {
            var sweep = EndAngle - StartAngle;
            if (sweep >= 2 * Math.PI - tol) return true;
            var d = angle - StartAngle;
            d %= 2 * Math.PI;
            if (d < 0) d += 2 * Math.PI;
            return d <= sweep + tol || d >= 2 * Math.PI - tol;
        }

        internal override Point3d[] SamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            var sweep = Math.Abs(toParameter - fromParameter);
            int n = 8;
            if (approxEps > 0 && approxEps < Radius)
            {
                var step = 2 * Math.Acos(1 - approxEps / Radius);
                n = Math.Max(1, (int)Math.Ceiling(sweep / step));
            }
            n = Math.Min(n, 4096);
            var points = new Point3d[n + 1];
            for (int i = 0; i <= n; i++) points[i] = EvaluatePoint(fromParameter + (toParameter - fromParameter) * i / n);
            return points;
        }

        public override double GetLength(double fromParameter, double toParameter, double tolerance) =>
            Math.Abs(toParameter - fromParameter) * Radius;

        internal override double ClosestParameter(Point3d point)
        {
            var a = AngleOf(point);
            while (a < StartAngle) a += 2 * Math.PI;
            if (a <= EndAngle) return a;
            return EvaluatePoint(StartAngle).DistanceTo(point) <= EvaluatePoint(EndAngle).DistanceTo(point) ? StartAngle : EndAngle;
        }

        internal override Curve3d Between(double from, double to) =>
            new CircularArc3d(Center, Normal, ReferenceVector, Radius, from, to);

        public override Entity3d TransformBy(Matrix3d m)
        {
            // A reflection reverses the turning sense, so the normal flips to keep the arc counterclockwise.
            var sweep = EndAngle - StartAngle;
            var s = EvaluatePoint(StartAngle).TransformBy(m);
            var c = Center.TransformBy(m);
            var n = Normal.TransformBy(m).GetNormal();
            if (m.GetDeterminant() < 0) n = -n;
            Radius = s.DistanceTo(c);
            Center = c;
            Normal = n;
            ReferenceVector = (s - c).GetNormal();
            StartAngle = 0;
            EndAngle = sweep;
            return this;
        }
    }

    public class NurbCurve3dData
    {
        public NurbCurve3dData(int degree, bool rational, bool periodic, KnotCollection knots, Point3dCollection controlPoints, DoubleCollection weights)
        {
            Degree = degree;
            Rational = rational;
            Periodic = periodic;
            Knots = knots;
            ControlPoints = controlPoints;
            Weights = weights;
        }

        public int Degree { get; }
        public bool Rational { get; }
        public bool Periodic { get; }
        public KnotCollection Knots { get; }
        public Point3dCollection ControlPoints { get; }
        public DoubleCollection Weights { get; }
    }

    /// <summary>A NURBS curve evaluated with de Boor's algorithm (rational when weights are given).</summary>
    public class NurbCurve3d : Curve3d
    {
        readonly int _degree;
        readonly double[] _knots;
        readonly Point3d[] _points;
        readonly double[] _weights;

        public NurbCurve3d(int degree, KnotCollection knots, Point3dCollection controlPoints, DoubleCollection weights, bool isPeriodic)
        {
            _degree = degree;
            _knots = knots.Cast<double>().ToArray();
            _points = controlPoints.Cast<Point3d>().ToArray();
            _weights = weights != null && weights.Count == _points.Length ? weights.Cast<double>().ToArray() : null;
        }

        public NurbCurve3d(int degree, KnotCollection knots, Point3dCollection controlPoints, bool isPeriodic)
            : this(degree, knots, controlPoints, null, isPeriodic) { }

        /// <summary>A clamped open curve through the control points, uniform knots.</summary>
        public NurbCurve3d(Point3dCollection fitPoints, int degree)
        {
            _points = fitPoints.Cast<Point3d>().ToArray();
            _degree = Math.Min(degree, _points.Length - 1);
            _knots = ClampedKnots(_points.Length, _degree);
        }

        static double[] ClampedKnots(int count, int degree)
        {
            var knots = new double[count + degree + 1];
            int inner = count - degree;
            for (int i = 0; i < knots.Length; i++)
                knots[i] = i <= degree ? 0 : i >= count ? 1 : (double)(i - degree) / inner;
            return knots;
        }

        public int Degree => _degree;
        public int NumberOfControlPoints => _points.Length;
        public int NumberOfKnots => _knots.Length;
        public bool IsRational => _weights != null;
        public Point3d ControlPointAt(int index) => _points[index];
        public double KnotAt(int index) => _knots[index];
        public double GetWeightAt(int index) => _weights == null ? 1 : _weights[index];

        public NurbCurve3dData DefinitionData
        {
            get
            {
                var knots = new KnotCollection();
                foreach (var k in _knots) knots.Add(k);
                return new NurbCurve3dData(_degree, _weights != null, false, knots, new Point3dCollection(_points),
                    _weights == null ? new DoubleCollection() : new DoubleCollection(_weights));
            }
        }

        public override Interval GetInterval() =>
            new Interval(_knots[_degree], _knots[_knots.Length - _degree - 1], Tolerance.Global.EqualVector);

        public override Point3d EvaluatePoint(double u)
        {
            int p = _degree, n = _points.Length - 1;
            var iv = GetInterval();
            u = Math.Max(iv.LowerBound, Math.Min(iv.UpperBound, u));
            int k = p;
            while (k < n && _knots[k + 1] <= u) k++;
            var d = new double[p + 1][];
            for (int j = 0; j <= p; j++)
            {
                var pt = _points[j + k - p];
                var w = _weights == null ? 1 : _weights[j + k - p];
                d[j] = new[] { pt.X * w, pt.Y * w, pt.Z * w, w };
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    var den = _knots[j + 1 + k - r] - _knots[j + k - p];
                    var a = den == 0 ? 0 : (u - _knots[j + k - p]) / den;
                    for (int c = 0; c < 4; c++) d[j][c] = (1 - a) * d[j - 1][c] + a * d[j][c];
                }
            var res = d[p];
            return new Point3d(res[0] / res[3], res[1] / res[3], res[2] / res[3]);
        }

        internal override Curve3d Between(double from, double to)
        {
            var samples = SamplePoints(from, to, 0);
            return new NurbCurve3d(new Point3dCollection(samples), 1);
        }

        public override Entity3d TransformBy(Matrix3d m)
        {
            for (int i = 0; i < _points.Length; i++) _points[i] = _points[i].TransformBy(m);
            return this;
        }
    }

    public class KnotCollection : DoubleCollection
    {
        public KnotCollection() { }
        public double Tolerance { get; set; } = Geometry.Tolerance.Global.EqualPoint;
    }

    /// <summary>Intersections of two 3D curves projected along a direction (lines, segments and arcs exactly;
    /// other curves through their sample polylines).</summary>
    public class CurveCurveIntersector3d : Entity3d
    {
        readonly List<Point3d> _points = new List<Point3d>();
        int _overlaps;

        public CurveCurveIntersector3d(Curve3d curve1, Curve3d curve2, Vector3d planeNormal)
            : this(curve1, curve2, planeNormal, Tolerance.Global) { }

        public CurveCurveIntersector3d(Curve3d curve1, Curve3d curve2, Vector3d planeNormal, Tolerance tolerance)
        {
            Curve1 = curve1;
            Curve2 = curve2;
            var result = CurveIntersection.Intersect(curve1, curve2, tolerance);
            _points.AddRange(result.Points);
            _overlaps = result.Overlaps;
        }

        public Curve3d Curve1 { get; }
        public Curve3d Curve2 { get; }
        public int NumberOfIntersectionPoints => _points.Count;
        public Point3d GetIntersectionPoint(int index) => _points[index];
        public int OverlapCount() => _overlaps;
    }

    /// <summary>Shared intersection maths used by the geometry and database curve types.</summary>
    internal static class CurveIntersection
    {
        internal struct Result
        {
            public List<Point3d> Points;
            public int Overlaps;
        }

        internal static Result Intersect(Curve3d a, Curve3d b, Tolerance tol)
        {
            var r = new Result { Points = new List<Point3d>() };
            if (a is LinearEntity3d la && b is LinearEntity3d lb) LineLine(la, lb, tol, ref r);
            else if (a is LinearEntity3d l1 && b is CircularArc3d c1) LineArc(l1, c1, tol, ref r);
            else if (a is CircularArc3d c2 && b is LinearEntity3d l2) LineArc(l2, c2, tol, ref r);
            else if (a is CircularArc3d ca && b is CircularArc3d cb) ArcArc(ca, cb, tol, ref r);
            else Sampled(a, b, tol, ref r);
            return r;
        }

        static void Add(ref Result r, Point3d p, Tolerance tol)
        {
            foreach (var q in r.Points) if (q.IsEqualTo(p, tol)) return;
            r.Points.Add(p);
        }

        static void LineLine(LinearEntity3d a, LinearEntity3d b, Tolerance tol, ref Result r)
        {
            var ia = a.GetInterval(); var ib = b.GetInterval();
            if (a.Direction.IsParallelTo(b.Direction, tol))
            {
                if (!a.IsColinearTo(b, tol)) return;
                // Collinear: overlap when the parameter ranges meet in more than a point.
                double t0 = a.ClosestParameterUnbounded(b.EvaluatePoint(Clamp(ib.LowerBound)));
                double t1 = a.ClosestParameterUnbounded(b.EvaluatePoint(Clamp(ib.UpperBound)));
                double lo = Math.Max(Math.Min(t0, t1), ia.LowerBound), hi = Math.Min(Math.Max(t0, t1), ia.UpperBound);
                var len = a.Direction.Length;
                if ((hi - lo) * len > tol.EqualPoint) r.Overlaps++;
                else if (hi >= lo - tol.EqualPoint / Math.Max(len, 1e-300)) Add(ref r, a.EvaluatePoint(lo), tol);
                return;
            }
            var d1 = a.Direction; var d2 = b.Direction; var w = a.PointOnLine - b.PointOnLine;
            double aa = d1.DotProduct(d1), bb = d1.DotProduct(d2), cc = d2.DotProduct(d2), dd = d1.DotProduct(w), ee = d2.DotProduct(w);
            var den = aa * cc - bb * bb;
            var s = (bb * ee - cc * dd) / den;
            var t = (aa * ee - bb * dd) / den;
            var p = a.EvaluatePoint(s); var q = b.EvaluatePoint(t);
            if (p.DistanceTo(q) > tol.EqualPoint) return;
            if (!WithinSegment(a, s, tol) || !WithinSegment(b, t, tol)) return;
            Add(ref r, p, tol);
        }

        static double Clamp(double v) => Math.Max(-1e12, Math.Min(1e12, v));

        static bool WithinSegment(LinearEntity3d l, double t, Tolerance tol)
        {
            var iv = l.GetInterval();
            var slack = tol.EqualPoint / Math.Max(l.Direction.Length, 1e-300);
            return t >= iv.LowerBound - slack && t <= iv.UpperBound + slack;
        }

        static void LineArc(LinearEntity3d l, CircularArc3d c, Tolerance tol, ref Result r)
        {
            // Intersect the line with the arc's plane circle.
            var n = c.Normal;
            var dn = l.Direction.DotProduct(n);
            var candidates = new List<double>();
            if (Math.Abs(dn) > tol.EqualVector * l.Direction.Length)
            {
                var t = (c.Center - l.PointOnLine).DotProduct(n) / dn;
                candidates.Add(t);
            }
            else
            {
                if (Math.Abs((l.PointOnLine - c.Center).DotProduct(n)) > tol.EqualPoint) return;
                var d = l.Direction; var f = l.PointOnLine - c.Center;
                double A = d.DotProduct(d), B = 2 * f.DotProduct(d), C = f.DotProduct(f) - c.Radius * c.Radius;
                var disc = B * B - 4 * A * C;
                var tangentSlack = 2 * c.Radius * tol.EqualPoint * A * 4;
                if (disc < -tangentSlack) return;
                if (disc < 0) disc = 0;
                var sq = Math.Sqrt(disc);
                candidates.Add((-B - sq) / (2 * A));
                if (sq > 0) candidates.Add((-B + sq) / (2 * A));
            }
            foreach (var t in candidates)
            {
                if (!WithinSegment(l, t, tol)) continue;
                var p = l.EvaluatePoint(t);
                if (Math.Abs(p.DistanceTo(c.Center) - c.Radius) > tol.EqualPoint * 10) continue;
                if (!c.ContainsAngle(c.AngleOf(p), tol.EqualPoint / Math.Max(c.Radius, 1e-300))) continue;
                Add(ref r, p, tol);
            }
        }

        static void ArcArc(CircularArc3d a, CircularArc3d b, Tolerance tol, ref Result r)
        {
            if (!a.Normal.IsParallelTo(b.Normal, tol) || Math.Abs((b.Center - a.Center).DotProduct(a.Normal)) > tol.EqualPoint)
            {
                Sampled(a, b, tol, ref r);
                return;
            }
            var dvec = b.Center - a.Center;
            var d = dvec.Length;
            if (d <= tol.EqualPoint && Math.Abs(a.Radius - b.Radius) <= tol.EqualPoint)
            {
                // Same circle: overlap when the angle ranges share more than a point.
                var bs = b.EvaluatePoint(b.StartAngle); var be = b.EvaluatePoint(b.EndAngle);
                var angTol = tol.EqualPoint / Math.Max(a.Radius, 1e-300);
                var mid = b.EvaluatePoint((b.StartAngle + b.EndAngle) / 2);
                var amid = a.EvaluatePoint((a.StartAngle + a.EndAngle) / 2);
                if (a.ContainsAngle(a.AngleOf(mid), angTol) || b.ContainsAngle(b.AngleOf(amid), angTol) ||
                    a.ContainsAngle(a.AngleOf(bs), -angTol) || a.ContainsAngle(a.AngleOf(be), -angTol))
                    r.Overlaps++;
                else
                {
                    foreach (var p in new[] { bs, be })
                        if (a.ContainsAngle(a.AngleOf(p), angTol)) Add(ref r, p, tol);
                }
                return;
            }
            if (d > a.Radius + b.Radius + tol.EqualPoint || d < Math.Abs(a.Radius - b.Radius) - tol.EqualPoint || d == 0) return;
            var x = (d * d + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * d);
            var h2 = a.Radius * a.Radius - x * x;
            var h = h2 > 0 ? Math.Sqrt(h2) : 0;
            var u = dvec / d;
            var v = a.Normal.CrossProduct(u).GetNormal();
            var basePt = a.Center + u * x;
            foreach (var p in h <= tol.EqualPoint ? new[] { basePt } : new[] { basePt + v * h, basePt - v * h })
            {
                if (!a.ContainsAngle(a.AngleOf(p), tol.EqualPoint / a.Radius)) continue;
                if (!b.ContainsAngle(b.AngleOf(p), tol.EqualPoint / b.Radius)) continue;
                Add(ref r, p, tol);
            }
        }

        static void Sampled(Curve3d a, Curve3d b, Tolerance tol, ref Result r)
        {
            var pa = a.SamplePoints(a.GetInterval().LowerBound, a.GetInterval().UpperBound, 1e-4);
            var pb = b.SamplePoints(b.GetInterval().LowerBound, b.GetInterval().UpperBound, 1e-4);
            for (int i = 1; i < pa.Length; i++)
                for (int j = 1; j < pb.Length; j++)
                {
                    var sa = new LineSegment3d(pa[i - 1], pa[i]);
                    var sb = new LineSegment3d(pb[j - 1], pb[j]);
                    if (sa.Direction.IsZeroLength() || sb.Direction.IsZeroLength()) continue;
                    var part = new Result { Points = new List<Point3d>() };
                    LineLine(sa, sb, tol, ref part);
                    if (part.Overlaps > 0 && r.Overlaps == 0) r.Overlaps = 1;
                    foreach (var p in part.Points) Add(ref r, p, tol);
                }
        }
    }

    internal static class LinearExtensions
    {
        internal static double ClosestParameterUnbounded(this LinearEntity3d l, Point3d p)
        {
            var l2 = l.Direction.LengthSqrd;
            return l2 == 0 ? 0 : (p - l.PointOnLine).DotProduct(l.Direction) / l2;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Curves joined end to end; the parameter runs 0..n over the n curves.</summary>
    public class CompositeCurve3d : Curve3d
    {
        readonly Curve3d[] _curves;

        public CompositeCurve3d(Curve3d[] curves) { _curves = curves; }

        public Curve3d[] GetCurves() => (Curve3d[])_curves.Clone();

        public override Interval GetInterval() => new Interval(0, _curves.Length, Tolerance.Global.EqualVector);

        (Curve3d curve, double local) Locate(double t)
        {
            int i = Math.Max(0, Math.Min(_curves.Length - 1, (int)Math.Floor(t)));
            var iv = _curves[i].GetInterval();
            return (_curves[i], iv.LowerBound + (t - i) * iv.Length);
        }

        public override Point3d EvaluatePoint(double parameter)
        {
            var (c, local) = Locate(parameter);
            return c.EvaluatePoint(local);
        }

        internal override Point3d[] SamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            var points = new System.Collections.Generic.List<Point3d>();
            for (int i = 0; i < _curves.Length; i++)
            {
                double a = Math.Max(fromParameter, i), b = Math.Min(toParameter, i + 1);
                if (b < a) continue;
                var iv = _curves[i].GetInterval();
                var s = _curves[i].SamplePoints(iv.LowerBound + (a - i) * iv.Length, iv.LowerBound + (b - i) * iv.Length, approxEps);
                foreach (var p in s) if (points.Count == 0 || !points[points.Count - 1].IsEqualTo(p)) points.Add(p);
            }
            return points.ToArray();
        }

        public override double GetLength(double fromParameter, double toParameter, double tolerance)
        {
            double l = 0;
            for (int i = 0; i < _curves.Length; i++)
            {
                double a = Math.Max(fromParameter, i), b = Math.Min(toParameter, i + 1);
                if (b <= a) continue;
                var iv = _curves[i].GetInterval();
                l += _curves[i].GetLength(iv.LowerBound + (a - i) * iv.Length, iv.LowerBound + (b - i) * iv.Length, tolerance);
            }
            return l;
        }

        internal override Curve3d Between(double from, double to) => new NurbCurve3d(new Point3dCollection(SamplePoints(from, to, 1e-6)), 1);

        public override Entity3d TransformBy(Matrix3d m)
        {
            foreach (var c in _curves) c.TransformBy(m);
            return this;
        }

        public override object Clone() => new CompositeCurve3d(_curves.Select(c => (Curve3d)c.Clone()).ToArray());
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>An elliptical arc: center + major·cos t + minor·sin t.</summary>
    public class EllipticalArc3d : Curve3d
    {
        public EllipticalArc3d(Point3d center, Vector3d majorAxis, Vector3d minorAxis, double startParam, double endParam)
        {
            Center = center;
            MajorAxis = majorAxis;
            MinorAxis = minorAxis;
            StartAngle = startParam;
            EndAngle = endParam;
        }

        public Point3d Center { get; private set; }
        public Vector3d MajorAxis { get; private set; }
        public Vector3d MinorAxis { get; private set; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public Vector3d Normal => MajorAxis.CrossProduct(MinorAxis).GetNormal();

        public override Interval GetInterval() => new Interval(StartAngle, EndAngle, Tolerance.Global.EqualVector);
        public override Point3d EvaluatePoint(double t) => Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t);
        internal override Curve3d Between(double from, double to) => new EllipticalArc3d(Center, MajorAxis, MinorAxis, from, to);

        public override Entity3d TransformBy(Matrix3d m)
        {
            var c = Center.TransformBy(m);
            MajorAxis = (Center + MajorAxis).TransformBy(m) - c;
            MinorAxis = (Center + MinorAxis).TransformBy(m) - c;
            Center = c;
            return this;
        }
    }
}
