/*
 * Immutable records carry the inputs and outputs of polyline cleanup: the tolerances that steer
 * simplification, before-and-after metrics, and an audit report with its findings and
 * measurements. Each per-object audit result pairs a read status, reason and lock flag with an
 * optional report.
 */
using System.Collections.ObjectModel;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public sealed record PolylineCleanupOptions(
    double MaximumDeviation = 0d,
    double AngularToleranceRadians = PolylineCleanupOptions.DefaultAngularToleranceRadians)
{
    public const double DefaultAngularToleranceRadians = 1e-8;
}

public sealed record PolylineCleanupMetrics(
    int OriginalVertexCount,
    int RemainingVertexCount,
    double MaximumDeviation,
    double OriginalSignedArea,
    double ResultSignedArea);

public sealed record PolylineAuditReport
{
    internal PolylineAuditReport(
        PolylineSnapshot input, IEnumerable<PolylineFinding> findings,
        double? endpointDistance, double? perimeter, double? signedArea,
        double? closingEdgeLength = null)
    {
        // The findings are copied into a new list and wrapped read-only, so later changes to the
        // caller's sequence do not reach the report.
        Input = input; Findings = findings.ToList().AsReadOnly();
        EndpointDistance = endpointDistance; Perimeter = perimeter; SignedArea = signedArea;
        ClosingEdgeLength = closingEdgeLength;
    }

    public PolylineSnapshot Input { get; }
    public ReadOnlyCollection<PolylineFinding> Findings { get; }
    public double? EndpointDistance { get; }
    public double? Perimeter { get; }
    public double? SignedArea { get; }
    public double? ClosingEdgeLength { get; }
    /// <summary>
    /// A report counts as valid only when it holds no findings, whatever the measured values are.
    /// </summary>
    public bool IsValid => Findings.Count == 0;
}

public sealed record PolylineAuditObjectResult(
    string ObjectIdentifier, PolylineReadStatus Status, string Reason,
    PolylineAuditReport? Report, bool IsLayerLocked);
