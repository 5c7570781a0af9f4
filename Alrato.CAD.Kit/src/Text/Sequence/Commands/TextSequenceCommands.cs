using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Sequence.Models;
using Alrato.CAD.Kit.Text.Sequence.Services;
using Alrato.CAD.Kit.Text.Sequence.Views;
using Alrato.UI.CAD.Theming;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Text.Sequence.Commands;

/// <summary>
/// FsCadTextSequence numbers the selected single-line texts in reading order from command-line
/// settings; FsCadTextSequenceWpf takes the settings in the preview window. Both preview the
/// whole batch and write only after confirmation.
/// </summary>
public static class TextSequenceCommands
{
    [CommandMethod("FsCadKit", "FsCadTextSequence", CommandFlags.UsePickSet)]
    public static void Sequence() => Run(false);

    [CommandMethod("FsCadKit", "FsCadTextSequenceWpf", CommandFlags.UsePickSet)]
    public static void SequenceWpf() => Run(true);

    private static void Run(bool window)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor editor = document.Editor;
        try
        {
            PromptSelectionResult selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
                selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要编号的单行文字：" },
                    new SelectionFilter([new TypedValue((int)DxfCode.Start, "TEXT")]));
            if (selection.Status != PromptStatus.OK) { editor.WriteMessage("\n已取消，未修改图纸。"); return; }
            ObjectId[] ids = selection.Value.GetObjectIds();
            var ucs = editor.CurrentUserCoordinateSystem;
            var service = new TextSequenceService();
            TextSequencePreview preview;
            if (window)
            {
                var chosen = PrepareInWindow(service, document.Database, ids, ucs);
                if (chosen is null)
                {
                    editor.WriteMessage("\n已取消，未修改图纸。");
                    return;
                }
                preview = chosen;
            }
            else
            {
                preview = service.Prepare(document.Database, ids, ucs, ReadOptions(editor));
                Report(editor, preview);
                if (preview.Plan.ChangedCount == 0) { editor.WriteMessage("\n没有需要改写的文字，未修改图纸。"); return; }
                var confirm = new PromptKeywordOptions("\n是否写入编号") { AllowNone = true };
                confirm.Keywords.Add("Apply");
                confirm.Keywords.Add("Cancel");
                confirm.Keywords.Default = "Cancel";
                var answer = editor.GetKeywords(confirm);
                if (answer.Status != PromptStatus.OK || answer.StringResult != "Apply") { editor.WriteMessage("\n已取消，未修改图纸。"); return; }
            }
            var result = service.Apply(document.Database, preview);
            editor.WriteMessage("\n文字编号完成：改写 {0}，未变化 {1}，跳过 {2}。", result.ChangedCount, result.UnchangedCount, preview.Skipped.Count);
        }
        catch (OperationCanceledException) { editor.WriteMessage("\n已取消，未修改图纸。"); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Autodesk.AutoCAD.Runtime.Exception)
        {
            editor.WriteMessage("\n文字编号未完成，未修改图纸：{0}", exception.Message);
        }
    }

    /// <summary>
    /// The settings window; the preview last built in it is the one applied. Kept apart so the
    /// command-line route never loads the window's types.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static TextSequencePreview? PrepareInWindow(TextSequenceService service, Database database, ObjectId[] ids, Autodesk.AutoCAD.Geometry.Matrix3d ucs)
    {
        TextSequencePreview? last = null;
        var dialog = new TextSequenceWindow(CadThemeBridge.ReadCurrentVariant(), options =>
        {
            last = service.Prepare(database, ids, ucs, options);
            return (last.Plan, last.Skipped);
        });
        return Application.ShowModalWindow(Application.MainWindow.Handle, dialog, false) == true ? last : null;
    }

    private static TextSequenceOptions ReadOptions(Editor editor)
    {
        long start = Integer(editor, "\n起始值 <1>：", 1);
        long step = Integer(editor, "\n步长 <1>：", 1);
        int digits = (int)Integer(editor, "\n最少数字位数 <3>：", 3);
        string prefix = Text(editor, "\n前缀（回车为空）：");
        string suffix = Text(editor, "\n后缀（回车为空）：");
        var tolerance = editor.GetDouble(new PromptDoubleOptions("\n同行容差（图纸单位）：") { AllowNone = true, AllowNegative = false, DefaultValue = 0, UseDefaultValue = true });
        if (tolerance.Status is not (PromptStatus.OK or PromptStatus.None)) throw new OperationCanceledException();
        var options = new TextSequenceOptions(start, step, digits, prefix, suffix, tolerance.Status == PromptStatus.OK ? tolerance.Value : 0);
        options.Validate();
        return options;
    }

    private static long Integer(Editor editor, string message, long fallback)
    {
        var result = editor.GetString(new PromptStringOptions(message) { AllowSpaces = false });
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        if (string.IsNullOrWhiteSpace(result.StringResult)) return fallback;
        return long.TryParse(result.StringResult.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : throw new ArgumentException("请输入整数：" + result.StringResult);
    }

    private static string Text(Editor editor, string message)
    {
        var result = editor.GetString(new PromptStringOptions(message) { AllowSpaces = true });
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.StringResult ?? "";
    }

    private static void Report(Editor editor, TextSequencePreview preview)
    {
        foreach (var change in preview.Plan.Changes)
            editor.WriteMessage("\n{0}. [{1}] {2} → {3}", change.Index + 1, change.Key, change.OriginalText, change.NewText);
        foreach (var skipped in preview.Skipped)
            editor.WriteMessage("\n跳过 [{0}]：{1}", skipped.Key, skipped.Reason);
        editor.WriteMessage("\n整批 {0} 项，将改写 {1}，跳过 {2}。", preview.Plan.Changes.Count, preview.Plan.ChangedCount, preview.Skipped.Count);
    }
}
