/*
 * Registers two AutoCAD commands that move entities from one layer to another: one is driven by
 * command-line prompts and one by a window. Both refuse to run while an isolation session is
 * active, pass a prepared preview to LayerMergeService.Apply and report the result. Any exception
 * is written to debug output and shown to the user as a rolled-back message. The prompt path picks
 * the layers by entity or by name, asks whether to delete the source layer and prints the plan. It
 * stops on blockers or no-op plans before asking for confirmation.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Merge.Models;
using Alrato.CAD.Kit.Layers.Merge.Services;
using Alrato.CAD.Kit.Layers.Merge.Interaction;

namespace Alrato.CAD.Kit.Layers.Merge.Commands;

public static class LayerMergeCommands
{
    [CommandMethod("FsCadKit", "FsCadLayerMerge", CommandFlags.Modal)]
    public static void Merge() => Execute(interactive: false);
    [CommandMethod("FsCadKit", "FsCadLayerMergeUi", CommandFlags.Modal)]
    public static void MergeWithWindow() => Execute(interactive: true);

    private static void Execute(bool interactive)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        LayerMergeResult? result;
        try
        {
            var context = LayerToolContext.ForDocument(document);
            if (context.HasActiveIsolation) throw new InvalidOperationException("先执行 FsCadLayerRestore 结束隔离会话。");
            var service = new LayerMergeService();
            if (interactive)
            {
                result = LayerMergeInteraction.Run(document, context, service);
            }
            else
            {
                var prepared = ReadNativePreview(editor, document.Database, context, service);
                // ReadNativePreview has already printed why it stopped, so this returns without
                // the cancel message at the end.
                if (prepared is null) return;
                result = service.Apply(document.Database, context, prepared);
            }
        }
        catch (System.Exception error)
        {
            Debug.WriteLine("[Alrato.CAD.Kit][LayerMerge] " + error);
            editor.WriteMessage("\n迁移未提交，本次修改已回滚：{0}", error.Message);
            return;
        }
        if (result is null) editor.WriteMessage("\n已取消，未修改图纸。");
        else
        {
            editor.WriteMessage("\n完成：迁移 {0} 个实体；源层{1}。可一次撤销。", result.MigratedEntities,
                result.SourceLayerDeleted ? "已删除" : "保留");
            LayerCommandInput.Refresh(editor);
        }
    }

    private static LayerMergePreview? ReadNativePreview(
        Editor editor,
        Database database,
        LayerToolContext context,
        LayerMergeService service)
    {
        var source = SelectLayer(editor, database, "源层");
        if (source.IsNull) return Cancel(editor);
        var target = SelectLayer(editor, database, "目标层");
        if (target.IsNull) return Cancel(editor);
        var deleteOptions = new PromptKeywordOptions("\n迁移后源层处理") { AllowNone = true };
        deleteOptions.Keywords.Add("Keep", "Keep", "保留(Keep)");
        deleteOptions.Keywords.Add("Delete", "Delete", "删除(Delete)");
        deleteOptions.Keywords.Default = "Keep";
        var deleteResult = editor.GetKeywords(deleteOptions);
        // Pressing Enter without a keyword gives None, which means the default Keep. Any other
        // non-OK status, such as Escape, cancels.
        if (deleteResult.Status != PromptStatus.OK && deleteResult.Status != PromptStatus.None)
            return Cancel(editor);
        // The source is deleted only when the Delete keyword was actually chosen; the match
        // ignores case.
        var deleteSource = deleteResult.Status == PromptStatus.OK &&
            string.Equals(deleteResult.StringResult, "Delete", StringComparison.OrdinalIgnoreCase);
        var prepared = service.Prepare(database, context, source, target, new LayerMergeOptions(deleteSource));
        editor.WriteMessage("\n预览：{0} 个源层实体，颜色为 ByLayer 的 {1} 个。源层{2}。",
            prepared.Plan.Candidates.Count, prepared.Plan.Candidates.Count(x => x.ByLayerColor),
            deleteSource ? "将额外删除" : "保留");
        foreach (var group in prepared.Plan.Candidates.GroupBy(x => x.Location))
            editor.WriteMessage("\n  {0}：{1}", group.Key, group.Count());
        foreach (var warning in prepared.Plan.Warnings) editor.WriteMessage("\n  提示：{0}", warning);
        foreach (var blocker in prepared.Plan.Blockers) editor.WriteMessage("\n  阻塞：{0}", blocker);
        // Blockers stop the command once they are printed, so nothing is confirmed or applied.
        if (prepared.Plan.Blockers.Count > 0)
        {
            editor.WriteMessage("\n存在阻塞，未修改任何对象。");
            return null;
        }
        // Because && binds tighter than ||, "no change" means the same layer, or no candidates
        // while the source is kept. An empty source with Delete still goes ahead, so the layer can
        // be removed.
        if (prepared.Plan.IsSameLayer || prepared.Plan.Candidates.Count == 0 && !deleteSource)
        {
            editor.WriteMessage("\n无变化。");
            return null;
        }
        var confirm = LayerCommandInput.Confirm(editor, deleteSource
            ? "确认迁移并删除源层（失败整次回滚）"
            : "确认迁移并保留源层");
        // Declining prints the cancel message and returns null, so Execute applies nothing.
        return confirm ? prepared : Cancel(editor);
    }

    /// <summary>
    /// Returns ObjectId.Null for any cancelled prompt. A typed name that does not exist throws from
    /// ReadLayerId, and a picked entity outside the current space throws from ReadLayerOfEntity;
    /// both end in Execute's catch.
    /// </summary>
    private static ObjectId SelectLayer(Editor editor, Database database, string role)
    {
        var prompt = new PromptEntityOptions("\n选择" + role + "上的一个对象，或按名称指定");
        prompt.Keywords.Add("Name", "Name", "名称(Name)");
        PromptEntityResult entity = editor.GetEntity(prompt);
        if (entity.Status == PromptStatus.Keyword)
        {
            PromptResult text = editor.GetString(new PromptStringOptions("\n输入" + role + "名称: ") { AllowSpaces = true });
            return text.Status == PromptStatus.OK ? ReadLayerId(database, text.StringResult) : ObjectId.Null;
        }
        return entity.Status == PromptStatus.OK ? ReadLayerOfEntity(database, entity.ObjectId).Id : ObjectId.Null;
    }

    /// <summary>
    /// Opens its own read transaction, which is disposed without a commit because nothing is
    /// written.
    /// </summary>
    internal static ObjectId ReadLayerId(Database database, string name)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new ArgumentException("图层不存在：" + name);
        return table[name];
    }
    /// <summary>
    /// Accepts only entities owned directly by the current space's block record, so objects inside
    /// block definitions or on other layouts are rejected. Returns both the layer id and its name.
    /// </summary>
    internal static (ObjectId Id, string Name) ReadLayerOfEntity(Database database, ObjectId objectId)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
        if (entity is null || entity.OwnerId != database.CurrentSpaceId)
            throw new InvalidOperationException("仅从当前空间顶层对象取层。");
        return (entity.LayerId, entity.Layer);
    }
    private static LayerMergePreview? Cancel(Editor editor)
    {
        editor.WriteMessage("\n已取消，未修改图纸。");
        return null;
    }
}
