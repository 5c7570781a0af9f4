/*
 * Provides three AutoCAD commands for lightweight polylines: a read-only audit of a selection, and
 * closing or opening one polyline after a preview and an explicit confirmation. Each command reads
 * the active document and uses the pickfirst set when it fits. Otherwise it prompts, then passes
 * object ids to the audit, closure or open service and prints the results through the shared
 * report helpers. Close and Open run in a fixed order: analyze, print the preview, stop unless the
 * disposition is Ready, ask for a keyword that defaults to Cancel, then apply the same preview
 * object. Any exception ends the command with a message, and trace output exists only in DEBUG
 * builds.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Services;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Commands;

/// <summary>
/// Stateless holder for the commands; nothing is kept between invocations, so each run rereads the
/// document and rebuilds its services.
/// </summary>
public static class PolylineToolsCommand
{
    /// <summary>
    /// The Session flag runs the command in the application execution context rather than the
    /// document context; FsCadKit is the command group.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("FsCadKit", "FsCadPolylineAudit", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
    public static void Audit()
    {
        Document? document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        Editor editor = document.Editor;
        try
        {
            // The pickfirst set is used when it exists; only a failed implied selection leads to
            // the interactive selection prompt.
            PromptSelectionResult selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
            {
                editor.WriteMessage("\n选择要检查的对象；不支持的类型将单独报告。\n");
                selection = editor.GetSelection();
            }
            using SelectionSet? set = selection.Value;
            TraceDebug($"Command=Audit; Prompt=Selection; Status={selection.Status}");
            if (selection.Status != PromptStatus.OK || set == null)
            {
                editor.WriteMessage("\n已取消或没有选择对象；图纸未修改。\n");
                return;
            }
            PolylineAuditService service = new();
            // Every selected id is handed over, including unsupported types, so the service
            // reports them instead of the prompt filtering them out; the default token makes the
            // analysis non-cancellable here.
            ReadOnlyCollection<PolylineAuditObjectResult> results = service.Analyze(document.Database, set.GetObjectIds(), default(CancellationToken));
            // The four counts split Success into valid and invalid reports, then count Unsupported
            // and ReadFailed; the null-forgiving Report! relies on Success always carrying a
            // report, and any other status appears only in the total.
            editor.WriteMessage("\n多段线只读检查：{0} 个；正常 {1}，有几何问题 {2}，不支持 {3}，读取失败 {4}。图纸未修改。\n",
                results.Count,
                Enumerable.Count(results, r => r.Status == PolylineReadStatus.Success && r.Report!.IsValid),
                Enumerable.Count(results, r => r.Status == PolylineReadStatus.Success && !r.Report!.IsValid),
                Enumerable.Count(results, r => r.Status == PolylineReadStatus.Unsupported),
                Enumerable.Count(results, r => r.Status == PolylineReadStatus.ReadFailed));
            editor.WriteMessage("\n以下顶点/边索引从 0 开始，坐标位于各多段线自身 OCS 平面。长度、面积和拓扑均针对中心线，不检查宽度包络碰撞。\n");
            foreach (PolylineAuditObjectResult result in results) WriteObjectReport(editor, result);
        }
        catch (Exception exception)
        {
            TraceDebug($"Command=Audit; Failed={exception}");
            editor.WriteMessage("\n只读检查未完成：{0}。本命令未修改图纸。\n", exception.Message);
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("FsCadKit", "FsCadPolylineClose", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
    public static void Close()
    {
        Document? document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        Editor editor = document.Editor;
        try
        {
            PromptSelectionResult selection = editor.SelectImplied();
            using SelectionSet? set = selection.Value;
            // The pickfirst set is taken only when it holds exactly one object; with none or, for
            // example, two preselected objects, the command falls back to the single-entity
            // prompt.
            ObjectId[]? ids = selection.Status == PromptStatus.OK ? set?.GetObjectIds() : null;
            ObjectId objectId = default;
            if (ids is { Length: 1 }) objectId = ids[0];
            else
            {
                PromptEntityOptions entityOptions = new("\n选择一条需要受控闭合的多段线");
                entityOptions.SetRejectMessage("\n需要普通二维多段线。");
                // Passing false admits Polyline and classes derived from it; the reject message is
                // shown for other picks.
                entityOptions.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult entity = editor.GetEntity(entityOptions);
                TraceDebug($"Command=Close; Prompt=Selection; Status={entity.Status}");
                if (entity.Status != PromptStatus.OK) { editor.WriteMessage("\n已取消；图纸未修改。\n"); return; }
                objectId = entity.ObjectId;
            }
            // A preselected id skips the prompt's class filter, so its type is judged by the audit
            // result status; indexing [0] takes the one result for the one id passed in.
            PolylineAuditObjectResult initial = new PolylineAuditService().Analyze(document.Database, new[] { objectId }, default(CancellationToken))[0];
            // Continues only for a readable, geometrically valid, open polyline; a null report
            // makes the Closed test false, so it gets the "cannot preview" message rather than
            // "already closed".
            if (initial.Status != PolylineReadStatus.Success || initial.Report is not { IsValid: true, Input: { Closed: false } })
            {
                WriteObjectReport(editor, initial);
                editor.WriteMessage(initial.Report?.Input.Closed == true ? "\n对象已经闭合，本次无变化。\n" : "\n原对象不能进入闭合预览，图纸未修改。\n");
                return;
            }

            // There is no default and Enter is not accepted, so a value must be typed; zero is
            // accepted and negatives are rejected.
            PromptDoubleOptions budget = new("\n输入最大允许闭合边长度（图纸单位，必须明确输入）") { AllowNegative = false, AllowZero = true, AllowNone = false, UseDefaultValue = false };
            PromptDoubleResult maxLength = editor.GetDouble(budget);
            TraceDebug($"Command=Close; Prompt=Budget; Status={maxLength.Status}");
            if (maxLength.Status != PromptStatus.OK) { editor.WriteMessage("\n已取消；图纸未修改。\n"); return; }

            PolylineClosureService service = new();
            // The closure service reads the object again, and its Source report replaces the
            // earlier audit for everything printed below.
            PolylineClosurePreview preview = service.Analyze(document.Database, objectId, new PolylineClosureOptions(maxLength.Value), default(CancellationToken));
            WriteObjectReport(editor, preview.Source);
            PolylineAuditReport? report = preview.Source.Report;
            // The endpoint summary needs at least one vertex; the first and last vertices bound
            // the edge that closing would add.
            if (report != null && report.Input.Vertices.Count > 0)
            {
                ReadOnlyCollection<PolylinePoint> vertices = report.Input.Vertices;
                editor.WriteMessage("\n闭合摘要：OCS 首点 {0}；末点 {1}；闭合边长度 {2}；允许值 {3}（图纸单位）。\n",
                    Point(vertices[0]), Point(vertices[vertices.Count - 1]), Number(report.EndpointDistance), Number(maxLength.Value));
            }
            // Plan may be null when no closed candidate could be built, and then no candidate area
            // or findings are printed.
            PolylineAuditReport? candidate = preview.Plan?.Candidate;
            if (candidate != null)
            {
                editor.WriteMessage("\n候选闭合环有向面积：{0}；问题 {1} 项。\n", Number(candidate.SignedArea), candidate.Findings.Count);
                WriteFindings(editor, candidate);
            }
            editor.WriteMessage("\n检查结论：{0}\n", preview.Reason);
            // Any disposition other than Ready stops here, and the reason printed just above tells
            // the user why.
            if (preview.Disposition != PolylineClosureDisposition.Ready) return;

            editor.WriteMessage("\n执行将新增末点到首点的直线闭合边，仅改变 Closed；顶点数、顺序、坐标不变。\n");
            PromptKeywordOptions prompt = new("\n确认闭合") { AllowNone = true };
            prompt.Keywords.Add("Apply", "Apply", "执行(Apply)");
            prompt.Keywords.Add("Cancel", "Cancel", "取消(Cancel)");
            prompt.Keywords.Default = "Cancel";
            PromptResult answer = editor.GetKeywords(prompt);
            TraceDebug($"Command=Close; Prompt=Confirmation; Status={answer.Status}; Answer={answer.StringResult}");
            // Only an OK status with the exact keyword Apply proceeds, so Enter, Escape or
            // choosing Cancel all leave the drawing unchanged.
            if (answer.Status != PromptStatus.OK || answer.StringResult != "Apply") { editor.WriteMessage("\n已取消；图纸未修改。\n"); return; }

            // The same service instance and preview from the analysis step are passed to Apply.
            PolylineClosureResult result = service.Apply(document.Database, preview, default(CancellationToken));
            editor.WriteMessage("\n对象 {0}：{1} 可使用一次撤销恢复。\n", result.ObjectIdentifier, result.Reason);
        }
        catch (Exception exception)
        {
            TraceDebug($"Command=Close; Failed={exception}");
            editor.WriteMessage("\n受控闭合未完成，本次修改未提交或已回滚：{0}\n", exception.Message);
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("FsCadKit", "FsCadPolylineOpen", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
    public static void Open()
    {
        Document? document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        Editor editor = document.Editor;
        try
        {
            PromptSelectionResult selection = editor.SelectImplied();
            using SelectionSet? set = selection.Value;
            ObjectId[]? ids = selection.Status == PromptStatus.OK ? set?.GetObjectIds() : null;
            ObjectId objectId = default;
            if (ids is { Length: 1 }) objectId = ids[0];
            else
            {
                PromptEntityOptions entityOptions = new("\n选择一条需要打开的多段线");
                entityOptions.SetRejectMessage("\n需要普通二维多段线。");
                entityOptions.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult entity = editor.GetEntity(entityOptions);
                TraceDebug($"Command=Open; Prompt=Selection; Status={entity.Status}");
                if (entity.Status != PromptStatus.OK) { editor.WriteMessage("\n已取消；图纸未修改。\n"); return; }
                objectId = entity.ObjectId;
            }

            PolylineOpenService service = new();
            // Opening takes no length budget, unlike closing, so the analysis needs only the
            // database and the id.
            PolylineOpenPreview preview = service.Analyze(document.Database, objectId, default(CancellationToken));
            WriteObjectReport(editor, preview.Source);
            editor.WriteMessage("\n检查结论：{0}\n", preview.Reason);
            if (preview.Disposition != PolylineOpenDisposition.Ready) return;
            // Plan is dereferenced because a Ready disposition is taken to mean a plan with the
            // original report exists.
            PolylineAuditReport report = preview.Plan!.Original;
            ReadOnlyCollection<PolylinePoint> vertices = report.Input.Vertices;
            // The edge to be removed runs from the last vertex back to the first, in the order the
            // message prints them.
            editor.WriteMessage("\n打开摘要：将移除 OCS 末点 {0} 到首点 {1} 的闭合边，长度 {2}（图纸单位）。\n",
                Point(vertices[vertices.Count - 1]), Point(vertices[0]), Number(report.ClosingEdgeLength));
            editor.WriteMessage("\n仅改变 Closed；原顶点数、顺序、坐标及属性保持。开放路径不再报告闭合面积。\n");

            PromptKeywordOptions prompt = new("\n确认打开") { AllowNone = true };
            prompt.Keywords.Add("Apply", "Apply", "执行(Apply)");
            prompt.Keywords.Add("Cancel", "Cancel", "取消(Cancel)");
            prompt.Keywords.Default = "Cancel";
            PromptResult answer = editor.GetKeywords(prompt);
            TraceDebug($"Command=Open; Prompt=Confirmation; Status={answer.Status}; Answer={answer.StringResult}");
            if (answer.Status != PromptStatus.OK || answer.StringResult != "Apply") { editor.WriteMessage("\n已取消；图纸未修改。\n"); return; }

            PolylineOpenResult result = service.Apply(document.Database, preview, default(CancellationToken));
            editor.WriteMessage("\n对象 {0}：{1} 可使用一次撤销恢复。\n", result.ObjectIdentifier, result.Reason);
        }
        catch (Exception exception)
        {
            TraceDebug($"Command=Open; Failed={exception}");
            editor.WriteMessage("\n打开未完成，本次修改未提交或已回滚：{0}\n", exception.Message);
        }
    }

    private static void WriteObjectReport(Editor editor, PolylineAuditObjectResult result)
    {
        // The lock note marks objects on locked layers, which are reported but not changed.
        editor.WriteMessage("\n对象 {0}：{1}{2}\n", result.ObjectIdentifier, result.Reason, result.IsLayerLocked ? "（锁层，仅允许检查）" : string.Empty);
        PolylineAuditReport? report = result.Report;
        // Without a report, for example for unsupported or unreadable objects, only the header
        // line is written.
        if (report == null) return;
        editor.WriteMessage("Closed={0}；顶点 {1}；首尾距离 {2}；路径长度 {3}；有向面积 {4}。\n",
            report.Input.Closed, report.Input.Vertices.Count, Number(report.EndpointDistance), Number(report.Perimeter),
            report.Input.Closed ? Number(report.SignedArea) : "不适用（开放路径）");
        WriteFindings(editor, report);
    }

    private static void WriteFindings(Editor editor, PolylineAuditReport report)
    {
        foreach (PolylineFinding finding in report.Findings)
        {
            // The location text is built by concatenation; for example, VertexIndex 2,
            // OtherVertexIndex 5 and EdgeIndex 1 give "顶点[2]、顶点[5]边[1]", and a finding with no
            // indices prints only its message.
            string location = finding.VertexIndex.HasValue ? $"顶点[{finding.VertexIndex}]" : string.Empty;
            if (finding.OtherVertexIndex.HasValue) location += $"、顶点[{finding.OtherVertexIndex}]";
            if (finding.EdgeIndex.HasValue) location += $"边[{finding.EdgeIndex}]";
            if (finding.OtherEdgeIndex.HasValue) location += $"、边[{finding.OtherEdgeIndex}]";
            editor.WriteMessage("  {0} {1}\n", location, finding.Message);
        }
    }

    /// <summary>
    /// G17 gives round-trip precision and the invariant culture always uses a dot as the decimal
    /// separator, so 0.1 prints as "0.10000000000000001"; a null value prints "不可用".
    /// </summary>
    private static string Number(double? value) => value?.ToString("G17", CultureInfo.InvariantCulture) ?? "不可用";
    /// <summary>
    /// Only X and Y are printed, as "(x, y)", matching the OCS-plane coordinates described in the
    /// audit output.
    /// </summary>
    private static string Point(PolylinePoint value) => "(" + Number(value.X) + ", " + Number(value.Y) + ")";

    /// <summary>
    /// With the Conditional attribute, non-DEBUG builds drop both the call and the evaluation of
    /// its interpolated argument.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceDebug(string message) => Trace.WriteLine("[FsCadPolylineTools] " + message);
}
