/*
 * Registers two AutoCAD commands: one turns off the layers that the selected objects do not use,
 * and the other puts those layers back. Isolate gathers layer ids from the selection, asks
 * LayerIsolationService for a plan, prints it, and writes only after the user confirms. Restore
 * asks the service for one decision per layer, prints them, and on confirmation applies them and
 * ends the session. Both commands read session state through LayerToolContext, so Isolate refuses
 * while a session is active and Restore stops when there is none. Any exception is logged and
 * reported, and the success message and refresh are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Isolation.Models;
using Alrato.CAD.Kit.Layers.Isolation.Services;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Layers.Isolation.Commands;

/// <summary>关闭其它图层与恢复；确认后才写，仅保留会话时可输入恢复值取消。</summary>
public static class LayerIsolationCommands
{
    private const string CG = "FsCadKit";

    /// <summary>
    /// UsePickSet lets SelectImplied see objects the user picked before starting the command.
    /// </summary>
    [CommandMethod(CG, "FsCadLayerIsolate", CommandFlags.UsePickSet)]
    public static void Isolate()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }

        Editor ed = doc.Editor;
        LayerIsolationResult result;
        try
        {
            LayerToolContext context = LayerToolContext.ForDocument(doc);
            // Only one isolation session per drawing is allowed, so the user must run
            // FsCadLayerRestore first; the throw goes to the catch and nothing is written.
            if (context.HasActiveIsolation)
            {
                throw new InvalidOperationException("已有隔离会话，请先执行 FsCadLayerRestore。");
            }

            PromptSelectionResult sel = ed.SelectImplied();
            // An empty or failed pick set falls back to an interactive prompt; a non-empty pick
            // set is used without asking.
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0)
            {
                sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要保留显示的当前空间对象: " });
            }
            // A cancelled prompt ends here, before any service call.
            if (sel.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n已取消，未修改图纸。");
                return;
            }

            HashSet<ObjectId> keepLayerIds = new HashSet<ObjectId>();
            // This transaction only reads and is disposed without Commit.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    Entity? entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // An object nested in a block or owned by another space aborts the whole
                    // command through the catch, so the selection is never partly used.
                    if (entity == null || entity.OwnerId != doc.Database.CurrentSpaceId)
                    {
                        throw new InvalidOperationException("仅支持当前空间的顶层对象选择；请重新选择。");
                    }

                    // The set removes duplicates, so ten objects on one layer add a single keep
                    // id.
                    keepLayerIds.Add(entity.LayerId);
                }
            }

            LayerIsolationService svc = new LayerIsolationService();
            LayerIsolationPreview preview = svc.Prepare(doc.Database, context, keepLayerIds);
            ed.WriteMessage("\n将关闭 {0} 个图层；不改锁定、冻结、颜色或当前层。", preview.Plan.CloseKeys.Count);
            foreach (string name in preview.Plan.ProtectedNames)
            {
                ed.WriteMessage("\n  保护例外（可能仍显示）：{0}", name);
            }
            // With nothing to close, no session is created, so a later FsCadLayerRestore reports
            // that there is no session.
            if (preview.Plan.CloseKeys.Count == 0)
            {
                ed.WriteMessage("\n无变化，不建立会话。");
                return;
            }

            if (!LayerCommandInput.Confirm(ed, "确认隔离"))
            {
                ed.WriteMessage("\n已取消，未修改图纸。");
                return;
            }

            // Apply stays inside the try, so a failure skips the success message and the refresh.
            result = svc.Apply(doc.Database, context, preview);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][LayerIsolate] " + ex);
            ed.WriteMessage("\n隔离未提交：{0}", ex.Message);
            return;
        }

        ed.WriteMessage("\n已关闭 {0} 层；使用 FsCadLayerRestore 恢复，可一次撤销。", result.ChangedLayers);
        LayerCommandInput.Refresh(ed);
    }

    [CommandMethod(CG, "FsCadLayerRestore", CommandFlags.Modal)]
    public static void Restore()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }

        Editor ed = doc.Editor;
        LayerIsolationResult result;
        try
        {
            LayerToolContext context = LayerToolContext.ForDocument(doc);
            if (!context.HasActiveIsolation)
            {
                ed.WriteMessage("\n此图没有待恢复的 Kit 隔离会话。");
                return;
            }

            LayerIsolationService svc = new LayerIsolationService();
            LayerRestorePreview preview = svc.PrepareRestore(doc.Database, context);
            // Every decision is shown before the user is asked, including layers that will be left
            // alone.
            foreach (LayerRestoreDecision decision in preview.Decisions)
            {
                ed.WriteMessage("\n  {0} ({1})：{2}", decision.Name, decision.Key, Describe(decision.Disposition));
            }

            // Only Restore decisions are counted; AlreadyRestored, Missing and Conflict layers
            // stay unchanged.
            ed.WriteMessage(
                "\n将恢复 {0} 层；缺失/冲突项保持现状。执行后结束此会话，取消保留会话。",
                preview.Decisions.Count(x => x.Disposition == LayerRestoreDisposition.Restore));
            // Declining keeps the session, so the command can be run again later.
            if (!LayerCommandInput.Confirm(ed, "确认恢复安全项并结束会话"))
            {
                ed.WriteMessage("\n已取消，隔离会话保留。");
                return;
            }

            // endWithConflicts true ends the session even when some layers are kept because of
            // conflicts, as the prompt above warns.
            result = svc.Restore(doc.Database, context, preview, endWithConflicts: true);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][LayerRestore] " + ex);
            ed.WriteMessage("\n恢复未提交，会话保留：{0}", ex.Message);
            return;
        }

        ed.WriteMessage("\n已恢复 {0} 层，会话已结束；未授权字段保持。", result.ChangedLayers);
        LayerCommandInput.Refresh(ed);
    }

    /// <summary>
    /// Conflict, and any value not listed, falls to the default text.
    /// </summary>
    private static string Describe(LayerRestoreDisposition disposition)
    {
        return disposition switch
        {
            LayerRestoreDisposition.Restore => "可恢复",
            LayerRestoreDisposition.AlreadyRestored => "已回原值，不写入",
            LayerRestoreDisposition.Missing => "原图层缺失，不按同名替代",
            _ => "外部开关变更或保护条件冲突，保留",
        };
    }
}
