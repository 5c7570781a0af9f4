/*
 * Opens a closed polyline in two steps, Analyze and then Apply. Analyze reads the object inside a
 * transaction it never commits, builds an audit result and an open plan, blocks objects on locked
 * layers, and captures the CAD state needed for the write. It packs all of this into a
 * PolylineOpenPreview, together with the database's native pointer and current space id. Apply
 * refuses to write when the database or current space differs, or when the preview is rejected or
 * lacks a plan or state. Otherwise it hands the captured state to PolylineClosedStateApplier with
 * closed set to false.
 */
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Diagnostics;
using System.Threading;
using RuntimeException = Autodesk.AutoCAD.Runtime.Exception;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

/// <summary>Persistent read-only evidence and the only state authorized for one open write.</summary>
public sealed class PolylineOpenPreview
{
    /// <summary>
    /// A blocking message always forces Rejected, and a missing plan also means Rejected. For the
    /// reason, the block message wins, then the plan's reason, then the source's. Example: a Ready
    /// plan plus a lock message gives Rejected with the lock message.
    /// </summary>
    internal PolylineOpenPreview(nint databaseIdentity, ObjectId currentSpace, ObjectId sourceId, PolylineAuditObjectResult source,
        PolylineOpenPlan? plan, PolylineCadAccess.State? state, string? blocked)
    {
        DatabaseIdentity = databaseIdentity;
        CurrentSpace = currentSpace;
        SourceId = sourceId;
        Source = source;
        Plan = plan;
        State = state;
        Disposition = blocked is not null ? PolylineOpenDisposition.Rejected : plan?.Disposition ?? PolylineOpenDisposition.Rejected;
        Reason = blocked ?? plan?.Reason ?? source.Reason;
    }
    public PolylineAuditObjectResult Source { get; }
    public PolylineOpenPlan? Plan { get; }
    public PolylineOpenDisposition Disposition { get; }
    public string Reason { get; }
    /// <summary>
    /// The database's native pointer at analysis time; Apply compares it with the live database to
    /// detect a different drawing.
    /// </summary>
    internal nint DatabaseIdentity { get; }
    internal ObjectId CurrentSpace { get; }
    internal ObjectId SourceId { get; }
    internal PolylineCadAccess.State? State { get; }
}

public sealed class PolylineOpenService
{
    /// <summary>
    /// Snapshot, identity, owner, layout, layer, direct-property and complete extension-dictionary evidence required before opening.
    /// </summary>
    public PolylineOpenPreview Analyze(Database database, ObjectId objectId, CancellationToken cancellationToken = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = database.TransactionManager.StartTransaction();
        var read = PolylineCadAccess.Read(database, objectId, transaction);
        var source = PolylineAuditService.CreateResult(read, cancellationToken);
        var plan = source.Report is null ? null : PolylineOpenCalculator.CreatePlan(source.Report, cancellationToken);
        // A locked layer blocks only when the plan would change something; with an Unchanged plan
        // the object stays unblocked.
        var reason = read.IsLayerLocked && plan?.Disposition != PolylineOpenDisposition.Unchanged
            ? "对象位于锁定图层；允许只读检查，但不会自动解锁或打开。" : null;
        PolylineCadAccess.State? state = null;
        // State is captured only when an entity was read, there is no block, and the plan is not
        // Rejected; a null plan passes that test. Capture problems that are not supported become
        // the blocking reason, while runtime failures also mark the source as ReadFailed.
        if (read.Entity is not null && plan?.Disposition != PolylineOpenDisposition.Rejected && reason is null)
            try { state = PolylineCadAccess.CaptureState(read.Entity, read.Snapshot, transaction, plan?.Disposition == PolylineOpenDisposition.Ready, cancellationToken); }
            catch (NotSupportedException ex)
            { TraceDebug($"Object={read.Identifier}; Stage=Capture; Unsupported={ex.Message}"); reason = ex.Message; }
            catch (RuntimeException ex)
            { TraceDebug($"Object={read.Identifier}; Stage=Capture; Failed={ex}"); source = source with { Status = PolylineReadStatus.ReadFailed, Reason = ex.Message }; reason = "打开所需的对象属性读取失败：" + ex.Message; }
        TraceDebug($"Object={read.Identifier}; Stage=Analyze; Disposition={plan?.Disposition}; Blocked={reason}");
        // The captured state goes out in the preview even though the transaction ends here, and
        // Apply reuses it later.
        return new PolylineOpenPreview(database.UnmanagedObject, database.CurrentSpaceId, objectId, source, plan, state, reason);
    }

    /// <summary>
    /// Revalidates database and current-space evidence, then performs one controlled open.
    /// </summary>
    public PolylineOpenResult Apply(Database database, PolylineOpenPreview preview, CancellationToken cancellationToken = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        cancellationToken.ThrowIfCancellationRequested();
        // A zero pointer, a different database pointer or a changed current space throws before
        // anything is written.
        if (database.UnmanagedObject == IntPtr.Zero || database.UnmanagedObject != preview.DatabaseIdentity ||
            database.CurrentSpaceId != preview.CurrentSpace)
            throw new InvalidOperationException("图纸或当前空间与预览不符，请重新检查；未执行修改。");
        // Preview properties are set only by Analyze, so a missing state or plan means capture was
        // skipped or blocked.
        if (preview.Disposition == PolylineOpenDisposition.Rejected || preview.State is null || preview.Plan is null) throw new InvalidOperationException("预览未授权打开：" + preview.Reason);
        var changed = PolylineClosedStateApplier.Apply(database, preview.SourceId, preview.State, false, cancellationToken);
        TraceDebug($"Object={preview.Source.ObjectIdentifier}; Stage=Apply; Closed=false; Changed={changed}");
        // When nothing changed, the message falls back to the preview's reason.
        return new PolylineOpenResult(preview.Source.ObjectIdentifier, changed, changed ? "已打开；原顶点、顺序、坐标及非授权属性保持。" : preview.Reason);
    }

    [Conditional("DEBUG")]
    private static void TraceDebug(string message) => Trace.WriteLine("[FsCadPolylineOpen] " + message);
}
