/*
 * Plans the removal of redundant polyline vertices without changing the shape beyond the
 * tolerances in the options. It rejects invalid input, drops zero-length edges and audits the
 * source topology. It then walks forward greedily from each kept vertex, finding the longest run
 * of edges that TrySpan can merge into one line or arc; the run grows by doubling and is refined
 * by binary search. The candidate is audited again, must keep a closed polyline's orientation, and
 * must be unchanged when simplified a second time. Any failure returns a Rejected plan whose
 * output is the unchanged input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;

public static class PolylineSimplifyCalculator
{
    /// <summary>
    /// Public entry point: null input throws, and options are validated by the shared cleanup
    /// calculator before the core runs with the stability check enabled.
    /// </summary>
    public static PolylineSimplifyPlan CreatePlan(
        PolylineSnapshot input, PolylineCleanupOptions options, CancellationToken token = default)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        PolylineCleanupCalculator.ValidateOptions(options);
        return CreateCore(input, options, token, true);
    }

    private static PolylineSimplifyPlan CreateCore(PolylineSnapshot input,
        PolylineCleanupOptions options, CancellationToken token, bool checkStability)
    {
        token.ThrowIfCancellationRequested();
        // A closed polyline has one edge per vertex and an open one has one fewer: 4 vertices give
        // 4 or 3 edges.
        int n = input.Vertices.Count, edges = input.Closed ? n : Math.Max(0, n - 1);
        // Rejects fewer than 2 vertices, any non-finite coordinate, bulge or width, and any
        // negative width.
        if (n < 2 || input.Vertices.Any(p => !Finite(p.X) || !Finite(p.Y)) ||
            input.Segments.Any(s => !Finite(s.Bulge) || !Finite(s.StartWidth) ||
                !Finite(s.EndWidth) || s.StartWidth < 0 || s.EndWidth < 0))
            return Reject(input, "坐标、边参数或顶点数无效。");
        var geometries = new PolylineArcGeometry[edges];
        var simplifiedPoints = new List<PolylinePoint>();
        var simplifiedSegments = new List<PolylineSegment>();
        try
        {
            // Zero-length edges are skipped and leave a null in geometries; the span search treats
            // null edges as absent.
            for (int i = 0; i < edges; i++)
            {
                token.ThrowIfCancellationRequested();
                PolylinePoint a = input.Vertices[i], b = input.Vertices[(i + 1) % n];
                // Coincident endpoints with a non-zero bulge cannot define an arc, so the input is
                // rejected rather than guessed.
                if (a == b)
                {
                    if (input.Segments[i].Bulge != 0)
                        return Reject(input, "重合端点含非零 bulge，不能猜测圆弧。");
                    continue;
                }
                geometries[i] = new PolylineArcGeometry(a, b, input.Segments[i].Bulge);
                simplifiedPoints.Add(a);
                simplifiedSegments.Add(input.Segments[i]);
            }
            // An open polyline's last vertex starts no edge but is kept, with its segment, so the
            // audited copy has the same shape.
            if (!input.Closed)
            {
                simplifiedPoints.Add(input.Vertices[n - 1]);
                simplifiedSegments.Add(input.Segments[n - 1]);
            }
            var source = new PolylineSnapshot(simplifiedPoints, simplifiedSegments, input.Closed);
            // The audit runs on the copy without zero-length edges; a source that is already
            // invalid is rejected rather than repaired.
            var sourceAudit = PolylineAuditCalculator.Analyze(source, token);
            if (!sourceAudit.IsValid)
                return Reject(input, "来源含自交、回折、重叠或退化；不以精简修复拓扑。");

            var kept = new List<int>();
            var next = new List<PolylineSegment>();
            double maxDeviation = 0;
            // start is always a kept vertex, and low is the furthest end index found mergeable
            // from it; the next pass begins at low.
            for (int start = 0; start < edges;)
            {
                token.ThrowIfCancellationRequested();
                // The fallback span is the single original edge with its own segment, so every
                // pass advances at least one edge.
                int low = start + 1;
                PolylineSegment best = input.Segments[start];
                double bestDeviation = 0;
                int firstArc = start;
                while (firstArc < edges && geometries[firstArc] == null) firstArc++;
                // The first probe covers at least two edges and reaches past leading zero-length
                // edges: start 0 with edges 0 and 1 null gives high 3.
                int high = Math.Max(start + 2, firstArc + 1);
                while (high <= edges)
                {
                    token.ThrowIfCancellationRequested();
                    if (TrySpan(input, geometries, start, high, options, token, out var s, out var deviation))
                    {
                        low = high;
                        best = s; bestDeviation = deviation;
                        if (high == edges) break;
                        int width = high - start;
                        // The span width doubles until it passes half of what remains, then jumps
                        // to the end: with 10 edges from 0, high goes 2, 4, 8, 10.
                        high = width > (edges - start) / 2 ? edges : start + 2 * width;
                        continue;
                    }
                    // Exponential stages skip hostile spans; binary search recovers all valid prefixes after the first failure.
                    int first = low + 1, bad = high - 1;
                    while (first <= bad)
                    {
                        int mid = first + (bad - first) / 2;
                        if (TrySpan(input, geometries, start, mid, options, token, out s, out deviation))
                        {
                            low = mid;
                            best = s; bestDeviation = deviation;
                            first = mid + 1;
                        }
                        else bad = mid - 1;
                    }
                    break;
                }
                // Stores the kept vertex with the merged segment that runs from it, and tracks the
                // worst deviation over all spans.
                kept.Add(start);
                next.Add(best);
                maxDeviation = Math.Max(maxDeviation, bestDeviation);
                start = low;
            }
            if (!input.Closed)
            {
                kept.Add(n - 1);
                next.Add(input.Segments[n - 1]);
            }
            // Output vertices are taken from the original indices in kept order, paired with the
            // merged segments.
            var output = new PolylineSnapshot(kept.Select(i => input.Vertices[i]), next, input.Closed);
            var outputAudit = PolylineAuditCalculator.Analyze(output, token);
            // For closed polylines, the sign of the signed area must match, so the merge cannot
            // flip the winding.
            if (!outputAudit.IsValid || input.Closed &&
                Math.Sign(sourceAudit.SignedArea!.Value) != Math.Sign(outputAudit.SignedArea!.Value))
                return Reject(input, "候选产生自交、退化或方向改变；保留来源。");

            var keptSet = new HashSet<int>(kept);
            // Removed indices refer to the original input, so dropped duplicate vertices count as
            // removed too.
            int[] removed = Enumerable.Range(0, n).Where(i => !keptSet.Contains(i)).ToArray();
            if (removed.Length == 0)
                return new PolylineSimplifyPlan(PolylineCleanupDisposition.Unchanged,
                    "无满足圆弧、方向和宽度连续性约束的冗余点。", input, input, removed, 0);
            // Re-plans the output once with the check turned off; if that would remove more
            // vertices, the result is not stable and is rejected.
            if (checkStability && CreateCore(output, options, token, false).Disposition !=
                PolylineCleanupDisposition.Unchanged)
                return Reject(input, "候选再次执行仍会改变，不能证明稳定；保留来源。");
            return new PolylineSimplifyPlan(PolylineCleanupDisposition.Ready,
                "全部原始边通过中心线偏差、方向、扫角、宽度与拓扑核验。",
                input, output, removed, maxDeviation);
        }
        catch (ArithmeticException ex)
        {
            // Arithmetic failures from geometry helpers become a rejection instead of an
            // exception.
            return Reject(input, "几何指标不可可靠表达：" + ex.Message);
        }
    }

    /// <summary>
    /// Tests whether edges from start up to end can be replaced by one edge from vertex start to
    /// vertex end. On success it returns that segment and the worst error found.
    /// </summary>
    private static bool TrySpan(PolylineSnapshot input, PolylineArcGeometry[] edges, int start,
        int end, PolylineCleanupOptions options, CancellationToken token, out PolylineSegment segment, out double deviation)
    {
        segment = default; deviation = 0;
        // end is taken modulo the vertex count, so a span ending at the closing edge wraps to
        // vertex 0.
        PolylinePoint a = input.Vertices[start], b = input.Vertices[end % input.Vertices.Count];
        // Equal endpoints cannot form one edge, for example a span covering a whole closed loop.
        if (a == b)
            return false;
        // All non-null edges must be the same kind, and arcs must all turn the same way.
        bool hasArc = false, hasSegment = false;
        double totalSweep = 0;
        for (int i = start; i < end; i++)
        {
            token.ThrowIfCancellationRequested();
            PolylineArcGeometry g = edges[i];
            if (g == null) continue;
            if (!hasSegment) { hasArc = g.IsArc; hasSegment = true; }
            if (g.IsArc != hasArc || hasArc && totalSweep != 0 && Math.Sign(g.Sweep) != Math.Sign(totalSweep))
                return false;
            totalSweep += g.Sweep;
        }
        // The total sweep must be finite and less than a full turn.
        if (!hasSegment || hasArc && (!Finite(totalSweep) || Math.Abs(totalSweep) >= Math.PI * 2))
            return false;
        // The AutoCAD bulge is tan(sweep/4), so a half circle (sweep π) gives bulge 1.
        double bulge = hasArc ? Math.Tan(totalSweep / 4) : 0;
        var candidate = new PolylineArcGeometry(a, b, bulge);
        // The merged edge starts with the first edge's start width and ends with the last edge's
        // end width.
        double start0 = input.Segments[start].StartWidth, end0 = input.Segments[end - 1].EndWidth;
        double previous = 0;
        for (int i = start; i < end; i++)
        {
            token.ThrowIfCancellationRequested();
            PolylineArcGeometry g = edges[i];
            PolylineSegment s = input.Segments[i];
            double p0, p1;
            if (hasArc)
            {
                // Arc edges are placed by sweep fraction: sweeps 0.3 and 0.1 give fractions 0 to
                // 0.75 and 0.75 to 1; a null edge gets p0 equal to p1.
                p0 = previous / totalSweep;
                p1 = (previous + (g?.Sweep ?? 0)) / totalSweep;
                if (g != null)
                {
                    // Chord must stay on the original arc and follow its traversal direction.
                    double dx = a.X - candidate.Center.X, dy = a.Y - candidate.Center.Y;
                    // Rotates the candidate's start radius by the sweep so far, giving where the
                    // candidate arc should be at this edge's start.
                    double rdx = dx * Math.Cos(previous) - dy * Math.Sin(previous);
                    double rdy = dx * Math.Sin(previous) + dy * Math.Cos(previous);
                    double odx = g.A.X - g.Center.X, ody = g.A.Y - g.Center.Y;
                    if (!DirectionsMatch(odx, ody, rdx, rdy, options.AngularToleranceRadians))
                        return false;
                    // The error adds the center offset, the gap between the two radius vectors,
                    // and the arc-length mismatch between the candidate's sweep and the total.
                    double error = PolylineGeometry.Distance(g.Center, candidate.Center) +
                        PolylineGeometry.Distance(new PolylinePoint(odx, ody), new PolylinePoint(rdx, rdy)) +
                        candidate.Radius * Math.Abs(candidate.Sweep - totalSweep);
                    if (!Finite(error) || error > options.MaximumDeviation)
                        return false;
                    deviation = Math.Max(deviation, error);
                    previous += g.Sweep;
                }
            }
            else
            {
                PolylinePoint vertexA = input.Vertices[i], vertexB = input.Vertices[(i + 1) % input.Vertices.Count];
                // Both vertices must lie within MaximumDeviation of the chord, and the edge must
                // not run backward along it.
                if (!PolylineGeometry.IsWithinSegment(vertexA, a, b, options.MaximumDeviation) ||
                    !PolylineGeometry.IsWithinSegment(vertexB, a, b, options.MaximumDeviation) ||
                    PolylineGeometry.ProjectionSign(vertexA, vertexB, a, b) < 0)
                    return false;
                // Only real edges are checked for direction; a zero-length edge has none.
                if (g != null && !DirectionsMatch(vertexB.X - vertexA.X, vertexB.Y - vertexA.Y,
                    b.X - a.X, b.Y - a.Y, options.AngularToleranceRadians))
                    return false;
                p0 = Projection(vertexA, a, b, candidate.Length);
                p1 = Projection(vertexB, a, b, candidate.Length);
                deviation = Math.Max(deviation, Math.Max(
                    PolylineGeometry.SegmentDistance(vertexA, a, b),
                    PolylineGeometry.SegmentDistance(vertexB, a, b)));
            }
            // Widths must equal the linear interpolation exactly: start 1, end 3 at fraction 0.5
            // requires 2.
            if (s.StartWidth != Width(start0, end0, p0) || s.EndWidth != Width(start0, end0, p1))
                return false;
        }
        segment = new PolylineSegment(bulge, start0, end0);
        return true;
    }

    /// <summary>
    /// Constant widths and fractions 0 or 1 return an endpoint width directly, avoiding rounding in
    /// the exact comparison.
    /// </summary>
    private static double Width(double start, double end, double fraction) =>
        start == end ? start : fraction == 0 ? start : fraction == 1 ? end :
        start + (end - start) * fraction;

    /// <summary>
    /// Gives the fraction along a to b, exactly 0 or 1 at the endpoints: a (0,0), b (4,0), p (1,1)
    /// gives 0.25.
    /// </summary>
    private static double Projection(PolylinePoint p, PolylinePoint a, PolylinePoint b, double length)
    {
        if (p == a) return 0;
        if (p == b) return 1;
        return ((p.X - a.X) * ((b.X - a.X) / length) + (p.Y - a.Y) * ((b.Y - a.Y) / length)) / length;
    }

    /// <summary>
    /// Compares two vectors after normalizing them; atan2 of the absolute cross product and the dot
    /// product gives their angle in 0 to π, and zero or non-finite lengths never match.
    /// </summary>
    private static bool DirectionsMatch(double x, double y, double u, double v, double angularTolerance)
    {
        double l1 = PolylineGeometry.Distance(new PolylinePoint(0, 0), new PolylinePoint(x, y));
        double l2 = PolylineGeometry.Distance(new PolylinePoint(0, 0), new PolylinePoint(u, v));
        if (!Finite(l1) || !Finite(l2) || l1 == 0 || l2 == 0)
            return false;
        x /= l1;
        y /= l1;
        u /= l2;
        v /= l2;
        return Math.Atan2(Math.Abs(x * v - y * u), x * u + y * v) <= angularTolerance;
    }

    private static bool Finite(double value) => PolylineGeometry.IsFinite(value);

    /// <summary>
    /// A rejected plan returns the input as its output, with no removed vertices and zero
    /// deviation.
    /// </summary>
    private static PolylineSimplifyPlan Reject(PolylineSnapshot input, string reason) =>
        new(PolylineCleanupDisposition.Rejected, reason, input, input, Array.Empty<int>(), 0);
}
