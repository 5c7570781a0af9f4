/*
 * Holds the evidence that a simplify step produces and a later write consumes: the audit source,
 * an optional plan, the captured CAD state and the database and current space it belongs to.
 * Disposition and Reason are derived once, in the constructor.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using RuntimeException = Autodesk.AutoCAD.Runtime.Exception;

/// <summary>One expiring, CAD-bound evidence object. <see cref="Plan"/> is <see langword="null"/> only when <see cref="Disposition"/> is <see cref="PolylineCleanupDisposition.Rejected"/>.</summary>
public sealed class PolylineSimplifyPreview
{
    /// <summary>
    /// Any blocking message, or a missing plan, forces Rejected; otherwise the plan's disposition
    /// is kept. For the reason, the block message wins, then the plan's reason, then the source's.
    /// </summary>
    internal PolylineSimplifyPreview(nint databaseIdentity, ObjectId space, PolylineAuditObjectResult source, PolylineSimplifyPlan? plan, PolylineCadAccess.State? state, string? blocked)
    {
        DatabaseIdentity = databaseIdentity;
        CurrentSpace = space;
        Source = source;
        Plan = plan;
        State = state;
        Disposition = blocked is not null ? PolylineCleanupDisposition.Rejected : plan?.Disposition ?? PolylineCleanupDisposition.Rejected;
        Reason = blocked ?? plan?.Reason ?? source.Reason;
    }

    public PolylineAuditObjectResult Source { get; }
    public PolylineSimplifyPlan? Plan { get; }
    public PolylineCleanupDisposition Disposition { get; }
    public string Reason { get; }
    internal nint DatabaseIdentity { get; }
    internal ObjectId CurrentSpace { get; }
    internal PolylineCadAccess.State? State { get; }
}
