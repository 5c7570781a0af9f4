// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Geometry (not the real library):
// parametric 2D curves (segments and circular arcs).
using System;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve2d : Entity2d
    {
        public abstract Interval GetInterval();
        public abstract Point2d EvaluatePoint(double parameter);
        public virtual Point2d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public virtual Point2d EndPoint => EvaluatePoint(GetInterval().UpperBound);

        internal virtual double[] SampleParams(double fromParameter, double toParameter, double approxEps)
        {
            const int steps = 64;
            var ps = new double[steps + 1];
            for (int i = 0; i <= steps; i++) ps[i] = fromParameter + (toParameter - fromParameter) * i / steps;
            return ps;
        }

        internal Point2d[] SamplePoints(double fromParameter, double toParameter, double approxEps) =>
            SampleParams(fromParameter, toParameter, approxEps).Select(EvaluatePoint).ToArray();

        public PointOnCurve2d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps) =>
            SampleParams(fromParameter, toParameter, approxEps).Select(t => new PointOnCurve2d(this, t)).ToArray();

        internal Point2d[] SamplePoints(int numSample)
        {
            var iv = GetInterval();
            var n = Math.Max(2, numSample);
            var points = new Point2d[n];
            for (int i = 0; i < n; i++) points[i] = EvaluatePoint(iv.LowerBound + iv.Length * i / (n - 1));
            return points;
        }

        public PointOnCurve2d GetClosestPointTo(Point2d point)
        {
            var iv = GetInterval();
            const int n = 256;
            double best = iv.LowerBound, bestD = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                var t = iv.LowerBound + iv.Length * i / n;
                var d = EvaluatePoint(t).GetDistanceTo(point);
                if (d < bestD) { bestD = d; best = t; }
            }
            return new PointOnCurve2d(this, best);
        }
    }

    public sealed class PointOnCurve2d : Entity2d
    {
        public PointOnCurve2d(Curve2d curve, double parameter) { Curve = curve; Parameter = parameter; }
        public Curve2d Curve { get; }
        public double Parameter { get; }
        public Point2d Point => Curve.EvaluatePoint(Parameter);
        public Point2d GetPoint() => Point;
    }

    public class LineSegment2d : Curve2d
    {
        public LineSegment2d() : this(Point2d.Origin, new Point2d(1, 0)) { }
        public LineSegment2d(Point2d start, Point2d end) { Start = start; End = end; }

        Point2d Start { get; }
        Point2d End { get; }
        public Vector2d Direction => End - Start;
        public double Length => Start.GetDistanceTo(End);
        public Point2d MidPoint => Start + Direction * 0.5;
        public override Point2d StartPoint => Start;
        public override Point2d EndPoint => End;
        public override Interval GetInterval() => new Interval(0, 1, Tolerance.Global.EqualPoint);
        public override Point2d EvaluatePoint(double t) => Start + Direction * t;
        internal override double[] SampleParams(double fromParameter, double toParameter, double approxEps) =>
            new[] { fromParameter, toParameter };
    }

    /// <summary>A circular arc; the parameter is the angle from the X axis (clockwise arcs run backward).</summary>
    public class CircularArc2d : Curve2d
    {
        public CircularArc2d(Point2d center, double radius)
            : this(center, radius, 0, 2 * Math.PI, Vector2d.XAxis, false) { }

        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            ReferenceVector = referenceVector.GetNormal();
            IsClockWise = isClockWise;
        }

        /// <summary>The arc of a polyline segment from start to end with a bulge (tan of a quarter of the sweep).</summary>
        public CircularArc2d(Point2d start, Point2d end, double bulge, bool bulgeFlag)
        {
            var chord = end - start;
            var sweep = 4 * Math.Atan(bulge);
            var c = chord.Length;
            var radius = c / (2 * Math.Abs(Math.Sin(sweep / 2)));
            var mid = start + chord * 0.5;
            var perp = new Vector2d(-chord.Y, chord.X).GetNormal();
            var offset = radius * Math.Cos(sweep / 2) * Math.Sign(bulge);
            Center = mid + perp * offset;
            Radius = radius;
            ReferenceVector = Vector2d.XAxis;
            IsClockWise = bulge < 0;
            var a0 = (start - Center).Angle; var a1 = (end - Center).Angle;
            if (IsClockWise) { StartAngle = a1; EndAngle = a0; } else { StartAngle = a0; EndAngle = a1; }
            if (EndAngle <= StartAngle) EndAngle += 2 * Math.PI;
        }

        public Point2d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public Vector2d ReferenceVector { get; }
        public bool IsClockWise { get; }

        double Ref => ReferenceVector.Angle;

        public override Interval GetInterval() => new Interval(StartAngle, EndAngle, Tolerance.Global.EqualVector);

        public override Point2d EvaluatePoint(double angle)
        {
            // A clockwise arc runs from EndAngle back to StartAngle.
            var iv = GetInterval();
            var a = IsClockWise ? iv.LowerBound + iv.UpperBound - angle : angle;
            a += Ref;
            return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }

        public override Point2d StartPoint => EvaluatePoint(StartAngle);
        public override Point2d EndPoint => EvaluatePoint(EndAngle);
    }
}
