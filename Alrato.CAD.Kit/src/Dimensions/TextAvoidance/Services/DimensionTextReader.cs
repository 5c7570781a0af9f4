/*
 * Explodes a dimension into temporary objects and turns each rendered MText into a four-corner box
 * in the shared dimension plane, after checking that its corners lie on that plane. Single-line
 * text, an empty or malformed box, or a result with no MText makes Read throw, so a returned
 * snapshot covers all rendered text. The snapshot also records the handle, the projected text
 * position, the projected dimension-line Y and whether the current position must be preserved.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Services;

internal static class DimensionTextReader
{
    private const double RelativePlaneTolerance = 1e-8;
    private const double FloatingPrecisionMargin = 7.105427357601002e-15;

    internal static DimensionTextSnapshot Read(
        Dimension dimension,
        Transaction transaction,
        DimensionPlane plane)
    {
        List<TextBox> boxes = [];
        using DBObjectCollection exploded = new();
        try
        {
            dimension.Explode(exploded);
            foreach (DBObject part in exploded)
            {
                if (part is DBText) throw new NotSupportedException("分解结果包含单行文字，无法保证完整读取全部文字片段。");
                if (part is not MText text) continue;
                if (text.ActualWidth <= 0 || text.ActualHeight <= 0)
                    throw new InvalidOperationException("渲染文字框为空或无有效尺寸。");
                plane.Validate(dimension, text.ActualHeight);
                using Point3dCollection corners = text.GetBoundingPoints();
                if (corners.Count != 4) throw new InvalidOperationException("CAD 返回的文字框不是四个角点。");
                // The tolerance grows with text height and with the distance of the text position
                // from the origin; for example, a height of 2.5 near the origin gives 2.5e-8.
                double tolerance = Math.Max(
                    text.ActualHeight * RelativePlaneTolerance,
                    dimension.TextPosition.GetAsVector().Length * FloatingPrecisionMargin);
                foreach (Point3d corner in corners)
                    plane.CheckPoint(corner, tolerance);
                boxes.Add(new(plane.Project(corners[0]), plane.Project(corners[1]), plane.Project(corners[3]), plane.Project(corners[2])));
            }
        }
        finally
        {
            // The exploded parts are disposed even when reading throws partway through.
            foreach (DBObject part in exploded) part.Dispose();
        }
        if (boxes.Count == 0) throw new InvalidOperationException("未读取到真实 MText 文字框；请先检查标注显示/重生成状态。");
        var layer = (LayerTableRecord)transaction.GetObject(dimension.LayerId, OpenMode.ForRead);
        // The position is marked to be preserved when the text is already off its default place or
        // when its layer is locked.
        return new(dimension.Handle.Value, plane.Project(dimension.TextPosition), plane.Project(DimensionPlane.GetDimensionLinePoint(dimension)).Y, boxes, !dimension.UsingDefaultTextPosition || layer.IsLocked);
    }
}
