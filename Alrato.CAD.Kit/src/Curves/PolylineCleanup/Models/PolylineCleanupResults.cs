namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

/// <summary>One selected object's outcome; a null disposition means it was skipped before planning.</summary>
public sealed record PolylineCleanupObjectResult(
    string ObjectIdentifier,
    PolylineCleanupDisposition? Disposition,
    int RemovedVertexCount,
    string Reason);

/// <summary>The committed batch: Ready objects are the ones changed.</summary>
public sealed class PolylineCleanupExecutionResult
{
    public PolylineCleanupExecutionResult(IEnumerable<PolylineCleanupObjectResult> objects)
    {
        Objects = Array.AsReadOnly(objects.ToArray());
    }

    public IReadOnlyList<PolylineCleanupObjectResult> Objects { get; }
    public int ChangedObjectCount => Objects.Count(o => o.Disposition == PolylineCleanupDisposition.Ready);
    public int RemovedVertexCount => Objects.Where(o => o.Disposition == PolylineCleanupDisposition.Ready).Sum(o => o.RemovedVertexCount);
    public int UnchangedObjectCount => Objects.Count(o => o.Disposition == PolylineCleanupDisposition.Unchanged);
    public int SkippedObjectCount => Objects.Count(o => o.Disposition is null);
    public int RejectedObjectCount => Objects.Count(o => o.Disposition == PolylineCleanupDisposition.Rejected);
}
