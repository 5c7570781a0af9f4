/*
 * Builds explicit polyline edits in which segment i describes the edge leaving vertex i, and an
 * open path keeps one trailing segment record on its last vertex. SnapEndpoint and MergeVertices
 * change one snapshot within a distance budget, measured over whole edges. Join concatenates
 * ordered open snapshots, either sharing coincident endpoints or inserting straight bridges, and
 * Reverse flips a part's direction before it is joined. The three editing operations validate
 * their inputs first and send each result through ValidResult, which runs the cleanup audit before
 * a plan is returned.
 */
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Models = Alrato.CAD.Kit.Curves.PolylineConnectivity.Models;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Calculation;

/// <summary>用户显式选择的线段/圆弧连通性操作；不猜测原意图或改变未受影响的片段。</summary>
public static class PolylineConnectivityPlanner
{
    /// <summary>把开放路径的单个端点移到用户提供的目标点，并声明可能改变的受影响整边。</summary>
    public static Models.PolylineVertexEditPlan SnapEndpoint(PolylineSnapshot input, bool start, PolylinePoint target, double maximumMovement, CancellationToken token = default)
    {
        Validate(input); Budget(maximumMovement);
        if (input.Closed) throw new NotSupportedException("闭环没有独立端点，请先明确打开位置。");
        if (!Finite(target.X) || !Finite(target.Y)) throw new ArgumentException("目标坐标须有限。");
        // Moving the start affects edge 0. Moving the end affects edge Count-2, because the final
        // segment record is only the trailing one.
        var i = start ? 0 : input.Vertices.Count - 1;
        var affected = start ? 0 : input.Vertices.Count - 2;
        var vertices = input.Vertices.ToArray(); vertices[i] = target;
        var result = new PolylineSnapshot(vertices, input.Segments, false);
        // The cost is the larger of the endpoint shift and the deviation of the whole affected
        // edge. Example: moving the end of straight edge (0,0)-(10,0) to (10,1) gives max(1,
        // max(0, 1)) = 1.
        var moved = Math.Max(PolylineGeometry.Distance(input.Vertices[i], target), EdgeDeviation(input.Vertices[affected], input.Vertices[affected + 1], vertices[affected], vertices[affected + 1], input.Segments[affected].Bulge));
        if (!Finite(moved) || moved > maximumMovement) throw new NotSupportedException("端点或受影响的整段线/弧超过最大位移预算。");
        ValidResult(input, result, token);
        // No vertex is dropped, so the index map is the identity over all vertices.
        return new(input, result, i, null, moved, Enumerable.Range(0, vertices.Length));
    }

