/*
 * Decides whether an open polyline may be closed just by setting its Closed flag. The input is
 * audited first: an already closed path yields Unchanged, and an invalid path, a bulge on the last
 * vertex, or an end-point gap above the option yields Rejected. Otherwise the closed candidate is
 * audited, and the plan is Ready only if that second audit passes.
 */
using System;
using System.Threading;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;

public static class PolylineClosureCalculator
{
    public static PolylineClosurePlan CreatePlan(PolylineSnapshot input, PolylineClosureOptions options, CancellationToken cancellationToken = default)
    {
        ValidateOptions(options);
        var report = PolylineAuditCalculator.Analyze(input, cancellationToken);
        return CreatePlan(report, options, cancellationToken);
    }
    /// <summary>
    /// Expects options already checked by ValidateOptions, as the public overload does. Only plans
    /// that reached the closing attempt carry the candidate report; earlier outcomes pass null.
    /// </summary>
    internal static PolylineClosurePlan CreatePlan(PolylineAuditReport original, PolylineClosureOptions options, CancellationToken cancellationToken)
    {
        var input = original.Input;
        if (input.Closed) return new PolylineClosurePlan(PolylineClosureDisposition.Unchanged, "对象已经闭合，本次无变化；已有几何问题见检查报告。", options, original, null);
        if (!original.IsValid) return new PolylineClosurePlan(PolylineClosureDisposition.Rejected, "原路径存在几何问题；不会自动清理或修复。", options, original, null);
        var points = input.Vertices;
        // A bulge stored on the last vertex would turn the new closing edge into an arc once Closed is set.
        if (input.Segments[points.Count - 1].Bulge != 0.0)
            return new PolylineClosurePlan(PolylineClosureDisposition.Rejected, "末顶点含待用圆弧参数；仅改 Closed 会激活该圆弧，需先明确处理。", options, original, null);
        // The new edge runs from the last vertex to the first, so only that gap is measured
        // against MaximumClosingEdgeLength.
        if (!PolylineGeometry.IsWithinDistance(points[0], points[^1], options.MaximumClosingEdgeLength))
            return new PolylineClosurePlan(PolylineClosureDisposition.Rejected, "新增闭合边超过用户允许的最大长度。", options, original, null);
        var candidate = PolylineAuditCalculator.Analyze(input.WithClosed(true), cancellationToken);
        return candidate.IsValid ? new PolylineClosurePlan(PolylineClosureDisposition.Ready, "预检通过；确认后仅将 Closed 设置为 true，新增末点到首点的直线闭合边。", options, original, candidate)
                                : new PolylineClosurePlan(PolylineClosureDisposition.Rejected, "候选闭合环存在相交、接触、重叠或退化等问题；保持原对象。", options, original, candidate);
    }
    internal static void ValidateOptions(PolylineClosureOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // Zero is allowed; negative values, NaN and infinities throw.
        if (!PolylineGeometry.IsFinite(options.MaximumClosingEdgeLength) || options.MaximumClosingEdgeLength < 0.0)
            throw new ArgumentOutOfRangeException(nameof(options), "最大闭合边长度必须是有限非负数。");
    }
}
