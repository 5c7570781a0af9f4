/*
 * Computes the plane geometry behind layout viewports: unit-converted scales, paper-point
 * conversion, placing model boundaries as side-by-side viewports, and edits that move, align or
 * rescale a projection. Public methods validate input first and throw ArgumentException on
 * non-finite, non-positive or degenerate values. Translate, Align and SetScale check the
 * projection they return with ValidateProjection, and Create checks each one it places. Create
 * turns the paper tolerance into a model tolerance, checks each boundary with ValidateBoundary,
 * and measures it in display space through a reference projection. Align sets scale and twist,
 * then calls Translate, so the anchor shift uses the new values.
 */
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Layouts.Viewports.Models;

namespace Alrato.CAD.Kit.Layouts.Viewports.Calculation
{
    /// <summary>视口二维几何计算：边界、比例、旋转和投影锚点。</summary>
    public static class ViewportGeometry
    {
        /// <summary>
        /// ValidateBoundary tests every non-adjacent edge pair, so 1,024 vertices means roughly
        /// half a million segment tests.
        /// </summary>
        public const int MaximumBoundaryVertices = 1_024;
        public const int MaximumRanges = 256;
        private const double FullTurn = System.Math.PI * 2d;

        /// <summary>模型到纸面的均匀比例，参考布局工作单位与目标布局纸空间单位都显式换算。</summary>
        public static double CustomScale(double modelMillimeters, double paperMillimeters, double numerator, double denominator)
        {
            Positive(modelMillimeters, "模型单位"); Positive(paperMillimeters, "纸空间单位"); Positive(numerator, "比例分子"); Positive(denominator, "比例分母");
            // A 1:100 ratio with meter model units (1000) and millimeter paper units (1) gives
            // 0.01 × 1000 = 10.
            double scale = (numerator / denominator) * (modelMillimeters / paperMillimeters);
            // Checked again because a product of valid positives can still overflow to infinity or
            // underflow to zero.
            Positive(scale, "换算后的 CustomScale");
            return scale;
        }

        /// <summary>将参考布局的纸空间坐标整体换算到目标布局单位；此操作不改变任何视图比例或裁剪边界。</summary>
        public static ViewportPoint ConvertPaperPoint(ViewportPoint point, double sourceMillimetersPerUnit, double targetMillimetersPerUnit)
        {
            Points(point);
            Positive(sourceMillimetersPerUnit, "参考布局纸面单位"); Positive(targetMillimetersPerUnit, "目标布局纸面单位");
            // Inch paper (25.4) to millimeter paper (1) gives factor 25.4, so (2, 3) becomes
            // (50.8, 76.2); Z is always reset to 0.
            double factor = sourceMillimetersPerUnit / targetMillimetersPerUnit;
            Positive(factor, "纸面单位换算倍率");
            ViewportPoint converted = new(point.X * factor, point.Y * factor, 0d);
            Points(converted);
            return converted;
        }

        /// <summary>批量等比例排布同一模型工作平面内的精确边界并建立对应投影。</summary>
        public static IReadOnlyList<ViewportPlacement> Create(IReadOnlyList<ViewportRange> ranges, ViewportCreateOptions options)
        {
            if (ranges is null) throw new System.ArgumentNullException(nameof(ranges));
            if (options is null) throw new System.ArgumentNullException(nameof(options));
            if (ranges.Count == 0 || ranges.Count > MaximumRanges) throw new System.ArgumentException("范围数量必须在 1～256 之间。");
            Positive(options.PaperTolerance, "纸面误差预算");
            if (!(Finite(options.DirectionAngle) && options.LowerLeft.IsFinite && Finite(options.Gap) && options.Gap >= 0)) throw new System.ArgumentException("方向、放置点和间距必须有效，间距不能为负。");
            // 工作文档可同时拥有不同单位尺寸的布局；投影比例随纸空间单位一起换算，裁剪仍在一个图形坐标系内完成。
            double scale = CustomScale(options.ModelMillimetersPerUnit, options.PaperMillimetersPerUnit, options.ScaleNumerator, options.ScaleDenominator);
            // The tolerance in model units: 0.1 paper units at scale 0.01 allows 10 model units.
            double modelTolerance = options.PaperTolerance / scale;
            double anchorAngle = NormalizeAngle(-options.DirectionAngle);
            // Reference projection with default centers and unit paper size; it only maps
            // boundaries into display space and box centers back to world space.
            ViewportProjection reference = new(default, default, default, 1d, 1d, scale, anchorAngle);
            double x = options.LowerLeft.X;
            var result = new List<ViewportPlacement>();
            foreach (ViewportRange range in ranges)
            {
                ValidateBoundary(range.Points, modelTolerance);
                // 布局区间不一定经过模型原点；先在模型显示坐标读取真实ortho边界，
                // 再把固定纸面矩形映射回对应的模型中心。不能直接用 min/max 作为中心。
                ViewportPoint[] display = range.Points.Select(reference.WorldToDisplay).ToArray();
                double minX = display.Min(p => p.X), maxX = display.Max(p => p.X), minY = display.Min(p => p.Y), maxY = display.Max(p => p.Y);
                // Display extent times scale is the paper size: 5000 × 3000 at scale 0.01 gives a
                // 50 × 30 viewport.
                double paperWidth = (maxX - minX) * scale, paperHeight = (maxY - minY) * scale;
                Positive(paperWidth, "纸面宽度"); Positive(paperHeight, "纸面高度");
                if (paperWidth <= options.PaperTolerance || paperHeight <= options.PaperTolerance) throw new System.ArgumentException("范围在所选比例下小于纸面误差预算。");
                ViewportProjection before = reference;
                // Z comes from the first vertex, which ValidateBoundary has tied to every other
                // vertex within tolerance.
                ViewportPoint center = before.DisplayToWorld(new((minX + maxX) / 2d, (minY + maxY) / 2d, range.Points[0].Z));
                // With x = 0 and a 50 × 30 viewport, the paper center is (25, LowerLeft.Y + 15).
                ViewportProjection projection = new(
                    center,
                    default,
                    new(x + paperWidth / 2d, options.LowerLeft.Y + paperHeight / 2d, 0d),
                    paperWidth,
                    paperHeight,
                    scale,
                    anchorAngle);
                ValidateProjection(projection);
                result.Add(new(range.Name, projection, range.Clip ? range.Points.Select(projection.ModelToPaper) : System.Array.Empty<ViewportPoint>()));
                // Continuing the example with Gap 10, the next viewport starts at x = 60.
                x += paperWidth + options.Gap;
                if (!Finite(x)) throw new System.ArgumentException("批量排布坐标超出有限数值范围。");
            }
            return result.AsReadOnly();
        }

