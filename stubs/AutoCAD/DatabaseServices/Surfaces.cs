// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// hatches, regions (boolean operations hand on to Clipper2), solids, faces, points, images, viewports,
// proxies and 3D bodies (which the stand-in cannot model), and the grip overrules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge)
        {
            Vertex = vertex;
            Bulge = bulge;
        }

        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }

    public sealed class BulgeVertexCollection : IEnumerable<BulgeVertex>, IDisposable
    {
        readonly List<BulgeVertex> _items;

        public BulgeVertexCollection() { _items = new List<BulgeVertex>(); }
        internal BulgeVertexCollection(IEnumerable<BulgeVertex> items) { _items = items.ToList(); }

        public int Count => _items.Count;
        public BulgeVertex this[int index] => _items[index];
        public void Add(BulgeVertex value) => _items.Add(value);
        public IEnumerator<BulgeVertex> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Boundary loops of lines and arcs in a plane (of a hatch or a region): exact area and length, and mapping.</summary>
    internal static class PlaneLoops
    {
        /// <summary>A line or arc piece of a curve as a 2D curve in the plane with the given normal.</summary>
        internal static Curve2d Flat(Piece piece, Func<Point3d, Point2d> flat, Vector3d normal)
        {
            if (!(piece.Ge is CircularArc3d a)) return new LineSegment2d(flat(piece.Ge.EvaluatePoint(piece.G0)), flat(piece.Ge.EvaluatePoint(piece.G1)));
            var c = flat(a.Center);
            var s = flat(a.EvaluatePoint(piece.G0)) - c; var t = flat(a.EvaluatePoint(piece.G1)) - c;
            return a.Normal.DotProduct(normal) > 0 ? new CircularArc2d(c, a.Radius, s.Angle, s.Angle + (piece.G1 - piece.G0), Vector2d.XAxis, false)
                                                   : new CircularArc2d(c, a.Radius, t.Angle, t.Angle + (piece.G1 - piece.G0), Vector2d.XAxis, true);
        }

        /// <summary>The curve with its points moved by <paramref name="map"/> (a similarity; a mirror reverses arcs).</summary>
        internal static Curve2d Map(Curve2d curve, Func<Point2d, Point2d> map, bool mirrored)
        {
            if (curve is LineSegment2d s) return new LineSegment2d(map(s.StartPoint), map(s.EndPoint));
            var a = (CircularArc2d)curve;
            var center = map(a.Center);
            var start = map(a.StartPoint); var end = map(a.EndPoint);
            var cw = a.IsClockWise ^ mirrored;
            var sa = ((cw ? end : start) - center).Angle;
            return new CircularArc2d(center, center.GetDistanceTo(start), sa, sa + (a.EndAngle - a.StartAngle), Vector2d.XAxis, cw);
        }

        internal static List<Curve2d> FromBulges(List<BulgeVertex> vertices)
        {
            var loop = new List<Curve2d>();
            for (int i = 0; i < vertices.Count; i++)
            {
                var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count];
                if (a.Vertex.IsEqualTo(b.Vertex)) continue;
                loop.Add(a.Bulge == 0 ? (Curve2d)new LineSegment2d(a.Vertex, b.Vertex) : new CircularArc2d(a.Vertex, b.Vertex, a.Bulge, true));
            }
            return loop;
        }

        /// <summary>Signed area of a closed loop: each piece's chord, and each arc's circular segment.</summary>
        internal static double SignedArea(IEnumerable<Curve2d> loop)
        {
            double area = 0;
            foreach (var c in loop)
            {
                Point2d p = c.StartPoint, q = c.EndPoint;
                area += (p.X * q.Y - q.X * p.Y) / 2;
                if (c is CircularArc2d a)
                {
                    var sweep = a.EndAngle - a.StartAngle;
                    area += (a.IsClockWise ? -1 : 1) * a.Radius * a.Radius / 2 * (sweep - Math.Sin(sweep));
                }
            }
            return area;
        }

        internal static double Length(Curve2d curve) =>
            curve is CircularArc2d a ? a.Radius * (a.EndAngle - a.StartAngle) : ((LineSegment2d)curve).Length;
    }

    /// <summary>One boundary of a hatch, either bulged polyline vertices or 2D curves, in the hatch's plane.</summary>
    public sealed class HatchLoop : IFiledPart
    {
        List<BulgeVertex> _polyline = new List<BulgeVertex>();
        List<Curve2d> _curves = new List<Curve2d>();

        public HatchLoop() { }
        public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }

        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline => new BulgeVertexCollection(_polyline);
        public Curve2dCollection Curves => new Curve2dCollection(_curves.ToArray());

        internal List<BulgeVertex> PolylineList => _polyline;
        internal List<Curve2d> CurveList => _curves;

        public object CopyPart()
        {
            var copy = (HatchLoop)MemberwiseClone();
            copy._polyline = new List<BulgeVertex>(_polyline);
            copy._curves = new List<Curve2d>(_curves);
            return copy;
        }

        internal IEnumerable<Point2d> Points()
        {
            if (IsPolyline) return _polyline.Select(v => v.Vertex);
            return _curves.SelectMany(c => c.SamplePoints(c.GetInterval().LowerBound, c.GetInterval().UpperBound, 1e-4));
        }
    }

    public sealed class PatternDefinition
    {
        internal PatternDefinition(double angle, double baseX, double baseY, double offsetX, double offsetY, double[] dashes)
        {
            Angle = angle; BaseX = baseX; BaseY = baseY; OffsetX = offsetX; OffsetY = offsetY; _dashes = dashes;
        }

        readonly double[] _dashes;
        public double Angle { get; }
        public double BaseX { get; }
        public double BaseY { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public DoubleCollection GetDashes() => new DoubleCollection(_dashes);
    }

    public class Hatch : Entity
    {
        List<HatchLoop> _loops = new List<HatchLoop>();
        List<ObjectId> _associated = new List<ObjectId>();
        string _patternName = "SOLID";
        HatchPatternType _patternType = HatchPatternType.PreDefined;
        double _angle, _scale = 1, _elevation;
        bool _double, _associative, _gradient;
        HatchStyle _style = HatchStyle.Normal;
        Point2d _origin;
        Vector3d _normal = Vector3d.ZAxis;
        Colors.Color _background = Colors.Color.FromColorIndex(Colors.ColorMethod.None, 257);

        public Hatch() { }

        public string PatternName => _patternName;
        public HatchPatternType PatternType => _patternType;
        public double PatternAngle { get => _angle; set { Touch(); _angle = value; } }
        public double PatternScale { get => _scale; set { Touch(); _scale = value; } }
        /// <summary>The drawing keeps one value for a pattern's scale and a user pattern's spacing (group code 41).</summary>
        public double PatternSpace { get => _scale; set { Touch(); _scale = value; } }
        public bool PatternDouble { get => _double; set { Touch(); _double = value; } }
        public bool Associative { get => _associative; set { Touch(); _associative = value; } }
        public HatchStyle HatchStyle { get => _style; set { Touch(); _style = value; } }
        public Point2d Origin { get => _origin; set { Touch(); _origin = value; } }
        public double Elevation { get => _elevation; set { Touch(); _elevation = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public bool IsGradient => _gradient;
        public bool IsSolidFill => string.Equals(_patternName, "SOLID", StringComparison.OrdinalIgnoreCase);
        public Colors.Color BackgroundColor { get => _background; set { Touch(); _background = value; } }
        public int NumberOfLoops => _loops.Count;

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            Touch();
            _patternType = patType;
            _patternName = patName ?? "";
            _gradient = false;
        }

        /// <summary>Pattern lines: one line family for user-defined patterns (two when doubled); the stand-in holds no pattern file.</summary>
        public int NumberOfPatternDefinitions => IsSolidFill ? 0 : _patternType == HatchPatternType.UserDefined ? (_double ? 2 : 1) : 0;

        public PatternDefinition GetPatternDefinitionAt(int index)
        {
            if (index < 0 || index >= NumberOfPatternDefinitions) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            var angle = _angle + index * Math.PI / 2;
            return new PatternDefinition(angle, 0, 0, -Math.Sin(angle) * _scale, Math.Cos(angle) * _scale, new double[0]);
        }

        Matrix3d ToPlane => Matrix3d.WorldToPlane(_normal);

        Point2d Flat(Point3d p) { var l = p.TransformBy(ToPlane); return new Point2d(l.X, l.Y); }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            Touch();
            var loop = new HatchLoop(loopType);
            foreach (ObjectId id in dbObjIds)
            {
                var e = id.Slot?.Object as Curve ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "Hatch boundaries must be curves.");
                if (e is Polyline pl && dbObjIds.Count == 1)
                {
                    loop.LoopType |= HatchLoopTypes.Polyline;
                    for (int i = 0; i < pl.NumberOfVertices; i++) loop.PolylineList.Add(new BulgeVertex(Flat(pl.GetPoint3dAt(i)), pl.GetBulgeAt(i)));
                    if (pl.Closed && pl.NumberOfVertices > 0) loop.PolylineList.Add(new BulgeVertex(Flat(pl.GetPoint3dAt(0)), 0));
                }
                else
                {
                    foreach (var piece in e.Pieces()) loop.CurveList.Add(PlaneLoops.Flat(piece, Flat, _normal));
                }
                if (_associative && !_associated.Contains(id)) _associated.Add(id);
            }
            _loops.Add(loop);
        }

        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            Touch();
            var loop = new HatchLoop(loopType | HatchLoopTypes.Polyline);
            for (int i = 0; i < vertices.Count; i++) loop.PolylineList.Add(new BulgeVertex(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0));
            _loops.Add(loop);
        }

        public void AppendLoop(HatchLoop hatchLoop) { Touch(); _loops.Add((HatchLoop)hatchLoop.CopyPart()); }
        public HatchLoop GetLoopAt(int loopIndex) => (HatchLoop)_loops[loopIndex].CopyPart();
        public void RemoveLoopAt(int loopIndex) { Touch(); _loops.RemoveAt(loopIndex); }

        public ObjectIdCollection GetAssociatedObjectIds() => new ObjectIdCollection(_associated.ToArray());
        public ObjectIdCollection GetAssociatedObjectIdsAt(int loopIndex) => new ObjectIdCollection(_associated.ToArray());
        public void RemoveAssociatedObjectIds() { Touch(); _associated.Clear(); }

        /// <summary>The stand-in draws no hatch lines, so there is nothing to evaluate.</summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        /// <summary>The hatched area: each loop's exact area, islands (loops inside an odd number of others) taken away.</summary>
        public double Area
        {
            get
            {
                var loops = _loops.Select(l => l.IsPolyline ? PlaneLoops.FromBulges(l.PolylineList) : l.CurveList).Where(l => l.Count > 0).ToList();
                var outlines = loops.Select(l => new PathD(l.SelectMany(c => c.SamplePoints(c.GetInterval().LowerBound, c.GetInterval().UpperBound, 1e-4)).Select(q => new PointD(q.X, q.Y)))).ToList();
                double area = 0;
                for (int i = 0; i < loops.Count; i++)
                {
                    var start = new PointD(loops[i][0].StartPoint.X, loops[i][0].StartPoint.Y);
                    var depth = Enumerable.Range(0, loops.Count).Count(j => j != i && Clipper.PointInPolygon(start, outlines[j]) == PointInPolygonResult.IsInside);
                    if (_style == HatchStyle.Ignore && depth > 0 || _style == HatchStyle.Outer && depth > 1) continue;
                    var a = Math.Abs(PlaneLoops.SignedArea(loops[i]));
                    area += depth % 2 == 0 ? a : -a;
                }
                return area;
            }
        }

        Point3d World(Point2d p) => new Point3d(p.X, p.Y, _elevation).TransformBy(Matrix3d.PlaneToWorld(_normal));

        internal override IEnumerable<Point3d> ExtentPoints() => _loops.SelectMany(l => l.Points()).Select(World).ToList();

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var newNormal = _normal.TransformBy(transform).GetNormal();
            var toNew = Matrix3d.WorldToPlane(newNormal);
            Point2d Map(Point2d p) { var w = World(p).TransformBy(transform).TransformBy(toNew); return new Point2d(w.X, w.Y); }
            var mirrored = transform.GetDeterminant() < 0;
            foreach (var loop in _loops)
            {
                for (int i = 0; i < loop.PolylineList.Count; i++)
                {
                    var v = loop.PolylineList[i];
                    loop.PolylineList[i] = new BulgeVertex(Map(v.Vertex), mirrored ? -v.Bulge : v.Bulge);
                }
                for (int i = 0; i < loop.CurveList.Count; i++) loop.CurveList[i] = PlaneLoops.Map(loop.CurveList[i], Map, mirrored);
            }
            var o = World(_origin).TransformBy(transform).TransformBy(toNew);
            _origin = new Point2d(o.X, o.Y);
            var anyPoint = World(Point2d.Origin).TransformBy(transform).TransformBy(toNew);
            _elevation = anyPoint.Z;
            _normal = newNormal;
            _scale *= transform.GetScale();
        }

        public override Plane GetPlane() => new Plane(World(Point2d.Origin), _normal);
    }

    /// <summary>A planar area bounded by closed loops, kept as polygons in its plane; a region made from a closed curve, or from
    /// curves chained end to end, of lines and arcs also keeps that loop, which gives its area, perimeter and boundary exactly.</summary>
    public class Region : Entity
    {
        const int Precision = 6;
        List<List<Point2d>> _paths = new List<List<Point2d>>();
        List<List<Curve2d>> _loops = new List<List<Curve2d>>();
        Point3d _origin;
        Vector3d _normal = Vector3d.ZAxis;

        public Region() { }

        Matrix3d ToPlane => Matrix3d.Displacement(-_origin.TransformBy(Matrix3d.WorldToPlane(_normal)).GetAsVector()) * Matrix3d.WorldToPlane(_normal);
        Point3d World(Point2d p) => new Point3d(p.X, p.Y, 0).TransformBy(ToPlane.Inverse());

        /// <summary>One region for each closed loop the curves make (curves meeting end to end are chained).</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var curves = curveSegments.Cast<DBObject>().Select(o => o as Curve ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "Regions are made from curves.")).ToList();
            var result = new DBObjectCollection();
            var open = new List<(List<Point3d> pts, List<Piece> pieces)>();
            foreach (var c in curves)
            {
                var pts = c.SamplePolygon();
                if (c.Closed || c.StartPoint.IsEqualTo(c.EndPoint)) result.Add(FromLoop(pts, c.GetPlane().Normal, c.Pieces()));
                else { pts.Add(c.EndPoint); open.Add((pts, c.Pieces())); }
            }
            while (open.Count > 0)
            {
                var (chain, pieces) = open[0];
                open.RemoveAt(0);
                bool grown = true;
                while (grown && !chain[0].IsEqualTo(chain[chain.Count - 1]))
                {
                    grown = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var next = open[i].pts;
                        if (next[0].IsEqualTo(chain[chain.Count - 1])) { chain.AddRange(next.Skip(1)); pieces.AddRange(open[i].pieces); }
                        else if (next[next.Count - 1].IsEqualTo(chain[chain.Count - 1]))
                        {
                            chain.AddRange(Enumerable.Reverse(next).Skip(1));
                            pieces.AddRange(Enumerable.Reverse(open[i].pieces).Select(Reversed));
                        }
                        else continue;
                        open.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                if (chain.Count > 3 && chain[0].IsEqualTo(chain[chain.Count - 1]))
                {
                    chain.RemoveAt(chain.Count - 1);
                    result.Add(FromLoop(chain, NormalOf(chain), pieces));
                }
            }
            return result;
        }

        /// <summary>The piece run the other way (a piece other than a line or arc is kept, and keeps its loop out).</summary>
        static Piece Reversed(Piece p) =>
            p.Ge is CircularArc3d a ? new Piece(new CircularArc3d(a.Center, -a.Normal, a.EvaluatePoint(p.G1) - a.Center, a.Radius, 0, p.G1 - p.G0), p.P1, p.P0) :
            p.Ge is LinearEntity3d ? new Piece(new LineSegment3d(p.Ge.EvaluatePoint(p.G1), p.Ge.EvaluatePoint(p.G0)), p.P1, p.P0) : p;

        static Vector3d NormalOf(List<Point3d> pts)
        {
            var n = new Vector3d();
            for (int i = 0; i < pts.Count; i++) n += pts[i].GetAsVector().CrossProduct(pts[(i + 1) % pts.Count].GetAsVector());
            return n.IsZeroLength() ? Vector3d.ZAxis : n.GetNormal();
        }

        static Region FromLoop(List<Point3d> pts, Vector3d normal, List<Piece> pieces)
        {
            var n = normal.IsZeroLength() ? Vector3d.ZAxis : normal.GetNormal();
            if (n.Z < 0 || n.Z == 0 && (n.Y < 0 || n.Y == 0 && n.X < 0)) n = -n;
            var r = new Region { _normal = n, _origin = pts.Count > 0 ? pts[0] : Point3d.Origin };
            var m = r.ToPlane;
            r._paths.Add(pts.Select(p => { var l = p.TransformBy(m); return new Point2d(l.X, l.Y); }).ToList());
            r._paths = FromClipper(Clipper.Union(ToClipper(r._paths), new PathsD(), FillRule.NonZero, Precision));
            if (r._paths.Count == 1 && pieces != null && pieces.All(p => p.Ge is LinearEntity3d || p.Ge is CircularArc3d))
                r._loops.Add(pieces.Select(p => PlaneLoops.Flat(p, q => { var l = q.TransformBy(m); return new Point2d(l.X, l.Y); }, n)).ToList());
            return r;
        }

        static PathsD ToClipper(IEnumerable<List<Point2d>> paths)
        {
            var result = new PathsD();
            foreach (var p in paths)
            {
                var path = new PathD();
                foreach (var q in p) path.Add(new PointD(q.X, q.Y));
                result.Add(path);
            }
            return result;
        }

        static List<List<Point2d>> FromClipper(PathsD paths) => paths.Select(p => p.Select(q => new Point2d(q.x, q.y)).ToList()).ToList();

        public bool IsNull => _paths.Count == 0;
        public Vector3d Normal => _normal;
        public double Area => _loops.Count > 0 ? Math.Abs(_loops.Sum(PlaneLoops.SignedArea)) : Math.Abs(Clipper.Area(ToClipper(_paths)));
        public double Perimeter => _loops.Count > 0 ? _loops.Sum(l => l.Sum(PlaneLoops.Length)) :
            _paths.Sum(p => p.Select((q, i) => q.GetDistanceTo(p[(i + 1) % p.Count])).Sum());

        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            Touch();
            if (!otherRegion._normal.IsParallelTo(_normal) && !otherRegion.IsNull && !IsNull)
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "The regions are not in one plane.");
            var m = ToPlane;
            var other = otherRegion._paths.Select(p => p.Select(q => { var l = otherRegion.World(q).TransformBy(m); return new Point2d(l.X, l.Y); }).ToList());
            var type = operation == BooleanOperationType.BoolUnite ? ClipType.Union :
                       operation == BooleanOperationType.BoolIntersect ? ClipType.Intersection : ClipType.Difference;
            _paths = FromClipper(Clipper.BooleanOp(type, ToClipper(_paths), ToClipper(other), FillRule.NonZero, Precision));
            _loops = new List<List<Curve2d>>();
            // The host empties the argument region.
            otherRegion.Touch();
            otherRegion._paths = new List<List<Point2d>>();
            otherRegion._loops = new List<List<Curve2d>>();
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _paths.SelectMany(p => p).Select(World).ToList();

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend) =>
            _paths.SelectMany(p => p.Select((q, i) => (Curve3d)new LineSegment3d(World(q), World(p[(i + 1) % p.Count])))).ToList();

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var toWorld = ToPlane.Inverse();
            var world = _paths.Select(p => p.Select(q => World(q).TransformBy(transform)).ToList()).ToList();
            _origin = _origin.TransformBy(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
            var m = ToPlane;
            _paths = world.Select(p => p.Select(q => { var l = q.TransformBy(m); return new Point2d(l.X, l.Y); }).ToList()).ToList();
            Point2d Map(Point2d p) { var l = new Point3d(p.X, p.Y, 0).TransformBy(toWorld).TransformBy(transform).TransformBy(m); return new Point2d(l.X, l.Y); }
            _loops = _loops.Select(l => l.Select(c => PlaneLoops.Map(c, Map, transform.GetDeterminant() < 0)).ToList()).ToList();
        }

        /// <summary>The boundary as lines, arcs and circles (as lines of its polygons once booleans have changed it).</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            if (_loops.Count == 0)
            {
                foreach (var c in IntersectionCurves(false)) entitySet.Add(new Line(c.StartPoint, c.EndPoint));
                return;
            }
            var xAxis = World(new Point2d(1, 0)) - World(Point2d.Origin);
            foreach (var c in _loops.SelectMany(l => l))
                entitySet.Add(c is CircularArc2d a ? Curve.CreateFromGeCurve(new CircularArc3d(World(a.Center), _normal, xAxis, a.Radius, a.StartAngle, a.EndAngle))
                                                   : new Line(World(c.StartPoint), World(c.EndPoint)));
        }

        public override Plane GetPlane() => new Plane(_origin, _normal);
    }

    /// <summary>A filled triangle or quadrilateral (2D solid); the trace has the same shape.</summary>
    public class Solid : Entity
    {
        Point3d[] _points = new Point3d[4];

        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _points = new[] { pointer1, pointer2, pointer3, pointer4 }; }

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public Point3d GetPointAt(short index) => _points[index];
        public void SetPointAt(short index, Point3d point) { Touch(); _points[index] = point; }
        internal override IEnumerable<Point3d> ExtentPoints() => _points;
        public override void TransformBy(Matrix3d transform) { Touch(); _points = _points.Select(p => p.TransformBy(transform)).ToArray(); Normal = Normal.TransformBy(transform).GetNormal(); }
        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend)
        {
            // Corner order of a solid is 1-2-4-3.
            var order = new[] { 0, 1, 3, 2 };
            for (int i = 0; i < 4; i++) yield return new LineSegment3d(_points[order[i]], _points[order[(i + 1) % 4]]);
        }
    }

    public class Trace : Solid
    {
        public Trace() { }
        public Trace(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) : base(pointer1, pointer2, pointer3, pointer4) { }
    }

    public class Face : Entity
    {
        Point3d[] _points = new Point3d[4];

        public Face() { }
        public Face(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4, bool e1, bool e2, bool e3, bool e4)
        {
            _points = new[] { pointer1, pointer2, pointer3, pointer4 };
        }

        public Point3d GetVertexAt(short index) => _points[index];
        internal override IEnumerable<Point3d> ExtentPoints() => _points;
        public override void TransformBy(Matrix3d transform) { Touch(); _points = _points.Select(p => p.TransformBy(transform)).ToArray(); }
        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend)
        {
            for (int i = 0; i < 4; i++) yield return new LineSegment3d(_points[i], _points[(i + 1) % 4]);
        }
    }

    public class DBPoint : Entity
    {
        Point3d _position;

        public DBPoint() { }
        public DBPoint(Point3d position) { _position = position; }

        public Point3d Position { get => _position; set { Touch(); _position = value; } }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return _position; }
        public override void TransformBy(Matrix3d transform) { Touch(); _position = _position.TransformBy(transform); }
    }

    /// <summary>3D solids, surfaces and ACIS bodies: the stand-in has no solid modeller.</summary>
    public class Solid3d : Entity
    {
        public override void TransformBy(Matrix3d transform) => throw new NotSupportedException("3D solids are not in the stand-in.");
    }

    public class Surface : Entity
    {
        public override void TransformBy(Matrix3d transform) => throw new NotSupportedException("Surfaces are not in the stand-in.");
    }

    public class Body : Entity
    {
        public static void AcisOut(string fileName, DBObjectCollection entities) =>
            throw new NotSupportedException("Writing ACIS files is not in the stand-in.");
    }

    public class ProxyEntity : Entity
    {
    }

    public class ProxyObject : DBObject
    {
    }

    public abstract class Image : Entity { }

    /// <summary>A placed image: the pixel-to-model transform and the clip boundary in pixel coordinates.</summary>
    public class RasterImage : Image
    {
        Point3d _origin;
        Vector3d _u = Vector3d.XAxis, _v = Vector3d.YAxis;
        Vector2d _size = new Vector2d(1, 1);
        ClipBoundaryType _clipType = ClipBoundaryType.Rect;
        List<Point2d> _clip = new List<Point2d>();
        ObjectId _imageDef, _reactor;

        public ObjectId ImageDefId { get => _imageDef; set { Touch(); _imageDef = value; } }
        public ObjectId ReactorId { get => _reactor; set { Touch(); _reactor = value; } }
        public ClipBoundaryType ClipBoundaryType => _clipType;

        /// <summary>Origin and the full width/height vectors of the image.</summary>
        public CoordinateSystem3d Orientation
        {
            get => new CoordinateSystem3d(_origin, _u, _v);
            set { Touch(); _origin = value.Origin; _u = value.Xaxis; _v = value.Yaxis; }
        }

        public Matrix3d PixelToModelTransform
        {
            get
            {
                var ux = _u / _size.X; var vy = _v / _size.Y;
                // Pixel rows run downward from the top-left corner.
                var top = _origin + _v;
                return new Matrix3d(new double[]
                {
                    ux.X, -vy.X, 0, top.X + ux.X * 0.5 - vy.X * 0.5,
                    ux.Y, -vy.Y, 0, top.Y + ux.Y * 0.5 - vy.Y * 0.5,
                    ux.Z, -vy.Z, 1, top.Z + ux.Z * 0.5 - vy.Z * 0.5,
                    0, 0, 0, 1
                });
            }
        }

        public Point2dCollection GetClipBoundary()
        {
            if (_clip.Count > 0) return new Point2dCollection(_clip.ToArray());
            return new Point2dCollection(new[] { new Point2d(-0.5, -0.5), new Point2d(_size.X - 0.5, _size.Y - 0.5) });
        }

        public void SetClipBoundary(ClipBoundaryType type, Point2dCollection clipBoundary)
        {
            Touch();
            _clipType = type;
            _clip = clipBoundary.Cast<Point2d>().ToList();
        }

        internal void SetSize(Vector2d size) => _size = size;

        internal override IEnumerable<Point3d> ExtentPoints() => new[] { _origin, _origin + _u, _origin + _v, _origin + _u + _v };

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var o = _origin.TransformBy(transform);
            _u = (_origin + _u).TransformBy(transform) - o;
            _v = (_origin + _v).TransformBy(transform) - o;
            _origin = o;
        }
    }

    /// <summary>A masking polygon: a raster image whose pixel grid is its own unit square.</summary>
    public class Wipeout : RasterImage
    {
        /// <summary>Sets the mask from a closed outline in the plane of the given normal.</summary>
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            Touch();
            var pts = points.Cast<Point2d>().ToList();
            if (pts.Count < 3) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A wipeout needs three points.");
            double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y), maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
            var size = Math.Max(maxX - minX, maxY - minY);
            var toWorld = Matrix3d.PlaneToWorld(normal);
            var origin = new Point3d(minX, minY, 0).TransformBy(toWorld);
            Orientation = new CoordinateSystem3d(origin, Vector3d.XAxis.TransformBy(toWorld) * size, Vector3d.YAxis.TransformBy(toWorld) * size);
            SetSize(new Vector2d(1, 1));
            // Boundary in pixel units: x right, y down from the top edge.
            var clip = new Point2dCollection(pts.Select(p => new Point2d((p.X - minX) / size - 0.5, (minY + size - p.Y) / size - 0.5)).ToArray());
            if (!pts[0].IsEqualTo(pts[pts.Count - 1])) clip.Add(clip[0]);
            SetClipBoundary(ClipBoundaryType.Poly, clip);
        }
    }

    public class Viewport : Entity
    {
        public Viewport() { }

        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 1;
        public double Height { get; set; } = 1;
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 1;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public double CustomScale { get => ViewHeight == 0 ? 0 : Height / ViewHeight; set => ViewHeight = value == 0 ? ViewHeight : Height / value; }
        public int Number { get; internal set; } = -1;
        public bool On { get; set; } = true;
        public bool Locked { get; set; }
        public bool PerspectiveOn { get; set; }
        public bool FrontClipOn { get; set; }
        public bool BackClipOn { get; set; }
        public bool NonRectClipOn { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }
        public AnnotationScale AnnotationScale { get; set; } = new AnnotationScale();
        List<ObjectId> _frozen = new List<ObjectId>();
        public ObjectIdCollection GetFrozenLayers() => new ObjectIdCollection(_frozen.ToArray());
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var h = new Vector3d(Width / 2, Height / 2, 0);
            return new[] { CenterPoint - h, CenterPoint + h };
        }
    }

    // ---- overrules ------------------------------------------------------------------------------

    public class Context : RXObject { }

    public abstract class Overrule : RXObject
    {
        static readonly List<(RXClass cls, Overrule rule)> Rules = new List<(RXClass, Overrule)>();

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            lock (Rules)
            {
                if (addAtLast) Rules.Add((targetClass, overrule)); else Rules.Insert(0, (targetClass, overrule));
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (Rules) Rules.RemoveAll(r => r.cls == targetClass && r.rule == overrule);
        }

        internal static IEnumerable<T> For<T>(RXObject subject) where T : Overrule
        {
            if (!Overruling) return Enumerable.Empty<T>();
            lock (Rules)
                return Rules.Where(r => subject.GetRXClass().IsDerivedFrom(r.cls) && r.rule is T t && t.IsApplicable(subject)).Select(r => (T)r.rule).ToList();
        }

        public virtual bool IsApplicable(RXObject overruledSubject) => true;
    }

    public abstract class GripData : RXObject
    {
        public enum ReturnValue { Failure = 0, Success = 1, GripHotToWarm = 2, ChangeDefaultGrip = 3 }

        public Point3d GripPoint { get; set; }
        public object AppData { get; set; }
        public virtual ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags) => ReturnValue.Failure;
    }

    public sealed class GripDataCollection : List<GripData>, IDisposable
    {
        public void Dispose() { }
    }

    public abstract class GripOverrule : Overrule
    {
        /// <summary>The entity's own grips; the stand-in gives none beyond what overrules add.</summary>
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) { }
    }
}
