/*
 * Runs the window-driven merge as a loop. Each pass shows the merge window with a fresh layer
 * snapshot, handles cancel, pick or proceed, then shows a confirmation window built from the
 * prepared plan. The document's unmanaged pointer and a DocumentBecameCurrent handler detect a
 * switch to another drawing, which aborts the command with an exception. The context revision is
 * read before each window and compared afterwards; any change discards the chosen layers and
 * starts again with a message. Returns null on cancel, or the result of Apply.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Merge.Commands;
using Alrato.CAD.Kit.Layers.Merge.Models;
using Alrato.CAD.Kit.Layers.Merge.Services;
using Alrato.CAD.Kit.Layers.Merge.Views;
using Alrato.UI.CAD.Layers;
using Alrato.UI.CAD.Theming;
using Alrato.UI.CAD.Windows;
using Alrato.UI.Wpf.Theming;

namespace Alrato.CAD.Kit.Layers.Merge.Interaction;

internal static class LayerMergeInteraction
{
    internal static LayerMergeResult? Run(Document document, LayerToolContext context, LayerMergeService service)
    {
        var documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        var documentToken = document.UnmanagedObject;
        var switched = false;
        var theme = CadThemeBridge.ReadCurrentVariant();
        var input = new LayerMergeInput("", "", false);
        var message = "";
        // Activating a different document, or an event with no document, marks the session as
        // switched for good, even if the original drawing becomes current again.
        void onSwitch(object? sender, DocumentCollectionEventArgs args)
        {
            if (args.Document is null || args.Document.UnmanagedObject != documentToken)
                switched = true;
        }
        void ensureSameDocument()
        {
            if (switched || documents.MdiActiveDocument?.UnmanagedObject != documentToken)
                throw new InvalidOperationException("活动图纸已切换，请在原图纸重新运行图层合并。");
        }

        documents.DocumentBecameCurrent += onSwitch;
        try
        {
            while (true)
            {
                // The same check runs after every modal window and pick, because the user could
                // change drawings while one was open.
                ensureSameDocument();
                var database = document.Database;
                var revision = context.Revision;
                var snapshot = CadLayerSnapshotProvider.Default.GetLayersSnapshot(documentToken);
                var window = new LayerMergeWindow(input, snapshot, message, theme);
                CadModalWindow.Show(window);
                ensureSameDocument();
                if (window.Action == LayerMergeAction.Cancel) return null;
                input = window.Input;
                message = "";
                if (context.Revision != revision)
                {
                    input = new LayerMergeInput("", "", false);
                    message = "图纸已变更，已刷新图层目录。请重新选择源层和目标层。";
                    continue;
                }
                // A pick reads the layer from an entity, updates only the chosen side of the
                // input, and loops back to show the window again. A failed pick leaves the input
                // unchanged. An entity outside the current space puts its error message in the
                // window instead of ending the command.
                if (window.Action is LayerMergeAction.PickSource or LayerMergeAction.PickTarget)
                {
                    var pick = document.Editor.GetEntity("\n选择" +
                        (window.Action == LayerMergeAction.PickSource ? "源层" : "目标层") + "上的一个对象：");
                    ensureSameDocument();
                    if (context.Revision != revision)
                    {
                        input = new LayerMergeInput("", "", false);
                        message = "拾取期间图纸已变更，请重新选择图层。";
                        continue;
                    }
                    if (pick.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) continue;
                    try
                    {
                        var (_, layer) = LayerMergeCommands.ReadLayerOfEntity(database, pick.ObjectId);
                        input = window.Action == LayerMergeAction.PickSource
                            ? input.WithSource(layer) : input with { Target = layer };
                    }
                    catch (InvalidOperationException error) { message = error.Message; }
                    continue;
                }
                // Any other action of the first window lands here with layer names. An unknown
                // name throws from ReadLayerId and ends the command through the caller's catch.
                var source = LayerMergeCommands.ReadLayerId(database, input.Source);
                var target = LayerMergeCommands.ReadLayerId(database, input.Target);
                var prepared = service.Prepare(database, context, source, target, new LayerMergeOptions(input.DeleteSource));
                var confirm = new LayerMergeWindow(input, snapshot, "", theme, prepared.Plan);
                CadModalWindow.Show(confirm);
                ensureSameDocument();
                if (confirm.Action == LayerMergeAction.Apply)
                    return service.Apply(database, context, prepared);
                // Only Back leads to another pass; any other action of the confirmation window
                // ends with null.
                if (confirm.Action != LayerMergeAction.Back) return null;
                if (context.Revision != revision)
                {
                    input = new LayerMergeInput("", "", false);
                    message = "预检期间图纸已变更，请重新选层并确认删除授权。";
                    continue;
                }
            }
        }
        finally { documents.DocumentBecameCurrent -= onSwitch; }
    }
}
