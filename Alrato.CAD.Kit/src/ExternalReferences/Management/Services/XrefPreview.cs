using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;

namespace Alrato.CAD.Kit.ExternalReferences.Management.Services;

/// <summary>
/// Immutable host-bound evidence consumed by both the audit surface and the
/// audited executor. Keeping these together prevents repair behavior from
/// drifting from the values shown for approval.
/// </summary>
public sealed class XrefPreview
{
    internal XrefPreview(
        nint identity,
        string drawingFile,
        XrefRequest request,
        IReadOnlyList<Binding> bindings,
        IReadOnlyList<XrefChange> changes)
    {
        // The lists are stored as passed, not copied, so callers must not change them afterwards,
        // or the executor would act on values other than those shown for approval.
        Identity = identity;
        DrawingFile = drawingFile;
        Request = request;
        Bindings = bindings;
        Changes = changes;
    }

    /// <summary>
    /// Read from the request rather than stored, so the displayed operation cannot differ from the
    /// one executed.
    /// </summary>
    public XrefManagementOperation Operation => Request.Operation;
    public IReadOnlyList<XrefChange> Changes { get; }
    internal nint Identity { get; }
    internal string DrawingFile { get; }
    internal XrefRequest Request { get; }
    internal IReadOnlyList<Binding> Bindings { get; }

    internal sealed record Binding(
        ObjectId Id,
        DependencyEntry Entry,
        bool Overlay,
        string Metadata,
        string OriginalState,
        string ExpectedPathState,
        IReadOnlyDictionary<ObjectId, string> Protected,
        IReadOnlyCollection<ObjectId> References,
        IReadOnlyCollection<ObjectId> DetachedObjects,
        IReadOnlyList<XrefReferenceImpact> Impacts,
        DependencyFileEvidence TargetFile,
        string NewPath);
}