    /// <summary>合并两个由调用方明确命名且相邻的顶点，并拒绝同时重写两条边。</summary>
    public static Models.PolylineVertexEditPlan MergeVertices(PolylineSnapshot input, int keep, int remove, double maximumDeviation, CancellationToken token = default)
    {
        Validate(input); Budget(maximumDeviation);
        var n = input.Vertices.Count;
        if (keep < 0 || keep >= n || remove < 0 || remove >= n || keep == remove) throw new ArgumentOutOfRangeException(nameof(keep));
        // Adjacency is accepted in either order, and on a closed path it also wraps between the
        // last vertex and vertex 0.
        var keepsNext = remove == keep + 1 || (input.Closed && keep == n - 1 && remove == 0);
        var keepsPrevious = keep == remove + 1 || (input.Closed && remove == n - 1 && keep == 0);
        if (!keepsNext && !keepsPrevious) throw new NotSupportedException("必须明确选择相邻的保留点与删除点。");
        if (n - 1 < 2) throw new NotSupportedException("合并后不足以表达有效路径。");
        // oldIndex is the edge between the two chosen vertices, starting at whichever comes first
        // in path order. Its full chord or arc length counts as deviation because that edge
        // disappears.
        var oldIndex = keepsNext ? keep : remove;
        var newIndex = (oldIndex + 1) % n;
        var removed = input.Segments[oldIndex];
        var replacedLength = removed.Bulge == 0.0 ? PolylineGeometry.Distance(input.Vertices[oldIndex], input.Vertices[newIndex]) : new PolylineArcGeometry(input.Vertices[oldIndex], input.Vertices[newIndex], removed.Bulge).Length;
        if (removed.StartWidth != removed.EndWidth) throw new NotSupportedException("被删除边具有渐变宽度，不丢弃该宽度剖面；请先明确处理宽度。");
        var segments = input.Segments.ToArray(); double replacement = 0; int otherSegment;
        if (keepsNext)
        {
            otherSegment = remove;
            // On an open path the last vertex carries only the trailing record, so that record
            // moves to keep and no real edge is rewritten.
            if (!input.Closed && remove == n - 1) { segments[keep] = segments[remove]; otherSegment = -1; }
            if (otherSegment >= 0)
            {
                SameConstantWidth(removed, segments[otherSegment]);
                var otherEnd = (otherSegment + 1) % n;
                // The edge leaving remove is re-anchored to start at keep and keeps its bulge.
                // Example: with four open vertices, keep=1 and remove=2, edge 2→3 becomes 1→3 and
                // is stored at index 1.
                replacement = EdgeDeviation(input.Vertices[otherSegment], input.Vertices[otherEnd], input.Vertices[keep], input.Vertices[otherEnd], segments[otherSegment].Bulge);
                segments[keep] = segments[otherSegment];
            }
        }
        else
        {
            // Here remove precedes keep, so the edge entering remove stays at its index but now
            // ends at keep. On an open path, vertex 0 has no incoming edge.
            otherSegment = (remove + n - 1) % n;
            if (!input.Closed && remove == 0) otherSegment = -1;
            if (otherSegment >= 0)
            {
                SameConstantWidth(removed, segments[otherSegment]);
                replacement = EdgeDeviation(input.Vertices[otherSegment], input.Vertices[remove], input.Vertices[otherSegment], input.Vertices[keep], segments[otherSegment].Bulge);
            }
        }
        var deviation = Math.Max(replacedLength, replacement);
        if (!Finite(deviation) || deviation > maximumDeviation) throw new NotSupportedException("被删除完整边或改写后的完整线/弧超过几何偏差预算。");
        // kept maps each result vertex to its input index and is returned with the plan.
        var kept = Enumerable.Range(0, n).Where(i => i != remove).ToArray();
        var result = new PolylineSnapshot(kept.Select(i => input.Vertices[i]), kept.Select(i => segments[i]), input.Closed);
        ValidResult(input, result, token);
        return new(input, result, keep, remove, deviation, kept);
    }

    /// <summary>按显式输入顺序连接开放来源；重合端点合并，否则引入长度有界的桥接段。</summary>
    public static Models.PolylineJoinPlan Join(IReadOnlyList<PolylineSnapshot> directedParts, double maximumGap, bool closed, CancellationToken token = default)
    {
        if (directedParts is null) throw new ArgumentNullException(nameof(directedParts));
        Budget(maximumGap); if (directedParts.Count < 2) throw new ArgumentException("拼接至少需要两条明确顺序/方向的开放路径。");
        var vertices = new List<PolylinePoint>(); var segments = new List<PolylineSegment>(); int merged = 0; double deviation = 0;
        foreach (var part in directedParts)
        {
            token.ThrowIfCancellationRequested(); Validate(part);
            if (part.Closed) throw new NotSupportedException("闭合来源须先明确断开，不猜测圆或闭环的拼接位置。");
            if (vertices.Count == 0) { vertices.AddRange(part.Vertices); segments.AddRange(part.Segments); continue; }
            // segments[^1] is the trailing record of the path built so far. It is always
            // overwritten, so vertex and segment counts stay equal.
            var gap = PolylineGeometry.Distance(vertices[^1], part.Vertices[0]);
            if (!Finite(gap) || gap > maximumGap) throw new NotSupportedException("明确顺序中的相邻端点超过最大桥接长度。");
            // With a zero gap the junction vertex is shared: the part's first vertex is skipped
            // and its first edge fills the trailing slot. Otherwise that slot becomes a straight
            // bridge whose width runs from the previous edge's end width to the part's start
            // width. Only the bridge case raises the returned counter and the deviation.
            if (gap == 0.0) { segments[^1] = part.Segments[0]; vertices.AddRange(part.Vertices.Skip(1)); segments.AddRange(part.Segments.Skip(1)); }
            else { var width = segments[^2].EndWidth; segments[^1] = new(0, width, part.Segments[0].StartWidth); vertices.AddRange(part.Vertices); segments.AddRange(part.Segments); merged++; deviation = Math.Max(deviation, gap); }
        }
        if (closed)
        {
            var gap = PolylineGeometry.Distance(vertices[^1], vertices[0]);
            if (!Finite(gap) || gap > maximumGap) throw new NotSupportedException("闭环末点到首点超过最大桥接长度。");
            // If the end coincides with the start, the duplicate last vertex and its trailing
            // record are removed, so the previous edge closes onto vertex 0.
            if (gap == 0.0) { vertices.RemoveAt(vertices.Count - 1); segments.RemoveAt(segments.Count - 1); }
            else { segments[^1] = new(0, segments[^2].EndWidth, segments[0].StartWidth); merged++; deviation = Math.Max(deviation, gap); }
        }
        // No prior snapshot is passed, so the orientation comparison in ValidResult is skipped.
        var result = new PolylineSnapshot(vertices, segments, closed); ValidResult(null, result, token);
        return new(result, merged, deviation);
    }

