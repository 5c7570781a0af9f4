using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

public static partial class CurveDimensionCreationCommand
{
    /// <summary>
    /// Picks one line, arc or circle (a polyline segment counts as its own piece), reads the output
    /// kind and style, takes the dimension position with a live preview, then previews and writes
    /// one dimension after Apply.
    /// </summary>
    private static void Run(bool ui)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            var context = new CreationInputContext(document);
            var service = new CurveDimensionCreationService();
            var picked = editor.GetEntity(new PromptEntityOptions("\n选择直线、圆弧、圆或多段线的一段："));
            context.Verify();
            if (picked.Status != PromptStatus.OK) throw new OperationCanceledException();
            var options = new CurveDimensionCreationOptions { Frame = context.Frame };
            var source = service.InspectPick(document.Database, picked.ObjectId, context.FromEntityPick(picked.PickedPoint), options);
            if (ui)
            {
                var parameters = CreationParameterInteraction.Read(document, context.Verify,
                    source.Geometry.Kind == CurveCreationGeometryKind.Line ? CreationParameterPage.LineCurve : CreationParameterPage.RoundCurve);
                options = options with
                {
                    Kind = parameters.Kind,
                    Direction = parameters.Direction,
                    AngleRadians = parameters.AngleRadians,
                    StyleName = parameters.StyleName
                };
            }
            else options = ReadNativeOptions(editor, source.Geometry.Kind, options);
            var environment = new DimensionCreationService().Capture(document.Database, options.Common);
            var jig = new CurveCreationGeometryJig(source.Geometry, options, environment.MeasurementFactor, environment.PreviewTextHeight);
            editor.Drag(jig);
            context.Verify();
            if (jig.InputStatus != PromptStatus.OK) throw new OperationCanceledException();
            options = options with { Placement = jig.Point };
            var preview = service.AnalyzeCurve(document.Database, picked.ObjectId, source.SegmentIndex, options);
            if (!preview.CanApply) { editor.WriteMessage("\n计划不可用，未创建：{0}", preview.Reason); return; }
            Report(editor, preview);
            if (Choice(editor, "是否创建该标注", "Apply", "Cancel") != "Apply") throw new OperationCanceledException();
            context.Verify();
            var result = service.Apply(document.Database, preview);
            editor.WriteMessage("\n已创建 {0} 个标注。", result.CreatedIds.Count);
        }
        catch (OperationCanceledException) { editor.WriteMessage("\n已取消，未创建。"); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or Autodesk.AutoCAD.Runtime.Exception)
        {
            DimensionCreationService.Trace("curve failed " + exception);
            editor.WriteMessage("\n单对象标注未完成，未创建：{0}", exception.Message);
        }
    }
}
