using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services
{
    /// <summary>
    /// Editable fragment record compared after concurrent fragment mutation.
    /// Location, extents and cap height are compared within a tolerance while text, style, color, width, oblique and tracking remain exact.
    /// </summary>
    internal sealed record TextFragmentWitness(
        string Text,
        Point3d Location,
        Vector3d Direction,
        Vector3d Normal,
        Point2d Extents,
        double Height,
        double Width,
        double Oblique,
        double Tracking,
        string Style,
        EntityColor Color)
    {
        internal static IReadOnlyList<TextFragmentWitness> Read(MText text)
        {
            var result = new List<TextFragmentWitness>();
            text.ExplodeFragments((fragment, _) =>
            {
                // Font names and the bold, italic, underline, overline, stack and strikethrough
                // flags are joined into one style key, so a change to any of them fails the exact
                // string comparison. A null fragment text is stored as empty, so null and empty
                // compare equal.
                result.Add(new(
                    fragment.Text ?? "", fragment.Location, fragment.Direction, fragment.Normal, fragment.Extents,
                    fragment.CapsHeight, fragment.WidthFactor, fragment.ObliqueAngle, fragment.TrackingFactor,
                    $"{fragment.ShxFont}|{fragment.BigFont}|{fragment.TrueTypeFont}|{fragment.Bold}|{fragment.Italic}|{fragment.Underlined}|{fragment.Overlined}|{fragment.StackTop}|{fragment.StackBottom}|{fragment.Strikethrough}", fragment.Color));
                // Continue is returned so every fragment is recorded in callback order.
                return MTextFragmentCallbackStatus.Continue;
            });
            return result.AsReadOnly();
        }

        internal static bool Same(IReadOnlyList<TextFragmentWitness> before, IReadOnlyList<TextFragmentWitness> after, double tolerance)
        {
            // Differing counts always fail, and two empty lists compare as the same.
            if (before.Count != after.Count) return false;
            for (var i = 0; i < before.Count; i++)
            {
                var a = before[i];
                var b = after[i];
                // Fragments are compared pairwise by index, so a reordering counts as a change.
                // Direction and normal always use a fixed 1e-8 regardless of the caller's
                // tolerance, while width, oblique and tracking must match exactly.
                if (a.Text != b.Text || a.Style != b.Style || !a.Color.Equals(b.Color) ||
                    a.Location.DistanceTo(b.Location) > tolerance || (a.Direction - b.Direction).Length > 1e-8 ||
                    (a.Normal - b.Normal).Length > 1e-8 || Math.Abs(a.Extents.X - b.Extents.X) > tolerance ||
                    Math.Abs(a.Extents.Y - b.Extents.Y) > tolerance || Math.Abs(a.Height - b.Height) > tolerance ||
                    a.Width != b.Width || a.Oblique != b.Oblique || a.Tracking != b.Tracking) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Public preparation/commit facade for isolated justification calculation.
    /// </summary>
    public sealed class TextJustificationService
    {
        /// <summary>
        /// Prepares a justification preview for the given text entities.
        /// </summary>
        /// <param name="database">Database containing the source text.</param>
        /// <param name="ids">Ordered ids of the text entities.</param>
        /// <param name="options">Justification options.</param>
        /// <param name="token">Cancellation request.</param>
        /// <returns>The prepared preview.</returns>
        public TextStructurePreview Prepare(Database database, IEnumerable<ObjectId> ids, TextJustificationOptions options,
            CancellationToken token = default) => TextStructureExecutor.Prepare(database, ids, TextStructureKind.Justify, null, null, options, token);

        /// <summary>
        /// Commits a prepared justification preview.
        /// </summary>
        /// <param name="database">Target database.</param>
        /// <param name="preview">Preview created by <see cref="Prepare"/>.</param>
        /// <param name="token">Cancellation request.</param>
        /// <returns>The apply result.</returns>
        public TextEditingApplyResult Apply(Database database, TextStructurePreview preview, CancellationToken token = default) =>
            TextStructureExecutor.Apply(database, preview, TextStructureKind.Justify, token);
    }

    /// <summary>
    /// Public preparation/commit facade for isolated text mask calculation.
    /// </summary>
    public sealed class TextMaskService
    {
        /// <summary>
        /// Prepares a text mask preview for the given entities.
        /// </summary>
        /// <param name="database">Database containing the affected entities.</param>
        /// <param name="ids">Ordered ids of the affected entities.</param>
        /// <param name="options">Mask options.</param>
        /// <param name="token">Cancellation request.</param>
        /// <returns>The prepared preview.</returns>
        public TextStructurePreview Prepare(Database database, IEnumerable<ObjectId> ids, TextMaskOptions options, CancellationToken token = default) =>
            TextStructureExecutor.Prepare(database, ids, TextStructureKind.Mask, null, options, null, token);

        /// <summary>
        /// Commits a prepared text mask preview.
        /// </summary>
        /// <param name="database">Target database.</param>
        /// <param name="preview">Preview created by <see cref="Prepare"/>.</param>
        /// <param name="token">Cancellation request.</param>
        /// <returns>The apply result.</returns>
        public TextEditingApplyResult Apply(Database database, TextStructurePreview preview, CancellationToken token = default) =>
            TextStructureExecutor.Apply(database, preview, TextStructureKind.Mask, token);
    }

    /// <summary>
    /// Pending text change with its expected state, optional deletion, replacement content and position.
    /// </summary>
    internal sealed record TextMutation(ObjectId Id, string Content, TextFormatOptions Format, string Expected,
        bool Delete = false, string NewContent = null, Point3d? NewPosition = null, string NewExpected = null);

    /// <summary>
    /// Converts source geometry to and from an XY plane positioned at the text insertion point.
    /// </summary>
    internal sealed class TextPlane
    {
        internal Matrix3d ToWorld { get; }
        internal Matrix3d ToLocal { get; }

        /// <summary>
        /// Creates a transform for MTEXT and drawing-direction-aware single-line TEXT.
        /// </summary>
        /// <param name="text">Source text entity.</param>
        internal TextPlane(Entity text)
        {
            // Any entity that is not DBText is cast to MText, so passing another entity type
            // throws InvalidCastException.
            var normal = text is DBText single ? single.Normal : ((MText)text).Normal;
            // Single-line TEXT has only a rotation angle in its own plane, so that angle is turned
            // into a unit vector and mapped into world space through the normal. For example,
            // rotation π/2 with normal +Z gives direction (0,1,0).
            var direction = text is DBText source ? new Vector3d(Math.Cos(source.Rotation), Math.Sin(source.Rotation), 0).TransformBy(Matrix3d.PlaneToWorld(normal)) : ((MText)text).Direction;
            var origin = text is DBText dbText ? dbText.Position : ((MText)text).Location;
            // Both axes are normalised before building the frame so the matrix stays orthonormal
            // and ToLocal keeps distances unchanged.
            normal = normal.GetNormal();
            direction = direction.GetNormal();
            // The local Y axis is normal × direction. With normal +Z and direction +X this gives
            // +Y, so local X runs along the text baseline and Z is off the plane.
            ToWorld = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, direction, normal.CrossProduct(direction).GetNormal(), normal);
            ToLocal = ToWorld.Inverse();
        }

        /// <summary>
        /// Returns the text extents after applying single-line alignment and native local transform.
        /// </summary>
        /// <param name="text">Source entity to inspect.</param>
        /// <param name="database">Database used to resolve aligned single-line extents.</param>
        /// <param name="allowDegenerate">Skips validation of single-line extents when true.</param>
        /// <returns>Minimum and maximum points in the text plane.</returns>
        internal TextRectangle Bounds(Entity text, Database database, bool allowDegenerate = false)
        {
            if (text is MText multi)
            {
                // Bounding points are in world coordinates and are mapped into the plane before
                // taking the minimum and maximum.
                using var points = multi.GetBoundingPoints();
                var minimumX = double.PositiveInfinity;
                var minimumY = double.PositiveInfinity;
                var maximumX = double.NegativeInfinity;
                var maximumY = double.NegativeInfinity;
                foreach (Point3d point in points)
                {
                    var local = point.TransformBy(ToLocal);
                    minimumX = Math.Min(minimumX, local.X);
                    minimumY = Math.Min(minimumY, local.Y);
                    maximumX = Math.Max(maximumX, local.X);
                    maximumY = Math.Max(maximumY, local.Y);
                }
                var rectangle = new TextRectangle(minimumX, minimumY, maximumX, maximumY);
                TextStructureRules.Validate(rectangle);
                return rectangle;
            }
            // A copy is moved into the text plane because GeometricExtents is axis-aligned.
            // Measuring rotated text in world space would give an oversized box. The copy is
            // disposed and the source entity is not modified.
            using var copy = text.GetTransformedCopy(ToLocal);
            // After the transform, single-line text with non-default justification needs its
            // alignment recomputed against the database, or its extents would come from a stale
            // position.
            if (copy is DBText single) single.AdjustAlignment(database);
            var extents = copy.GeometricExtents;
            var result = new TextRectangle(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
            // Callers that can accept empty or zero-size single-line text pass allowDegenerate to
            // bypass the rule check.
            if (!allowDegenerate) TextStructureRules.Validate(result);
            return result;
        }

        /// <summary>
        /// Converts plane coordinates to a world translation vector.
        /// </summary>
        /// <param name="x">The x value.</param>
        /// <param name="y">The y value.</param>
        /// <returns>The world displacement.</returns>
        internal Vector3d WorldDisplacement(double x, double y) => new Vector3d(x, y, 0).TransformBy(ToWorld);
    }
}
