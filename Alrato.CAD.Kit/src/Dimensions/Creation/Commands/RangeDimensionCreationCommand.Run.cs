using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

public static partial class RangeDimensionCreationCommand
{
    /// <summary>
    /// Dimensions the edges of a range: either one closed polyline (inside or outside) or the
    /// region found around an internal point (islands included). Style and offset come from the
    /// command line or the dialog; the batch is previewed and written after Apply.
    /// </summary>
    private static void Run(bool ui)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            var context = new CreationInputContext(document);
            bool boundary, outside, straight;
            string? style;
            double offset;
            if (ui)
            {
                var parameters = CreationParameterInteraction.Read(document, context.Verify, CreationParameterPage.RangeSource, null, true);
                boundary = parameters.UseBoundary; outside = parameters.UseOutside; straight = parameters.AllowStraightEdges;
                style = parameters.StyleName; offset = parameters.Distance;
            }
            else
            {
                boundary = Choice(editor, "范围来源", "Boundary", "Point") == "Boundary";
                outside = boundary && Choice(editor, "尺寸线位于边界", "Inside", "Outside") == "Outside";
                straight = false;
                style = Choice(editor, "标注样式", "Current", "Named") == "Named" ? ReadName(editor) : null;
                var distance = editor.GetDouble(new PromptDoubleOptions("\n输入尺寸线偏移（有限正数，图纸单位）：") { AllowNegative = false, AllowZero = false });
                if (distance.Status != PromptStatus.OK) throw new OperationCanceledException();
                offset = distance.Value;
            }
            var service = new RangeDimensionCreationService();
            var options = new RangeDimensionCreationOptions
            {
                Frame = context.Frame, Offset = offset, StyleName = style, AllowStraightEdgesOnly = straight,
                Side = boundary ? outside ? RangeDimensionSide.Outside : RangeDimensionSide.Inside : RangeDimensionSide.Region
            };
            RangeDimensionCreationPreview preview;
            if (boundary)
            {
                var entity = new PromptEntityOptions("\n选择闭合轻量多段线边界：");
                entity.SetRejectMessage("\n需要轻量多段线。");
                entity.AddAllowedClass(typeof(Polyline), true);
                var picked = editor.GetEntity(entity);
                context.Verify();
                if (picked.Status != PromptStatus.OK) throw new OperationCanceledException();
                preview = service.AnalyzeBoundary(document.Database, picked.ObjectId, options);
            }
            else
            {
                using var session = new RangeBoundaryCaptureSession(document);
                var seed = editor.GetPoint(new PromptPointOptions("\n指定范围内部点："));
                session.Verify();
                if (seed.Status != PromptStatus.OK) throw new OperationCanceledException();
                var capture = session.Capture(context.FromGetPoint(seed.Value), options with { Frame = session.Frame });
                preview = service.AnalyzeCaptured(document.Database, capture, options with { Frame = session.Frame });
            }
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
            DimensionCreationService.Trace("range failed " + exception);
            editor.WriteMessage("\n范围标注未完成，本批未创建：{0}", exception.Message);
        }
    }

    private static string ReadName(Editor editor)
    {
        var name = editor.GetString(new PromptStringOptions("\n输入已有标注样式名称：") { AllowSpaces = true });
        if (name.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(name.StringResult)) throw new OperationCanceledException();
        return name.StringResult.Trim();
    }
}
