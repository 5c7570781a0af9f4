/*
 * Turns boundary curves into plane-local hatch rings, each paired with the ObjectIds of the curves
 * that formed it. The plane is either the caller's (checked and normalized), or taken from the
 * first polyline, circle or arc, or else from three non-collinear curve endpoints. Read maps every
 * point into plane coordinates and throws for points off the plane's elevation. Closed polylines
 * and circles become rings at once, while lines and arcs are chained end to end into loops, with
 * forks and gaps rejected. BareState separately reduces a boundary entity to a string built from a
 * stripped copy.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

internal static class HatchCreationInput
{
    private const double RoundoffMargin = 7.105427357601002e-15;

    /// <summary>
    /// Accepts only curves with a null ObjectId, so every source array it returns is empty. The
    /// curves are checked before any plane is resolved, so an empty list or a database-resident
    /// curve fails first.
    /// </summary>
    internal static (HatchPlaneDefinition Plane,
        List<HatchRing> Rings, List<ObjectId[]> Sources) ReadTransient(
        IReadOnlyList<Curve> curves, HatchPlaneDefinition plane, double tolerance)
    {
        if (curves.Count == 0)
        {
            throw new NotSupportedException("点取未找到闭合区域，请检查当前视图、边界闭合和点的位置。");
        }
        if (curves.Any(curve => curve is null || !curve.ObjectId.IsNull))
        {
            throw new ArgumentException("点取追踪需要脱库临时曲线。");
        }

        // The plane is resolved before reading because Read needs its normal for the transform and
        // the elevation check.
        var resolved = Plane(curves, plane);
        var rings = new List<HatchRing>();
        var sources = new List<ObjectId[]>();
        Read(curves, resolved, tolerance, rings, sources);
        return (resolved, rings, sources);
    }

    /// <summary>
    /// A supplied plane wins even if the curves disagree with it; curves that don't fit then fail
    /// later in Read. A NaN or infinite normal component, a zero-length normal or a non-finite
    /// elevation is rejected before normalizing, since a zero vector has no direction to normalize
    /// to.
    /// </summary>
    internal static HatchPlaneDefinition Plane(
        IReadOnlyList<Curve> curves, HatchPlaneDefinition supplied)
    {
        if (supplied is not null)
        {
            var normal = Vector(supplied.Normal);
            if (!Finite(normal.X) || !Finite(normal.Y) ||
                !Finite(normal.Z) || normal.Length == 0 ||
                !Finite(supplied.Elevation))
            {
                throw new ArgumentException("填充平面必须有有限、非零"
                    + "法向及有限高程。");
            }
            // Only the normal is rescaled and the elevation is kept as given: normal (0,0,2) with
            // elevation 5 becomes (0,0,1) at 5.
            normal = normal.GetNormal();
            return new HatchPlaneDefinition(
                new HatchWorldPoint(normal.X, normal.Y, normal.Z),
                supplied.Elevation);
        }
        // The first curve in list order that is a Polyline, Circle or Arc decides the plane, and
        // later curves are not consulted here. A polyline supplies its own Elevation, while
        // circles and arcs derive it from their center.
        foreach (var item in curves)
        {
            switch (item)
            {
                case Polyline polyline:
                    return new(
                        new HatchWorldPoint(
                            polyline.Normal.X, polyline.Normal.Y,
                            polyline.Normal.Z), polyline.Elevation);
                case Circle circle:
                    return From(circle.Normal, circle.Center);
                case Arc arc:
                    return From(arc.Normal, arc.Center);
            }
        }

        // This fallback covers lists with no such curve, for example only lines. It needs at least
        // three endpoints, so a single Line, which gives two points, is rejected.
        var points = curves
            .SelectMany(curve => new[] { curve.StartPoint, curve.EndPoint })
            .ToArray();
        if (points.Length < 3)
        {
            throw new NotSupportedException("边界不足以确定填充平面。");
        }
        // Pairs points against points[0] and returns the first pair with a nonzero cross product,
        // however small. For (0,0,0), (1,0,0), (0,1,0) the first pair gives normal (0,0,1) and
        // elevation 0.
        var origin = points[0];
        foreach (var first in points.Skip(1))
        {
            foreach (var second in points.Skip(2))
            {
                var normal = (first - origin).CrossProduct(second - origin);
                if (normal.Length > 0)
                {
                    return From(normal.GetNormal(), origin);
                }
            }
        }
        throw new NotSupportedException("边界共线，无法确定有面积的填充平面。");
    }

    /// <summary>
    /// Appends to the caller's lists rather than replacing them, adding one ring and one source
    /// array together so their indexes stay aligned. Polyline and circle rings are added in input
    /// order; rings chained from lines and arcs follow after all curves are read.
    /// </summary>
    internal static void Read(IReadOnlyList<Curve> curves,
        HatchPlaneDefinition plane, double tolerance,
        List<HatchRing> rings, List<ObjectId[]> sources)
    {
        var target = Vector(plane.Normal);
        // The Z of a transformed world point is what Converter compares with the plane's
        // elevation.
        var transform = Matrix3d.WorldToPlane(target);
        var conversion = new Converter(plane, tolerance, transform);
        var segments = new List<Segment>();
        foreach (var curve in curves)
        {
            switch (curve)
            {
                // The exact-type guard sends subclasses to the default branch, which throws. Open
                // polylines are refused rather than closed.
                case Polyline polyline when curve.GetType() == typeof(Polyline):
                    {
                        if (!polyline.Closed)
                        {
                            throw new NotSupportedException(
                                "选择的 Polyline 必须已闭合，不会自动闭合。");
                        }
                        Parallel(polyline.Normal, target);
                        // Antiparallel normals pass the Parallel check, so a polyline whose normal
                        // points against the target has its bulges negated to keep arc directions
                        // right in plane coordinates.
                        var direction = polyline.Normal.DotProduct(target) > 0
                            ? 1 : -1;
                        var vertices = new List<HatchVertex>();
                        for (var i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            var point = conversion.ToPlane(
                                polyline.GetPoint3dAt(i));
                            vertices.Add(new HatchVertex(point.X, point.Y,
                                direction * polyline.GetBulgeAt(i)));
                        }
                        rings.Add(new HatchRing(vertices));
                        sources.Add(Source(polyline));
                        break;
                    }
                case Circle circle when curve.GetType() == typeof(Circle):
                    {
                        Parallel(circle.Normal, target);
                        var origin = conversion.ToPlane(circle.Center);
                        // A circle becomes two vertices at the ends of its horizontal diameter,
                        // each with bulge 1, which is a semicircle. Center (5,0) with radius 2
                        // gives (3,0) and (7,0).
                        rings.Add(new HatchRing(new[]{
                            new HatchVertex(origin.X - circle.Radius,
                                origin.Y, 1),
                            new HatchVertex(origin.X + circle.Radius,
                                origin.Y, 1) }));
                        sources.Add(Source(circle));
                        break;
                    }
                case Line or Arc when curve.GetType() == typeof(Line) ||
                                      curve.GetType() == typeof(Arc):
                    {
                        var bulge = 0.0;
                        if (curve is Arc arc)
                        {
                            Parallel(arc.Normal, target);
                            // Bulge is the tangent of a quarter of the sweep, signed as in the
                            // polyline case. A quarter arc of π/2 gives tan(π/8) ≈ 0.414, and a
                            // half arc gives 1.
                            bulge = Math.Tan(arc.TotalAngle / 4.0) *
                                (arc.Normal.DotProduct(target) > 0 ? 1 : -1);
                            // The center is projected only for its elevation check; the result is
                            // unused.
                            _ = conversion.ToPlane(arc.Center);
                        }
                        segments.Add(new Segment(
                            conversion.ToPlane(curve.StartPoint),
                            conversion.ToPlane(curve.EndPoint),
                            bulge, curve.ObjectId));
                        break;
                    }
                default:
                    throw new NotSupportedException(
                        "创建边界支持普通闭合 Polyline、Circle "
                        + "和 Line/Arc 闭合环。");
            }
        }

        // Each pass starts a loop from the first remaining segment and extends it from its free
        // end until that end meets the loop's start. Exactly one remaining segment must touch the
        // free end: two is treated as a fork and none as a gap, and both throw. The start point is
        // not repeated when the loop closes.
        while (segments.Count != 0)
        {
            var segment = segments[0];
            segments.RemoveAt(0);
            var loopStart = segment.Start;
            var loopEnd = segment.End;
            var vertices = new List<HatchVertex>{
                new(loopStart.X, loopStart.Y, segment.Bulge) };
            var ids = new List<ObjectId>();
            // Null ids are skipped, so transient pieces add nothing to the loop's source array.
            if (!segment.Id.IsNull)
            {
                ids.Add(segment.Id);
            }
            while (!Connected(loopStart, loopEnd, tolerance))
            {
                var connector = -1;
                for (var i = 0; i < segments.Count; i++)
                {
                    if (!Connected(segments[i].Start, loopEnd, tolerance) &&
                        !Connected(segments[i].End, loopEnd, tolerance))
                    {
                        continue;
                    }
                    if (connector >= 0)
                    {
                        throw new NotSupportedException(
                            "Line/Arc 边界存在分叉，不猜测路径。");
                    }
                    connector = i;
                }
                if (connector < 0)
                {
                    throw new NotSupportedException(
                        "Line/Arc 边界开放，不补缝。");
                }
                var next = segments[connector];
                segments.RemoveAt(connector);
                // A segment that touches by its End is walked backwards, so its bulge is negated.
                // With the free end at (1,0) and a segment from (1,1) to (1,0), vertex (1,0) gets
                // the negated bulge and the free end moves to (1,1).
                var reversed = !Connected(next.Start, loopEnd, tolerance);
                vertices.Add(new HatchVertex(loopEnd.X, loopEnd.Y,
                    reversed ? -next.Bulge : next.Bulge));
                loopEnd = reversed ? next.Start : next.End;
                if (!next.Id.IsNull)
                {
                    ids.Add(next.Id);
                }
            }
            rings.Add(new HatchRing(vertices));
            sources.Add(ids.ToArray());
        }
    }

    /// <summary>
    /// Endpoints are plane-local, and the bulge is for the Start-to-End direction.
    /// </summary>
    private readonly record struct Segment(Point2d Start,
        Point2d End, double Bulge, ObjectId Id);

    /// <summary>
    /// ToPlane checks rather than projects: a point whose plane Z differs from the elevation by
    /// more than the tolerance throws instead of being flattened.
    /// </summary>
    private sealed class Converter(HatchPlaneDefinition plane,
        double tolerance, Matrix3d transform)
    {
        internal Point2d ToPlane(Point3d world)
        {
            var point = world.TransformBy(transform);
            if (Math.Abs(point.Z - plane.Elevation) > tolerance)
            {
                throw new NotSupportedException(
                    "边界不在同一填充平面内，不投影或拉平。");
            }
            return new Point2d(point.X, point.Y);
        }
    }

    /// <summary>
    /// The string joins the extension dictionary id and the canonical form of a fresh copy that
    /// carries only geometry, general entity properties, visibility and XData, so it reflects just
    /// those parts. The copy and the XData buffer are disposed on leaving.
    /// </summary>
    internal static string BareState(Entity source)
    {
        using var bare = Bare(source);
        bare.SetPropertiesFrom(source);
        bare.Visible = source.Visible;
        using var data = source.XData;
        if (data is not null)
        {
            bare.XData = data;
        }
        var extension = source.ExtensionDictionary;
        return extension + ":" + StoredStateFiler.Canonical(bare,
            new Dictionary<ObjectId, string>(), false);
    }

    /// <summary>
    /// Copies geometry and thickness, plus polyline bulges and widths, into a new entity; other
    /// types throw. If adding a vertex fails, the half-built polyline is disposed before the
    /// exception goes on.
    /// </summary>
    private static Entity Bare(Entity entity)
    {
        switch (entity)
        {
            case Line line:
                return new Line(line.StartPoint, line.EndPoint)
                {
                    Normal = line.Normal,
                    Thickness = line.Thickness
                };
            case Circle circle:
                return new Circle(circle.Center, circle.Normal,
                    circle.Radius) { Thickness = circle.Thickness };
            case Arc arc:
                return new Arc(arc.Center, arc.Normal, arc.Radius,
                    arc.StartAngle, arc.EndAngle)
                { Thickness = arc.Thickness };
            case Polyline polyline:
                {
                    var bare = new Polyline
                    {
                        Closed = polyline.Closed,
                        Normal = polyline.Normal,
                        Elevation = polyline.Elevation,
                        Thickness = polyline.Thickness
                    };
                    try
                    {
                        for (var i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            bare.AddVertexAt(i, polyline.GetPoint2dAt(i),
                                polyline.GetBulgeAt(i),
                                polyline.GetStartWidthAt(i),
                                polyline.GetEndWidthAt(i));
                        }
                        return bare;
                    }
                    catch
                    {
                        bare.Dispose();
                        throw;
                    }
                }
            default:
                throw new NotSupportedException(
                    "未知边界实体，不能证明属性保持。");
        }
    }

    /// <summary>
    /// Uses exact type comparison, so subclasses of these four types return false, matching the
    /// guards in Read.
    /// </summary>
    internal static bool Primitive(DBObject value)
    {
        return value.GetType() == typeof(Polyline) ||
               value.GetType() == typeof(Line) ||
               value.GetType() == typeof(Arc) ||
               value.GetType() == typeof(Circle);
    }

    internal static Vector3d Vector(HatchWorldPoint value)
    {
        return new Vector3d(value.X, value.Y, value.Z);
    }

    /// <summary>
    /// A database-resident entity gives a one-id array, and a transient one gives an empty array.
    /// </summary>
    private static ObjectId[] Source(Entity entity)
    {
        return entity.ObjectId.IsNull ? Array.Empty<ObjectId>()
            : new[] { entity.ObjectId };
    }

    /// <summary>
    /// Elevation is the point's projection onto the normal: normal (0,0,1) and center (2,3,5) give
    /// 5. It is a true distance only when the normal has unit length.
    /// </summary>
    private static HatchPlaneDefinition From(Vector3d normal, Point3d point)
    {
        return new(new HatchWorldPoint(normal.X, normal.Y, normal.Z),
            point.GetAsVector().DotProduct(normal));
    }

    /// <summary>
    /// Uses an absolute cross-product threshold, so normals in the same or the opposite direction
    /// both pass.
    /// </summary>
    private static void Parallel(Vector3d actual, Vector3d target)
    {
        if (actual.CrossProduct(target).Length > 1e-10)
        {
            throw new NotSupportedException("圆弧/多段线法向与目标平面不平行。");
        }
    }

    /// <summary>
    /// The allowed gap is the smaller of the tolerance and a margin scaled by the largest
    /// coordinate magnitude, which is taken as at least 1. Near coordinates of 1000 that margin is
    /// about 7.1e-12, so with a tolerance of 1e-6 the ends must still meet within 7.1e-12.
    /// </summary>
    private static bool Connected(Point2d left, Point2d right, double tolerance)
    {
        return left.GetDistanceTo(right) <= Math.Min(tolerance,
            RoundoffMargin * Math.Max(1, Math.Max(Math.Max(Math.Abs(left.X),
            Math.Abs(left.Y)), Math.Max(Math.Abs(right.X),
            Math.Abs(right.Y)))));
    }

    /// <summary>
    /// NaN and both infinities count as not finite.
    /// </summary>
    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
