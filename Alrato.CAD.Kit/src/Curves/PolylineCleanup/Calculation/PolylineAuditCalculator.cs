/*
 * Audits a polyline made only of straight segments and returns a report of findings together with
 * its measured lengths and area. Any input with a bulge or width goes to PolylineArcAudit instead.
 * Otherwise Analyze first checks the vertex count and that every coordinate is finite, and stops
 * early if that check fails or there are no vertices. It then looks for duplicate vertices,
 * zero-length edges, zero or unreadably small area, overflowed measurements, backtracking at
 * vertices, and edge pairs that cross or touch, classifying each pair with ClassifyIntersection.
 * The cancellation token is checked inside each loop and is also passed to CandidateEdgePairs.
 */
using System.Threading;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;

public static class PolylineAuditCalculator
{
    public static PolylineAuditReport Analyze(
        PolylineSnapshot input,
        CancellationToken cancellationToken = default)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        // One segment with a nonzero bulge or width is enough to send the whole input to the arc
        // audit, so the checks below only ever see plain line segments.
        if (input.Segments.Any(s =>
                s.Bulge != 0.0 ||
                s.StartWidth != 0.0 ||
                s.EndWidth != 0.0))
        {
            return PolylineArcAudit.Analyze(
                input,
                cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var points = input.Vertices;
        var findings = new List<PolylineFinding>();
        // The vertex-count finding does not stop the analysis. For example, an open path with one
        // vertex still goes on with zero edges and measures a length of 0.
        var minimumVertexCount = input.Closed ? 3 : 2;

        if (points.Count < minimumVertexCount)
        {
            findings.Add(new PolylineFinding(
                PolylineFindingKind.InsufficientVertices,
                input.Closed
                    ? "闭合环至少需要三个顶点。"
                    : "开放路径至少需要两个顶点。"));
        }

        for (var index = 0; index < points.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!PolylineGeometry.IsFinite(points[index].X) ||
                !PolylineGeometry.IsFinite(points[index].Y))
            {
                findings.Add(new PolylineFinding(
                    PolylineFindingKind.NonFiniteCoordinate,
                    "顶点坐标包含非有限数值。",
                    index));
            }
        }

        // Every step below reads points[0] or builds geometry from the coordinates, so an empty or
        // non-finite input returns here with only these findings and all four measurements null.
        if (points.Count == 0 || findings.Any(f =>
                f.Kind == PolylineFindingKind.NonFiniteCoordinate))
        {
            return new PolylineAuditReport(
                input,
                findings
                    .OrderBy(f => f.Kind)
                    .ThenBy(f => f.VertexIndex),
                null,
                null,
                null,
                null);
        }

        // Maps each coordinate to the index where it first appeared, using PolylinePoint equality.
        // Three equal points therefore give two findings, and both point back to the first index.
        var duplicates =
            new Dictionary<PolylinePoint, int>();

        for (var index = 0; index < points.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (duplicates.TryGetValue(points[index], out var first))
            {
                findings.Add(new PolylineFinding(
                    PolylineFindingKind.DuplicateVertex,
                    "顶点与前面的原始顶点坐标相同。",
                    VertexIndex: first,
                    OtherVertexIndex: index));
            }
            else
            {
                duplicates.Add(points[index], index);
            }
        }

        // A closed ring has one extra edge, from the last vertex back to vertex 0, and the modulo
        // below makes that wrap. With 4 closed vertices, edge 3 runs from vertex 3 to vertex 0.
        var edgeCount = input.Closed
            ? points.Count
            : points.Count - 1;
        var length = 0.0;

        for (var edge = 0; edge < edgeCount; edge++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var next = (edge + 1) % points.Count;

            if (points[edge] == points[next])
            {
                findings.Add(new PolylineFinding(
                    PolylineFindingKind.ZeroLengthEdge,
                    "原始边的两个端点重合。",
                    EdgeIndex: edge));
            }

            length +=
                PolylineGeometry.Distance(
                    points[edge],
                    points[next]);
        }

        // The gap between the first and last vertex is measured for open and closed input alike.
        // The report receives it as its third argument whenever it is finite, but as its last
        // argument only for closed rings.
        var closedLength =
            PolylineGeometry.Distance(
                points[0],
                points[^1]);
        double? area = null;

        if (input.Closed)
        {
            // The sign of the doubled area is tested on its own value, before conversion. This
            // separates a truly zero area from a nonzero one that becomes 0.0 once converted to
            // double and halved; the second case is reported as overflow and the area is dropped.
            var areaTwice =
                PolylineGeometry.TwiceSignedArea(points);
            area = areaTwice.ToDouble() / 2.0;

            if (areaTwice.Sign == 0)
            {
                findings.Add(new PolylineFinding(
                    PolylineFindingKind.ZeroSignedArea,
                    "闭合环的有向面积为零。"));
            }
            else if (area == 0.0)
            {
                findings.Add(new PolylineFinding(
                    PolylineFindingKind.MeasurementOverflow,
                    "非零面积太小，无法可靠显示。"));
                area = null;
            }
        }

        // A single overflow finding covers any non-finite length, gap or area. Those values are
        // later passed to the report as null.
        if (!PolylineGeometry.IsFinite(length) ||
            !PolylineGeometry.IsFinite(closedLength) ||
            (area is not null && !PolylineGeometry.IsFinite(area.Value)))
        {
            findings.Add(new PolylineFinding(
                PolylineFindingKind.MeasurementOverflow,
                "长度或面积超出可可靠表达的数值范围。"));
        }

        // On an open path the two end vertices touch only one edge, so only vertices 1 to Count-2
        // are checked. A closed ring checks every vertex, using wrapped neighbours.
        var adjacentStart =
            input.Closed ? 0 : 1;
        var adjacentEndExclusive =
            input.Closed
                ? points.Count
                : points.Count - 1;

        for (var vertex = adjacentStart;
             vertex < adjacentEndExclusive;
             vertex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var previous =
                points[(vertex + points.Count - 1) % points.Count];
            var current = points[vertex];
            var nextPoint = points[(vertex + 1) % points.Count];

            // A backtrack needs both neighbouring edges to be nonzero and collinear, with a
            // negative ProjectionSign for previous→current against current→next. For example,
            // (0,0)→(2,0)→(1,0) reverses direction at vertex 1.
            if (previous != current &&
                current != nextPoint &&
                PolylineGeometry.Orientation(
                    previous,
                    current,
                    nextPoint) == 0 &&
                PolylineGeometry.ProjectionSign(
                    previous,
                    current,
                    current,
                    nextPoint) < 0)
            {
                findings.Add(new PolylineFinding(
                    PolylineFindingKind.BacktrackingEdgePair,
                    "相邻非零边共线反向，路径发生回折。",
                    VertexIndex: vertex));
            }
        }

        foreach (var pair in PolylineGeometry.CandidateEdgePairs(
                     points,
                     input.Closed,
                     cancellationToken))
        {
            // Ordering the pair makes each finding carry the lower edge index first, and keeps a-b
            // and c-d taken in path direction.
            var firstEdge = Math.Min(pair.Item1, pair.Item2);
            var secondEdge = Math.Max(pair.Item1, pair.Item2);
            var a = points[firstEdge];
            var b = points[(firstEdge + 1) % points.Count];
            var c = points[secondEdge];
            var d = points[(secondEdge + 1) % points.Count];

            // Zero-length edges are already reported above, and a degenerate segment has no line
            // for the orientation tests to use.
            if (a == b || c == d)
            {
                continue;
            }

            var kind = ClassifyIntersection(a, b, c, d);

            // The wrapped pair of last and first edges also counts as adjacent in a closed ring,
            // for example edges 0 and 4 of a five-edge ring. Adjacent edges share an endpoint, so
            // a touch between them is skipped, while a crossing or overlap is still reported.
            var adjacent =
                secondEdge - firstEdge == 1 ||
                (input.Closed &&
                 secondEdge - firstEdge == edgeCount - 1);

            if (kind is null ||
                (adjacent &&
                 kind == PolylineFindingKind.SelfContact))
            {
                continue;
            }

            var message = kind == PolylineFindingKind.SelfIntersection
                ? "两条原始边内部交叉。"
                : kind == PolylineFindingKind.CollinearOverlap
                    ? "两条原始边存在共线重叠。"
                    : "非相邻原始边发生自接触。";
            findings.Add(new PolylineFinding(
                kind.Value,
                message,
                EdgeIndex: firstEdge,
                OtherEdgeIndex: secondEdge));
        }

        // Findings are sorted by kind and then by each index, so the order of the report does not
        // depend on the order of the checks.
        return new PolylineAuditReport(
            input,
            findings
                .OrderBy(f => f.Kind)
                .ThenBy(f => f.VertexIndex)
                .ThenBy(f => f.OtherVertexIndex)
                .ThenBy(f => f.EdgeIndex)
                .ThenBy(f => f.OtherEdgeIndex),
            PolylineGeometry.IsFinite(closedLength)
                ? closedLength
                : null,
            PolylineGeometry.IsFinite(length)
                ? length
                : null,
            area is not null && PolylineGeometry.IsFinite(area.Value)
                ? area
                : null,
            input.Closed && PolylineGeometry.IsFinite(closedLength)
                ? closedLength
                : null);
    }

