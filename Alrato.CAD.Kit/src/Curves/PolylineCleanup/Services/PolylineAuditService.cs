/*
 * Audits polyline objects in a drawing database for geometry problems. Analyze checks its inputs,
 * reads each distinct id through PolylineCadAccess inside one read transaction, and hands each
 * read to CreateResult. CreateResult runs PolylineAuditCalculator on the snapshot when there is
 * one, picks a summary message, and traces the result. Cancellation is checked before reading,
 * before each id, and inside the calculator.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

public sealed class PolylineAuditService
{
    public ReadOnlyCollection<PolylineAuditObjectResult> Analyze(Database database, IEnumerable<ObjectId> objectIds, CancellationToken cancellationToken = default)
    {
        PolylineCadAccess.ValidateDatabase(database);
        if (objectIds is null) throw new ArgumentNullException(nameof(objectIds));
        // This runs before the transaction starts, so a call that is already cancelled opens no
        // transaction.
        cancellationToken.ThrowIfCancellationRequested();
        // A repeated id is analysed once, and first-occurrence order is kept.
        var results = new List<PolylineAuditObjectResult>(); var seen = new HashSet<ObjectId>();
        // All reads share one transaction, which is never committed.
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var id in objectIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For ids [A, B, A], the results hold A then B.
            if (seen.Add(id)) results.Add(CreateResult(PolylineCadAccess.Read(database, id, transaction), cancellationToken));
        }
        return results.AsReadOnly();
    }

    internal static PolylineAuditObjectResult CreateResult(PolylineCadAccess.ReadResult read, CancellationToken cancellationToken)
    {
        // When no snapshot could be read there is no report, and the read's own reason is shown
        // instead.
        var report = read.Snapshot == null ? null : PolylineAuditCalculator.Analyze(read.Snapshot, cancellationToken);
        // A report with three findings gives the message counting three, and a valid report gives
        // the no-problems message.
        var reason = report == null ? read.Reason : report.IsValid ? "未发现几何问题。" : $"发现 {report.Findings.Count} 项几何问题。";
        // Identifier, status and layer lock come from the read unchanged, and the report may be
        // null.
        var result = new PolylineAuditObjectResult(read.Identifier, read.Status, reason, report, read.IsLayerLocked);
        TraceResult(result);
        return result;
    }

    /// <summary>
    /// Without DEBUG, these calls and their message formatting are removed.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceResult(PolylineAuditObjectResult result)
    {
        Trace.WriteLine($"[FsCadPolylineAudit] Object={result.ObjectIdentifier}; Status={result.Status}; " +
            $"Locked={result.IsLayerLocked}; Closed={result.Report?.Input.Closed}; Vertices={result.Report?.Input.Vertices.Count}; {result.Reason}");
        // With no report, only the summary line is written, and its Closed and Vertices values
        // print empty.
        if (result.Report is null) return;
        foreach (var finding in result.Report.Findings)
            Trace.WriteLine($"[FsCadPolylineAudit] Object={result.ObjectIdentifier}; Kind={finding.Kind}; " +
                $"Vertex={finding.VertexIndex},{finding.OtherVertexIndex}; Edge={finding.EdgeIndex},{finding.OtherEdgeIndex}");
    }
}
