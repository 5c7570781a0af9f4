/*
 * Builds a right-handed frame from a reference single-line text. Its origin is the text's
 * position, its X axis is the reading direction and its Z axis is the normal, with matrices
 * mapping between local and world coordinates. Incompatibility uses the frame to check whether
 * another text lies in the same plane and reads the same way. ReadBounds measures a text's box in
 * local coordinates, and BoundsEqual compares such boxes within a tolerance.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Text.Alignment.Models;

namespace Alrato.CAD.Kit.Text.Alignment.Services;

/// <summary>Read-only right-handed frame in the plane of the reference text.</summary>
internal sealed class TextAlignmentFrame
{
    /// <summary>
    /// Applied to the length of the difference between two unit vectors.
    /// </summary>
    private const double DirectionTolerance = 1e-8;

    internal TextAlignmentFrame(DBText reference)
    {
        Normal = reference.Normal.GetNormal();
        XAxis = Direction(reference);
        var yAxis = Normal.CrossProduct(XAxis).GetNormal();
        // Maps local axes onto the reference axes; for example, local (1,0,0) maps to Position
        // plus XAxis.
        LocalToWorld = Matrix3d.AlignCoordinateSystem(
            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            reference.Position, XAxis, yAxis, Normal);
        WorldToLocal = LocalToWorld.Inverse();
    }

    internal Vector3d Normal { get; }
    internal Vector3d XAxis { get; }
    internal Matrix3d LocalToWorld { get; }
    internal Matrix3d WorldToLocal { get; }

    /// <summary>
    /// Returns null when the text is compatible, otherwise the first failing reason: normal, then
    /// direction, then distance from the plane.
    /// </summary>
    internal string? Incompatibility(DBText text, double positionTolerance)
    {
        if ((text.Normal.GetNormal() - Normal).Length > DirectionTolerance)
            return "法向与参考文字不同；不改变文字平面。";
        if ((Direction(text) - XAxis).Length > DirectionTolerance)
            return "阅读方向与参考文字不同；不旋转文字。";
        var position = text.Position.TransformBy(WorldToLocal);
        // A text with non-default alignment must have both its insertion and alignment points
        // within tolerance of local Z = 0.
        var alignment = text.IsDefaultAlignment
            ? position
            : text.AlignmentPoint.TransformBy(WorldToLocal);
        return Math.Abs(position.Z) > positionTolerance || Math.Abs(alignment.Z) > positionTolerance
            ? "文字不在参考文字平面内；不改变高程。"
            : null;
    }

    internal TextAlignmentBounds ReadBounds(DBText text, Database database)
    {
        // The transformed copy is disposed and the original is not modified. AdjustAlignment
        // updates the copy's geometry for its alignment before the extents are read.
        using var copy = (DBText)text.GetTransformedCopy(WorldToLocal);
        copy.AdjustAlignment(database);
        var extents = copy.GeometricExtents;
        var bounds = new TextAlignmentBounds(
            extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
        // Rejects non-finite or zero-area boxes instead of returning them.
        if (!Finite(bounds.MinX) || !Finite(bounds.MaxX) || !Finite(bounds.MinY) || !Finite(bounds.MaxY)
            || bounds.MaxX <= bounds.MinX || bounds.MaxY <= bounds.MinY)
            throw new InvalidOperationException(
                "对象 " + text.Handle + " 没有可可靠读取的文字框；本次预检/写入中止。");
        return bounds;
    }

    /// <summary>
    /// Each edge is compared separately; with tolerance 0.01, MinX 1.000 against 1.009 passes.
    /// </summary>
    internal static bool BoundsEqual(TextAlignmentBounds actual,
        TextAlignmentBounds expected, double tolerance) =>
        Math.Abs(actual.MinX - expected.MinX) <= tolerance && Math.Abs(actual.MaxX - expected.MaxX) <= tolerance
        && Math.Abs(actual.MinY - expected.MinY) <= tolerance && Math.Abs(actual.MaxY - expected.MaxY) <= tolerance;
    /// <summary>
    /// A rotation of 0 with normal (0,0,1) gives (1,0,0), since PlaneToWorld is then the identity.
    /// </summary>
    private static Vector3d Direction(DBText text) => new Vector3d(
        Math.Cos(text.Rotation), Math.Sin(text.Rotation), 0d).TransformBy(Matrix3d.PlaneToWorld(text.Normal)).GetNormal();
    private static bool Finite(double number) => !double.IsNaN(number) && !double.IsInfinity(number);
}
