/*
 * Immutable records that describe polyline cleanup, closing and opening. Each plan pairs a
 * disposition and a text reason with its data: either the kept vertices and removed indices, or
 * audit reports for the polyline before and after a candidate change. Plan constructors are
 * internal, so other assemblies cannot call them.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

/// <summary>
/// The record stores the length as given and does not check its sign or size.
/// </summary>
public sealed record PolylineClosureOptions(double MaximumClosingEdgeLength);

public sealed record PolylineCleanupPlan {
    internal PolylineCleanupPlan(
        PolylineCleanupDisposition disposition,
        string reason,
        IEnumerable<int> removedIndices,
        IEnumerable<PolylinePoint> resultVertices,
        PolylineCleanupMetrics metrics) {
        Disposition = disposition;
        Reason = reason;
        // Both sequences are copied into arrays before wrapping, so later changes to the caller's
        // collections do not show through these properties. ToArray enumerates each input once and
        // throws on a null argument.
        RemovedVertexIndices = System.Array.AsReadOnly(removedIndices.ToArray());
        ResultVertices = System.Array.AsReadOnly(resultVertices.ToArray());
        Metrics = metrics;
    }

    public PolylineCleanupDisposition Disposition { get; }

    public string Reason { get; }

    public System.Collections.ObjectModel.ReadOnlyCollection<int> RemovedVertexIndices { get; }

    public System.Collections.ObjectModel.ReadOnlyCollection<PolylinePoint> ResultVertices { get; }

    public PolylineCleanupMetrics Metrics { get; }
}

public sealed record PolylineClosurePlan {
    internal PolylineClosurePlan(
        PolylineClosureDisposition disposition,
        string reason,
        PolylineClosureOptions options,
        PolylineAuditReport original,
        PolylineAuditReport candidate) {
        Disposition = disposition;
        Reason = reason;
        // The options are kept next to both audit reports, so the plan shows which closing-edge
        // limit applied.
        Options = options;
        Original = original;
        Candidate = candidate;
    }

    public PolylineClosureDisposition Disposition { get; }

    public string Reason { get; }

    public PolylineClosureOptions Options { get; }

    public PolylineAuditReport Original { get; }

    public PolylineAuditReport Candidate { get; }
}

/// <summary>
/// Each index defaults to null, so a finding can point at one vertex or edge, a pair of either, or
/// nothing.
/// </summary>
public sealed record PolylineFinding(
    PolylineFindingKind Kind,
    string Message,
    int? VertexIndex = null,
    int? OtherVertexIndex = null,
    int? EdgeIndex = null,
    int? OtherEdgeIndex = null);

public sealed record PolylineOpenPlan {
    internal PolylineOpenPlan(
        PolylineOpenDisposition disposition,
        string reason,
        PolylineAuditReport original,
        PolylineAuditReport candidate) {
        Disposition = disposition;
        Reason = reason;
        Original = original;
        Candidate = candidate;
    }

    public PolylineOpenDisposition Disposition { get; }

    public string Reason { get; }

    public PolylineAuditReport Original { get; }

    public PolylineAuditReport Candidate { get; }
}

public sealed record PolylineClosureResult(
    string ObjectIdentifier,
    bool Changed,
    string Reason);
