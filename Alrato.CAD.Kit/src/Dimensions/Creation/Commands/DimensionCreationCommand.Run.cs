using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

public static partial class DimensionCreationCommand
{
    /// <summary>
    /// Options (command line or dialog), then measuring points with a live preview until Enter or
    /// Finish, then the dimension-line placement; the whole batch is previewed on the command
    /// line and written only after Apply.
    /// </summary>
    private static void Run(bool ui)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            var context = new CreationInputContext(document);
            var options = ui ? ReadUiOptions(document, context) : ReadNativeOptions(editor, context.Frame);
            var service = new DimensionCreationService();
            var environment = service.Capture(document.Database, options);
            var draft = new DimensionCreationDraft(options);
            var first = editor.GetPoint(new PromptPointOptions("\n指定第一个测量点："));
            context.Verify();
            if (first.Status != PromptStatus.OK) throw new OperationCanceledException();
            if (!draft.TryAdd(context.FromGetPoint(first.Value), out var reason)) throw new ArgumentException(reason);
            var placing = false;
            while (true)
            {
                var jig = new CreationGeometryJig(draft, placing, environment.MeasurementFactor, environment.PreviewTextHeight);
                editor.Drag(jig);
                context.Verify();
                if (jig.InputStatus == PromptStatus.OK)
                {
                    if (placing ? draft.TryPlace(jig.Point, out reason) : draft.TryAdd(jig.Point, out reason))
                    {
                        if (placing) break;
                    }
                    else editor.WriteMessage("\n{0}", reason);
                    continue;
                }
                if (jig.InputStatus == PromptStatus.Keyword && jig.Keyword == "Back")
                {
                    if (placing) placing = false;
                    else if (!draft.Back() || draft.Points.Count == 0) throw new OperationCanceledException();
                    continue;
                }
                // Enter or Finish ends the points and moves on to placement; during placement
                // they cancel, as the prompt says.
                if (!placing && (jig.InputStatus == PromptStatus.None || jig.Keyword == "Finish"))
                {
                    if (draft.Points.Count < 2) { editor.WriteMessage("\n至少需要两个测量点。"); continue; }
                    placing = true;
                    continue;
                }
                throw new OperationCanceledException();
            }

            var preview = service.AnalyzePoints(document.Database, draft.Points, draft.Options);
            if (!preview.CanApply) { editor.WriteMessage("\n计划不可用，未创建：{0}", preview.Reason); return; }
            Report(editor, preview);
            if (Choice(editor, "是否创建以上标注", "Apply", "Cancel") != "Apply") throw new OperationCanceledException();
            context.Verify();
            var result = service.Apply(document.Database, preview);
            editor.WriteMessage("\n已创建 {0} 个标注。", result.CreatedIds.Count);
        }
        catch (OperationCanceledException) { editor.WriteMessage("\n已取消，本批未创建。"); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or Autodesk.AutoCAD.Runtime.Exception)
        {
            DimensionCreationService.Trace("create failed " + exception);
            editor.WriteMessage("\n连续标注未完成，本批未创建：{0}", exception.Message);
        }
    }
}
