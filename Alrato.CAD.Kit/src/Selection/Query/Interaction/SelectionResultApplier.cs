/*
 * Turns a query preview into the editor's implied selection and puts the earlier selection back
 * when needed. Applicable narrows matched rows to those selectable in the origin space and
 * recorded viewport. Apply reruns the preview, checks that nothing has drifted, sets the selection
 * and verifies it by reading it back. Restore reapplies only the original ids that are still
 * usable, and nearly every step rechecks that the document, space, database and viewport are
 * unchanged.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.ApplicationServices.Core; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Alrato.CAD.Kit.Selection.Query.Calculation;
namespace Alrato.CAD.Kit.Selection.Query.Interaction;
internal static class SelectionResultApplier {
    internal static ObjectId[] Applicable(Document document,Services.SelectionQueryPreview preview,ObjectId expectedViewport){
        // Layers frozen in the recorded viewport are collected in a read transaction, and Ensure
        // runs again afterwards so the frozen set still belongs to the current context.
        Ensure(document,preview,expectedViewport);var frozen=new HashSet<ObjectId>();if(!expectedViewport.IsNull)using(var t=document.Database.TransactionManager.StartTransaction())if(t.GetObject(expectedViewport,OpenMode.ForRead)is Viewport viewport)foreach(ObjectId id in viewport.GetFrozenLayers())frozen.Add(id);Ensure(document,preview,expectedViewport);
        // A row qualifies only if it is matched, in the preview's origin space, visible by its
        // base state, and not on a frozen layer.
        return preview.Rows.Where(row=>row.Status==Services.SelectionObjectStatus.Matched&&row.SpaceId==preview.OriginSpace&&row.BaseVisible&&!frozen.Contains(row.LayerId)).Select(row=>row.ObjectId).ToArray();
    }
    internal static void Apply(Document document,Services.SelectionQueryPreview preview,ObjectId[] original,bool append,ObjectId[] expectedApplicable,ObjectId expectedViewport){
        // Any failure below restores the original selection and rethrows with the restore message
        // appended.
        try{Ensure(document,preview,expectedViewport);if(preview.Status!=Services.SelectionQueryStatus.Completed)throw new InvalidOperationException("只有完整查询可应用。");RequirePickFirst();
            // Repeat reruns the same query, and a different fingerprint means the inputs or
            // objects changed after the preview was shown.
            var refreshed=preview.Repeat(System.Threading.CancellationToken.None);if(refreshed.Status!=Services.SelectionQueryStatus.Completed||refreshed.Fingerprint!=preview.Fingerprint)throw new InvalidOperationException("查询输入或对象已改变，旧预览失效，请重新查询。");
            // The recomputed set must equal, ignoring order, the set the user confirmed; an empty
            // set returns without touching the selection.
            var current=Applicable(document,refreshed,expectedViewport);if(!new HashSet<ObjectId>(current).SetEquals(expectedApplicable))throw new InvalidOperationException("当前可应用范围已改变，请重新查询。");if(current.Length==0)return;
            var result=SelectionSetPlanner.Build(original,current,append).ToArray();Ensure(document,preview,expectedViewport);RequirePickFirst();document.Editor.SetImpliedSelection(result);
            // The host's selection is read back and compared as a set, so a silently dropped or
            // added id counts as a failure.
            Ensure(document,preview,expectedViewport);var actual=ReadImplied(document.Editor);Ensure(document,preview,expectedViewport);if(!new HashSet<ObjectId>(actual).SetEquals(result))throw new InvalidOperationException("宿主返回的选集与确认结果不一致。");
            System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][Apply] {(append?"Append ":"Replace ")}{result.Length}");
        }catch(Exception exception){var restore=Restore(document,original,preview.OriginSpace);throw new InvalidOperationException("选集应用失败："+exception.Message+"；"+restore,exception);}
    }
    /// <summary>
    /// Never throws; every failure or conflict is returned as a message string.
    /// </summary>
    internal static string Restore(Document document,ObjectId[] original,ObjectId originalSpace){
        try{var conflict=RestoreConflict(document,originalSpace);if(conflict!=null)return conflict;var restoreSet=new List<ObjectId>();
            // An original id is kept only if it is non-null, valid, not erased, from this
            // database, and an entity owned by the original space.
            using(var t=document.Database.TransactionManager.StartTransaction())foreach(var id in original)if(!id.IsNull&&id.IsValid&&!id.IsErased&&id.Database.UnmanagedObject==document.Database.UnmanagedObject&&t.GetObject(id,OpenMode.ForRead)is Entity entity&&entity.OwnerId==originalSpace)restoreSet.Add(id);
            conflict=RestoreConflict(document,originalSpace);if(conflict!=null)return conflict;document.Editor.SetImpliedSelection(restoreSet.ToArray());
            // The comparison is against the full original set, so any id dropped by the filter
            // produces the warning message.
            var actual=ReadImplied(document.Editor);var message=new HashSet<ObjectId>(actual).SetEquals(original)?"原选择已保留。":"原对象/空间/宿主状态有变化，只恢复了仍有效的对象，请核对。";System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][Restore] {message}");return message;
        }catch(Exception exception){System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][RestoreFailed] {exception}");return"恢复原选择失败："+exception.Message;}
    }
    /// <summary>
    /// With PICKFIRST at 0 the implied selection cannot be kept, so applying is refused before
    /// anything changes.
    /// </summary>
    private static void RequirePickFirst(){if(Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PICKFIRST"))==0)throw new InvalidOperationException("PICKFIRST 为 0，无法保留前台预选结果；请自行决定是否调整后重试。");}
    /// <summary>
    /// A status other than OK means there is no preselection and gives an empty array.
    /// </summary>
    internal static ObjectId[] ReadImplied(Editor editor){var result=editor.SelectImplied();if(result.Status!=PromptStatus.OK)return Array.Empty<ObjectId>();using var set=result.Value;return set.GetObjectIds();}
    /// <summary>
    /// Returns null when restoring is allowed, otherwise the reason for skipping it.
    /// </summary>
    private static string? RestoreConflict(Document document,ObjectId originalSpace){
        if(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument!=document)return"原文档已切换/关闭，没有向其他图纸回放旧选集。";
        return document.Database.CurrentSpaceId==originalSpace?null:"原空间已改变，没有清空新空间选集或向其中回放旧 ID。";
    }
    /// <summary>
    /// Besides the document and space, this also requires the preview's underlying database and the
    /// active viewport to be the same as recorded.
    /// </summary>
    private static void Ensure(Document document,Services.SelectionQueryPreview preview,ObjectId viewport){if(RestoreConflict(document,preview.OriginSpace)!=null||document.Database.UnmanagedObject!=preview.Database.UnmanagedObject)throw new InvalidOperationException("当前文档或空间已改变，不能应用此查询。");if(document.Editor.CurrentViewportObjectId!=viewport)throw new InvalidOperationException("当前视口已改变，请重新查询。");}
}
