/*
 * Captures a DBText entity's state, including its text style and appearance, as an immutable
 * record, then checks a later reading of the same entity against it. Read pulls every property
 * through an open transaction, and Matches rereads the entity the same way. Matches compares field
 * by field. It allows an expected displacement of the position and alignment point, and a looser
 * check for values that fit and align modes recompute after a move.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Text.Alignment.Calculation;

namespace Alrato.CAD.Kit.Text.Alignment.Services;

internal sealed record TextAlignmentCadSnapshot(
    ObjectId Id,
    ObjectId Owner,
    string Text,
    Point3d Position,
    Point3d AlignmentPoint,
    bool DefaultAlignment,
    Vector3d Normal,
    double Rotation,
    double Height,
    double Width,
    double Oblique,
    double Thickness,
    TextHorizontalMode Horizontal,
    TextVerticalMode Vertical,
    ObjectId StyleId,
    ObjectId LayerId,
    TextAlignmentStyleSnapshot Style,
    TextAlignmentAppearance Appearance)
{
    internal static TextAlignmentCadSnapshot Read(DBText text, Transaction transaction)
    {
        return new TextAlignmentCadSnapshot(
            text.ObjectId,
            text.OwnerId,
            text.TextString,
            text.Position,
            text.IsDefaultAlignment ? Point3d.Origin : text.AlignmentPoint,
            text.IsDefaultAlignment,
            text.Normal,
            text.Rotation,
            text.Height,
            text.WidthFactor,
            text.Oblique,
            text.Thickness,
            text.HorizontalMode,
            text.VerticalMode,
            text.TextStyleId,
            text.LayerId,
            TextAlignmentStyleSnapshot.Read((TextStyleTableRecord)transaction.GetObject(text.TextStyleId, OpenMode.ForRead)),
            TextAlignmentAppearance.Read(text, transaction));
    }

    internal bool Matches(DBText text, Transaction transaction, Vector3d displacement, double tolerance)
    {
        TextAlignmentCadSnapshot actual = Read(text, transaction);
        Tolerance equality = new(tolerance, tolerance);
        // With no displacement, the positions must be exactly equal. Otherwise the stored position
        // plus the displacement must match within tolerance: (1,2,0) moved by (5,0,0) expects
        // (6,2,0).
        bool position = displacement == default
            ? Position == actual.Position
            : (Position + displacement).IsEqualTo(actual.Position, equality);
        // Default-aligned text skips this check, while the DefaultAlignment comparison below still
        // catches a change of mode.
        bool alignmentPoint = DefaultAlignment || (displacement == default
            ? AlignmentPoint == actual.AlignmentPoint
            : (AlignmentPoint + displacement).IsEqualTo(actual.AlignmentPoint, equality));
        bool moved = displacement != default;
        // After a move, TextFit relaxes width and rotation, and TextAlign relaxes height and
        // rotation, through SameNativeDerivedValue instead of exact equality.
        bool fitted = moved && Horizontal == TextHorizontalMode.TextFit;
        bool aligned = moved && Horizontal == TextHorizontalMode.TextAlign;
        bool height = Height == actual.Height
            || aligned && TextAlignmentNumerics.SameNativeDerivedValue(Height, actual.Height);
        bool width = Width == actual.Width
            || fitted && TextAlignmentNumerics.SameNativeDerivedValue(Width, actual.Width);
        bool rotation = Rotation == actual.Rotation
            || ((fitted || aligned) && TextAlignmentNumerics.SameNativeDerivedValue(Rotation, actual.Rotation));
        // Style uses record equality, while Appearance uses its own Matches.
        return Id == actual.Id
            && Owner == actual.Owner
            && Text == actual.Text
            && position
            && DefaultAlignment == actual.DefaultAlignment
            && alignmentPoint
            && Normal == actual.Normal
            && rotation
            && height
            && width
            && Oblique == actual.Oblique
            && Thickness == actual.Thickness
            && Horizontal == actual.Horizontal
            && Vertical == actual.Vertical
            && StyleId == actual.StyleId
            && LayerId == actual.LayerId
            && Style == actual.Style
            && Appearance.Matches(actual.Appearance);
    }
}