    /// <summary>
    /// Uses the orientation of each segment's endpoints against the other segment's line. A strict
    /// sign change on both sides means a proper crossing. When c and d both lie on line ab, the
    /// overlap is measured along one axis and the case is decided by its size: a positive-length
    /// overlap, a single shared coordinate, or a gap. For example, (0,0)-(2,0) and (2,0)-(3,0) give
    /// minimum 2 and maximum 2, which is SelfContact. Failing both tests, any endpoint lying on the
    /// other segment with zero tolerance counts as contact.
    /// </summary>
    private static PolylineFindingKind? ClassifyIntersection(
        PolylinePoint a,
        PolylinePoint b,
        PolylinePoint c,
        PolylinePoint d)
    {
        var o1 = PolylineGeometry.Orientation(a, b, c);
        var o2 = PolylineGeometry.Orientation(a, b, d);
        var o3 = PolylineGeometry.Orientation(c, d, a);
        var o4 = PolylineGeometry.Orientation(c, d, b);

        if (o1 * o2 < 0 && o3 * o4 < 0)
        {
            return PolylineFindingKind.SelfIntersection;
        }

        if (o1 == 0 && o2 == 0)
        {
            // Since a and b differ, a vertical ab must differ in Y, and comparing Y values orders
            // points along it. Any other line can be ordered by X.
            var vertical = a.X == b.X;
            var aCoordinate = vertical ? a.Y : a.X;
            var bCoordinate = vertical ? b.Y : b.X;
            var cCoordinate = vertical ? c.Y : c.X;
            var dCoordinate = vertical ? d.Y : d.X;
            var minimum = Math.Max(
                Math.Min(aCoordinate, bCoordinate),
                Math.Min(cCoordinate, dCoordinate));
            var maximum = Math.Min(
                Math.Max(aCoordinate, bCoordinate),
                Math.Max(cCoordinate, dCoordinate));

            return minimum < maximum
                ? PolylineFindingKind.CollinearOverlap
                : minimum == maximum
                    ? PolylineFindingKind.SelfContact
                    : null;
        }

        // Only reached when the segments are not collinear, so at most a single touching point is
        // possible. Which endpoint is touching decides which IsWithinSegment call applies.
        return (
            (o1 == 0 &&
             PolylineGeometry.IsWithinSegment(c, a, b, 0.0)) ||
            (o2 == 0 &&
             PolylineGeometry.IsWithinSegment(d, a, b, 0.0)) ||
            (o3 == 0 &&
             PolylineGeometry.IsWithinSegment(a, c, d, 0.0)) ||
            (o4 == 0 &&
             PolylineGeometry.IsWithinSegment(b, c, d, 0.0)))
            ? PolylineFindingKind.SelfContact
            : null;
    }
}
