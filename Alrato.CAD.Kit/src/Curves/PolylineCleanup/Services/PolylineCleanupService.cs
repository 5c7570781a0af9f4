/*
 * Removes near-collinear vertices from plain 2D polylines as one all-or-nothing batch inside a
 * single transaction. Execute screens each distinct id, snapshots every supported polyline and
 * asks PolylineCleanupCalculator for a plan, recording one result per screened object. Plans
 * marked Ready become candidates that carry the state captured at screening. Each candidate is
 * rechecked against its snapshot, has its planned vertices removed and is checked against the
 * planned result; then all candidates are rechecked once more. Any mismatch, cancellation or
 * missing undo recording throws before Commit, so the uncommitted transaction is disposed and
 * every edit is discarded.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

/// <summary>Transactionally removes only near-collinear vertices.</summary>
public sealed class PolylineCleanupService
{
    /// <summary>
    /// Returns one result per distinct id, in input order. It must own its transaction so that this
    /// method alone decides whether the whole batch commits or rolls back.
    /// </summary>
    public PolylineCleanupExecutionResult Execute(
        Database database,
        IEnumerable<ObjectId> objectIds,
        PolylineCleanupOptions options,
        CancellationToken cancellationToken = default)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        if (objectIds == null) throw new ArgumentNullException(nameof(objectIds));
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (database.TransactionManager.TopTransaction != null)
            throw new InvalidOperationException("多段线清理服务必须拥有独立事务，不能嵌入已开启的事务。");

        cancellationToken.ThrowIfCancellationRequested();
        PolylineCleanupCalculator.ValidateOptions(options);
        var results = new List<PolylineCleanupObjectResult>();
        var candidates = new List<Candidate>();
        var seenIds = new HashSet<ObjectId>();
        using var transaction = database.TransactionManager.StartTransaction();

        foreach (var id in objectIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A repeated id is skipped without a second result, so the results hold one entry per
            // distinct id.
            if (!seenIds.Add(id))
            {
                continue;
            }

            if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database)
            {
                results.Add(new PolylineCleanupObjectResult("无效对象", null, 0, "对象无效、已删除或不属于指定数据库。"));
                continue;
            }

            var identifier = id.Handle.ToString();
            var entity = transaction.GetObject(id, OpenMode.ForRead);
            // The exact type test rejects Polyline subclasses, and the owner test rejects entities
            // nested in blocks or lying in another space.
            if (entity.GetType() != typeof(Autodesk.AutoCAD.DatabaseServices.Polyline) ||
                entity.OwnerId != database.CurrentSpaceId)
            {
                results.Add(new PolylineCleanupObjectResult(identifier, null, 0, "仅支持当前空间顶层普通二维 Polyline。"));
                continue;
            }

            var polyline = (Autodesk.AutoCAD.DatabaseServices.Polyline)entity;
            var layer = (LayerTableRecord)transaction.GetObject(polyline.LayerId, OpenMode.ForRead);
            if (layer.IsLocked)
            {
                results.Add(new PolylineCleanupObjectResult(identifier, null, 0, "对象位于锁定图层；不会自动解锁。"));
                continue;
            }

            var unsupportedReason = PolylineCadAccess.GetUnsupportedReason(polyline);
            if (unsupportedReason != null)
            {
                results.Add(new PolylineCleanupObjectResult(identifier, null, 0, unsupportedReason));
                continue;
            }

            var snapshot = PolylineCadAccess.ReadSnapshot(polyline);
            var plan = PolylineCleanupCalculator.CreatePlan(snapshot, options, cancellationToken);
            TracePlan(identifier, snapshot, plan, options);
            results.Add(new PolylineCleanupObjectResult(
                identifier,
                plan.Disposition,
                plan.RemovedVertexIndices.Count,
                plan.Reason));
            // Only Ready plans are applied; every other disposition is reported and left
            // untouched.
            if (plan.Disposition == PolylineCleanupDisposition.Ready)
            {
                candidates.Add(new Candidate(
                    id,
                    snapshot,
                    polyline.Normal,
                    polyline.Elevation,
                    polyline.Thickness,
                    polyline.LayerId,
                    polyline.OwnerId,
                    PolylineCadAccess.CaptureProperties(polyline),
                    plan));
            }
        }

        // The check runs after screening, so a batch with nothing to change never needs undo
        // recording.
        if (candidates.Count > 0 && !database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，无法保证失败回滚和一次撤销；请先启用撤销记录。");

        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = (Autodesk.AutoCAD.DatabaseServices.Polyline)transaction.GetObject(
                candidate.Id,
                OpenMode.ForRead);
            // The first loop only read objects, so each one is compared with its snapshot before
            // writing; one difference aborts the whole batch.
            if (!MatchesCandidate(source, candidate, false))
                throw new InvalidOperationException($"对象 {candidate.Id.Handle} 在预检后发生变化；整批回滚。");
            source.UpgradeOpen();
            // Walking backwards keeps the indices valid when the list is ascending: with [2,5],
            // removing 5 first leaves vertex 2 in place, whereas removing 2 first would shift old
            // vertex 5 to 4.
            for (var index = candidate.Plan.RemovedVertexIndices.Count - 1; index >= 0; --index)
            {
                cancellationToken.ThrowIfCancellationRequested();
                source.RemoveVertexAt(candidate.Plan.RemovedVertexIndices[index]);
            }
            // The edited polyline must equal the plan's ResultVertices exactly, with every
            // captured property unchanged.
            if (!MatchesCandidate(source, candidate, true))
                throw new InvalidOperationException($"对象 {candidate.Id.Handle} 的实际结果与计划不符；整批回滚。");
        }
        // This second pass, run after every edit, catches a candidate that was disturbed by a
        // later candidate's edit.
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = (Autodesk.AutoCAD.DatabaseServices.Polyline)transaction.GetObject(
                candidate.Id,
                OpenMode.ForRead);
            if (!MatchesCandidate(result, candidate, true))
                throw new InvalidOperationException($"对象 {candidate.Id.Handle} 在批量应用后发生变化；整批回滚。");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // With no candidates nothing was written, so the transaction is simply disposed.
        if (candidates.Count > 0) transaction.Commit();
        return new PolylineCleanupExecutionResult(results);
    }

    /// <summary>
    /// The result flag chooses the expected vertices: the plan's output after editing, or the
    /// snapshot before it. Identity, owner, normal, elevation, thickness, layer, supportability,
    /// preserved properties, closed flag and vertex count must all match first.
    /// </summary>
    private static bool MatchesCandidate(
        Autodesk.AutoCAD.DatabaseServices.Polyline polyline,
        Candidate candidate,
        bool result)
    {
        var expected = result ? candidate.Plan.ResultVertices : candidate.Snapshot.Vertices;
        if (polyline.IsErased || polyline.ObjectId != candidate.Id ||
            polyline.OwnerId != candidate.OwnerId ||
            polyline.Normal != candidate.Normal ||
            polyline.Elevation != candidate.Elevation ||
            polyline.Thickness != candidate.Thickness ||
            polyline.LayerId != candidate.LayerId ||
            PolylineCadAccess.GetUnsupportedReason(polyline) != null ||
            !PolylineCadAccess.PropertiesEqual(
                candidate.Properties,
                PolylineCadAccess.CaptureProperties(polyline)) ||
            polyline.Closed != candidate.Snapshot.Closed ||
            polyline.NumberOfVertices != expected.Count)
            return false;
        // Coordinates are compared with exact double equality and no tolerance, so any drift from
        // the planned values fails the match.
        for (var index = 0; index < polyline.NumberOfVertices; index++)
        {
            var point = polyline.GetPoint2dAt(index);
            if (point.X != expected[index].X || point.Y != expected[index].Y) return false;
        }
        return true;
    }

    /// <summary>
    /// Calls to this method are removed from non-DEBUG builds, and so is the evaluation of their
    /// arguments.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TracePlan(
        string identifier,
        PolylineSnapshot input,
        PolylineCleanupPlan plan,
        PolylineCleanupOptions options)
    {
        Trace.WriteLine($"[FsCadPolylineClean] Object={identifier}; Closed={input.Closed}; " +
            $"Deviation={options.MaximumDeviation:R}; Angle={options.AngularToleranceRadians:R}; " +
            $"Result={plan.Disposition}; Removed={string.Join(",", plan.RemovedVertexIndices)}; {plan.Reason}");
        // Unchanged objects log only the summary line; Ready objects also log the planned points.
        if (plan.Disposition == PolylineCleanupDisposition.Unchanged) return;
        Trace.WriteLine("[FsCadPolylineClean] Input=" + FormatPoints(input.Vertices));
        if (plan.Disposition == PolylineCleanupDisposition.Ready)
            Trace.WriteLine("[FsCadPolylineClean] Candidate=" + FormatPoints(plan.ResultVertices));
    }

    /// <summary>
    /// Invariant culture and the round-trip "R" format give a '.' decimal separator and digits that
    /// parse back to the same doubles.
    /// </summary>
    internal static string FormatPoints(IEnumerable<PolylinePoint> points) =>
        string.Join(";", points.Select(p => string.Format(
            CultureInfo.InvariantCulture,
            "({0:R},{1:R})",
            p.X,
            p.Y)));

    /// <summary>
    /// The state captured at screening, which MatchesCandidate compares against before and after
    /// editing.
    /// </summary>
    private sealed record Candidate(
        ObjectId Id,
        PolylineSnapshot Snapshot,
        Vector3d Normal,
        double Elevation,
        double Thickness,
        ObjectId LayerId,
        ObjectId OwnerId,
        PolylineCadAccess.PreservedProperties Properties,
        PolylineCleanupPlan Plan);
}
