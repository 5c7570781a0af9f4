// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// entities (layer, colour, linetype and the other common properties, transforms, extents, intersections)
// and the curve base class, whose queries run on the entity's own line and arc pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d : IEquatable<Extents3d>
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d src)
        {
            AddPoint(src.MinPoint);
            AddPoint(src.MaxPoint);
        }

        public void Set(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }

        /// <summary>The box around the transformed corners.</summary>
        public void TransformBy(Matrix3d m)
        {
            var corners = Corners().Select(c => c.TransformBy(m)).ToList();
            var e = FromPoints(corners);
            MinPoint = e.MinPoint;
            MaxPoint = e.MaxPoint;
        }

        internal IEnumerable<Point3d> Corners()
        {
            var a = MinPoint; var b = MaxPoint;
            for (int i = 0; i < 8; i++)
                yield return new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
        }

        internal static Extents3d FromPoints(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }

        public bool IsEqualTo(Extents3d other) => IsEqualTo(other, Tolerance.Global);
        public bool IsEqualTo(Extents3d other, Tolerance tol) => MinPoint.IsEqualTo(other.MinPoint, tol) && MaxPoint.IsEqualTo(other.MaxPoint, tol);
        public bool Equals(Extents3d other) => MinPoint == other.MinPoint && MaxPoint == other.MaxPoint;
        public override bool Equals(object obj) => obj is Extents3d e && Equals(e);
        public override int GetHashCode() => MinPoint.GetHashCode() ^ MaxPoint.GetHashCode() * 7;
        public static bool operator ==(Extents3d a, Extents3d b) => a.Equals(b);
        public static bool operator !=(Extents3d a, Extents3d b) => !a.Equals(b);
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public struct PlotStyleDescriptor : IEquatable<PlotStyleDescriptor>
    {
        public PlotStyleDescriptor(ObjectId id, PlotStyleNameType type)
        {
            PlotStyleNameId = id;
            PlotStyleNameType = type;
        }

        public ObjectId PlotStyleNameId { get; }
        public PlotStyleNameType PlotStyleNameType { get; }
        public bool Equals(PlotStyleDescriptor other) => PlotStyleNameId == other.PlotStyleNameId && PlotStyleNameType == other.PlotStyleNameType;
        public override bool Equals(object obj) => obj is PlotStyleDescriptor p && Equals(p);
        public override int GetHashCode() => PlotStyleNameId.GetHashCode() ^ (int)PlotStyleNameType;
        public static bool operator ==(PlotStyleDescriptor a, PlotStyleDescriptor b) => a.Equals(b);
        public static bool operator !=(PlotStyleDescriptor a, PlotStyleDescriptor b) => !a.Equals(b);
    }

    public enum PlotStyleNameType { PlotStyleNameByLayer = 0, PlotStyleNameByBlock = 1, PlotStyleNameIsDictDefault = 2, PlotStyleNameById = 3 }

    public abstract class Entity : DBObject
    {
        // The names are kept for an entity not yet in a database; filed is only the id, so an entity
        // moved to another layer files the same but for the layer id.
        [NotFiled] string _layerName = "0";
        ObjectId _layerId;
        [NotFiled] string _linetypeName = "ByLayer";
        ObjectId _linetypeId;
        Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        double _linetypeScale = 1;
        LineWeight _lineWeight = LineWeight.ByLayer;
        ObjectId _material;
        PlotStyleDescriptor _plotStyle;
        Transparency _transparency = new Transparency(TransparencyMethod.ByLayer);
        bool _visible = true;

        protected Entity() { }
        protected Entity(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        Database Db => Database ?? HostApplicationServices.WorkingDatabase;

        static ObjectId Lookup(Database db, ObjectId tableId, string name)
        {
            if (db == null || string.IsNullOrEmpty(name)) return ObjectId.Null;
            return ((SymbolTable)tableId.Slot.Object).Find(name);
        }

        public string Layer
        {
            get => _layerId.IsValid && _layerId.Slot.Object is SymbolTableRecord r ? r.Name : _layerName;
            set
            {
                Touch();
                var db = Db;
                var id = db == null ? ObjectId.Null : Lookup(db, db.LayerTableId, value);
                if (db != null && id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No layer named " + value + ".");
                _layerName = value;
                _layerId = id;
            }
        }

        public ObjectId LayerId
        {
            get => !_layerId.IsNull ? _layerId : Database == null ? ObjectId.Null : Lookup(Database, Database.LayerTableId, _layerName);
            set
            {
                Touch();
                _layerId = value;
                if (value.Slot?.Object is SymbolTableRecord r) _layerName = r.Name;
            }
        }

        public string Linetype
        {
            get => _linetypeId.IsValid && _linetypeId.Slot.Object is SymbolTableRecord r ? r.Name : _linetypeName;
            set
            {
                Touch();
                var db = Db;
                var id = db == null ? ObjectId.Null : Lookup(db, db.LinetypeTableId, value);
                if (db != null && id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No linetype named " + value + ".");
                _linetypeName = value;
                _linetypeId = id;
            }
        }

        public ObjectId LinetypeId
        {
            get => !_linetypeId.IsNull ? _linetypeId : Database == null ? ObjectId.Null : Lookup(Database, Database.LinetypeTableId, _linetypeName);
            set
            {
                Touch();
                _linetypeId = value;
                if (value.Slot?.Object is SymbolTableRecord r) _linetypeName = r.Name;
            }
        }

        public Color Color { get => _color; set { Touch(); _color = value ?? throw new ArgumentNullException(nameof(value)); } }
        public int ColorIndex { get => _color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public EntityColor EntityColor => _color.EntityColor;
        public double LinetypeScale { get => _linetypeScale; set { Touch(); _linetypeScale = value; } }
        public LineWeight LineWeight { get => _lineWeight; set { Touch(); _lineWeight = value; } }
        public ObjectId MaterialId { get => _material; set { Touch(); _material = value; } }
        public string Material => _material.Slot?.Object is DBObject m ? m.GetType().Name : "ByLayer";
        public PlotStyleDescriptor PlotStyleNameId { get => _plotStyle; set { Touch(); _plotStyle = value; } }
        public Transparency Transparency { get => _transparency; set { Touch(); _transparency = value; } }
        public bool Visible { get => _visible; set { Touch(); _visible = value; } }
        public ObjectId BlockId => OwnerId;
        public string BlockName => OwnerId.Slot?.Object is BlockTableRecord b ? b.Name : "";
        public virtual bool IsPlanar => true;

        internal override void OnAppended(Database database)
        {
            // Names given before the entity had a database are resolved now.
            if (_layerId.IsNull) _layerId = Lookup(database, database.LayerTableId, _layerName);
            if (_layerId.IsNull) { _layerId = database.LayerZero; _layerName = "0"; }
            if (_linetypeId.IsNull) _linetypeId = Lookup(database, database.LinetypeTableId, _linetypeName);
        }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(Db);

        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            Touch();
            LayerId = db.Clayer;
            LinetypeId = db.ByLayerLinetype;
            _color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);
            _lineWeight = LineWeight.ByLayer;
            _linetypeScale = 1;
            _transparency = new Transparency(TransparencyMethod.ByLayer);
        }

        public void SetPropertiesFrom(Entity entity)
        {
            Touch();
            _layerName = entity._layerName; _layerId = entity.LayerId;
            _linetypeName = entity._linetypeName; _linetypeId = entity.LinetypeId;
            _color = entity._color;
            _linetypeScale = entity._linetypeScale;
            _lineWeight = entity._lineWeight;
            _material = entity._material;
            _plotStyle = entity._plotStyle;
            _transparency = entity._transparency;
            _visible = entity._visible;
        }

        // ---- geometry ---------------------------------------------------------------------

        /// <summary>Points whose box is the entity's extents (overridden per entity).</summary>
        internal virtual IEnumerable<Point3d> ExtentPoints() => throw new Runtime.Exception(ErrorStatus.InvalidExtents);

        public virtual Extents3d GeometricExtents => Extents3d.FromPoints(ExtentPoints());

        public Extents3d Bounds => GeometricExtents;

        public virtual void TransformBy(Matrix3d transform) =>
            throw new NotSupportedException("Transforming a " + GetType().Name + " is not in the stand-in.");

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }

        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable, "A " + GetType().Name + " cannot be exploded.");

        public virtual Plane GetPlane() => new Plane(Point3d.Origin, Vector3d.ZAxis);

        /// <summary>The curves that stand for the entity in intersections (none when it has no outline).</summary>
        internal virtual IEnumerable<Curve3d> IntersectionCurves(bool extend) => Enumerable.Empty<Curve3d>();

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            IntersectWith(entityPointer, intersectType, points, thisGraphicSystemMarker.ToInt64(), otherGraphicSystemMarker.ToInt64());

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker)
        {
            var mine = IntersectionCurves(intersectType == Intersect.ExtendThis || intersectType == Intersect.ExtendBoth).ToList();
            var theirs = entityPointer.IntersectionCurves(intersectType == Intersect.ExtendArgument || intersectType == Intersect.ExtendBoth).ToList();
            var tol = Tolerance.Global;
            foreach (var a in mine)
                foreach (var b in theirs)
                {
                    using (var x = new CurveCurveIntersector3d(a, b, Vector3d.ZAxis))
                        for (int i = 0; i < x.NumberOfIntersectionPoints; i++)
                        {
                            var p = x.GetIntersectionPoint(i);
                            if (!points.Cast<Point3d>().Any(q => q.IsEqualTo(p, tol))) points.Add(p);
                        }
                }
        }

        /// <summary>As the other overload; the stand-in intersects in 3D and does not project onto the plane.</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            IntersectWith(entityPointer, intersectType, points, thisGraphicSystemMarker, otherGraphicSystemMarker);

        public void Highlight() { }
        public void Unhighlight() { }
        public void Draw() { }

        public void GetGripPoints(Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds) =>
            throw new NotSupportedException("Grip points are not in the stand-in.");
    }

    /// <summary>One line or arc of a curve, with the curve's parameter range P0..P1 mapped linearly on the piece's G0..G1.</summary>
    internal struct Piece
    {
        public Curve3d Ge;
        public double P0, P1, G0, G1;

        public Piece(Curve3d ge, double p0, double p1)
        {
            Ge = ge;
            P0 = p0;
            P1 = p1;
            var iv = ge.GetInterval();
            G0 = iv.LowerBound;
            G1 = iv.UpperBound;
        }

        public double ToGe(double p) => P1 == P0 ? G0 : G0 + (p - P0) / (P1 - P0) * (G1 - G0);
        public double ToParam(double g) => G1 == G0 ? P0 : P0 + (g - G0) / (G1 - G0) * (P1 - P0);
        public double Length => Ge.GetLength(G0, G1, 1e-9);
    }

    public abstract class Curve : Entity
    {
        protected Curve() { }
        protected Curve(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        /// <summary>The curve as line and arc pieces over its parameter range (none for a curve the stand-in cannot model).</summary>
        internal virtual List<Piece> Pieces() => new List<Piece>();

        List<Piece> NonEmpty()
        {
            var pieces = Pieces();
            if (pieces.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The curve is empty.");
            return pieces;
        }

        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new NotSupportedException("Setting StartPoint of a " + GetType().Name + " is not in the stand-in."); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new NotSupportedException("Setting EndPoint of a " + GetType().Name + " is not in the stand-in."); }
        public virtual double StartParam => NonEmpty()[0].P0;
        public virtual double EndParam { get { var p = NonEmpty(); return p[p.Count - 1].P1; } }
        public virtual bool Closed { get => StartPoint.IsEqualTo(EndPoint); set => throw new NotSupportedException("Setting Closed of a " + GetType().Name + " is not in the stand-in."); }

        /// <summary>Area enclosed by the curve (as if closed), from its sample polygon in its own plane.</summary>
        public virtual double Area
        {
            get
            {
                var pts = SamplePolygon();
                if (pts.Count < 3) return 0;
                var plane = GetPlane();
                var n = plane.Normal;
                var sum = new Vector3d();
                for (int i = 0; i < pts.Count; i++)
                    sum += pts[i].GetAsVector().CrossProduct(pts[(i + 1) % pts.Count].GetAsVector());
                return Math.Abs(sum.DotProduct(n)) / 2;
            }
        }

        internal List<Point3d> SamplePolygon()
        {
            var pts = new List<Point3d>();
            foreach (var piece in Pieces())
            {
                var s = piece.Ge.SamplePoints(piece.G0, piece.G1, 1e-6);
                for (int i = 0; i < s.Length - 1; i++) pts.Add(s[i]);
            }
            return pts;
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var piece in Pieces())
            {
                if (piece.Ge is LinearEntity3d)
                {
                    yield return piece.Ge.EvaluatePoint(piece.G0);
                    yield return piece.Ge.EvaluatePoint(piece.G1);
                }
                else if (piece.Ge is CircularArc3d arc)
                {
                    yield return arc.EvaluatePoint(piece.G0);
                    yield return arc.EvaluatePoint(piece.G1);
                    // The extreme point of the circle along each world axis, where the arc passes it.
                    foreach (var axis in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
                    {
                        var inPlane = axis - arc.Normal * axis.DotProduct(arc.Normal);
                        if (inPlane.IsZeroLength()) continue;
                        foreach (var dir in new[] { inPlane.GetNormal(), -inPlane.GetNormal() })
                        {
                            var p = arc.Center + dir * arc.Radius;
                            if (arc.ContainsAngle(arc.AngleOf(p), 1e-12)) yield return p;
                        }
                    }
                }
                else foreach (var p in piece.Ge.SamplePoints(piece.G0, piece.G1, 1e-6)) yield return p;
            }
        }

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend) => Pieces().Select(p => p.Ge);

        Piece PieceAt(double param)
        {
            var pieces = NonEmpty();
            foreach (var p in pieces) if (param <= p.P1 + 1e-12) return p;
            return pieces[pieces.Count - 1];
        }

        public virtual Point3d GetPointAtParameter(double value)
        {
            if (value < StartParam - 1e-9 || value > EndParam + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The parameter is off the curve.");
            var p = PieceAt(value);
            return p.Ge.EvaluatePoint(p.ToGe(value));
        }

        public virtual double GetParameterAtPoint(Point3d point)
        {
            Piece best = default; double bestD = double.MaxValue, bestG = 0;
            foreach (var p in NonEmpty())
            {
                var g = p.Ge.GetClosestPointTo(point).Parameter;
                var d = p.Ge.EvaluatePoint(g).DistanceTo(point);
                if (d < bestD - 1e-12) { bestD = d; best = p; bestG = g; }
            }
            if (bestD > Math.Max(Tolerance.Global.EqualPoint, 1e-8) * 100) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the curve.");
            return best.ToParam(bestG);
        }

        public virtual double GetDistanceAtParameter(double value)
        {
            double d = 0;
            foreach (var p in NonEmpty())
            {
                if (value >= p.P1) { d += p.Length; continue; }
                if (value > p.P0) d += p.Ge.GetLength(p.G0, p.ToGe(value), 1e-9);
                break;
            }
            return d;
        }

        public virtual double GetParameterAtDistance(double dist)
        {
            if (dist < -1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The distance is negative.");
            double walked = 0;
            var pieces = NonEmpty();
            foreach (var p in pieces)
            {
                var len = p.Length;
                if (walked + len >= dist - 1e-12)
                {
                    var rest = dist - walked;
                    if (p.Ge is LinearEntity3d || p.Ge is CircularArc3d) return len == 0 ? p.P0 : p.P0 + (p.P1 - p.P0) * rest / len;
                    double lo = p.P0, hi = p.P1;
                    for (int i = 0; i < 60; i++)
                    {
                        var mid = (lo + hi) / 2;
                        if (p.Ge.GetLength(p.G0, p.ToGe(mid), 1e-9) < rest) lo = mid; else hi = mid;
                    }
                    return (lo + hi) / 2;
                }
                walked += len;
            }
            if (dist <= walked + 1e-9) return pieces[pieces.Count - 1].P1;
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "The distance is past the end of the curve.");
        }

        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));
        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

        public Vector3d GetFirstDerivative(double value)
        {
            var p = PieceAt(value);
            var g = p.ToGe(value);
            var scale = p.P1 == p.P0 ? 1 : (p.G1 - p.G0) / (p.P1 - p.P0);
            if (p.Ge is LinearEntity3d l) return l.Direction * scale;
            if (p.Ge is CircularArc3d arc)
            {
                var radial = arc.EvaluatePoint(g) - arc.Center;
                return arc.Normal.CrossProduct(radial) * scale;
            }
            const double h = 1e-6;
            var a = p.Ge.EvaluatePoint(Math.Max(p.G0, g - h));
            var b = p.Ge.EvaluatePoint(Math.Min(p.G1, g + h));
            return (b - a) / (Math.Min(p.G1, g + h) - Math.Max(p.G0, g - h)) * scale;
        }

        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            Point3d best = default; double bestD = double.MaxValue;
            foreach (var c in extend ? IntersectionCurves(true) : Pieces().Select(p => p.Ge))
            {
                var q = c.GetClosestPointTo(givenPoint).Point;
                var d = q.DistanceTo(givenPoint);
                if (d < bestD) { bestD = d; best = q; }
            }
            if (bestD == double.MaxValue) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The curve is empty.");
            return best;
        }

        /// <summary>The closest point along a direction: the point is projected onto the curve's plane first.</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            var plane = GetPlane();
            return GetClosestPointTo(givenPoint.Project(plane, direction), extend);
        }

        /// <summary>The curve as one geometry curve (a composite for several pieces).</summary>
        public Curve3d GetGeCurve() => GetGeCurve(Tolerance.Global);

        public virtual Curve3d GetGeCurve(Tolerance tolerance)
        {
            var pieces = NonEmpty();
            if (pieces.Count == 1) return (Curve3d)pieces[0].Ge.Clone();
            return new CompositeCurve3d(pieces.Select(p => (Curve3d)p.Ge.Clone()).ToArray());
        }

        public static Curve CreateFromGeCurve(Curve3d geCurve) => CreateFromGeCurve(geCurve, Tolerance.Global);

        public static Curve CreateFromGeCurve(Curve3d geCurve, Tolerance tolerance)
        {
            switch (geCurve)
            {
                case LineSegment3d s: return new Line(s.StartPoint, s.EndPoint);
                case Line3d l: return new Xline { BasePoint = l.PointOnLine, UnitDir = l.Direction.GetNormal() };
                case CircularArc3d a when a.EndAngle - a.StartAngle >= 2 * Math.PI - 1e-12:
                    return new Circle(a.Center, a.Normal, a.Radius);
                case CircularArc3d a:
                    return Arc.FromGe(a);
                case NurbCurve3d n: return new Spline(n);
                case CompositeCurve3d c: return Polyline.FromGePieces(c.GetCurves(), tolerance);
                default: throw new NotSupportedException("Making a database curve from a " + geCurve.GetType().Name + " is not in the stand-in.");
            }
        }

        /// <summary>The part of the curve between two parameters, as a new curve of the same kind.</summary>
        internal virtual Curve Between(double from, double to) =>
            throw new NotSupportedException("Splitting a " + GetType().Name + " is not in the stand-in.");

        public DBObjectCollection GetSplitCurves(DoubleCollection value)
        {
            var ps = value.Cast<double>().Where(v => v > StartParam + 1e-10 && v < EndParam - 1e-10).Distinct().OrderBy(v => v).ToList();
            var result = new DBObjectCollection();
            var bounds = new List<double> { StartParam };
            bounds.AddRange(ps);
            bounds.Add(EndParam);
            if (Closed && ps.Count > 0)
            {
                // A closed curve split at n points gives n pieces: the last runs on through the start.
                for (int i = 0; i < ps.Count - 1; i++) result.Add(Between(ps[i], ps[i + 1]));
                result.Add(BetweenWrapping(ps[ps.Count - 1], ps[0]));
                return result;
            }
            for (int i = 0; i < bounds.Count - 1; i++) result.Add(Between(bounds[i], bounds[i + 1]));
            return result;
        }

        internal virtual Curve BetweenWrapping(double from, double to) => Between(from, to);

        public DBObjectCollection GetSplitCurves(Point3dCollection points) =>
            GetSplitCurves(new DoubleCollection(points.Cast<Point3d>().Select(GetParameterAtPoint).ToArray()));

        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) =>
            throw new NotSupportedException("Offsetting a " + GetType().Name + " is not in the stand-in.");

        /// <summary>The curve flattened onto a plane along its normal.</summary>
        public Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            var m = Matrix3d.Projection(planeToProjectOn, planeToProjectOn.Normal);
            var copy = (Curve)Clone();
            copy.TransformBy(m);
            return copy;
        }

        public override Plane GetPlane()
        {
            var pts = SamplePolygon();
            if (pts.Count == 0) return base.GetPlane();
            var origin = pts[0];
            var n = new Vector3d();
            for (int i = 0; i < pts.Count; i++)
                n += (pts[i] - origin).CrossProduct(pts[(i + 1) % pts.Count] - origin);
            return new Plane(origin, n.IsZeroLength() ? Vector3d.ZAxis : n.GetNormal());
        }
    }
}
