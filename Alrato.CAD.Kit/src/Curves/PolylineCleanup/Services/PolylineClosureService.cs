/*
 * Closes an open polyline in two steps, without editing any vertex. Analyze reads the object in a
 * transaction it never commits, builds the audit result and a closure plan, decides whether a
 * locked layer blocks the change, and captures a State snapshot. It returns a preview stamped with
 * the database's unmanaged pointer and current space. Apply takes that preview, checks that it
 * still refers to the same drawing and space and that it authorizes closing, then hands it to
 * PolylineClosedStateApplier. The applier rechecks the object against State in a fresh
 * transaction, sets Closed, verifies again and commits.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Trace = System.Diagnostics.Trace;
using DisposableWrapper = Autodesk.AutoCAD.Runtime.DisposableWrapper;
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;
/// <summary>Typed prevalidated preview.</summary>
public sealed class PolylineClosurePreview
{
    /// <summary>
    /// A blocked reason forces Rejected, and a missing plan also means Rejected. The reason is
    /// taken from the blocked reason first, then the plan, then the source.
    /// </summary>
    internal PolylineClosurePreview(
        nint databaseIdentity,
        ObjectId currentSpace,
        ObjectId sourceId,
        PolylineAuditObjectResult source,
        PolylineClosurePlan? plan,
        PolylineCadAccess.State? state,
        string? blockedReason = null)
    {
        DatabaseIdentity = databaseIdentity;
        CurrentSpace = currentSpace;
        SourceId = sourceId;
        Source = source;
        Plan = plan;
        State = state;
        Disposition = blockedReason != null
            ? PolylineClosureDisposition.Rejected
            : plan?.Disposition ?? PolylineClosureDisposition.Rejected;
        Reason = blockedReason ?? plan?.Reason ?? source.Reason;
    }
    public PolylineAuditObjectResult Source { get; }
    public PolylineClosurePlan? Plan { get; }
    public PolylineClosureDisposition Disposition { get; }
    public string Reason { get; }
    internal nint DatabaseIdentity { get; }
    internal ObjectId CurrentSpace { get; }
    internal ObjectId SourceId { get; }
    internal PolylineCadAccess.State? State { get; }
}
/// <summary>Read-only preview plus a typed transaction that sets Closed without vertex edits.</summary>
public sealed class PolylineClosureService
{
    public PolylineClosurePreview Analyze(
        Database database,
        ObjectId objectId,
        PolylineClosureOptions options,
        CancellationToken cancellationToken = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        PolylineClosureCalculator.ValidateOptions(options);
        cancellationToken.ThrowIfCancellationRequested();
        // This transaction is never committed, so Analyze stays read-only.
        using var transaction = database.TransactionManager.StartTransaction();
        var read = PolylineCadAccess.Read(database, objectId, transaction);
        var source = PolylineAuditService.CreateResult(read, cancellationToken);
        var plan = source.Report == null
            ? null
            : PolylineClosureCalculator.CreatePlan(source.Report, options, cancellationToken);
        // A locked layer blocks every outcome except Unchanged, including a missing plan. For
        // example, a locked layer with an Unchanged plan is not blocked.
        var blocked = read.IsLayerLocked && plan?.Disposition != PolylineClosureDisposition.Unchanged
            ? "对象位于锁定图层；允许只读检查，但不会自动解锁或闭合。"
            : null;
        PolylineCadAccess.State? state = null;
        // State is captured for Ready and Unchanged plans and for a missing plan, but not for
        // Rejected or blocked ones. The flag passed on is true only for Ready.
        if (read.Entity != null && plan?.Disposition != PolylineClosureDisposition.Rejected && blocked == null)
        {
            try
            {
                state = PolylineCadAccess.CaptureState(
                    read.Entity,
                    read.Snapshot,
                    transaction,
                    plan?.Disposition == PolylineClosureDisposition.Ready,
                    cancellationToken);
            }
            catch (NotSupportedException exception)
            {
                TraceDebug($"Object={read.Identifier}; Stage=Capture; Unsupported={exception.Message}");
                blocked = exception.Message;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                TraceDebug($"Object={read.Identifier}; Stage=Capture; Failed={exception}");
                source = source with
                {
                    Status = PolylineReadStatus.ReadFailed,
                    Reason = exception.Message
                };
                blocked = "闭合所需的对象属性读取失败：" + exception.Message;
            }
        }
        TraceDebug($"Object={read.Identifier}; Stage=Analyze; Disposition={plan?.Disposition}; " +
            $"Maximum={options.MaximumClosingEdgeLength:R}; EdgeLength={source.Report?.EndpointDistance:R}; Blocked={blocked}");
        // The unmanaged pointer serves as the database identity that Apply checks against.
        return new PolylineClosurePreview(((DisposableWrapper)database).UnmanagedObject,
            database.CurrentSpaceId, objectId, source, plan, state, blocked);
    }
    public PolylineClosureResult Apply(
        Database database,
        PolylineClosurePreview preview,
        CancellationToken cancellationToken = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        if (preview == null) throw new ArgumentNullException(nameof(preview));
        cancellationToken.ThrowIfCancellationRequested();
        // A zero pointer, a different drawing or a changed current space all reject the preview
        // before anything is written.
        if (((DisposableWrapper)database).UnmanagedObject == IntPtr.Zero ||
            ((DisposableWrapper)database).UnmanagedObject != preview.DatabaseIdentity ||
            database.CurrentSpaceId != preview.CurrentSpace)
            throw new InvalidOperationException("图纸或当前空间与预览不符，请重新检查；未执行修改。");
        // An Unchanged preview with both plan and state passes this check; the applier then
        // reports that nothing changed.
        if (preview.Disposition == PolylineClosureDisposition.Rejected || preview.State == null || preview.Plan == null)
            throw new InvalidOperationException("预览未授权闭合：" + preview.Reason);
        var changed = PolylineClosedStateApplier.Apply(database, preview.SourceId, preview.State, true, cancellationToken);
        TraceDebug($"Object={preview.Source.ObjectIdentifier}; Stage=Apply; Closed=true; Changed={changed}; VerticesUnchanged=true");
        // When nothing changed, the preview's reason is returned instead of the success message.
        return new PolylineClosureResult(preview.Source.ObjectIdentifier, changed,
            changed ? "已闭合；顶点、顺序、坐标及非授权属性保持。" : preview.Reason);
    }
    [Conditional("DEBUG")]
    private static void TraceDebug(string message) => Trace.WriteLine("[FsCadPolylineClose] " + message);
}
internal static class PolylineClosedStateApplier
{
    /// <summary>
    /// Returns true only when it set and committed a new Closed value. Undo recording and an
    /// unlocked layer are required only when the flag actually changes.
    /// </summary>
    internal static bool Apply(
        Database database,
        ObjectId sourceId,
        PolylineCadAccess.State state,
        bool closed,
        CancellationToken cancellationToken)
    {
        var changed = state.Snapshot.Closed != closed;
        if (changed && !database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，请先启用后重新检查；本次未修改。");
        using var transaction = database.TransactionManager.StartTransaction();
        var current = PolylineCadAccess.Read(database, sourceId, transaction);
        // The object is matched against the closed value from the snapshot, that is, its state
        // before the edit.
        if (current.Entity == null ||
            (changed && current.IsLayerLocked) ||
            !PolylineCadAccess.Matches(current.Entity, state, state.Snapshot.Closed, transaction, cancellationToken))
            throw new InvalidOperationException("对象、图层或属性已在预览后变化，请重新检查；未执行修改。");
        // Without a change the method returns without committing, so the transaction is disposed
        // having written nothing.
        if (!changed) return false;
        cancellationToken.ThrowIfCancellationRequested();
        current.Entity.UpgradeOpen();
        current.Entity.Closed = closed;
        cancellationToken.ThrowIfCancellationRequested();
        // The check after the edit confirms that only Closed moved; a mismatch throws before
        // Commit, so the edit is rolled back.
        if (!PolylineCadAccess.Matches(current.Entity, state, closed, transaction, cancellationToken))
            throw new InvalidOperationException((closed ? "闭合后" : "打开后") +
                "几何或非授权属性与预览不符，本次修改已回滚。");
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return true;
    }
}
