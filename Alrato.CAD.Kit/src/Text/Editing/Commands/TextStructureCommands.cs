/*
 * Registers convert, mask and justify commands that collect text objects and open the structure
 * dialog in the matching mode. A non-empty pick-first set is used as is. Otherwise a prompt
 * filtered by DXF code 0 to TEXT and MTEXT is shown. A failed selection ends as cancellation, and
 * other exceptions are logged to debug output and reported to the user.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Editing.Interaction;
using Alrato.CAD.Kit.Text.Editing.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Text.Editing.Commands;

public static class TextStructureCommands
{
    [CommandMethod("FsCadKit", "FsCadTextConvert", CommandFlags.UsePickSet)]
    public static void Convert() => Run(TextStructureKind.Convert);

    [CommandMethod("FsCadKit", "FsCadTextMask", CommandFlags.UsePickSet)]
    public static void Mask() => Run(TextStructureKind.Mask);

    [CommandMethod("FsCadKit", "FsCadTextJustify", CommandFlags.UsePickSet)]
    public static void Justify() => Run(TextStructureKind.Justify);

    private static void Run(TextStructureKind kind)
    {
        var document = AcApp.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try
        {
            var selected = document.Editor.SelectImplied();
            // The pick-first set is not filtered, so it can hold other entity types; only the
            // fallback prompt restricts types.
            if (selected.Status != PromptStatus.OK)
                selected = document.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择当前空间普通 DBText / MText: " }, new SelectionFilter([
                    new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "TEXT,MTEXT"),
                ]));
            if (selected.Status != PromptStatus.OK) throw new OperationCanceledException();
            ObjectId[] ids;
            // The IDs are copied out before the selection set is disposed.
            using (var set = selected.Value) ids = set.GetObjectIds();
            // Justify is the fallback for any kind other than Convert or Mask.
            if (kind == TextStructureKind.Convert) TextStructureDialog.ShowConversion(document, ids);
            else if (kind == TextStructureKind.Mask) TextStructureDialog.ShowMask(document, ids);
            else TextStructureDialog.ShowJustification(document, ids);
        }
        catch (OperationCanceledException)
        {
            document.Editor.WriteMessage("\n文字结构操作已取消，未提交修改。");
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Structure] "+ex);
            document.Editor.WriteMessage("\n文字结构操作未完成：" + ex.Message);
        }
    }
}