        /// <summary>在 2D 模型工作平面保距平移；模型/纸面锚点经过显式校验。</summary>
        public static ViewportProjection Translate(ViewportProjection original, ViewportPoint modelPoint, ViewportPoint paperPoint)
        {
            ValidateProjection(original); Points(modelPoint, paperPoint);
            ViewportPoint before = original.ModelToPaper(modelPoint);
            // Shifts ViewCenter by the paper offset from modelPoint's current position to
            // paperPoint, divided by CustomScale: point at (10, 10), target (12, 10), scale 0.5
            // lowers ViewCenter.X by 4. Z is set to 0.
            return Checked(original with { ViewCenter = new(original.ViewCenter.X - ((paperPoint.X - before.X) / original.CustomScale), original.ViewCenter.Y - ((paperPoint.Y - before.Y) / original.CustomScale), 0d) });
        }

        /// <summary>按两点模型对应的两点纸面重设 CustomScale 和旋转，不改变目标边界。</summary>
        public static ViewportProjection Align(ViewportProjection original, ViewportPoint model1, ViewportPoint model2, ViewportPoint paper1, ViewportPoint paper2, double paperTolerance)
        {
            ValidateProjection(original); Points(model1, model2, paper1, paper2); Positive(paperTolerance, "纸面误差预算");
            double dx = model2.X - model1.X, dy = model2.Y - model1.Y, px = paper2.X - paper1.X, py = paper2.Y - paper1.Y;
            double ml = System.Math.Sqrt((dx * dx) + (dy * dy)), pl = System.Math.Sqrt((px * px) + (py * py));
            // The minimum model separation uses the original scale, since the new one is not yet
            // known; coincident points fail here with length zero.
            if (!Finite(ml) || !Finite(pl) || ml <= paperTolerance / original.CustomScale || pl <= paperTolerance) throw new System.ArgumentException("点对重合、过近或超出有限数值范围。");
            if (System.Math.Abs(model1.Z - model2.Z) > paperTolerance / original.CustomScale) throw new System.ArgumentException("两模型点必须位于同一二维工作平面。");
            // Model (0,0)–(100,0) against paper (0,0)–(0,1) gives scale 0.01 and twist π/2.
            ViewportProjection candidate = Checked(original with { CustomScale = pl / ml, Twist = NormalizeAngle(System.Math.Atan2(py, px) - System.Math.Atan2(dy, dx)) });
            // Translate runs on the candidate, so the anchor offset is measured under the new
            // scale and twist.
            return Translate(candidate, model1, paper1);
        }

        /// <summary>只改变 CustomScale，保持视图中心和旋转。</summary>
        public static ViewportProjection SetScale(ViewportProjection original, double scale) { ValidateProjection(original); Positive(scale, "CustomScale"); return Checked(original with { CustomScale = scale }); }

