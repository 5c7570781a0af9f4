/*
 * Turns hatch loops into rings of vertices and bulges, compares rings, rebuilds them as closed
 * polylines, and holds the rings for one hatch before and after a change. Read accepts only lines
 * and circular arcs, checks that the loop is continuous and closed, and converts each arc to a
 * signed bulge. Topology then takes a list of rings. It checks each ring with temporary polylines,
 * a segment intersection test and an AutoCAD Region area test, and works out which ring encloses
 * which. HatchBoundaryItem groups ring indices into parts and records whether that grouping
 * differs from the original rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>
/// 只处理闭合的直线与圆弧边界；椭圆、样条、不连续或未闭合的边环都会被拒绝。
/// </summary>
internal static class HatchBoundaryAccess
{
    /// <summary>
    /// 凸度与圆弧扫角比较时使用的数值容差。
    /// </summary>
    internal const double DirectionTolerance = 1.0e-10;

    /// <summary>
    /// 判断两个环是否表示同一边界：两个双顶点整圆按圆心与半径比较，其余按任意起点与方向逐一比较顶点与凸度。
    /// </summary>
    /// <param name="first">第一个环。</param>
    /// <param name="second">第二个环。</param>
    /// <param name="tolerance">几何位置容差。</param>
    internal static bool Equivalent(HatchRing first, HatchRing second, double tolerance)
    {
        // A ring of two vertices whose bulges are both ±1 is a full circle made of two half arcs,
        // so it is matched by shape rather than by its vertices.
        if (first.Vertices.Count == 2 && second.Vertices.Count == 2
            && first.Vertices.All(v => Math.Abs(Math.Abs(v.Bulge) - 1.0) <= DirectionTolerance)
            && second.Vertices.All(v => Math.Abs(Math.Abs(v.Bulge) - 1.0) <= DirectionTolerance))
        {
            var firstVertices = first.Vertices;
            var secondVertices = second.Vertices;
            // The two vertices sit at opposite ends of a diameter, so their midpoint is the centre
            // and its distance to vertex 0 is the radius.
            var firstMidpoint = new Point2d((firstVertices[0].X + firstVertices[1].X) / 2.0, (firstVertices[0].Y + firstVertices[1].Y) / 2.0);
            var secondMidpoint = new Point2d((secondVertices[0].X + secondVertices[1].X) / 2.0, (secondVertices[0].Y + secondVertices[1].Y) / 2.0);
            return firstMidpoint.GetDistanceTo(secondMidpoint) <= tolerance
                   && Math.Abs(firstMidpoint.GetDistanceTo(new Point2d(firstVertices[0].X, firstVertices[0].Y))
                               - secondMidpoint.GetDistanceTo(new Point2d(secondVertices[0].X, secondVertices[0].Y))) <= tolerance;
        }

        if (first.Vertices.Count != second.Vertices.Count) return false;
        var count = first.Vertices.Count;
        // Every start offset in `second` is tried in both walking directions, so the same loop
        // still matches when it starts at a different vertex or runs the other way.
        for (var start = 0; start < count; start++)
        for (var direction = -1; direction <= 1; direction += 2)
        {
            var matched = true;
            for (var i = 0; i < count; i++)
            {
                // For example, with count 3, start 0 and direction −1, i = 0, 1, 2 maps to
                // vertices 0, 2, 1.
                var other = (start + (direction * i) + count) % count;
                var a = first.Vertices[i];
                var b = second.Vertices[other];
                // A bulge belongs to the edge that leaves its vertex. When walking backwards, the
                // edge arriving at `other` is the reverse of the edge leaving `other − 1`, so that
                // vertex's bulge is negated.
                var bulge = direction > 0 ? b.Bulge : -second.Vertices[(other - 1 + count) % count].Bulge;
                if (new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y)) > tolerance || Math.Abs(a.Bulge - bulge) > DirectionTolerance)
                {
                    matched = false;
                    break;
                }
            }
            if (matched) return true;
        }
        return false;
    }

    /// <summary>
    /// 把填充边环读取为顶点与凸度序列；不连续、未闭合或含非圆弧曲线的边环会被拒绝。
    /// </summary>
    internal static HatchRing Read(HatchLoop loop, double tolerance)
    {
        var vertices = new List<HatchVertex>();
        if (loop.IsPolyline)
        {
            // Polyline loops already hold vertex and bulge pairs, so they are copied as they are,
            // without the continuity and closure checks below.
            foreach (BulgeVertex vertex in loop.Polyline)
                vertices.Add(new HatchVertex(vertex.Vertex.X, vertex.Vertex.Y, vertex.Bulge));
        }
        else
        {
            Point2d? last = null;
            foreach (Curve2d curve in loop.Curves)
            {
                // Each curve must start where the previous one ended, within `tolerance`. Gaps are
                // rejected, not bridged.
                if (last is { } p && p.GetDistanceTo(curve.StartPoint) > tolerance)
                    throw new NotSupportedException("填充边环不连续，不会自动补缝。");
                if (curve is LineSegment2d)
                    vertices.Add(new HatchVertex(curve.StartPoint.X, curve.StartPoint.Y, 0.0));
                else if (curve is CircularArc2d arc)
                {
                    var sweep = arc.EndAngle - arc.StartAngle;
                    // The sweep must lie in (0, 2π]. A zero or negative span, or one beyond a full
                    // turn, cannot be turned into a single bulge.
                    if (sweep <= 0 || sweep > (Math.PI * 2.0) + DirectionTolerance)
                        throw new NotSupportedException("圆弧参数区间无法可靠还原。");
                    // Off the full-circle branch, the bulge is tan(sweep/4), made negative for
                    // clockwise arcs. A counter-clockwise quarter arc gives tan(π/8) ≈ 0.414, and
                    // a half arc gives 1.
                    var direction = arc.IsClockWise ? -1.0 : 1.0;
                    // A full circle becomes two half arcs of bulge ±1: one starts at the arc start
                    // and one at the point mirrored through the centre. Equivalent relies on this
                    // shape.
                    if (Math.Abs(sweep - (Math.PI * 2.0)) <= DirectionTolerance)
                    {
                        if (loop.Curves.Count != 1)
                            throw new NotSupportedException("完整圆与其他边组合的环无效。");
                        vertices.Add(new HatchVertex(arc.StartPoint.X, arc.StartPoint.Y, direction));
                        vertices.Add(new HatchVertex((2.0 * arc.Center.X) - arc.StartPoint.X, (2.0 * arc.Center.Y) - arc.StartPoint.Y, direction));
                    }
                    else vertices.Add(new HatchVertex(arc.StartPoint.X, arc.StartPoint.Y, direction * Math.Tan(sweep / 4.0)));
                }
                else throw new NotSupportedException("当前边界写回支持直线和圆弧；不近似椭圆、样条或未知边。" + curve.GetType().Name);
                // Each curve contributes only its start point, and its end point is kept for the
                // next continuity check and the final closure test.
                last = curve.EndPoint;
            }
            // The last curve's end must return to the first vertex. Otherwise the loop is open and
            // is rejected.
            if (vertices.Count > 0 && last is { } end && end.GetDistanceTo(new Point2d(vertices[0].X, vertices[0].Y)) > tolerance)
                throw new NotSupportedException("填充边环未闭合，不会自动补缝。");
        }

        var ring = new HatchRing(vertices);
        HatchRingGeometry.SignedArea(ring);
        return ring;
    }

    internal static Polyline Polyline(
        HatchRing ring,
        Vector3d normal,
        double elevation)
    {
        var result = new Polyline
        {
            Closed = true,
            Normal = normal,
            Elevation = elevation,
        };
        // The polyline is not in a database yet, so it is disposed here if a vertex cannot be
        // added. On success the caller owns it.
        try
        {
            for (var i = 0; i < ring.Vertices.Count; i++)
            {
                var vertex = ring.Vertices[i];
                result.AddVertexAt(i, new Point2d(vertex.X, vertex.Y), vertex.Bulge, 0, 0);
            }
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    internal static HatchTopology Topology(IReadOnlyList<HatchRing> rings, double tolerance)
    {
        var polylines = new List<Polyline>();
        try
        {
            // Absolute areas are kept so that the smallest enclosing ring can be chosen as the
            // parent, whatever the winding direction.
            var areas = rings.Select(r => Math.Abs(HatchRingGeometry.SignedArea(r))).ToArray();
            foreach (var ring in rings)
            {
                var polyline = Polyline(ring, Vector3d.ZAxis, 0.0);
                polylines.Add(polyline);
                // Each ring must first have no self-crossing edges before it is compared with a
                // Region.
                ValidateSimple(polyline, ring, tolerance);

                var collection = new DBObjectCollection();
                collection.Add(polyline);
                using var curves = collection;
                using var regions = Region.CreateFromCurves(curves);
                try
                {
                    // The ring must produce exactly one Region whose area agrees with the ring's
                    // own computed area within AreaTolerance. Otherwise the ring is treated as
                    // degenerate.
                    if (regions.Count != 1 || regions[0] is not Region region || Math.Abs(region.Area - Math.Abs(HatchRingGeometry.SignedArea(ring))) > AreaTolerance(ring, tolerance))
                    {
                        throw new NotSupportedException("边界退化、自交或面积不一致，拒绝修改。");
                    }
                }
                finally
                {
                    foreach (DBObject item in regions) item.Dispose();
                }
            }

            // Entry i holds the index of the smallest ring that encloses ring i, or −1 for a ring
            // that nothing encloses.
            var parent = Enumerable.Repeat(-1, rings.Count).ToArray();
            for (var i = 0; i < rings.Count; i++)
            for (var j = i + 1; j < rings.Count; j++)
            {
                var points = new Point3dCollection();
                polylines[i].IntersectWith(polylines[j], Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                // Any shared point, including tangency, rejects the pair, so after this check two
                // rings are either disjoint or one lies strictly inside the other.
                if (points.Count != 0) throw new NotSupportedException("环相交或相切，未定义自动修复策略。");

                // Because crossings are already excluded, the location of one vertex settles the
                // containment of the whole ring.
                var inner = HatchRingGeometry.Locate(rings[j], new HatchPoint(rings[i].Vertices[0].X, rings[i].Vertices[0].Y), tolerance);
                var outer = HatchRingGeometry.Locate(rings[i], new HatchPoint(rings[j].Vertices[0].X, rings[j].Vertices[0].Y), tolerance);
                if (inner == HatchPointLocation.Boundary || outer == HatchPointLocation.Boundary
                    || (inner == HatchPointLocation.Inside && outer == HatchPointLocation.Inside))
                    throw new NotSupportedException("边界重复、接触或包含关系不确定。");
                // If A (area 100) holds B (area 40), which holds C (area 10), C sees both A and B
                // and keeps B, because 40 < 100.
                if (inner == HatchPointLocation.Inside && (parent[i] == -1 || areas[j] < areas[parent[i]])) parent[i] = j;
                if (outer == HatchPointLocation.Inside && (parent[j] == -1 || areas[i] < areas[parent[j]])) parent[j] = i;
            }
            return new HatchTopology(parent, areas);
        }
        finally
        {
            // All temporary polylines are disposed on both success and failure. Only indices and
            // areas leave this method.
            foreach (var polyline in polylines) polyline.Dispose();
        }
    }

    /// <summary>
    /// 按边界包围盒尺寸与面积给出 Region 面积比较所用的容差。
    /// </summary>
    internal static double AreaTolerance(HatchRing ring, double positionTolerance)
    {
        var minX = ring.Vertices.Min(v => v.X);
        var maxX = ring.Vertices.Max(v => v.X);
        var minY = ring.Vertices.Min(v => v.Y);
        var maxY = ring.Vertices.Max(v => v.Y);
        // For a 200 × 50 bounding box with a tolerance of 0.01 and an area of 10000, the values
        // are 2 and 1e-6, so the result is 2.
        return Math.Max(positionTolerance * Math.Max(maxX - minX, maxY - minY), Math.Abs(HatchRingGeometry.SignedArea(ring)) * DirectionTolerance);
    }

    private static void ValidateSimple(Polyline whole, HatchRing ring, double tolerance)
    {
        // Each edge becomes its own two-vertex open polyline, with the edge's bulge stored on its
        // first vertex, so that edges can be intersected pairwise.
        var segments = new List<Polyline>();
        try
        {
            for (var i = 0; i < ring.Vertices.Count; i++)
            {
                var a = ring.Vertices[i];
                var b = ring.Vertices[(i + 1) % ring.Vertices.Count];
                var segment = new Polyline();
                segments.Add(segment);
                segment.AddVertexAt(0, new Point2d(a.X, a.Y), a.Bulge, 0, 0);
                segment.AddVertexAt(1, new Point2d(b.X, b.Y), 0, 0, 0);
            }
            for (var i = 0; i < segments.Count; i++)
            for (var j = i + 1; j < segments.Count; j++)
            {
                var points = new Point3dCollection();
                segments[i].IntersectWith(segments[j], Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d point in points)
                {
                    var adjacentAtJunction =
                        point.DistanceTo(segments[i].StartPoint) <= tolerance
                        && point.DistanceTo(segments[j].EndPoint) <= tolerance;
                    var adjacentAtOtherEnd =
                        point.DistanceTo(segments[i].EndPoint) <= tolerance
                        && point.DistanceTo(segments[j].StartPoint) <= tolerance;
                    // Edges are adjacent when they are consecutive or are the first and last. They
                    // may meet only at their shared endpoint. Any other point, or any contact
                    // between non-adjacent edges, means a self-intersection or a fold back.
                    var adjacent = j == i + 1 || (i == 0 && j == segments.Count - 1);
                    if (!adjacent || (!adjacentAtJunction && !adjacentAtOtherEnd))
                        throw new NotSupportedException("边界自交、回折或自接触。");
                }
            }
            // A polyline that passes the edge checks must still enclose a positive area.
            if (whole.Area <= 0) throw new NotSupportedException("闭合边界没有有效面积。");
        }
        finally
        {
            foreach (var segment in segments) segment.Dispose();
        }
    }
}

/// <summary>
/// 一个填充修改前后的边界结果。
/// </summary>
public sealed class HatchBoundaryItem
{
    /// <summary>
    /// Each entry of `indices` lists positions in `allRings` that form one resulting part.
    /// `sources` is read by the same ring positions.
    /// </summary>
    internal HatchBoundaryItem(
        HatchInspection original,
        IReadOnlyList<HatchRing> allRings,
        ObjectId[][] sources,
        IReadOnlyList<IReadOnlyList<int>> indices,
        double afterArea,
        string header)
    {
        Original = original;
        AllRings = allRings;
        Sources = sources;
        Indices = indices;
        AfterArea = afterArea;
        Header = header;
        // Parts resolves every index list into the rings themselves, as read-only lists.
        Parts = Array.AsReadOnly(indices.Select(part => (IReadOnlyList<HatchRing>)Array.AsReadOnly(part.Select(i => allRings[i]).ToArray())).ToArray());
        // The result is unchanged only for a single part holding exactly the original ring
        // indices, in any order. For 3 original rings, [[2,0,1]] is unchanged, while [[0],[1,2]]
        // is changed.
        Changed = indices.Count != 1 || indices[0].Count != original.Rings.Count || !new HashSet<int>(indices[0]).SetEquals(Enumerable.Range(0, original.Rings.Count));
    }

    internal IReadOnlyList<HatchRing> AllRings { get; }
    internal ObjectId[][] Sources { get; }
    internal IReadOnlyList<IReadOnlyList<int>> Indices { get; }
    internal bool Changed { get; }

    internal string Header { get; }

    /// <summary>
    /// For an associative original, this counts the distinct rings used by any part that have no
    /// source object ids. For a non-associative original it is 0.
    /// </summary>
    internal int GeneratedBoundaryCount =>
        Original.Associative ? Indices.SelectMany(x => x).Distinct().Count(i => Sources[i].Length == 0) : 0;

    public HatchInspection Original { get; }
    public IReadOnlyList<IReadOnlyList<HatchRing>> Parts { get; }
    public double AfterArea { get; }
}
