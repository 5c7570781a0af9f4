/*
 * Builds a plan for opening a closed polyline snapshot without touching CAD objects. The public
 * overload audits the snapshot, and the internal overload reads that report to choose Unchanged,
 * Rejected or Ready, auditing an open candidate only when the original closed path is valid.
 */
using System.Threading;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation
{
    /// <summary>生成仅把 Closed 设为 false 的候选计划，不访问 CAD 对象。</summary>
    public static class PolylineOpenCalculator
    {
        public static PolylineOpenPlan CreatePlan(PolylineSnapshot input, CancellationToken cancellationToken = default)
        {
            // The null check comes first so a missing snapshot never reaches the audit.
            if (input is null) throw new System.ArgumentNullException(nameof(input));
            return CreatePlan(PolylineAuditCalculator.Analyze(input, cancellationToken), cancellationToken);
        }

        internal static PolylineOpenPlan CreatePlan(PolylineAuditReport original, CancellationToken cancellationToken)
        {
            // Already open input returns Unchanged with no candidate, whatever problems its report
            // holds.
            if (!original.Input.Closed)
                return new PolylineOpenPlan(PolylineOpenDisposition.Unchanged, "对象已经开放，本次无变化；已有几何问题见检查报告。", original, null);

            // 开放候选复用原始顶点，只移除由 Closed 隐式表达的末点到首点闭合边；不进行容差合并或拓扑清理。
            if (!original.IsValid) return new PolylineOpenPlan(PolylineOpenDisposition.Rejected, "原闭合路径存在几何问题；不会自动清理或修复。", original, null);

            // The same vertices with Closed set to false are audited again, so the plan carries
            // both reports and is Ready only when the candidate passes.
            var candidate = PolylineAuditCalculator.Analyze(original.Input.WithClosed(false), cancellationToken);
            return candidate.IsValid
                ? new PolylineOpenPlan(PolylineOpenDisposition.Ready, "确认后仅将 Closed 设置为 false，移除末点到首点的闭合边；原顶点保持。", original, candidate)
                : new PolylineOpenPlan(PolylineOpenDisposition.Rejected, "候选开放路径检查未通过，保留原对象。", original, candidate);
        }
    }
}
