// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// lines, arcs, circles, ellipses, splines, construction lines and the 2D/3D polylines, each answering
// from its own data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A line; its parameter is the distance from the start point.</summary>
    public class Line : Curve
    {
        Point3d _start, _end = new Point3d(1, 0, 0);
        Vector3d _normal = Vector3d.ZAxis;
        double _thickness;

        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

        public override Point3d StartPoint { get => _start; set { Touch(); _start = value; } }
        public override Point3d EndPoint { get => _end; set { Touch(); _end = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public double Thickness { get => _thickness; set { Touch(); _thickness = value; } }
        public Vector3d Delta => _end - _start;
        public double Length => _start.DistanceTo(_end);
        /// <summary>Angle of the line in the XY plane of its normal, 0..2π.</summary>
        public double Angle => Delta.TransformBy(Matrix3d.WorldToPlane(_normal)).Convert2d(new Plane()).Angle;
        public override bool Closed { get => false; set { } }
        public override double Area => 0;

        internal override List<Piece> Pieces() => new List<Piece> { new Piece(new LineSegment3d(_start, _end), 0, Length) };
        public override double StartParam => 0;
        public override double EndParam => Length;

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend) =>
            new Curve3d[] { extend ? (Curve3d)new Line3d(_start, _end) : new LineSegment3d(_start, _end) };

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            _start = _start.TransformBy(transform);
            _end = _end.TransformBy(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
        }

        internal override Curve Between(double from, double to)
        {
            var line = (Line)Clone();
            line._start = GetPointAtParameter(from);
            line._end = GetPointAtParameter(to);
            return line;
        }

        /// <summary>Positive distances go to the right of the direction of travel (seen along the normal).</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var side = Delta.CrossProduct(_normal).GetNormal() * offsetDist;
            var copy = (Line)Clone();
            copy._start += side;
            copy._end += side;
            return new DBObjectCollection { copy };
        }

        public override Plane GetPlane() => new Plane(_start, _normal);
        public override void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
    }

    /// <summary>A circular arc in the plane of its normal, counterclockwise from StartAngle to EndAngle (measured in
    /// the normal's object coordinate system); its parameter is the angle.</summary>
    public class Arc : Curve
    {
        Point3d _center;
        Vector3d _normal = Vector3d.ZAxis;
        double _radius = 1, _start, _end = Math.PI, _thickness;

        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }

        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            _center = center;
            _normal = normal.GetNormal();
            _radius = radius;
            _start = Norm(startAngle);
            _end = Norm(endAngle);
        }

        internal static Arc FromGe(CircularArc3d a)
        {
            var arc = new Arc { _center = a.Center, _normal = a.Normal, _radius = a.Radius };
            arc._start = arc.AngleOf(a.StartPoint);
            arc._end = arc.AngleOf(a.EndPoint);
            return arc;
        }

        static double Norm(double a)
        {
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }

        Matrix3d Ecs => Matrix3d.PlaneToWorld(_normal);
        Vector3d RefX => Vector3d.XAxis.TransformBy(Ecs);

        internal double AngleOf(Point3d p)
        {
            var local = (p - _center).TransformBy(Matrix3d.WorldToPlane(_normal));
            return Norm(Math.Atan2(local.Y, local.X));
        }

        public Point3d Center { get => _center; set { Touch(); _center = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public double Radius { get => _radius; set { Touch(); _radius = value; } }
        public double StartAngle { get => _start; set { Touch(); _start = Norm(value); } }
        public double EndAngle { get => _end; set { Touch(); _end = Norm(value); } }
        public double Thickness { get => _thickness; set { Touch(); _thickness = value; } }
        public double TotalAngle { get { var t = _end - _start; return t <= 0 ? t + 2 * Math.PI : t; } }
        public double Length => TotalAngle * _radius;
        public override bool Closed { get => false; set { } }

        public override double StartParam => _start;
        public override double EndParam => _start + TotalAngle;

        CircularArc3d Ge() => new CircularArc3d(_center, _normal, RefX, _radius, _start, _start + TotalAngle);

        internal override List<Piece> Pieces() => new List<Piece> { new Piece(Ge(), StartParam, EndParam) };

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend) =>
            new Curve3d[] { extend ? new CircularArc3d(_center, _normal, RefX, _radius, 0, 2 * Math.PI) : Ge() };

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var s = StartPoint.TransformBy(transform);
            var e = EndPoint.TransformBy(transform);
            var c = _center.TransformBy(transform);
            var n = _normal.TransformBy(transform).GetNormal();
            // A reflection reverses the turning sense: the old end becomes the new start.
            if (transform.GetDeterminant() < 0) { var t = s; s = e; e = t; }
            _center = c;
            _normal = n;
            _radius = c.DistanceTo(s);
            _start = AngleOf(s);
            _end = AngleOf(e);
        }

        internal override Curve Between(double from, double to)
        {
            var arc = (Arc)Clone();
            arc._start = Norm(from);
            arc._end = Norm(to);
            return arc;
        }

        /// <summary>Positive distances go outward (the right of the counterclockwise direction of travel).</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var r = _radius + offsetDist;
            if (r <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The offset would give an arc with no radius.");
            var copy = (Arc)Clone();
            copy._radius = r;
            return new DBObjectCollection { copy };
        }

        public override double Area
        {
            get
            {
                var t = TotalAngle;
                return _radius * _radius / 2 * (t - Math.Sin(t));
            }
        }

        public override Plane GetPlane() => new Plane(_center, _normal);
    }

    public class Circle : Curve
    {
        Point3d _center;
        Vector3d _normal = Vector3d.ZAxis;
        double _radius = 1, _thickness;

        public Circle() { }
        protected Circle(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            _center = center;
            _normal = normal.GetNormal();
            _radius = radius;
        }

        Vector3d RefX => Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(_normal));

        public Point3d Center { get => _center; set { Touch(); _center = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public double Radius { get => _radius; set { Touch(); _radius = value; } }
        public double Diameter { get => 2 * _radius; set => Radius = value / 2; }
        public double Thickness { get => _thickness; set { Touch(); _thickness = value; } }
        public override bool Closed { get => true; set { } }
        public override double Area => Math.PI * _radius * _radius;
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;

        internal override List<Piece> Pieces() =>
            new List<Piece> { new Piece(new CircularArc3d(_center, _normal, RefX, _radius, 0, 2 * Math.PI), 0, 2 * Math.PI) };

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var p = (_center + RefX * _radius).TransformBy(transform);
            _center = _center.TransformBy(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
            _radius = _center.DistanceTo(p);
        }

        internal override Curve Between(double from, double to)
        {
            var arc = new Arc(_center, _normal, _radius, from, to);
            arc.SetPropertiesFrom(this);
            return arc;
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var r = _radius + offsetDist;
            if (r <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The offset would give a circle with no radius.");
            var copy = (Circle)Clone();
            copy._radius = r;
            return new DBObjectCollection { copy };
        }

        public override Plane GetPlane() => new Plane(_center, _normal);
    }

    public class Ellipse : Curve
    {
        Point3d _center;
        Vector3d _normal = Vector3d.ZAxis, _major = Vector3d.XAxis;
        double _ratio = 1, _startParam, _endParam = 2 * Math.PI;

        public Ellipse() { }

        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            _center = center;
            _normal = unitNormal.GetNormal();
            _major = majorAxis;
            _ratio = radiusRatio;
            _startParam = ParamOfAngle(startAngle);
            _endParam = ParamOfAngle(endAngle);
            if (_endParam <= _startParam) _endParam += 2 * Math.PI;
        }

        double ParamOfAngle(double angle) => Math.Atan2(Math.Sin(angle) / _ratio, Math.Cos(angle));

        public Point3d Center { get => _center; set { Touch(); _center = value; } }
        public Vector3d Normal => _normal;
        public Vector3d MajorAxis => _major;
        public Vector3d MinorAxis => _normal.CrossProduct(_major) * _ratio;
        public double MajorRadius => _major.Length;
        public double MinorRadius => _major.Length * _ratio;
        public double StartAngle => Math.Atan2(Math.Sin(_startParam) * _ratio, Math.Cos(_startParam));
        public double EndAngle => Math.Atan2(Math.Sin(_endParam) * _ratio, Math.Cos(_endParam));
        public override double StartParam => _startParam;
        public override double EndParam => _endParam;
        public override bool Closed { get => _endParam - _startParam >= 2 * Math.PI - 1e-12; set { } }
        public override double Area => Closed ? Math.PI * MajorRadius * MinorRadius : base.Area;

        internal override List<Piece> Pieces() =>
            new List<Piece> { new Piece(new EllipticalArc3d(_center, _major, MinorAxis, _startParam, _endParam), _startParam, _endParam) };

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var c = _center.TransformBy(transform);
            var major = (_center + _major).TransformBy(transform) - c;
            var minor = (_center + MinorAxis).TransformBy(transform) - c;
            _center = c;
            _major = major;
            _normal = major.CrossProduct(minor).GetNormal();
            _ratio = major.Length == 0 ? 0 : minor.Length / major.Length;
        }

        internal override Curve Between(double from, double to)
        {
            var e = (Ellipse)Clone();
            e._startParam = from;
            e._endParam = to;
            return e;
        }

        public override Plane GetPlane() => new Plane(_center, _normal);
    }

    /// <summary>Construction line through BasePoint along UnitDir, unbounded both ways.</summary>
    public class Xline : Curve
    {
        Point3d _base;
        Vector3d _dir = Vector3d.XAxis;

        public Point3d BasePoint { get => _base; set { Touch(); _base = value; } }
        public Vector3d UnitDir { get => _dir; set { Touch(); _dir = value.GetNormal(); } }
        public Point3d SecondPoint { get => _base + _dir; set => UnitDir = value - _base; }
        public override bool Closed { get => false; set { } }
        public override double Area => 0;

        internal override List<Piece> Pieces() => new List<Piece> { new Piece(new LineSegment3d(_base - _dir * 1e10, _base + _dir * 1e10), -1e10, 1e10) };
        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend) => new Curve3d[] { new Line3d(_base, _dir) };

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var p = (_base + _dir).TransformBy(transform);
            _base = _base.TransformBy(transform);
            _dir = (p - _base).GetNormal();
        }
    }

    public class Ray : Xline { }

    /// <summary>One vertex of a lightweight polyline: point, bulge and widths of the segment that starts there.</summary>
    internal sealed class PolyVertex : IFiledPart
    {
        public Point2d Point;
        public double Bulge, StartWidth, EndWidth;
        public object CopyPart() => MemberwiseClone();
    }

    /// <summary>A lightweight polyline: 2D vertices in the plane of its normal at its elevation.</summary>
    public class Polyline : Curve
    {
        List<PolyVertex> _vertices;
        bool _closed, _plinegen;
        double _elevation, _thickness;
        Vector3d _normal = Vector3d.ZAxis;

        public Polyline() { _vertices = new List<PolyVertex>(); }
        public Polyline(int vertices) { _vertices = new List<PolyVertex>(Math.Max(0, vertices)); }
        protected Polyline(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { _vertices = new List<PolyVertex>(); }

        Matrix3d Ecs => Matrix3d.PlaneToWorld(_normal);

        public int NumberOfVertices => _vertices.Count;
        public override bool Closed { get => _closed; set { Touch(); _closed = value; } }
        public bool Plinegen { get => _plinegen; set { Touch(); _plinegen = value; } }
        public double Elevation { get => _elevation; set { Touch(); _elevation = value; } }
        public double Thickness { get => _thickness; set { Touch(); _thickness = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public bool HasWidth => _vertices.Any(v => v.StartWidth != 0 || v.EndWidth != 0);

        /// <summary>The common width of every segment (reading it when the widths differ is an error).</summary>
        public double ConstantWidth
        {
            get
            {
                if (_vertices.Count == 0) return 0;
                var w = _vertices[0].StartWidth;
                if (_vertices.Any(v => v.StartWidth != w || v.EndWidth != w)) throw new Runtime.Exception(ErrorStatus.NotApplicable, "The widths are not constant.");
                return w;
            }
            set { Touch(); foreach (var v in _vertices) v.StartWidth = v.EndWidth = value; }
        }

        public double Length => Pieces().Sum(p => p.Length);

        PolyVertex V(int index)
        {
            if (index < 0 || index >= _vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "No vertex " + index + ".");
            return _vertices[index];
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "No vertex " + index + ".");
            Touch();
            _vertices.Insert(index, new PolyVertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }

        public void RemoveVertexAt(int index) { V(index); Touch(); _vertices.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) => V(index).Point;
        public Point3d GetPoint3dAt(int index) => ToWorld(V(index).Point);
        public void SetPointAt(int index, Point2d pt) { V(index); Touch(); _vertices[index].Point = pt; }
        public double GetBulgeAt(int index) => V(index).Bulge;
        public void SetBulgeAt(int index, double bulge) { V(index); Touch(); _vertices[index].Bulge = bulge; }
        public double GetStartWidthAt(int index) => V(index).StartWidth;
        public double GetEndWidthAt(int index) => V(index).EndWidth;
        public void SetStartWidthAt(int index, double startWidth) { V(index); Touch(); _vertices[index].StartWidth = startWidth; }
        public void SetEndWidthAt(int index, double endWidth) { V(index); Touch(); _vertices[index].EndWidth = endWidth; }

        internal Point3d ToWorld(Point2d p) => new Point3d(p.X, p.Y, _elevation).TransformBy(Ecs);
        internal Point2d ToPlane(Point3d p) { var l = p.TransformBy(Matrix3d.WorldToPlane(_normal)); return new Point2d(l.X, l.Y); }

        int SegmentCount => _vertices.Count < 2 ? 0 : _closed ? _vertices.Count : _vertices.Count - 1;

        public SegmentType GetSegmentType(int index)
        {
            if (_vertices.Count == 0) return SegmentType.Empty;
            if (_vertices.Count == 1) return SegmentType.Point;
            if (index < 0 || index >= SegmentCount) return SegmentType.Empty;
            var a = _vertices[index]; var b = _vertices[(index + 1) % _vertices.Count];
            if (a.Point.IsEqualTo(b.Point)) return SegmentType.Coincident;
            return a.Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }

        (Point2d a, Point2d b, double bulge) Seg(int index)
        {
            if (index < 0 || index >= SegmentCount) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "No segment " + index + ".");
            var a = _vertices[index]; var b = _vertices[(index + 1) % _vertices.Count];
            return (a.Point, b.Point, a.Bulge);
        }

        public LineSegment3d GetLineSegmentAt(int index)
        {
            var s = Seg(index);
            return new LineSegment3d(ToWorld(s.a), ToWorld(s.b));
        }

        public CircularArc3d GetArcSegmentAt(int index)
        {
            var s = Seg(index);
            if (s.bulge == 0) throw new Runtime.Exception(ErrorStatus.WrongObjectType, "Segment " + index + " is straight.");
            return ArcOf(s.a, s.b, s.bulge);
        }

        /// <summary>The arc of a bulged segment; clockwise arcs run counterclockwise about the reversed normal.</summary>
        CircularArc3d ArcOf(Point2d a, Point2d b, double bulge)
        {
            var g = PolyGeometry.Arc(a, b, bulge);
            var center = ToWorld(g.Center);
            var start = ToWorld(a);
            var n = bulge > 0 ? _normal : -_normal;
            return new CircularArc3d(center, n, (start - center).GetNormal(), g.Radius, 0, Math.Abs(g.Sweep));
        }

        internal override List<Piece> Pieces()
        {
            var pieces = new List<Piece>();
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = Seg(i);
                Curve3d ge = s.bulge == 0 || s.a.IsEqualTo(s.b) ? (Curve3d)new LineSegment3d(ToWorld(s.a), ToWorld(s.b)) : ArcOf(s.a, s.b, s.bulge);
                pieces.Add(new Piece(ge, i, i + 1));
            }
            if (pieces.Count == 0 && _vertices.Count == 1)
                pieces.Add(new Piece(new LineSegment3d(GetPoint3dAt(0), GetPoint3dAt(0)), 0, 0));
            return pieces;
        }

        public override double StartParam => 0;
        public override double EndParam => SegmentCount;

        /// <summary>Area as if closed, with each bulge's circular segment added or taken away.</summary>
        public override double Area
        {
            get
            {
                if (_vertices.Count < 2) return 0;
                double sum = 0;
                for (int i = 0; i < _vertices.Count; i++)
                {
                    var a = _vertices[i]; var b = _vertices[(i + 1) % _vertices.Count];
                    sum += a.Point.X * b.Point.Y - b.Point.X * a.Point.Y;
                    if ((i < _vertices.Count - 1 || _closed) && a.Bulge != 0 && !a.Point.IsEqualTo(b.Point))
                    {
                        var g = PolyGeometry.Arc(a.Point, b.Point, a.Bulge);
                        sum += g.Radius * g.Radius * (g.Sweep - Math.Sin(g.Sweep));
                    }
                }
                return Math.Abs(sum) / 2;
            }
        }

        public override Plane GetPlane() => new Plane(new Point3d(0, 0, _elevation).TransformBy(Ecs), _normal);

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var points = _vertices.Select(v => ToWorld(v.Point).TransformBy(transform)).ToList();
            var n = _normal.TransformBy(transform);
            var scale = transform.GetScale();
            var mirrored = transform.GetDeterminant() < 0;
            _normal = n.GetNormal();
            if (mirrored)
            {
                // Keep the normal as transformed; arcs turn the other way in the new plane.
                foreach (var v in _vertices) v.Bulge = -v.Bulge;
            }
            for (int i = 0; i < _vertices.Count; i++)
            {
                var local = points[i].TransformBy(Matrix3d.WorldToPlane(_normal));
                _vertices[i].Point = new Point2d(local.X, local.Y);
                _vertices[i].StartWidth *= scale;
                _vertices[i].EndWidth *= scale;
                if (i == 0) _elevation = local.Z;
            }
            if (_vertices.Count == 0) _elevation = new Point3d(0, 0, _elevation).TransformBy(transform).TransformBy(Matrix3d.WorldToPlane(_normal)).Z;
            _thickness *= scale;
        }

        internal override Curve Between(double from, double to)
        {
            var result = (Polyline)Clone();
            result._vertices = new List<PolyVertex>();
            result._closed = false;
            int i0 = (int)Math.Floor(from), i1 = (int)Math.Ceiling(to);
            for (int i = i0; i < i1; i++)
            {
                var s = Seg(Math.Min(i, SegmentCount - 1));
                double a = Math.Max(from, i) - i, b = Math.Min(to, i + 1) - i;
                if (b - a <= 1e-12) continue;
                var v = _vertices[i % _vertices.Count];
                var start = PointOnSegment(i, a);
                // A part of an arc keeps its turning sense over a proportional share of the sweep.
                var bulge = s.bulge == 0 ? 0 : Math.Tan(4 * Math.Atan(s.bulge) * (b - a) / 4);
                var sw = v.StartWidth + (v.EndWidth - v.StartWidth) * a;
                var ew = v.StartWidth + (v.EndWidth - v.StartWidth) * b;
                result._vertices.Add(new PolyVertex { Point = start, Bulge = bulge, StartWidth = sw, EndWidth = ew });
            }
            result._vertices.Add(new PolyVertex { Point = ToPlane(GetPointAtParameter(to)) });
            return result;
        }

        internal override Curve BetweenWrapping(double from, double to)
        {
            var first = (Polyline)Between(from, EndParam);
            var second = (Polyline)Between(StartParam, to);
            first._vertices.RemoveAt(first._vertices.Count - 1);
            first._vertices.AddRange(second._vertices);
            return first;
        }

        Point2d PointOnSegment(int index, double t) => ToPlane(GetPointAtParameter(index + t));

        /// <summary>The polyline moved sideways: positive distances go to the right of the direction of travel.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var segs = new List<(Point2d a, Point2d b, double bulge)>();
            for (int i = 0; i < SegmentCount; i++) if (!Seg(i).a.IsEqualTo(Seg(i).b)) segs.Add(Seg(i));
            var offset = PolyGeometry.Offset(segs, offsetDist, _closed);
            if (offset.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The offset leaves nothing of the polyline.");
            var result = (Polyline)Clone();
            result._vertices = new List<PolyVertex>();
            foreach (var s in offset) result._vertices.Add(new PolyVertex { Point = s.a, Bulge = s.bulge });
            if (!_closed) result._vertices.Add(new PolyVertex { Point = offset[offset.Count - 1].b });
            return new DBObjectCollection { result };
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = Seg(i);
                Curve part;
                if (s.bulge == 0) part = new Line(ToWorld(s.a), ToWorld(s.b)) { Normal = _normal, Thickness = _thickness };
                else part = Arc.FromGe(ArcOf(s.a, s.b, s.bulge));
                part.SetPropertiesFrom(this);
                entitySet.Add(part);
            }
        }

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend) => Pieces().Select(p => p.Ge);

        /// <summary>A polyline from joined line and arc pieces lying in one plane.</summary>
        internal static Polyline FromGePieces(Curve3d[] curves, Tolerance tol)
        {
            var normal = Vector3d.ZAxis;
            foreach (var c in curves) if (c is CircularArc3d a) { normal = a.Normal; break; }
            var pl = new Polyline { _normal = normal };
            var toPlane = Matrix3d.WorldToPlane(normal);
            for (int i = 0; i < curves.Length; i++)
            {
                var c = curves[i];
                var s = c.StartPoint.TransformBy(toPlane);
                double bulge = 0;
                if (c is CircularArc3d arc)
                {
                    var sweep = arc.EndAngle - arc.StartAngle;
                    bulge = Math.Tan(sweep / 4) * (arc.Normal.DotProduct(normal) < 0 ? -1 : 1);
                }
                else if (!(c is LinearEntity3d)) throw new NotSupportedException("Only lines and arcs make a polyline in the stand-in.");
                if (i == 0) pl._elevation = s.Z;
                pl._vertices.Add(new PolyVertex { Point = new Point2d(s.X, s.Y), Bulge = bulge });
            }
            var end = curves[curves.Length - 1].EndPoint;
            if (end.IsEqualTo(curves[0].StartPoint, tol)) pl._closed = true;
            else { var e = end.TransformBy(toPlane); pl._vertices.Add(new PolyVertex { Point = new Point2d(e.X, e.Y) }); }
            return pl;
        }
    }

    /// <summary>2D maths of bulged segments: arcs and offsets.</summary>
    internal static class PolyGeometry
    {
        internal struct ArcData
        {
            public Point2d Center;
            public double Radius, Sweep;
        }

        /// <summary>Bulge b = tan(sweep/4); positive turns counterclockwise.</summary>
        internal static ArcData Arc(Point2d a, Point2d b, double bulge)
        {
            var chord = b - a;
            var c = chord.Length;
            var sweep = 4 * Math.Atan(bulge);
            var radius = c * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
            var mid = a + chord * 0.5;
            var left = new Vector2d(-chord.Y, chord.X).GetNormal();
            // Distance from chord midpoint to centre, toward the left for counterclockwise arcs.
            var sagittaToCenter = c * (1 - bulge * bulge) / (4 * bulge);
            return new ArcData { Center = mid + left * sagittaToCenter, Radius = radius, Sweep = sweep };
        }

        internal static List<(Point2d a, Point2d b, double bulge)> Offset(List<(Point2d a, Point2d b, double bulge)> segs, double d, bool closed)
        {
            var moved = new List<(Point2d a, Point2d b, double bulge)>();
            foreach (var s in segs)
            {
                if (s.bulge == 0)
                {
                    var dir = (s.b - s.a).GetNormal();
                    var right = new Vector2d(dir.Y, -dir.X) * d;
                    moved.Add((s.a + right, s.b + right, 0));
                }
                else
                {
                    var g = Arc(s.a, s.b, s.bulge);
                    // Right of travel is outward for counterclockwise arcs, inward for clockwise ones.
                    var r = g.Radius + (s.bulge > 0 ? d : -d);
                    if (r <= 1e-12) continue;
                    var a = g.Center + (s.a - g.Center).GetNormal() * r;
                    var b = g.Center + (s.b - g.Center).GetNormal() * r;
                    moved.Add((a, b, s.bulge));
                }
            }
            var joined = new List<(Point2d a, Point2d b, double bulge)>();
            int n = moved.Count;
            for (int i = 0; i < n; i++) joined.Add(moved[i]);
            int joints = closed ? n : n - 1;
            var extra = new Dictionary<int, (Point2d a, Point2d b, double bulge)>();
            for (int i = 0; i < joints; i++)
            {
                int j = (i + 1) % n;
                var s = joined[i]; var t = joined[j];
                if (s.b.IsEqualTo(t.a)) continue;
                if (Meet(s, t, out var x))
                {
                    joined[i] = Retarget(s, s.a, x);
                    joined[j] = Retarget(joined[j], x, joined[j].b);
                }
                else extra[i] = (s.b, t.a, 0);
            }
            var result = new List<(Point2d a, Point2d b, double bulge)>();
            for (int i = 0; i < n; i++)
            {
                result.Add(joined[i]);
                if (extra.TryGetValue(i, out var e)) result.Add(e);
            }
            return result;
        }

        /// <summary>The segment with new end points, keeping its line or circle.</summary>
        static (Point2d a, Point2d b, double bulge) Retarget((Point2d a, Point2d b, double bulge) s, Point2d a, Point2d b)
        {
            if (s.bulge == 0) return (a, b, 0);
            var g = Arc(s.a, s.b, s.bulge);
            double sa = Math.Atan2(a.Y - g.Center.Y, a.X - g.Center.X), sb = Math.Atan2(b.Y - g.Center.Y, b.X - g.Center.X);
            var sweep = sb - sa;
            if (s.bulge > 0) { while (sweep <= 0) sweep += 2 * Math.PI; } else { while (sweep >= 0) sweep -= 2 * Math.PI; }
            return (a, b, Math.Tan(sweep / 4));
        }

        /// <summary>Where the line or circle of <paramref name="s"/> meets that of <paramref name="t"/>, nearest their ends.</summary>
        static bool Meet((Point2d a, Point2d b, double bulge) s, (Point2d a, Point2d b, double bulge) t, out Point2d x)
        {
            var candidates = new List<Point2d>();
            if (s.bulge == 0 && t.bulge == 0)
            {
                var d1 = s.b - s.a; var d2 = t.b - t.a;
                var den = d1.X * d2.Y - d1.Y * d2.X;
                if (Math.Abs(den) > 1e-12 * d1.Length * d2.Length)
                {
                    var w = t.a - s.a;
                    var u = (w.X * d2.Y - w.Y * d2.X) / den;
                    candidates.Add(s.a + d1 * u);
                }
            }
            else if (s.bulge == 0 || t.bulge == 0)
            {
                var line = s.bulge == 0 ? s : t; var arc = s.bulge == 0 ? t : s;
                var g = Arc(arc.a, arc.b, arc.bulge);
                candidates.AddRange(LineCircle(line.a, line.b, g.Center, g.Radius));
            }
            else
            {
                var g1 = Arc(s.a, s.b, s.bulge); var g2 = Arc(t.a, t.b, t.bulge);
                candidates.AddRange(CircleCircle(g1.Center, g1.Radius, g2.Center, g2.Radius));
            }
            var near = s.b + (t.a - s.b) * 0.5;
            if (candidates.Count == 0) { x = default; return false; }
            x = candidates.OrderBy(c => c.GetDistanceTo(near)).First();
            return true;
        }

        static IEnumerable<Point2d> LineCircle(Point2d a, Point2d b, Point2d c, double r)
        {
            var d = b - a; var f = a - c;
            double A = d.DotProduct(d), B = 2 * f.DotProduct(d), C = f.DotProduct(f) - r * r;
            var disc = B * B - 4 * A * C;
            if (disc < 0 || A == 0) yield break;
            var sq = Math.Sqrt(disc);
            yield return a + d * ((-B - sq) / (2 * A));
            if (sq > 0) yield return a + d * ((-B + sq) / (2 * A));
        }

        static IEnumerable<Point2d> CircleCircle(Point2d c1, double r1, Point2d c2, double r2)
        {
            var v = c2 - c1; var d = v.Length;
            if (d == 0 || d > r1 + r2 || d < Math.Abs(r1 - r2)) yield break;
            var a = (d * d + r1 * r1 - r2 * r2) / (2 * d);
            var h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
            var u = v / d; var p = c1 + u * a; var perp = new Vector2d(-u.Y, u.X);
            yield return p + perp * h;
            if (h > 0) yield return p - perp * h;
        }
    }

    public class Vertex2d : Entity
    {
        public Vertex2d() { }
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            Position = position;
            Bulge = bulge;
            StartWidth = startWidth;
            EndWidth = endWidth;
            Tangent = tangent;
        }

        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        public double Tangent { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d transform) { Touch(); Position = Position.TransformBy(transform); }
    }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d point) { Position = point; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d transform) { Touch(); Position = Position.TransformBy(transform); }
    }

    /// <summary>Base of the heavy polylines, whose vertices are owned entities.</summary>
    public abstract class PolylineWithVertices : Curve, IEnumerable<ObjectId>
    {
        [Owns] protected internal List<ObjectId> VertexIds = new List<ObjectId>();
        internal List<Entity> Pending = new List<Entity>();
        bool _closed;

        public override bool Closed { get => _closed; set { Touch(); _closed = value; } }

        internal ObjectId AppendVertexEntity(Entity vertex)
        {
            Touch();
            if (Slot == null) { Pending.Add(vertex); return ObjectId.Null; }
            var id = Database.AddInternal(vertex, ObjectId);
            VertexIds.Add(id);
            return id;
        }

        internal override void OnAppended(Database database)
        {
            base.OnAppended(database);
            foreach (var v in Pending) VertexIds.Add(database.AddInternal(v, ObjectId));
            Pending = new List<Entity>();
        }

        internal IEnumerable<Entity> Vertices() =>
            Slot == null ? Pending : VertexIds.Where(id => id.IsValid && !id.IsErased).Select(id => (Entity)id.Slot.Object);

        public IEnumerator<ObjectId> GetEnumerator() => VertexIds.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal abstract Point3d PositionOf(Entity vertex);

        internal override List<Piece> Pieces()
        {
            var pts = Vertices().Select(PositionOf).ToList();
            var pieces = new List<Piece>();
            int count = pts.Count < 2 ? 0 : Closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < count; i++) pieces.Add(new Piece(new LineSegment3d(pts[i], pts[(i + 1) % pts.Count]), i, i + 1));
            return pieces;
        }

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            foreach (var v in Vertices()) v.TransformBy(transform);
        }

        internal override void AfterClone()
        {
            Pending = Vertices().Select(v => (Entity)v.Clone()).ToList();
            VertexIds = new List<ObjectId>();
        }
    }

    public class Polyline3d : PolylineWithVertices
    {
        public Polyline3d() { }

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            foreach (Point3d p in vertices) Pending.Add(new PolylineVertex3d(p));
            Closed = closed;
        }

        public Poly3dType PolyType { get; set; }
        internal override Point3d PositionOf(Entity vertex) => ((PolylineVertex3d)vertex).Position;
        public override double StartParam => 0;
    }

    public class Polyline2d : PolylineWithVertices
    {
        public Polyline2d() { }

        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
            PolyType = type;
            Elevation = elevation;
            int i = 0;
            foreach (Point3d p in vertices)
            {
                var b = bulges != null && i < bulges.Count ? bulges[i] : 0;
                Pending.Add(new Vertex2d(new Point3d(p.X, p.Y, elevation), b, startWidth, endWidth, 0));
                i++;
            }
            Closed = closed;
        }

        public Poly2dType PolyType { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }

        /// <summary>Vertex positions are in the polyline's object coordinate system.</summary>
        internal override Point3d PositionOf(Entity vertex)
        {
            var p = ((Vertex2d)vertex).Position;
            return new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
        }
    }

    public class NurbsData
    {
        internal NurbsData(NurbCurve3d curve, bool closed)
        {
            Degree = curve.Degree;
            Rational = curve.IsRational;
            Closed = closed;
            Periodic = false;
            _controlPoints = Enumerable.Range(0, curve.NumberOfControlPoints).Select(curve.ControlPointAt).ToArray();
            _knots = Enumerable.Range(0, curve.NumberOfKnots).Select(curve.KnotAt).ToArray();
            _weights = curve.IsRational ? Enumerable.Range(0, curve.NumberOfControlPoints).Select(curve.GetWeightAt).ToArray() : new double[0];
        }

        readonly Point3d[] _controlPoints;
        readonly double[] _knots, _weights;

        public int Degree { get; }
        public bool Rational { get; }
        public bool Closed { get; }
        public bool Periodic { get; }
        public DoubleCollection GetKnots() => new DoubleCollection(_knots);
    }

    /// <summary>A NURBS curve; built from control points and knots, or through fit points.</summary>
    public class Spline : Curve
    {
        NurbCurve3d _curve;

        public Spline() { _curve = new NurbCurve3d(new Point3dCollection(new[] { Point3d.Origin, new Point3d(1, 0, 0) }), 1); }

        internal Spline(NurbCurve3d curve) { _curve = curve; }

        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        {
            var k = new KnotCollection();
            foreach (double v in knots) k.Add(v);
            _curve = new NurbCurve3d(degree, k, controlPoints, rational ? weights : null, periodic);
        }

        /// <summary>The interpolating curve through <paramref name="fitPoints"/> (order = degree + 1).</summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance)
        {
            _curve = SplineFit.Interpolate(fitPoints.Cast<Point3d>().ToArray(), Math.Max(1, order - 1));
        }

        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance)
            : this(fitPoints, order, fitTolerance) { }

        public int Degree => _curve.Degree;
        public NurbsData NurbsData => new NurbsData(_curve, Closed);
        public override bool IsPlanar => true;

        internal override List<Piece> Pieces()
        {
            var iv = _curve.GetInterval();
            return new List<Piece> { new Piece(_curve, iv.LowerBound, iv.UpperBound) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            _curve = (NurbCurve3d)_curve.Clone();
            _curve.TransformBy(transform);
        }

        internal override Curve Between(double from, double to)
        {
            var pts = _curve.SamplePoints(from, to, 1e-6);
            var s = new Spline(SplineFit.Interpolate(pts, Math.Min(3, pts.Length - 1)));
            s.SetPropertiesFrom(this);
            return s;
        }

        /// <summary>A polyline through points of the spline; <paramref name="precision"/> points per span.</summary>
        public Curve ToPolylineWithPrecision(int precision, bool convertCubicPolybezier, bool preserveArc)
        {
            var iv = _curve.GetInterval();
            int n = Math.Max(2, precision) * Math.Max(1, _curve.NumberOfControlPoints);
            var pts = _curve.SamplePoints(n + 1);
            var plane = GetPlane();
            var pl = new Polyline { Normal = plane.Normal };
            var toPlane = Matrix3d.WorldToPlane(plane.Normal);
            for (int i = 0; i < pts.Length; i++)
            {
                var p = pts[i].TransformBy(toPlane);
                if (i == 0) pl.Elevation = p.Z;
                pl.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
            }
            pl.SetPropertiesFrom(this);
            return pl;
        }

        internal override void AfterClone() { _curve = (NurbCurve3d)_curve.Clone(); }
    }

    /// <summary>Global curve interpolation through points (chord-length parameters, averaged knots).</summary>
    internal static class SplineFit
    {
        internal static NurbCurve3d Interpolate(Point3d[] pts, int degree)
        {
            int n = pts.Length;
            if (n < 2) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A spline needs two points.");
            int p = Math.Min(degree, n - 1);
            var u = new double[n];
            double total = 0;
            for (int i = 1; i < n; i++) total += pts[i].DistanceTo(pts[i - 1]);
            for (int i = 1; i < n; i++) u[i] = total == 0 ? (double)i / (n - 1) : u[i - 1] + pts[i].DistanceTo(pts[i - 1]) / total;
            u[n - 1] = 1;
            var knots = new double[n + p + 1];
            for (int i = 0; i <= p; i++) { knots[i] = 0; knots[knots.Length - 1 - i] = 1; }
            for (int j = 1; j < n - p; j++)
            {
                double s = 0;
                for (int i = j; i < j + p; i++) s += u[i];
                knots[j + p] = s / p;
            }
            var a = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) a[i, j] = Basis(j, p, u[i], knots, n);
            var cx = Solve(a, pts.Select(q => q.X).ToArray());
            var cy = Solve(a, pts.Select(q => q.Y).ToArray());
            var cz = Solve(a, pts.Select(q => q.Z).ToArray());
            var control = new Point3dCollection();
            for (int i = 0; i < n; i++) control.Add(new Point3d(cx[i], cy[i], cz[i]));
            var k = new KnotCollection();
            foreach (var v in knots) k.Add(v);
            return new NurbCurve3d(p, k, control, false);
        }

        static double Basis(int i, int p, double u, double[] U, int n)
        {
            if (p == 0)
            {
                if (u == U[U.Length - 1] && i == n - 1) return 1;
                return u >= U[i] && u < U[i + 1] ? 1 : 0;
            }
            double left = U[i + p] - U[i] == 0 ? 0 : (u - U[i]) / (U[i + p] - U[i]) * Basis(i, p - 1, u, U, n);
            double right = U[i + p + 1] - U[i + 1] == 0 ? 0 : (U[i + p + 1] - u) / (U[i + p + 1] - U[i + 1]) * Basis(i + 1, p - 1, u, U, n);
            return left + right;
        }

        static double[] Solve(double[,] m, double[] b)
        {
            int n = b.Length;
            var a = (double[,])m.Clone();
            var x = (double[])b.Clone();
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                for (int k = 0; k < n; k++) { var t = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = t; }
                { var t = x[c]; x[c] = x[piv]; x[piv] = t; }
                for (int r = c + 1; r < n; r++)
                {
                    var f = a[r, c] / a[c, c];
                    for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                    x[r] -= f * x[c];
                }
            }
            for (int r = n - 1; r >= 0; r--)
            {
                for (int k = r + 1; k < n; k++) x[r] -= a[r, k] * x[k];
                x[r] /= a[r, r];
            }
            return x;
        }
    }
}
