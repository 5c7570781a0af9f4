/*
 * Merges a chain of collinear dimensions into a single dimension as an AutoCAD command. It takes
 * the pick-first set, or prompts for dimensions, and then asks for a reference dimension. The
 * merge service analyzes these into a preview, and the command prints that preview's issues and
 * expected measurement. The service applies the same preview only after the user explicitly
 * chooses Apply.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Chain.Calculation;
using Alrato.CAD.Kit.Dimensions.Chain.Models;

namespace Alrato.CAD.Kit.Dimensions.Chain.Commands;

/// <summary>合并选中的标注。</summary>
public static class DimensionChainMergeCommand
{
    /// <summary>
    /// Shared exit for every declined prompt; it only writes a message.
    /// </summary>
    private static void Cancel(Autodesk.AutoCAD.EditorInput.Editor editor) => editor.WriteMessage("\n已取消，未修改原标注。");

    /// <summary>
    /// Selects the collinear chain and the reference dimension whose style and position the merged
    /// dimension keeps; the chain is replaced by one dimension only after the preview is confirmed.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("FsCadKit", "FsCadDimChainMerge", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
    public static void Merge()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document there is no editor to report to, so the command exits silently.
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            // The UsePickSet flag lets SelectImplied return objects selected before the command
            // ran; only if that fails is the user prompted, with a filter limited to DIMENSION
            // entities.
            var selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
                selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要合并的共线标注链：" },
                    new SelectionFilter([new TypedValue((int)DxfCode.Start, "DIMENSION")]));
            if (selection.Status != PromptStatus.OK) { Cancel(editor); return; }
            var reference = editor.GetEntity(new PromptEntityOptions("\n选择作为基准的标注（保留其样式与尺寸线位置）："));
            if (reference.Status != PromptStatus.OK) { Cancel(editor); return; }
            var ids = selection.Value.GetObjectIds();
            // GetEntity is unfiltered, so the reference may lie outside the selection; appending
            // it means three selected plus an outside reference gives four ids.
            if (!ids.Contains(reference.ObjectId)) ids = [.. ids, reference.ObjectId];
            var service = new Services.DimensionChainMergeService();
            // Analyze only builds the preview; nothing changes until Apply below.
            var preview = service.Analyze(document.Database, ids, reference.ObjectId, new DimensionChainMergeOptions());
            foreach (var issue in preview.Issues) editor.WriteMessage("\n[{0}] {1}", issue.Key, issue.Reason);
            // Plan is dereferenced next, so both checks are needed.
            if (!preview.CanApply || preview.Plan is null) { editor.WriteMessage("\n不能合并，未修改原标注。"); return; }
            // "R" with the invariant culture prints a round-trippable value regardless of locale.
            editor.WriteMessage("\n将把 {0} 个标注合并为一个，预期测量值 {1}。", preview.Plan.SourceKeys.Count,
                preview.Plan.ExpectedMeasurement.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            var confirm = new PromptKeywordOptions("\n是否合并") { AllowNone = true };
            confirm.Keywords.Add("Apply");
            confirm.Keywords.Add("Cancel");
            confirm.Keywords.Default = "Cancel";
            var answer = editor.GetKeywords(confirm);
            // Any result other than an OK "Apply" goes to Cancel.
            if (answer.Status != PromptStatus.OK || answer.StringResult != "Apply") { Cancel(editor); return; }
            var result = service.Apply(document.Database, preview);
            Trace($"merged created={result.CreatedId} deleted={result.DeletedCount}");
            editor.WriteMessage("\n已合并：新建 1 个标注，删除 {0} 个原标注。", result.DeletedCount);
        }
        catch (System.Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or Autodesk.AutoCAD.Runtime.Exception)
        {
            // Other exception types are not caught here and propagate.
            editor.WriteMessage("\n尺寸链合并未完成，未修改原标注：{0}", exception.Message);
        }
    }

    /// <summary>
    /// Conditional removes these calls from non-DEBUG builds, including evaluation of the message
    /// argument, so tracing costs nothing there.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit.Dimensions.Chain] " + message);
}
