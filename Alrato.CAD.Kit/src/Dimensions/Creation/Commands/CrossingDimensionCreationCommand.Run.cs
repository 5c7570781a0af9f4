using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

public static partial class CrossingDimensionCreationCommand
{
    /// <summary>
    /// Selects the crossed curves (pickfirst first), takes the two ends of the finite measuring
    /// line and the dimension-line position, reads style and total, then previews the stations
    /// and writes the chain after Apply.
    /// </summary>
    private static void Run(bool ui)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            var context = new CreationInputContext(document);
            var selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
                selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择与测量线相交的曲线：" });
            context.Verify();
            if (selection.Status != PromptStatus.OK) throw new OperationCanceledException();
            var ids = selection.Value.GetObjectIds();
            var start = PickPoint("\n指定有限测量线起点：", editor, context);
            var end = PickPoint("\n指定有限测量线终点：", editor, context);
            string? style;
            bool includeTotal;
            var spacing = double.NaN;
            if (ui)
            {
                style = CreationParameterInteraction.Read(document, context.Verify, CreationParameterPage.CrossingStyle).StyleName;
                var total = CreationParameterInteraction.Read(document, context.Verify, CreationParameterPage.CrossingTotal);
                includeTotal = total.IncludeTotal;
                spacing = total.Distance;
            }
            else
            {
                style = ReadNativeStyle(editor);
                includeTotal = Choice(editor, "是否附加总尺寸", "Yes", "No") == "Yes";
                if (includeTotal)
                {
                    var distance = editor.GetDouble(new PromptDoubleOptions("\n指定总尺寸线向外间距：") { AllowNegative = false, AllowZero = false });
                    context.Verify();
                    if (distance.Status != PromptStatus.OK) throw new OperationCanceledException();
                    spacing = distance.Value;
                }
            }
            var placement = PickPoint("\n指定尺寸线位置：", editor, context);
            var options = new CrossingDimensionCreationOptions
            {
                Frame = context.Frame, Start = start, End = end, Placement = placement,
                IncludeTotal = includeTotal, TotalSpacing = spacing, StyleName = style
            };
            var service = new CrossingDimensionCreationService();
            var preview = service.Analyze(document.Database, ids, options);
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
            DimensionCreationService.Trace("crossing failed " + exception);
            editor.WriteMessage("\n交线标注未完成，本批未创建：{0}", exception.Message);
        }
    }
}
