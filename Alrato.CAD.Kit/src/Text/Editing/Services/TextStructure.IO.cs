/*
 * Converts text between single-line and multiline form, re-anchors text justification, builds
 * rectangular wipeout masks and computes a canonical signature for a newly created text entity.
 * Conversion and justification measure the text's rectangle on the given TextPlane before and
 * after the change, then shift the result by the offset from TextStructureRules.Compensation so
 * the visible text stays within PositionTolerance of where it was. New entities are returned, not
 * added to the database, and on failure they are disposed before the exception is rethrown.
 * Justify expects its caller to measure the "before" rectangle before any change is made.
 */
using System.Globalization;

using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using FsDoc = Alrato.CAD.Kit.Text.Editing.Calculation;
using FsModels = Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

internal static class TextStructureFactory
{
    /// <summary>
    /// Returns the replacement entities, which the caller then owns; an empty list means the source
    /// needs no conversion for the requested target.
    /// </summary>
    internal static List<Entity> Convert(
        Database db, Transaction tr, Entity source, FsModels.TextConversionOptions options, TextPlane plane)
    {
        FsDoc.TextStructureRules.ValidateTolerance(options.PositionTolerance);
        // Both checks run before any entity is created, so bad options never leave anything to
        // clean up.
        if (!Enum.IsDefined(typeof(FsModels.TextConversionTarget), options.Target))
            throw new ArgumentOutOfRangeException(nameof(options));

        List<Entity> converted = new();
        try
        {
            if (source is DBText text)
            {
                // A DBText asked to become DBText needs no work.
                if (options.Target == FsModels.TextConversionTarget.DBText) return converted;
                TextEditingCad.NoMetadata(source);
                // Mirroring and extrusion thickness cannot be carried into the MText, so such text
                // is rejected and the source is kept.
                if (text.IsMirroredInX || text.IsMirroredInY || text.Thickness != 0.0)
                    throw new NotSupportedException("MText 无法直接表达单行文字的镜像/实体厚度；不删除此来源。");
                using DBText fit = (DBText)text.Clone();
                // Working on a clone lets AdjustAlignment recompute Position without modifying the
                // source entity.
                fit.AdjustAlignment(db);
                string value = FsDoc.TextSyntax.Parse(fit.TextString, false).AsMultiline();
                // A non-default width factor wraps the contents in a \W group; the "R" format with
                // invariant culture keeps the exact value and a dot as decimal separator, e.g. 0.8
                // gives "{\W0.8;...}".
                if (fit.WidthFactor != 1.0)
                    value = "{\\W" + fit.WidthFactor.ToString("R", CultureInfo.InvariantCulture) + ";" + value + "}";
                // Oblique is stored in radians but \Q takes degrees, so 0.2618 rad becomes about
                // 15; this group wraps the width group.
                if (fit.Oblique != 0.0) value = "{\\Q" + (fit.Oblique * 180.0 / Math.PI)
                    .ToString("R", CultureInfo.InvariantCulture) + ";" + value + "}";
                MText replacement = new();
                // The entity is added to the list at once so the catch below disposes it if a
                // later step throws.
                converted.Add(replacement);
                replacement.SetDatabaseDefaults(db);
                replacement.SetPropertiesFrom(text);
                replacement.TextStyleId = text.TextStyleId;
                replacement.TextHeight = fit.Height;
                replacement.Normal = fit.Normal;
                // The rotation is an angle in the text's own plane, so the in-plane unit vector is
                // carried to world coordinates through the plane of the text normal.
                replacement.Direction = new Vector3d(Math.Cos(fit.Rotation), Math.Sin(fit.Rotation), 0.0)
                    .TransformBy(Matrix3d.PlaneToWorld(fit.Normal));
                replacement.Width = 0.0;
                // BottomLeft at the original position is only a first placement; the compensation
                // below corrects the remaining offset.
                replacement.Attachment = AttachmentPoint.BottomLeft;
                replacement.Location = fit.Position;
                replacement.Contents = value;
                FsModels.TextRectangle before = plane.Bounds(text, db, false);
                FsModels.TextRectangle after = RenderedBounds(replacement, db, plane);
                // The rendered bounds of the new MText are compared with the original text's
                // bounds and the difference is applied as a displacement in the text plane.
                var delta = FsDoc.TextStructureRules.Compensation(before, after, options.PositionTolerance);
                replacement.TransformBy(Matrix3d.Displacement(plane.WorldDisplacement(delta.X, delta.Y)));
                return converted;
            }

            // A source that is not DBText with an MText target needs no conversion.
            if (options.Target == FsModels.TextConversionTarget.MText) return converted;

            TextEditingCad.NoMetadata(source);
            using MText cloned = (MText)source.Clone();
            // Background fill cannot survive the explode into DBText, so it is refused unless
            // formatting loss was explicitly allowed.
            if (cloned.BackgroundFill && !options.AllowFormattingLoss)
                throw new NotSupportedException("MText 内置背景无法直接保存在 DBText 中；请明确授权格式损失或先迁移背景。");
            if (options.AllowFormattingLoss)
            {
                // With loss allowed, the contents are rebuilt from the plain text, so the explode
                // yields plain DBText without formatting groups.
                cloned.Contents = FsDoc.TextSyntax.Encode(cloned.Text, true);
                cloned.BackgroundFill = false;
            }
            using DBObjectCollection exploded = new();
            // Set only once every exploded object is in the list; until then the finally block
            // owns them and disposes them, and clears the list so the outer catch does not dispose
            // them a second time.
            bool collected = false;
            try
            {
                cloned.Explode(exploded);
                if (exploded.Cast<DBObject>().Any(item => item is not Entity))
                    throw new NotSupportedException("原生分解产生非实体结果。");
                converted.AddRange(exploded.Cast<Entity>());
                collected = true;
            }
            finally
            {
                if (!collected)
                {
                    foreach (DBObject item in exploded) item.Dispose();
                    converted.Clear();
                }
            }
            // At least one exact DBText is required, otherwise the explode did not produce usable
            // single-line text.
            if (converted.Count == 0 || !converted.Any(entity => entity.GetType() == typeof(DBText)))
                throw new NotSupportedException("原生分解没有得到有效的单行文字，不删除来源。");
            foreach (Entity entity in converted)
            {
                Type runtimeType = entity.GetType();
                // Anything other than DBText passes only when auxiliary geometry is allowed, and
                // then only as exactly Line, Arc, Polyline or Solid; exact type comparison also
                // rejects subclasses.
                if (runtimeType != typeof(DBText) && (!options.AllowAuxiliaryGeometry
                    || runtimeType != typeof(Line) && runtimeType != typeof(Arc)
                    && runtimeType != typeof(Polyline) && runtimeType != typeof(Solid)))
                    throw new NotSupportedException("保留格式需要辅助图元或产生未知结果；请核对装饰图元授权：" + runtimeType.Name);
                // The runtime class name must match the class registered for the managed type,
                // which rejects proxy or custom results.
                if (entity.GetRXClass().Name != RXObject.GetClass(runtimeType).Name)
                    throw new NotSupportedException("不接受代理或自定义分解结果。");
                TextEditingCad.NoMetadata(entity);
            }
            return converted;
        }
        catch
        {
            foreach (Entity entity in converted) entity.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Explodes the MText into native pieces and returns the union of their plane bounds;
    /// non-entity pieces are ignored and every piece is disposed. Throws when nothing measurable is
    /// produced.
    /// </summary>
    internal static FsModels.TextRectangle RenderedBounds(MText text, Database db, TextPlane plane)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        using DBObjectCollection geometry = new();
        List<FsModels.TextRectangle> boxes = new();
        try
        {
            text.Explode(geometry);
            foreach (DBObject item in geometry)
                if (item is Entity entity) boxes.Add(plane.Bounds(entity, db, true));
        }
        finally
        {
            foreach (DBObject item in geometry) item.Dispose();
        }
        if (boxes.Count == 0) throw new NotSupportedException("没有可测量字形。");
        // Union of all piece boxes, e.g. (0,0)-(2,1) and (1,-0.5)-(3,0.8) give (0,-0.5)-(3,1).
        FsModels.TextRectangle value = new(
            boxes.Min(box => box.MinX), boxes.Min(box => box.MinY),
            boxes.Max(box => box.MaxX), boxes.Max(box => box.MaxY));
        FsDoc.TextStructureRules.Validate(value);
        return value;
    }

    internal static void Justify(
        Database db, Entity text, FsModels.TextJustificationOptions options,
        TextPlane plane, FsModels.TextRectangle before)
    {
        FsDoc.TextStructureRules.ValidatePoint(options.Point, text is MText);
        FsDoc.TextStructureRules.ValidateTolerance(options.PositionTolerance);
        // The fragment layout, raw contents and attachment of an MText are captured before any
        // change, for the paragraph check and the fallback below.
        IReadOnlyList<TextFragmentWitness>? beforeFragments = text is MText beforeMText
            ? TextFragmentWitness.Read(beforeMText) : null;
        string beforeContents = text is MText sourceMText ? sourceMText.Contents : "";
        AttachmentPoint beforeAttachment = text is MText attachmentText
            ? attachmentText.Attachment : default;
        AttachmentPoint attachment = options.Point switch
        {
            FsModels.TextJustificationPoint.BaselineLeft => AttachmentPoint.BaseLeft,
            FsModels.TextJustificationPoint.BaselineCenter => AttachmentPoint.BaseCenter,
            FsModels.TextJustificationPoint.BaselineRight => AttachmentPoint.BaseRight,
            FsModels.TextJustificationPoint.BottomLeft => AttachmentPoint.BottomLeft,
            FsModels.TextJustificationPoint.BottomCenter => AttachmentPoint.BottomCenter,
            FsModels.TextJustificationPoint.BottomRight => AttachmentPoint.BottomRight,
            FsModels.TextJustificationPoint.MiddleLeft => AttachmentPoint.MiddleLeft,
            FsModels.TextJustificationPoint.MiddleCenter => AttachmentPoint.MiddleCenter,
            FsModels.TextJustificationPoint.MiddleRight => AttachmentPoint.MiddleRight,
            FsModels.TextJustificationPoint.TopLeft => AttachmentPoint.TopLeft,
            FsModels.TextJustificationPoint.TopCenter => AttachmentPoint.TopCenter,
            _ => AttachmentPoint.TopRight
        };
        if (text is DBText sourceText)
        {
            sourceText.Justify = attachment;
            // Changing Justify alone does not reposition a DBText; AdjustAlignment recomputes its
            // geometry for the new alignment.
            sourceText.AdjustAlignment(db);
        }
        else ((MText)text).SetAttachmentMovingLocation(attachment);
        FsModels.TextRectangle after = plane.Bounds(text, db, false);
        var delta = FsDoc.TextStructureRules.Compensation(before, after, options.PositionTolerance);
        text.TransformBy(Matrix3d.Displacement(plane.WorldDisplacement(delta.X, delta.Y)));
        // Moving a DBText shifts its points, so alignment is recomputed again before the second
        // measurement.
        if (text is DBText alignedText) alignedText.AdjustAlignment(db);
        FsModels.TextRectangle compensated = plane.Bounds(text, db, false);
        // The box is measured again after compensation, and any remaining drift beyond tolerance
        // aborts the change.
        var drift = FsDoc.TextStructureRules.Compensation(before, compensated, options.PositionTolerance);
        if (Math.Abs(drift.X) > options.PositionTolerance || Math.Abs(drift.Y) > options.PositionTolerance)
            throw new InvalidOperationException("对齐点补偿后文字框仍漂移，不提交。");
        // For MText, changing the horizontal anchor can also move individual lines within the
        // paragraph, which the fragment comparison detects.
        if (text is MText moved && beforeFragments is not null
            && !TextFragmentWitness.Same(beforeFragments, TextFragmentWitness.Read(moved), options.PositionTolerance))
        {
            if (!options.AllowParagraphAlignmentFix)
                throw new NotSupportedException("水平锚点联动了段落排布；若要保留原字形位置，请明确允许固定原段落对齐。");
            // 纯 MTEXT 结构的一次性备用路径：固定原段落对齐。
            moved.Contents = "\\pxq"
                + (beforeAttachment is AttachmentPoint.TopRight or AttachmentPoint.MiddleRight or AttachmentPoint.BottomRight ? "r"
                : beforeAttachment is AttachmentPoint.TopCenter or AttachmentPoint.MiddleCenter or AttachmentPoint.BottomCenter ? "c" : "l")
                + ";" + beforeContents;
            // The new contents can move the box again, so it is compensated once more and the
            // fragments are checked a final time.
            FsModels.TextRectangle compensatedFallback = plane.Bounds(moved, db, false);
            var fallbackDelta = FsDoc.TextStructureRules.Compensation(before, compensatedFallback, options.PositionTolerance);
            moved.TransformBy(Matrix3d.Displacement(plane.WorldDisplacement(fallbackDelta.X, fallbackDelta.Y)));
            if (!TextFragmentWitness.Same(beforeFragments, TextFragmentWitness.Read(moved), options.PositionTolerance))
                throw new NotSupportedException("固定段落对齐后仍无法保留全部原生字形片段位置；未提交修改。");
        }
    }

    /// <summary>
    /// Builds a closed rectangle in plane coordinates from the bounds grown by the margin, then
    /// transforms the wipeout into world space; the caller owns the result, which is disposed here
    /// only on failure.
    /// </summary>
    internal static Wipeout Mask(
        Database db, Entity source, FsModels.TextMaskOptions options, TextPlane plane,
        FsModels.TextRectangle bounds)
    {
        if (source is DBText sourceText && sourceText.Thickness != 0.0)
            throw new NotSupportedException("不把有实体厚度的文字遮罩投影到单一平面。");
        FsModels.TextRectangle expanded = FsDoc.TextStructureRules.Expand(bounds, options.Margin);
        Wipeout value = new();
        try
        {
            value.SetDatabaseDefaults(db);
            value.LayerId = source.LayerId;
            // Color index 256 is ByLayer, so the mask follows the source's layer color.
            value.ColorIndex = 256;
            Point2dCollection points = new()
            {
                new Point2d(expanded.MinX, expanded.MinY), new Point2d(expanded.MaxX, expanded.MinY),
                new Point2d(expanded.MaxX, expanded.MaxY), new Point2d(expanded.MinX, expanded.MaxY),
                new Point2d(expanded.MinX, expanded.MinY)
            };
            value.SetFrom(points, Vector3d.ZAxis);
            value.TransformBy(plane.ToWorld);
            return value;
        }
        catch
        {
            value.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Canonical text of a clone in which the owner reference is written as "null" and the text
    /// style either as the handle of a style already in the state or as a key built from the style,
    /// so the signature does not depend on where the entity is owned.
    /// </summary>
    internal static string CreationSignature(Entity entity, Transaction tr, TextStructureState state)
    {
        using Entity clone = (Entity)entity.Clone();
        Dictionary<ObjectId, string> references = new();
        if (!clone.OwnerId.IsNull) references[clone.OwnerId] = "null";
        if (clone is DBText || clone is MText)
        {
            ObjectId style = TextEditingCad.Style(clone);
            references[style] = state.Styles.ContainsKey(style)
                ? "existing-style:" + style.Handle.ToString()
                : "native-style:" + TextStructureState.StyleKey(style, tr);
        }
        return Runtime.StoredStateFiler.Canonical(clone, references, true);
    }
}
