/*
 * Holds what was captured when an alignment plan was previewed: the database, the space, the
 * frame, the reference snapshot, the plan, keyed text snapshots and skipped texts. The constructor
 * copies the incoming dictionary and sequence into read-only wrappers, so later changes to the
 * caller's collections do not reach the preview.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Alignment.Models;

namespace Alrato.CAD.Kit.Text.Alignment.Services;

/// <summary>Captured preview of an alignment plan together with the snapshots it was read from.</summary>
public sealed class TextAlignmentPreview
{
    internal TextAlignmentPreview(Database database, ObjectId spaceId, TextAlignmentFrame frame,
        TextAlignmentCadSnapshot reference, TextAlignmentPlan plan,
        IDictionary<string, TextAlignmentCadSnapshot> snapshots, IEnumerable<TextAlignmentSkipped> skipped,
        bool referenceSelected)
    {
        // Keeps the native pointer rather than a reference to the Database object.
        DatabaseIdentity = database.UnmanagedObject;
        SpaceId = spaceId;
        Frame = frame;
        Reference = reference;
        Plan = plan;
        Snapshots = new ReadOnlyDictionary<string, TextAlignmentCadSnapshot>(
            new Dictionary<string, TextAlignmentCadSnapshot>(snapshots));
        Skipped = Array.AsReadOnly(skipped.ToArray());
        ReferenceWasSelected = referenceSelected;
    }

    internal nint DatabaseIdentity { get; }
    internal ObjectId SpaceId { get; }
    internal TextAlignmentFrame Frame { get; }
    internal TextAlignmentCadSnapshot Reference { get; }
    internal ReadOnlyDictionary<string, TextAlignmentCadSnapshot> Snapshots { get; }
    public TextAlignmentPlan Plan { get; }
    public ReadOnlyCollection<TextAlignmentSkipped> Skipped { get; }
    public bool ReferenceWasSelected { get; }
}
