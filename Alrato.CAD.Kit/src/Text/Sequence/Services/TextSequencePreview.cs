/*
 * Captures the geometry and style fields of a DBText into an immutable snapshot record and bundles
 * snapshots with a sequence plan, its skipped entries, the source database and a space id into a
 * read-only preview. The preview's public side exposes only the plan and skipped list, while the
 * database, space and keyed snapshots stay internal for the code that later applies the change.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Text.Sequence.Models;

namespace Alrato.CAD.Kit.Text.Sequence.Services;

/// <summary>
///     A copy of the DBText geometry and style fields used by sequence replacement.
/// </summary>
internal sealed record TextSequenceCadSnapshot(
    ObjectId Id, ObjectId OwnerId, string Text, Point3d Position, Point3d AlignmentPoint,
    bool IsDefaultAlignment, Vector3d Normal, double Rotation, double Height, double WidthFactor,
    double Oblique, double Thickness, TextHorizontalMode HorizontalMode, TextVerticalMode VerticalMode,
    ObjectId TextStyleId, ObjectId LayerId, bool IsMirroredInX, bool IsMirroredInY)
{
    /// <summary>
    /// Default-aligned text is placed by Position, other alignments by AlignmentPoint, so this is
    /// the point that actually fixes the text's location.
    /// </summary>
    internal Point3d Anchor => IsDefaultAlignment ? Position : AlignmentPoint;

    /// <summary>
    /// When the text uses default alignment, Origin is stored instead of AlignmentPoint; Anchor
    /// never reads that field in that case.
    /// </summary>
    internal static TextSequenceCadSnapshot Read(DBText text) => new(
        text.ObjectId, text.OwnerId, text.TextString, text.Position,
        text.IsDefaultAlignment ? Point3d.Origin : text.AlignmentPoint, text.IsDefaultAlignment,
        text.Normal, text.Rotation, text.Height, text.WidthFactor, text.Oblique, text.Thickness,
        text.HorizontalMode, text.VerticalMode, text.TextStyleId, text.LayerId,
        text.IsMirroredInX, text.IsMirroredInY);
}

/// <summary>A previewed sequence change.</summary>
public sealed class TextSequencePreview
{
    internal TextSequencePreview(
        Database database, ObjectId spaceId, TextSequencePlan plan,
        IDictionary<string, TextSequenceCadSnapshot> snapshots, IEnumerable<TextSequenceSkipped> skipped)
    {
        Database = database;
        SpaceId = spaceId;
        Plan = plan;
        // ReadOnlyDictionary wraps the caller's dictionary rather than copying it, so later
        // changes to that dictionary still show through here.
        Snapshots = new ReadOnlyDictionary<string, TextSequenceCadSnapshot>(snapshots);
        // ToArray enumerates the sequence once, so the list stays fixed even if the source is lazy
        // or changes later.
        Skipped = Array.AsReadOnly(skipped.ToArray());
    }

    public TextSequencePlan Plan { get; }
    public IReadOnlyList<TextSequenceSkipped> Skipped { get; }
    internal Database Database { get; }
    internal ObjectId SpaceId { get; }
    internal IReadOnlyDictionary<string, TextSequenceCadSnapshot> Snapshots { get; }
}
