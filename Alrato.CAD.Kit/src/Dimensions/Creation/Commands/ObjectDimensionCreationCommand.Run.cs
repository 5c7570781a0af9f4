using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

public static partial class ObjectDimensionCreationCommand
{
    /// <summary>
    /// Selects the source objects (pickfirst first), reads style, radii and offset from the
    /// command line or the dialog, previews the projection dimensions on the object sides and
    /// writes them after Apply.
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
                selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要标注外轮廓的对象：" });
            context.Verify();
            if (selection.Status != PromptStatus.OK) throw new OperationCanceledException();
            ObjectDimensionCreationOptions options;
            if (ui)
            {
                var parameters = CreationParameterInteraction.Read(document, context.Verify, CreationParameterPage.Objects);
                options = new ObjectDimensionCreationOptions
                {
                    Frame = context.Frame, ReferencePoint = context.Frame.Origin, StyleName = parameters.StyleName,
                    IncludeRadii = parameters.IncludeRadii, Offset = parameters.Distance
                };
            }
            else options = ReadNativeOptions(editor, context.Frame);
            var service = new ObjectDimensionCreationService();
            var preview = service.Analyze(document.Database, selection.Value.GetObjectIds(), options);
            if (!preview.CanApply) { editor.WriteMessage("\n计划不可用，未创建：{0}", preview.Reason); return; }
            Report(editor, preview);
            if (Choice(editor, "是否创建以上标注", "Apply", "Cancel") != "Apply") throw new OperationCanceledException();
            context.Verify();
            var result = service.Apply(document.Database, preview);
            editor.WriteMessage("\n已创建 {0} 个标注。", result.CreatedCount);
        }
        catch (OperationCanceledException) { editor.WriteMessage("\n已取消，本批未创建。"); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or Autodesk.AutoCAD.Runtime.Exception)
        {
            DimensionCreationService.Trace("objects failed " + exception);
            editor.WriteMessage("\n对象标注未完成，本批未创建：{0}", exception.Message);
        }
    }
}
