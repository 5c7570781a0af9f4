/*
 * Holds the immutable result of a simplification analysis: its disposition and reason, the input
 * and proposed snapshots, the zero-based indices of the removed input vertices, and the deviation
 * bound. The constructor is internal, so plans are built only inside this assembly. The removed
 * sequence is copied into a read-only list at construction, so later changes to the caller's
 * source do not reach the plan.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public sealed class PolylineSimplifyPlan
{
    internal PolylineSimplifyPlan(
        PolylineCleanupDisposition disposition,
        string reason,
        PolylineSnapshot input,
        PolylineSnapshot result,
        IEnumerable<int> removed,
        double maximumDeviation)
    {
        Disposition = disposition;
        Reason = reason;
        Input = input;
        Result = result;
        RemovedVertexIndices = removed.ToArray().ToList().AsReadOnly();
        MaximumDeviation = maximumDeviation;
    }

    public PolylineCleanupDisposition Disposition { get; }
    public string Reason { get; }
    public PolylineSnapshot Input { get; }
    public PolylineSnapshot Result { get; }
    public System.Collections.ObjectModel.ReadOnlyCollection<int> RemovedVertexIndices { get; }
    public double MaximumDeviation { get; }
}
