/*
 * Polyline simplification runs in two phases. Analyze reads the polyline in its own transaction,
 * audits it, builds a simplify plan, and captures the entity's state when nothing blocks the edit.
 * It returns a preview tied to the database's unmanaged pointer and current space. Apply takes
 * that preview and checks the same drawing and space again. It re-reads the entity and confirms it
 * still matches the captured state. It then removes the planned vertices, rewrites segment bulges
 * and widths, verifies the result against the plan, and commits. Any exception before the commit
 * leaves the transaction uncommitted, so its disposal discards the edits.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

public sealed class PolylineSimplifyService
{
    public PolylineSimplifyPreview Analyze(
        Database database, ObjectId id, PolylineCleanupOptions options,
        CancellationToken token = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        token.ThrowIfCancellationRequested();
        PolylineCleanupCalculator.ValidateOptions(options);
        using Transaction transaction = database.TransactionManager.StartTransaction();
        PolylineCadAccess.ReadResult read = PolylineCadAccess.Read(database, id, transaction);
        PolylineAuditObjectResult audit = PolylineAuditService.CreateResult(read, token);
        PolylineSimplifyPlan? plan = read.Snapshot is null
            ? null
            : PolylineSimplifyCalculator.CreatePlan(read.Snapshot, options, token);
        // A locked layer blocks the edit only when the plan is Ready. A locked polyline whose plan
        // is Unchanged gets no blocker.
        string? blocker = read.IsLayerLocked && plan is { Disposition:
            PolylineCleanupDisposition.Ready }
            ? "对象位于锁定图层；不自动解锁。" : null;
        PolylineCadAccess.State? state = null;
        // State is not captured for rejected or blocked plans. Apply then finds a null State and
        // refuses to run.
        if (read.Entity is not null && plan?.Disposition != PolylineCleanupDisposition.Rejected &&
            blocker is null)
        {
            try { state = PolylineCadAccess.CaptureState(read.Entity, read.Snapshot!,
                transaction, plan?.Disposition == PolylineCleanupDisposition.Ready, token); }
            catch (NotSupportedException exception) { blocker = exception.Message;
                TraceDebug($"Object={read.Identifier}; Stage=Capture; Unsupported={exception.Message}"); }
        }
        TraceDebug(
            $"Object={read.Identifier}; Stage=Analyze; Disposition={plan?.Disposition}; " +
            $"Removed={plan?.RemovedVertexIndices.Count}; Bound={plan?.MaximumDeviation:G17}; " +
            $"Blocked={blocker}");
        // The database pointer and current space id are stored so that Apply can detect a call
        // against a different drawing or space.
        return new PolylineSimplifyPreview(database.UnmanagedObject,
            database.CurrentSpaceId, audit, plan, state, blocker);
    }

    public int Apply(Database database, PolylineSimplifyPreview preview,
        CancellationToken token = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        token.ThrowIfCancellationRequested();
        if (database.UnmanagedObject == IntPtr.Zero ||
            database.UnmanagedObject != preview.DatabaseIdentity ||
            database.CurrentSpaceId != preview.CurrentSpace)
            throw new InvalidOperationException("图纸或空间与精简预览不符；请重新规划。");
        if (preview.Disposition == PolylineCleanupDisposition.Rejected ||
            preview.Plan is null || preview.State is null)
            throw new InvalidOperationException("预览未授权精简：" + preview.Reason);
        PolylineSimplifyPlan plan = preview.Plan;
        PolylineCadAccess.State state = preview.State;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        PolylineCadAccess.ReadResult current =
            PolylineCadAccess.Read(database, state.Id, transaction);
        // Mismatch is detected before any write, so a changed or erased source stops Apply with
        // nothing modified.
        if (current.Entity is null || !PolylineCadAccess.Matches(current.Entity, state,
            plan.Input.Closed, transaction, token))
            throw new InvalidOperationException("来源在预览后变化；本次不提交。");
        // An Unchanged plan returns 0 after the match check. Its transaction is disposed without a
        // commit.
        if (preview.Disposition == PolylineCleanupDisposition.Unchanged) return 0;
        var layer = (LayerTableRecord)transaction.GetObject(
            current.Entity.LayerId, OpenMode.ForRead);
        if (layer.IsLocked)
            throw new InvalidOperationException("来源图层在预览后锁定；本次不修改。");
        if (!database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录；不能保证回滚和一次撤销。");
        Polyline polyline = current.Entity;
        polyline.UpgradeOpen();
        // Removal walks the index list backward. When the indices are ascending, each removal
        // leaves the positions still pending intact. For example, with 2 and 5, removing 5 first
        // keeps 2 valid, while removing 2 first would shift 5 to 4.
        for (int index = plan.RemovedVertexIndices.Count - 1; index >= 0; index--)
        {
            token.ThrowIfCancellationRequested();
            polyline.RemoveVertexAt(plan.RemovedVertexIndices[index]);
        }
        // Segment i addresses vertex i of the already shortened polyline. Each property is written
        // only when it differs from the plan.
        for (int index = 0; index < plan.Result.Segments.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            PolylineSegment segment = plan.Result.Segments[index];
            if (polyline.GetBulgeAt(index) != segment.Bulge) polyline.SetBulgeAt(index, segment.Bulge);
            if (polyline.GetStartWidthAt(index) != segment.StartWidth) polyline.SetStartWidthAt(index, segment.StartWidth);
            if (polyline.GetEndWidthAt(index) != segment.EndWidth) polyline.SetEndWidthAt(index, segment.EndWidth);
        }
        token.ThrowIfCancellationRequested();
        // The edited entity is checked against the captured state with its snapshot replaced by
        // the planned result. Any difference throws before the commit.
        if (!PolylineCadAccess.Matches(polyline, state with { Snapshot = plan.Result },
            plan.Result.Closed, transaction, token))
            throw new InvalidOperationException("精简结果或非授权属性与预览不符；整批回滚。");
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        TraceDebug($"Object={state.Id.Handle}; Stage=Commit; Removed={plan.RemovedVertexIndices.Count}; Bound={plan.MaximumDeviation:G17}");
        return plan.RemovedVertexIndices.Count;
    }

    /// <summary>
    /// Under the Conditional attribute, calls and their interpolated arguments are dropped from
    /// builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    static void TraceDebug(string message) =>
        Trace.WriteLine("[FsCadPolylineSimplify] " + message);
}