    /// <summary>反转一条有序、开放的来源路径；bulge符号转换以保持同一物理弧段。</summary>
    public static PolylineSnapshot Reverse(PolylineSnapshot input)
    {
        Validate(input);
        if (input.Closed) throw new NotSupportedException("有序拼接的输入必须开放。");
        var n = input.Vertices.Count; var segments = new PolylineSegment[n];
        // Slot i takes original edge n-2-i with its bulge negated and its widths swapped. Example:
        // for three vertices, slot 0 takes original edge 1 and slot 1 takes original edge 0, while
        // the trailing record stays at index n-1.
        for (int i = 0; i < n - 1; i++) { var s = input.Segments[n - 2 - i]; segments[i] = new(-s.Bulge, s.EndWidth, s.StartWidth); }
        segments[n - 1] = input.Segments[n - 1];
        return new(input.Vertices.Reverse(), segments, false);
    }

    /// <summary>
    /// For a straight edge, returns the larger endpoint displacement. For an arc, rebuilds both
    /// arcs with the same bulge and adds the shift of the centre to the change of the start point's
    /// vector from its centre.
    /// </summary>
    private static double EdgeDeviation(PolylinePoint oldA, PolylinePoint oldB, PolylinePoint newA, PolylinePoint newB, double bulge)
    {
        if (bulge == 0.0) return Math.Max(PolylineGeometry.Distance(oldA, newA), PolylineGeometry.Distance(oldB, newB));
        var a = new PolylineArcGeometry(oldA, oldB, bulge); var b = new PolylineArcGeometry(newA, newB, bulge);
        return PolylineGeometry.Distance(a.Center, b.Center) + PolylineGeometry.Distance(new(oldA.X - a.Center.X, oldA.Y - a.Center.Y), new(newA.X - b.Center.X, newA.Y - b.Center.Y));
    }
    /// <summary>
    /// The other edge must have constant width equal to the removed edge's start width, which is
    /// already known to be constant.
    /// </summary>
    private static void SameConstantWidth(PolylineSegment a, PolylineSegment b) { if (b.StartWidth != b.EndWidth || a.StartWidth != b.StartWidth) throw new NotSupportedException("相邻边宽度剖面不一致，不能在合并中重写。"); }
    /// <summary>
    /// Rejects null input, fewer than two vertices, non-finite coordinates, bulges or widths, and
    /// negative widths.
    /// </summary>
    private static void Validate(PolylineSnapshot? input) { if (input is null) throw new ArgumentNullException(nameof(input)); if (input.Vertices.Count < 2) throw new ArgumentException("路径至少需要两个顶点。"); if (input.Vertices.Any(p => !Finite(p.X) || !Finite(p.Y)) || input.Segments.Any(s => !Finite(s.Bulge) || !Finite(s.StartWidth) || !Finite(s.EndWidth) || s.StartWidth < 0 || s.EndWidth < 0)) throw new ArgumentException("坐标、bulge和宽度必须有效且有限。"); }
    /// <summary>
    /// Zero is accepted and admits only exact, unchanged geometry.
    /// </summary>
    private static void Budget(double value) { if (!Finite(value) || value < 0) throw new ArgumentOutOfRangeException(nameof(value), "预算必须为非负有限图纸长度；0没有隐藏下限。"); }
    private static void ValidResult(PolylineSnapshot? before, PolylineSnapshot result, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var r = PolylineAuditCalculator.Analyze(result, token);
        if (!r.IsValid) throw new NotSupportedException("结果拓扑或几何无效：" + string.Join("；", r.Findings.Select(f => f.Message)));
        // For a closed input with nonzero signed area, the result's area must keep the same sign,
        // so an edit cannot flip the winding.
        if (before?.Closed == true && (PolylineAuditCalculator.Analyze(before, token).SignedArea is { } a0 && a0 != 0 && r.SignedArea is { } a1) && Math.Sign(a0) != Math.Sign(a1)) throw new NotSupportedException("合并改变闭环方向。");
    }
    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
}