        /// <summary>验证同一模型工作平面内无重复点、零长边、自交或非退化面积的有界闭环。</summary>
        public static void ValidateBoundary(IReadOnlyList<ViewportPoint> points, double tolerance)
        {
            Positive(tolerance, "模型长度误差预算");
            // The ring is open: the closing edge runs from the last vertex to the first, so
            // repeating the first point fails the zero-length edge check.
            if (points is null || points.Count < 3 || points.Count > MaximumBoundaryVertices) throw new System.ArgumentException("边界须包含 3～1024 个顶点，末点不重复首点。");
            ViewportPoint origin = points[0];
            if (points.Any(p => !p.IsFinite || System.Math.Abs(p.Z - origin.Z) > tolerance)) throw new System.ArgumentException("边界须为同标高二维有限坐标。");
            double area2 = 0d;
            for (int i = 0; i < points.Count; i++)
            {
                ViewportPoint a = points[i], b = points[(i + 1) % points.Count];
                if (Distance(a, b) <= tolerance) throw new System.ArgumentException("边界存在零长边或重复相邻点。");
                // Shoelace sum relative to the first vertex; area2 is twice the signed area, e.g.
                // 2 for a unit square.
                area2 += Cross(a.X - origin.X, a.Y - origin.Y, b.X - origin.X, b.Y - origin.Y);
                for (int j = i + 1; j < points.Count; j++)
                {
                    // Skips pairs sharing a vertex: the next edge, and the first edge with the
                    // closing edge. A triangle therefore runs no crossing tests.
                    if (j == i + 1 || (i == 0 && j == points.Count - 1)) continue;
                    if (Intersects(a, b, points[j], points[(j + 1) % points.Count], tolerance)) throw new System.ArgumentException("边界存在交叉、重合或非相邻接触。");
                }
            }
            // Compares against tolerance squared, catching collinear rings that passed the edge
            // tests.
            if (!Finite(area2) || System.Math.Abs(area2) <= tolerance * tolerance) throw new System.ArgumentException("边界面积退化或超出有限数值范围。");
        }

        /// <summary>验证比例、目标点、旋转和投影视图高度均为有限有效值。</summary>
        public static void ValidateProjection(ViewportProjection projection)
        {
            if (projection is null) throw new System.ArgumentNullException(nameof(projection));
            if (!projection.Target.IsFinite || !projection.ViewCenter.IsFinite || !projection.PaperCenter.IsFinite || !Finite(projection.Twist)) throw new System.ArgumentException("视口坐标或角度不是有限数。");
            // The view height is checked on its own because dividing valid operands can still
            // overflow or underflow.
            Positive(projection.PaperWidth, "视口宽度"); Positive(projection.PaperHeight, "视口高度"); Positive(projection.CustomScale, "CustomScale"); Positive(projection.PaperHeight / projection.CustomScale, "视图高度");
        }

        /// <summary>
        /// Maps any finite angle into [-π, π): 3π/2 becomes -π/2. The inner sum stays positive
        /// because the first remainder lies within one turn of zero.
        /// </summary>
        public static double NormalizeAngle(double angle) => ((angle % FullTurn) + FullTurn + System.Math.PI) % FullTurn - System.Math.PI;
        private static ViewportProjection Checked(ViewportProjection value) { ValidateProjection(value); return value; }
        private static void Points(params ViewportPoint[] points) { if (points.Any(p => !p.IsFinite)) throw new System.ArgumentException("坐标不是有限数。"); }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static void Positive(double value, string name) { if (!Finite(value) || value <= 0) throw new System.ArgumentException(name + "须为正有限数。"); }
        private static double Distance(ViewportPoint a, ViewportPoint b) => System.Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
        private static double Cross(double ax, double ay, double bx, double by) => (ax * by) - (ay * bx);
        private static bool Intersects(ViewportPoint a, ViewportPoint b, ViewportPoint c, ViewportPoint d, double tolerance)
        {
            if (System.Math.Max(a.X, b.X) + tolerance < System.Math.Min(c.X, d.X) || System.Math.Max(c.X, d.X) + tolerance < System.Math.Min(a.X, b.X) || System.Math.Max(a.Y, b.Y) + tolerance < System.Math.Min(c.Y, d.Y) || System.Math.Max(c.Y, d.Y) + tolerance < System.Math.Min(a.Y, b.Y)) return false;
            // Orientation equals segment length times distance from the line, so tolerance times
            // length is the matching orientation limit.
            double abLimit = tolerance * Distance(a, b), cdLimit = tolerance * Distance(c, d);
            double o1 = Orientation(a, b, c), o2 = Orientation(a, b, d), o3 = Orientation(c, d, a), o4 = Orientation(c, d, b);
            // Segments are apart only when both ends of one lie clearly on one side of the other;
            // crossings, touches within tolerance and overlapping collinear segments count as
            // intersecting.
            return ((o1 > abLimit && o2 > abLimit) || (o1 < -abLimit && o2 < -abLimit) || (o3 > cdLimit && o4 > cdLimit) || (o3 < -cdLimit && o4 < -cdLimit)) is false;
        }
        /// <summary>
        /// Twice the signed area of triangle p, q, r; positive when r lies left of p→q.
        /// </summary>
        internal static double Orientation(ViewportPoint p, ViewportPoint q, ViewportPoint r) => Cross(q.X - p.X, q.Y - p.Y, r.X - p.X, r.Y - p.Y);
    }
}
