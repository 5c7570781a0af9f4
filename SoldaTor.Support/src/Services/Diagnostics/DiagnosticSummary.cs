/*
 * Reduces a session snapshot to one status and a short message, and separately describes how far
 * the CAD-related sections got. For takes findings from sections that ran and whose AffectsSummary
 * is set, and the worst status present wins in the order Problem, Risk, Unknown. When none of
 * those exist, it returns Information with a message chosen from cancellation and section
 * completion. CadScope looks only at sections that DiagnosticSections.IsCad marks as CAD sections.
 */
using System;
using System.Linq;
using SoldaTor.Support.Models;
using OpsTools.Models;

namespace SoldaTor.Support.Services.Diagnostics;

/// <summary>
/// Computes snapshot state from data and summarizes evidence without suppressing findings.
/// </summary>
public static class DiagnosticSummary
{
    public static (DiagnosticStatus Status, string Text) For(DiagnosticSessionSnapshot snapshot)
    {
        // Findings from NotRun sections and findings with AffectsSummary false never influence the
        // status, even if they are problems.
        var findings = snapshot.Sections
            .Where(s => s.State is not CollectionState.NotRun)
            .SelectMany(s => s.Findings)
            .Where(f => f.AffectsSummary)
            .ToList();
        int problems = findings.Count(f => f.Status == DiagnosticStatus.Problem);
        int risks = findings.Count(f => f.Status == DiagnosticStatus.Risk);
        int unknown = findings.Count(f => f.Status == DiagnosticStatus.Unknown);
        string prefix = snapshot.Canceled ? "检查已取消；" : "";
        // Only the worst category's count is reported; with 2 problems and 3 risks the result is
        // Problem with count 2 and the risks go unmentioned.
        if (problems > 0) return (DiagnosticStatus.Problem, prefix + $"有 {problems} 项需要处理");
        if (risks > 0) return (DiagnosticStatus.Risk, prefix + $"有 {risks} 项建议核实");
        if (unknown > 0) return (DiagnosticStatus.Unknown, prefix + $"有 {unknown} 项检查未完成");
        // A canceled run with nothing to report gets its own message instead of the prefix.
        if (snapshot.Canceled) return (DiagnosticStatus.Information, "检查已取消，已保存部分结果");
        // All is true on an empty section list, so a snapshot without sections also reads as not
        // yet run.
        if (snapshot.Sections.All(s => s.State == CollectionState.NotRun)) return (DiagnosticStatus.Information, "尚未执行检查");
        if (snapshot.Sections.Where(s => !DiagnosticSections.IsCad(s.Id)).Any(s => s.State != CollectionState.Completed))
            return (DiagnosticStatus.Information, "基础环境检查未完成");
        // When there are no CAD sections, All is true and the combined completion message is
        // returned.
        bool cad = snapshot.Sections.Where(s => DiagnosticSections.IsCad(s.Id)).All(s => s.State == CollectionState.Completed);
        return (DiagnosticStatus.Information, cad ? "基础环境检查和 CAD 加载排查已完成" : "基础环境检查已完成");
    }

    public static string CadScope(DiagnosticSessionSnapshot snapshot)
    {
        var cad = snapshot.Sections.Where(s => DiagnosticSections.IsCad(s.Id)).ToList();
        // If CadRequested is set while no CAD sections exist, First throws, so callers need at
        // least one CAD section in that case.
        if (cad.All(s => s.State == CollectionState.NotRun))
            return snapshot.Context.CadRequested
                ? "CAD 加载排查未执行：" + cad.First().NotRunReason
                : "本轮未执行 CAD 加载排查。";
        // Canceled is checked before Failed, so a mix of canceled and failed sections reports as
        // canceled.
        if (cad.Any(s => s.State == CollectionState.Canceled))
            return "CAD 加载排查已取消，报告保留已读取的数据。";
        // NotRun here means some CAD sections ran and others did not, because the all-NotRun case
        // returned above.
        if (cad.Any(s => s.State is CollectionState.Failed or CollectionState.NotRun))
            return "CAD 加载排查未完成，请查看对应检查说明。";
        return "已执行 CAD 加载排查：" + snapshot.Context.CadName + "。";
    }
}
