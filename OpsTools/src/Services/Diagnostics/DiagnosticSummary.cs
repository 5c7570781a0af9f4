/*
 * Reduces a diagnostic session snapshot to one headline status and message, and describes how far
 * the CAD loading checks got. For ranks the counted findings, so one Problem outranks any number
 * of Risks, and Risks outrank Unknowns. Only when none of these remain does it fall back to an
 * Information message about cancellation, nothing having run, or what completed. CadScope reads
 * only the CAD sections and the context's request flag, so it can explain a skipped CAD check even
 * when the summary is otherwise clean.
 */
using System.Linq;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics
{
    public static class DiagnosticSummary
    {
        public static (DiagnosticStatus Status, string Message) For(DiagnosticSessionSnapshot snapshot)
        {
            // Sections that never ran are excluded, and findings with AffectsSummary false never
            // count. Example: 2 Risk and 1 Unknown finding yield Risk with the count 2.
            var findings = snapshot.Sections.Where(s => s.State != CollectionState.NotRun)
                .SelectMany(s => s.Findings).Where(f => f.AffectsSummary).ToList();
            var problems = findings.Count(f => f.Status == DiagnosticStatus.Problem);
            var risks = findings.Count(f => f.Status == DiagnosticStatus.Risk);
            var unknowns = findings.Count(f => f.Status == DiagnosticStatus.Unknown);
            var canceled = snapshot.Canceled ? "检查已取消；" : "";
            if (problems > 0) return (DiagnosticStatus.Problem, canceled + $"有 {problems} 项需要处理");
            if (risks > 0) return (DiagnosticStatus.Risk, canceled + $"有 {risks} 项建议核实");
            if (unknowns > 0) return (DiagnosticStatus.Unknown, canceled + $"有 {unknowns} 项检查未完成");
            // Reached only when no finding counted, so a cancellation with no findings still
            // reports as Information.
            if (snapshot.Canceled) return (DiagnosticStatus.Information, "检查已取消，已保存部分结果");
            if (snapshot.Sections.All(s => s.State == CollectionState.NotRun))
                return (DiagnosticStatus.Information, "尚未执行检查");
            // If no section is a CAD section, All over the empty sequence is true and the
            // CAD-complete message is chosen.
            var cadDone = snapshot.Sections.Where(s => DiagnosticSections.IsCad(s.Id))
                .All(s => s.State == CollectionState.Completed);
            return (DiagnosticStatus.Information, cadDone ? "基础环境检查和 CAD 加载排查已完成" : "基础环境检查已完成");
        }

        public static string CadScope(DiagnosticSessionSnapshot snapshot)
        {
            var cad = snapshot.Sections.Where(s => DiagnosticSections.IsCad(s.Id)).ToList();
            if (cad.All(s => s.State == CollectionState.NotRun))
            {
                // CadRequested false takes precedence over any reason the sections recorded.
                if (!snapshot.Context.CadRequested)
                    return "本轮未执行 CAD 加载排查。";
                return "CAD 加载排查未执行：" + cad.First().NotRunReason;
            }
            // Canceled is checked before Failed, so a mix of canceled and failed CAD sections
            // reports as canceled.
            if (cad.Any(s => s.State == CollectionState.Canceled))
                return "CAD 加载排查已取消，报告保留已读取的数据。";
            // A NotRun section mixed with completed ones counts as unfinished here.
            if (cad.Any(s => s.State == CollectionState.Failed || s.State == CollectionState.NotRun))
                return "CAD 加载排查未完成，请查看对应检查说明。";
            return "已执行 CAD 加载排查：" + snapshot.Context.CadName + "。";
        }
    }
}
