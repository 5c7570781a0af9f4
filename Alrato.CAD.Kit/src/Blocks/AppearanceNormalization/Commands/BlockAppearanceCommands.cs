using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;
using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Commands;

/// <summary>
/// FsCadBlockNormalize: the definitions of the selected block references get their members on
/// layer 0 and/or colour ByLayer, so the blocks follow the layer they are inserted on. The plan is
/// shown first and written only after Apply.
/// </summary>
public static class BlockAppearanceCommands
{
    [CommandMethod("FsCadKit", "FsCadBlockNormalize", CommandFlags.UsePickSet)]
    public static void Normalize()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor editor = document.Editor;
        try
        {
            PromptSelectionResult selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
                selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要整理外观的块参照：" },
                    new SelectionFilter([new TypedValue((int)DxfCode.Start, "INSERT")]));
            if (selection.Status != PromptStatus.OK) { editor.WriteMessage("\n已取消，未修改图纸。"); return; }
            var choice = Choice(editor, "整理内容", "Both", "Layer", "Color");
            var options = new BlockAppearanceOptions(choice != "Color", choice != "Layer");
            var service = new BlockAppearanceNormalizationService();
            var preview = service.Analyze(document.Database, selection.Value.GetObjectIds(), options);
            var summary = preview.Summary;
            editor.WriteMessage("\n已选 {0} 个对象，其中可整理块参照 {1} 个。", summary.SelectedCount, summary.ReferenceCount);
            foreach (var definition in summary.Definitions)
                editor.WriteMessage("\n块 {0}：修改 {1} 个成员（图层 {2}，颜色 {3}），已符合 {4}，跳过 {5}。",
                    definition.Name, definition.PlannedEntities, definition.LayerChanges, definition.ColorChanges,
                    definition.UnchangedEntities, definition.SkippedEntities);
            foreach (var skipped in summary.Skipped)
                editor.WriteMessage("\n跳过 {0}：{1} 个。", skipped.Key, skipped.Value);
            if (summary.Definitions.Sum(definition => definition.PlannedEntities) == 0)
            {
                editor.WriteMessage("\n没有需要修改的块成员，未修改图纸。");
                return;
            }
            if (Choice(editor, "是否按以上计划修改块定义", "Cancel", "Apply") != "Apply") { editor.WriteMessage("\n已取消，未修改图纸。"); return; }
            var result = service.Apply(document.Database, preview);
            editor.WriteMessage("\n已整理 {0} 个块定义、{1} 个成员（图层 {2}，颜色 {3}）。",
                result.ChangedDefinitions, result.ChangedEntities, result.LayerChanges, result.ColorChanges);
            editor.Regen();
        }
        catch (OperationCanceledException) { editor.WriteMessage("\n已取消，未修改图纸。"); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or Autodesk.AutoCAD.Runtime.Exception)
        {
            editor.WriteMessage("\n图块外观整理未完成，未修改图纸：{0}", exception.Message);
        }
    }

    /// <summary>Enter takes the first choice; any other non-OK answer cancels.</summary>
    private static string Choice(Editor editor, string message, params string[] choices)
    {
        var options = new PromptKeywordOptions("\n" + message) { AllowNone = true };
        foreach (var choice in choices) options.Keywords.Add(choice);
        options.Keywords.Default = choices[0];
        var result = editor.GetKeywords(options);
        if (result.Status == PromptStatus.None) return choices[0];
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.StringResult;
    }
}
