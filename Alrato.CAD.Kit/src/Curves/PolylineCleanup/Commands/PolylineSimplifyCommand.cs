/*
 * Simplifies one lightweight polyline interactively. The pick-first set is used only when it holds
 * exactly one object; otherwise the user picks a single Polyline. Deviation and angle must both be
 * typed, and PolylineSimplifyService.Analyze builds a plan that is printed. Nothing is written
 * unless the disposition is Ready and the user answers Apply, after which the same service applies
 * that analysis. Exceptions are caught and reported as a message.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Services;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Commands;

public static class PolylineSimplifyCommand
{
    [CommandMethod("FsCadKit", "FsCadPolylineSimplify", CommandFlags.Modal)]
    public static void Simplify()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var editor = doc.Editor;

        try
        {
            var picked = editor.SelectImplied();
            using var selectedObjects = picked.Value;
            // Value can be null when nothing is pre-selected, hence the null-conditional; a
            // pick-first set of one object skips the type check below.
            var objectIds = picked.Status == PromptStatus.OK ? selectedObjects?.GetObjectIds() : null;
            ObjectId objectId;
            if (objectIds is { Length: 1 })
                objectId = objectIds[0];
            else
            {
                var selected = new PromptEntityOptions("\n选择需精简的普通二维多段线");
                selected.SetRejectMessage("\n需要普通二维多段线。");
                // Passing false requires an exact class match, so only Polyline itself is accepted
                // and its subclasses are not.
                selected.AddAllowedClass(typeof(Polyline), false);
                var result = editor.GetEntity(selected);
                TraceDebug($"Prompt=Selection; Status={result.Status}");
                if (result.Status != PromptStatus.OK) return;
                objectId = result.ObjectId;
            }

            // AllowNone is false and no default is given, so Enter is not accepted; unlike the
            // cleanup command, there is no implicit tolerance here.
            var deviation = editor.GetDouble(new PromptDoubleOptions(
                "\n输入中心线最大偏差（图纸单位，0仅接受可证明精确冗余）")
            { AllowNegative = false, AllowZero = true, AllowNone = false });
            TraceDebug($"Prompt=Deviation; Status={deviation.Status}");
            if (deviation.Status != PromptStatus.OK) return;

            var angle = editor.GetDouble(new PromptDoubleOptions(
                "\n输入同向角容差（度，0至小于90；宽度不使用隐含容差）")
            { AllowNegative = false, AllowZero = true, AllowNone = false });
            TraceDebug($"Prompt=Angle; Status={angle.Status}");
            if (angle.Status != PromptStatus.OK) return;

            var service = new PolylineSimplifyService();
            var analysis = service.Analyze(
                doc.Database,
                objectId,
                new PolylineCleanupOptions(deviation.Value, angle.Value * Math.PI / 180.0));
            editor.WriteMessage("\n精简结论：{0}\n", analysis.Reason);
            // Only a Ready analysis goes on, and for that case the plan is asserted to be
            // non-null.
            if (analysis.Disposition != PolylineCleanupDisposition.Ready) return;

            var plan = analysis.Plan!;
            // Removed indices refer to the input vertex list and start at zero; for example,
            // removing the middle of three vertices prints [1].
            editor.WriteMessage(
                "\n顶点 {0} → {1}；删除原索引 [{2}]（从0起）；中心线偏差上界 {3:G17}，允许 {4:G17}。\n",
                plan.Input.Vertices.Count,
                plan.Result.Vertices.Count,
                string.Join(",", plan.RemovedVertexIndices),
                plan.MaximumDeviation,
                deviation.Value);
            editor.WriteMessage("\n保留首点、开放末点及其待用边参数；原位合并边参数，保持宽度轮廓、Closed、平面和对象元数据。\n");
            var confirm = new PromptKeywordOptions("\n确认精简")
            { AllowNone = true };
            confirm.Keywords.Add("Apply");
            confirm.Keywords.Add("Cancel");
            confirm.Keywords.Default = "Cancel";
            var answer = editor.GetKeywords(confirm);
            TraceDebug($"Prompt=Confirm; Status={answer.Status}; Answer={answer.StringResult}");
            // Anything other than an explicit Apply, including Enter with the Cancel default or
            // Escape, leaves the drawing unchanged.
            if (answer.Status != PromptStatus.OK || answer.StringResult != "Apply")
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }

            var changed = service.Apply(doc.Database, analysis);
            editor.WriteMessage("\n已精简 {0} 个顶点，可一次撤销。\n", changed);
        }
        catch (System.Exception ex)
        {
            TraceDebug($"Failed={ex}");
            editor.WriteMessage("\n精简未完成，本次未提交或已回滚：{0}\n", ex.Message);
        }
    }

    [Conditional("DEBUG")]
    private static void TraceDebug(string message)
        => Trace.WriteLine("[FsCadPolylineSimplify] " + message);
}
