/*
 * Plans the removal of redundant vertices from a straight, zero-width polyline without changing
 * the input. CreatePlan screens out arcs and widths. CreatePlanCore then drops exact repeats, and
 * SimplifyRuns splits the path at direction changes and recursively promotes vertices until each
 * run fits the deviation and never steps backwards. The result is re-verified against every
 * original vertex, checked for self-intersection, held to a closed-ring orientation and area
 * budget, and rerun through the core. Each failure yields a Rejected plan that keeps the original
 * vertices and removes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;

public static class PolylineCleanupCalculator
{
    /// <summary>
    /// A null input throws, but an arc bulge or nonzero width on any segment returns a Rejected
    /// plan instead of an exception. Only this outer call turns on the stability pass.
    /// </summary>
    public static PolylineCleanupPlan CreatePlan(PolylineSnapshot input, PolylineCleanupOptions options, CancellationToken cancellationToken = default)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        ValidateOptions(options);
        if (input.Segments.Any(s => s.Bulge != 0.0 || s.StartWidth != 0.0 || s.EndWidth != 0.0))
            return Reject(input, "原清理 API 仅处理零宽直线；圆弧/宽度精简须使用显式扩展操作。");
        return CreatePlanCore(input, options, cancellationToken, checkStability: true);
    }
    /// <summary>
    /// Throws rather than returning a Rejected plan, so bad options surface as exceptions. A
    /// deviation of 0 is accepted, and the angular tolerance may be 0 but must stay strictly below
    /// π/2.
    /// </summary>
    internal static void ValidateOptions(PolylineCleanupOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!PolylineGeometry.IsFinite(options.MaximumDeviation) || options.MaximumDeviation < 0.0)
            throw new ArgumentOutOfRangeException(nameof(options), "最大偏差必须是有限非负图纸长度。");
        if (!PolylineGeometry.IsFinite(options.AngularToleranceRadians) || options.AngularToleranceRadians < 0.0 || options.AngularToleranceRadians >= Math.PI / 2.0)
            throw new ArgumentOutOfRangeException(nameof(options), "同向角容差必须介于 0（含）与 π/2（不含）弧度之间。");
    }

    /// <summary>
    /// Indices in working, kept and removed all refer to positions in input.Vertices, so duplicates
    /// dropped by RemoveExactConsecutiveDuplicates also show up in removed. With checkStability
    /// false this is the probe run on its own result, and it skips the recursive rerun.
    /// </summary>
    private static PolylineCleanupPlan CreatePlanCore(PolylineSnapshot input, PolylineCleanupOptions options, CancellationToken cancellationToken, bool checkStability)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var points = input.Vertices;
        if (points.Any(p => !PolylineGeometry.IsFinite(p.X) || !PolylineGeometry.IsFinite(p.Y))) return Reject(input, "坐标包含非有限数值。");
        var working = RemoveExactConsecutiveDuplicates(input);
        // A closed ring needs three distinct vertices and an open path two; the same floors are
        // checked again after simplification.
        if (working.Count < (input.Closed ? 3 : 2)) return Reject(input, "顶点不足或路径退化；保留原对象。");
        var candidateBeforeSimplification = working.Select(i => points[i]).ToArray();
        if (PolylineGeometry.HasSelfIntersection(candidateBeforeSimplification, input.Closed, cancellationToken))
            return Reject(input, "存在非相邻线段相交、重叠或自接触；不执行自交修复。");
        // Closed paths keep twice the signed area as a PolylineGeometry.BinaryNumber, whose Sign
        // and arithmetic drive the orientation and budget tests below; open paths use Zero.
        var originalArea = input.Closed ? PolylineGeometry.TwiceSignedArea(points) : PolylineGeometry.BinaryNumber.Zero;
        if (input.Closed && originalArea.Sign == 0)
            return Reject(input, "闭合多段线有向面积为零，无法证明非退化。");
        var kept = SimplifyRuns(input, working, options, cancellationToken);
        if (kept.Count < (input.Closed ? 3 : 2))
            return Reject(input, "删除后路径退化，保留原对象。");
        var resultVertices = kept.Select(i => points[i]).ToArray();
        var keptSet = new HashSet<int>(kept);
        var removed = Enumerable.Range(0, points.Count).Where(i => !keptSet.Contains(i)).ToArray();
        // removed counts original indices, so a plan that only drops exact duplicates is not
        // reported as Unchanged.
        if (removed.Length == 0)
            return new PolylineCleanupPlan(PolylineCleanupDisposition.Unchanged, "没有满足约束的冗余点。", removed, points, null);
        // Index 0 must survive, and an open path must keep its last original index.
        // RemoveExactConsecutiveDuplicates swaps a duplicated final vertex in so that this holds.
        if (kept[0] != 0 || (!input.Closed && kept[^1] != points.Count - 1))
            return Reject(input, "首点或开放端点不满足保留约束。");
        // Re-checks every original vertex, dropped duplicates included, against the kept chord
        // that spans it. The largest distance found goes into the metrics.
        if (!ValidateEveryOriginalSpan(input, kept, options.MaximumDeviation, cancellationToken, out var maximumDeviation))
            return Reject(input, "无法证明原始链的偏差和前进方向满足约束。");
        if (PolylineGeometry.HasSelfIntersection(resultVertices, input.Closed, cancellationToken))
            return Reject(input, "候选结果产生非相邻相交或自接触。");
        var resultArea = input.Closed ? PolylineGeometry.TwiceSignedArea(resultVertices) : PolylineGeometry.BinaryNumber.Zero;
        var originalLength = 0.0;
        // The perimeter is measured over the original vertices; for a closed ring the modulo adds
        // the edge from the last vertex back to the first.
        var edgeCount = input.Closed ? points.Count : points.Count - 1;
        for (var i = 0; i < edgeCount; i++) originalLength += PolylineGeometry.Distance(points[i], points[(i + 1) % points.Count]);
        var originalSignedArea = originalArea.ToDouble() / 2.0;
        var resultSignedArea = resultArea.ToDouble() / 2.0;
        if (!PolylineGeometry.IsFinite(maximumDeviation) || !PolylineGeometry.IsFinite(originalLength) ||
            !PolylineGeometry.IsFinite(originalSignedArea) || !PolylineGeometry.IsFinite(resultSignedArea) ||
            (input.Closed && (originalSignedArea == 0.0 || resultSignedArea == 0.0)))
            return Reject(input, "几何指标超出可可靠表达的数值范围。");
        if (input.Closed)
        {
            if (originalArea.Sign != resultArea.Sign) return Reject(input, "闭合方向改变或结果面积退化。");
            // Both areas are doubled, so bounding the doubled change by deviation × length bounds
            // the real area change by deviation × length / 2, and comparing squares avoids an
            // absolute value. Example: deviation 0.1 and perimeter 40 give a budget of 4, so the
            // doubled area may move by at most 4 and the area by 2.
            var budget = options.MaximumDeviation * originalLength;
            var delta = resultArea - originalArea;
            if (!PolylineGeometry.IsFinite(budget) || (delta * delta - PolylineGeometry.BinaryNumber.FromDouble(budget) * PolylineGeometry.BinaryNumber.FromDouble(budget)).Sign > 0)
                return Reject(input, "闭合有向面积变化超过 偏差×原周长/2 的预算。");
        }
        // Reruns the core on the candidate with this check off. If that run would still remove
        // vertices (Ready), a second cleanup would change the result again, so the plan is
        // rejected.
        if (checkStability && CreatePlanCore(new PolylineSnapshot(resultVertices, input.Closed), options, cancellationToken, false).Disposition == PolylineCleanupDisposition.Ready)
            return Reject(input, "候选结果尚不能保证再次执行稳定，保留原对象。");
        return new PolylineCleanupPlan(PolylineCleanupDisposition.Ready, "删除计划通过几何与稳定性校验。", removed, resultVertices,
            new PolylineCleanupMetrics(points.Count, resultVertices.Length, maximumDeviation, originalSignedArea, resultSignedArea));
    }

    /// <summary>
    /// Keeps the index of the first vertex in each run of exactly equal consecutive vertices;
    /// all-equal input collapses to [0]. For an open path whose final vertex repeats the one
    /// before, the last kept index is swapped for the final index, so [A,B,B] gives [0,2]. A closed
    /// ring also drops a trailing vertex equal to vertex 0.
    /// </summary>
    private static List<int> RemoveExactConsecutiveDuplicates(PolylineSnapshot input)
    {
        var result = new List<int>();
        for (var i = 0; i < input.Vertices.Count; i++)
        {
            if (result.Count > 0 && input.Vertices[result[^1]] == input.Vertices[i]) { if (!input.Closed && i == input.Vertices.Count - 1 && result.Count > 1) result[^1] = i; continue; }
            result.Add(i);
        }
        if (input.Closed && result.Count > 1 && input.Vertices[result[^1]] == input.Vertices[0]) result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>
    /// Works on positions into working. For a closed ring, c appends working[0] so the last run can
    /// end at the wrap point. The return value holds original vertex indices in path order.
    /// </summary>
    private static List<int> SimplifyRuns(PolylineSnapshot input, List<int> working, PolylineCleanupOptions options, CancellationToken cancellationToken)
    {
        var c = new List<int>(working);
        if (input.Closed) c.Add(working[0]);
        var endpoints = new List<int> { 0 };
        // Position 0 is always an endpoint, and any other vertex whose turn fails
        // IsRedundantDirection at the angular tolerance becomes a corner endpoint. Closed rings
        // test the last vertex against working[0] through the modulo, while open paths skip their
        // last vertex, which is added as an endpoint below.
        for (var i = 1; i < working.Count; i++)
        {
            if (!input.Closed && i == working.Count - 1) break;
            if (!PolylineGeometry.IsRedundantDirection(input.Vertices[working[i - 1]], input.Vertices[working[i]], input.Vertices[working[(i + 1) % working.Count]], options.AngularToleranceRadians))
                endpoints.Add(i);
        }
        endpoints.Add(c.Count - 1);
        var keptEndpoints = new HashSet<int>(endpoints);
        var pending = new Stack<(int start, int end)>();
        // Each run between adjacent endpoints becomes one span on the stack.
        for (var i = 0; i < endpoints.Count - 1; i++) pending.Push((endpoints[i], endpoints[i + 1]));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (start, end) = pending.Pop();
            // Adjacent positions have no vertex between them to remove.
            if (end - start <= 1) continue;
            var startPoint = input.Vertices[c[start]]; var endPoint = input.Vertices[c[end]];
            var worst = -1; var worstDistance = double.NegativeInfinity;
            // Tests every vertex after start, up to and including end, against the chord. A point
            // too far from the chord, a step backwards along it, or a zero-length chord all count
            // as violations.
            for (var j = start + 1; j <= end; j++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var p = input.Vertices[c[j]]; var previous = input.Vertices[c[j - 1]];
                if (startPoint == endPoint || !PolylineGeometry.IsWithinSegment(p, startPoint, endPoint, options.MaximumDeviation) || PolylineGeometry.ProjectionSign(previous, p, startPoint, endPoint) < 0)
                {
                    // The end endpoint may be a deliberately retained geometric corner.  If the criteria are violated even there,
                    // promote that exact original vertex and continue the binary search in both halves.
                    var candidate = Math.Min(j, end - 1); var distance = PolylineGeometry.SegmentDistance(input.Vertices[c[candidate]], startPoint, endPoint);
                    // candidate always lies in start+1..end-1, so each split strictly shortens
                    // both halves and the loop ends. A non-finite distance always takes the worst
                    // slot.
                    if (worst < 0 || !PolylineGeometry.IsFinite(distance) || distance > worstDistance) { worst = candidate; worstDistance = distance; }
                }
            }
            if (worst < 0) continue;
            keptEndpoints.Add(worst); pending.Push((start, worst)); pending.Push((worst, end));
        }
        // For a closed ring the wrap position c.Count-1 equals working.Count and falls outside the
        // range, so the start vertex appears only once.
        return Enumerable.Range(0, working.Count).Where(keptEndpoints.Contains).Select(i => working[i]).ToList();
    }

    /// <summary>
    /// Spans run between consecutive kept original indices; a closed ring's final span uses b equal
    /// to the vertex count, which the modulo maps to vertex 0. Returns false at the first vertex
    /// that is off its chord or steps backwards, leaving maximumDeviation only partly computed.
    /// </summary>
    private static bool ValidateEveryOriginalSpan(PolylineSnapshot input, IReadOnlyList<int> kept, double deviation, CancellationToken cancellationToken, out double maximumDeviation)
    {
        maximumDeviation = 0.0;
        var spanCount = input.Closed ? kept.Count : kept.Count - 1;
        for (var span = 0; span < spanCount; span++)
        {
            var a = kept[span];
            var b = span + 1 < kept.Count ? kept[span + 1] : input.Vertices.Count;
            var start = input.Vertices[a]; var end = input.Vertices[b % input.Vertices.Count];
            for (var i = a + 1; i <= b; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var point = input.Vertices[i % input.Vertices.Count];
                var previous = input.Vertices[(i - 1) % input.Vertices.Count];
                if (!PolylineGeometry.IsWithinSegment(point, start, end, deviation) || PolylineGeometry.ProjectionSign(previous, point, start, end) < 0) return false;
                maximumDeviation = Math.Max(maximumDeviation, PolylineGeometry.SegmentDistance(point, start, end));
            }
        }
        return true;
    }

    /// <summary>
    /// Rejected plans remove nothing, return the input vertices as given and carry no metrics.
    /// </summary>
    private static PolylineCleanupPlan Reject(PolylineSnapshot input, string reason) => new(PolylineCleanupDisposition.Rejected, reason, Array.Empty<int>(), input.Vertices, null);
}
