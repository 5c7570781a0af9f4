/*
 * Registers seven AutoCAD commands that each gather target objects for one text-editing action and
 * then open the editing dialog on them. Run is shared by all seven. Copy, Exchange and Break start
 * with a nested pick. Copy then adds a selection, Exchange adds a second pick, and Break asks how
 * to choose its boundary. The other actions use the pick-first set or a new selection. Require
 * turns any non-OK prompt into OperationCanceledException, which Run reports as nothing committed;
 * other exceptions are written to debug output and shown as a message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Editing.Interaction;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Text.Editing.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Text.Editing.Commands;

public static class TextEditingCommands
{
    /// <summary>
    /// With UsePickSet, Select can return objects already selected when the command starts instead
    /// of prompting.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadTextEdit", CommandFlags.UsePickSet)]
    public static void Edit() => Run(TextEditingAction.Edit);

    [CommandMethod("FsCadKit", "FsCadTextCopy", CommandFlags.Modal)]
    public static void Copy() => Run(TextEditingAction.Copy);

    [CommandMethod("FsCadKit", "FsCadTextExchange", CommandFlags.Modal)]
    public static void Exchange() => Run(TextEditingAction.Exchange);

    [CommandMethod("FsCadKit", "FsCadTextFormat", CommandFlags.UsePickSet)]
    public static void Format() => Run(TextEditingAction.Format);

    [CommandMethod("FsCadKit", "FsCadTextExtract", CommandFlags.UsePickSet)]
    public static void Extract() => Run(TextEditingAction.Extract);

    [CommandMethod("FsCadKit", "FsCadTextJoin", CommandFlags.UsePickSet)]
    public static void Join() => Run(TextEditingAction.Join);

    [CommandMethod("FsCadKit", "FsCadTextBreak", CommandFlags.Modal)]
    public static void Break() => Run(TextEditingAction.Break);

    private static void Run(TextEditingAction action)
    {
        var document = AcApp.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            var selected = new List<ObjectId>();
            // Stays null unless Break is run in Pick mode, so the dialog then gets no suggested
            // break offset.
            int? boundary = null;
            if (action is TextEditingAction.Copy or TextEditingAction.Exchange or TextEditingAction.Break)
            {
                // For Copy this pick is added first because the backend takes the first entry it
                // reads as the read-only source.
                selected.Add(Pick(editor, action == TextEditingAction.Copy ? "选择只读来源文字或属性" : "选择文字或属性"));
                if (action == TextEditingAction.Exchange) selected.Add(Pick(editor, "选择第二个文字或属性"));
                else if (action == TextEditingAction.Copy) selected.AddRange(Select(editor));
                else
                {
                    var keyword = new PromptKeywordOptions("\n打断边界 [列表选择(List)/拾取辅助(Pick)] <List>: ")
                    {
                        AllowNone = true,
                    };
                    keyword.Keywords.Add("List");
                    keyword.Keywords.Add("Pick");
                    keyword.Keywords.Default = "List";
                    var keywordResult = editor.GetKeywords(keyword);
                    // Only cancel or error abort here; any other result, such as an empty reply,
                    // counts as List unless the keyword is exactly Pick.
                    if (keywordResult.Status is PromptStatus.Cancel or PromptStatus.Error)
                        throw new OperationCanceledException();
                    if (keywordResult.StringResult == "Pick")
                    {
                        var point = editor.GetPoint("\n拾取打断位置，随后在窗口确认字符边界: ");
                        Require(point.Status);
                        // GetPoint returns coordinates in the current UCS, so they are transformed
                        // to world coordinates before the service measures against the object.
                        var world = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                        // The offset is only a suggestion computed from the picked point; the user
                        // still confirms the character boundary in the window.
                        boundary = new TextCompositionService().SuggestBreakOffset(
                            document.Database, selected[0], world.X, world.Y, world.Z);
                    }
                }
            }
            else selected.AddRange(Select(editor));

            // Distinct drops repeated IDs: picking the same object twice for Exchange leaves one
            // entry, and the backend then rejects the exchange because it needs two.
            TextEditingDialog.Show(document, action, selected.Distinct().ToArray(), boundary);
        }
        catch (OperationCanceledException)
        {
            editor.WriteMessage("\n文字操作已取消，未提交修改。");
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Editing.Command] "+ex);
            editor.WriteMessage("\n文字操作未完成：" + ex.Message);
        }
    }

    private static ObjectId Pick(Editor editor, string message)
    {
        // A nested pick can reach an entity inside a block reference, not just top-level entities.
        var result = editor.GetNestedEntity(new PromptNestedEntityOptions("\n" + message + ": "));
        Require(result.Status);
        return result.ObjectId;
    }

    private static ObjectId[] Select(Editor editor)
    {
        var preselected = editor.SelectImplied();
        if (preselected.Status == PromptStatus.OK)
        {
            using var selection = preselected.Value;
            if (selection is not null && selection.Count > 0)
                return selection.GetObjectIds();
        }
        var result = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择普通文字或含属性的普通块: " });
        Require(result.Status);
        using var selected = result.Value;
        return selected.GetObjectIds();
    }

    private static void Require(PromptStatus status)
    {
        // Every status other than OK, including None from an empty reply, is treated as
        // cancellation.
        if (status != PromptStatus.OK) throw new OperationCanceledException();
    }
}
