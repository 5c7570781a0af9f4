/*
 * Checks and computes geometry and ordering rules for text: bounding boxes, a shift that restores
 * a box's centre, justification points, insertion into a key list, and clip vertices. Validate and
 * ValidateTolerance run before any arithmetic on boxes, so non-finite values or degenerate boxes
 * throw early. RectangleBoundary reports a mismatch by returning false rather than throwing.
 */
using Alrato.CAD.Kit.Text.Editing.Models;


namespace Alrato.CAD.Kit.Text.Editing.Calculation;

public static class TextStructureRules
{
    public static void ValidateTolerance(double tolerance)
    {
        if (!Finite(tolerance) || tolerance < 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
    }

    public static TextRectangle Expand(TextRectangle box, double margin)
    {
        Validate(box);
        ValidateTolerance(margin);
        TextRectangle expanded = new(box.MinX - margin, box.MinY - margin, box.MaxX + margin, box.MaxY + margin);
        // Revalidated because adding the margin can push a coordinate near the double range limit
        // to infinity.
        Validate(expanded);
        return expanded;
    }

    public static (double X, double Y) Compensation(TextRectangle before, TextRectangle after, double tolerance)
    {
        Validate(before);
        Validate(after);
        ValidateTolerance(tolerance);
        // Width and height must match within tolerance. The result is before's centre minus
        // after's centre, with each coordinate halved first so the sums cannot overflow. Before
        // (0,0,10,4) and after (2,1,12,5) give (-2,-1).
        if (Math.Abs(before.MaxX - before.MinX - (after.MaxX - after.MinX)) > tolerance ||
            Math.Abs(before.MaxY - before.MinY - (after.MaxY - after.MinY)) > tolerance)
            throw new NotSupportedException("原生重算改变了文字框尺寸，不能只靠定位补偿保持外观。");
        (double x, double y) = ((before.MinX / 2 - after.MinX / 2) + (before.MaxX / 2 - after.MaxX / 2),
            (before.MinY / 2 - after.MinY / 2) + (before.MaxY / 2 - after.MaxY / 2));
        if (!Finite(x) || !Finite(y)) throw new NotSupportedException("定位补偿超出有限坐标范围。");
        return (x, y);
    }

    public static void Validate(TextRectangle box)
    {
        if (box is null) throw new ArgumentNullException(nameof(box));
        // Extents are checked on their own because MaxX - MinX can overflow even when both
        // coordinates are finite. Zero or negative size is rejected.
        if (!Finite(box.MinX) || !Finite(box.MinY) || !Finite(box.MaxX) || !Finite(box.MaxY) ||
            !Finite(box.MaxX - box.MinX) || !Finite(box.MaxY - box.MinY) || box.MaxX <= box.MinX || box.MaxY <= box.MinY)
            throw new ArgumentException("文字框必须是有限且非退化的矩形。", nameof(box));
    }

    public static void ValidatePoint(TextJustificationPoint point, bool multiline)
    {
        if (!Enum.IsDefined(typeof(TextJustificationPoint), point)) throw new ArgumentOutOfRangeException(nameof(point));
        if (multiline && point is TextJustificationPoint.BaselineLeft or TextJustificationPoint.BaselineCenter or TextJustificationPoint.BaselineRight)
            throw new NotSupportedException("MText 没有单行文字的基线对齐点，请选择底/中/顶九宫格。");
    }

    public static IReadOnlyList<string> InsertBelow(IReadOnlyList<string> order, string source, string created)
    {
        if (order is null) throw new ArgumentNullException(nameof(order));
        // Keys compare ordinally and must be unique. The source must appear exactly once and
        // created must not appear.
        if (order.Distinct(StringComparer.Ordinal).Count() != order.Count || order.Count(key => key == source) != 1 || order.Contains(created))
            throw new ArgumentException("来源必须在唯一顺序中，新对象不得已存在。");
        List<string> next = [.. order];
        // The created key takes the source's index: [a, b, c] with source b and created x gives
        // [a, x, b, c].
        next.Insert(next.IndexOf(source), created);
        return next.AsReadOnly();
    }

    public static IReadOnlyList<(double X, double Y)> ClipVertices(IReadOnlyList<(double X, double Y)> vertices, bool rectangle)
    {
        if (vertices is null) throw new ArgumentNullException(nameof(vertices));
        if (vertices.Any(point => !Finite(point.X) || !Finite(point.Y))) throw new NotSupportedException("裁剪顶点包含非有限坐标。");
        if (!rectangle)
        {
            if (vertices.Count is not 4 and not 5)
                throw new NotSupportedException("文字矩形遮罩的多边形必须有四个角点。");
            return Array.AsReadOnly(vertices.ToArray());
        }
        if (vertices.Count != 2) throw new NotSupportedException("矩形裁剪应返回两个像素对角点。");
        var (x0, y0) = vertices[0];
        var (x1, y1) = vertices[1];
        // Two opposite corners expand to four in a fixed order: (1,2) and (5,8) give (1,2), (5,2),
        // (5,8), (1,8).
        double[] corners = [x0, y0, x1, y0, x1, y1, x0, y1];
        return Array.AsReadOnly(Enumerable.Range(0, 4).Select(index => (corners[index * 2], corners[index * 2 + 1])).ToArray());
    }

    public static bool RectangleBoundary(TextRectangle rectangle, IReadOnlyList<(double X, double Y)> vertices, double tolerance)
    {
        Validate(rectangle);
        ValidateTolerance(tolerance);
        if (vertices is null) throw new ArgumentNullException(nameof(vertices));
        List<(double X, double Y)> points = [.. vertices];
        bool same((double X, double Y) a, (double X, double Y) b) => Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
        // A fifth point equal to the first within tolerance is treated as a closing repeat.
        if (points.Count == 5 && same(points[0], points[^1])) points.RemoveAt(points.Count - 1);
        if (points.Count != 4 || points.Any(point => !Finite(point.X) || !Finite(point.Y))) return false;
        (double X, double Y)[] corners = [(rectangle.MinX, rectangle.MinY), (rectangle.MaxX, rectangle.MinY), (rectangle.MaxX, rectangle.MaxY), (rectangle.MinX, rectangle.MaxY)];
        // Each point maps to the first corner within tolerance, and all four corners must be hit
        // once.
        int[] indices = points.Select(point => Array.FindIndex(corners, corner => same(point, corner))).ToArray();
        if (indices.Any(index => index < 0) || indices.Distinct().Count() != 4) return false;
        // Neighbouring points must be adjacent corners (step 1 or 3 modulo 4). Either winding from
        // any start passes, while the order 0, 2, 1, 3 fails.
        return Enumerable.Range(0, 4).All(index => ((indices[(index + 1) % 4] - indices[index] + 4) % 4) is 1 or 3);
    }

    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
