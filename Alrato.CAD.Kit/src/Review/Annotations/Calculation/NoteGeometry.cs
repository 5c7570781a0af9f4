/*
 * Checks annotation drafts for finite, planar and complete data, and supplies the planar maths
 * used to build them: signed area, duplicate removal, nearest boundary point and cloud sampling.
 * Validate throws ArgumentException on the first problem it finds and calls ValidateOptions for
 * the style settings. Cloud cleans and area-checks its outline, then splits each edge into pieces
 * no longer than one fixed chord, and returns a bulge whose sign follows the outline's winding.
 */
using Alrato.CAD.Kit.Review.Annotations.Models;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static class NoteGeometry
{
    public const double Epsilon = 1e-8; public const int MaxVertices = 20_000;
    public static void Validate(NoteDraft draft)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft)); var o = draft.Options; if (!Enum.IsDefined(draft.Kind.GetType(), draft.Kind) || o is null) throw new ArgumentException("批注类型或设置无效。");
        // Rejects null characters and the "%<" sequence so the text stays plain.
        ValidateOptions(o); if (draft.Text is null || draft.Text.IndexOf('\0') >= 0 || draft.Text.IndexOf("%<", StringComparison.Ordinal) >= 0) throw new ArgumentException("批注为普通文字，不能嵌入字段或空字符。");
        if (draft.Kind is NoteKind.Text && string.IsNullOrWhiteSpace(draft.Text)) throw new ArgumentException("文字批注内容不能为空。");
        if (draft.Boundary is not { Length: > 0 } || draft.Boundary.Length > MaxVertices) throw new ArgumentException("批注缺少有效位置，或采样点过多。");
        if (draft.Boundary.Any(p => !Valid(p)) || !Valid(draft.TextPosition)) throw new ArgumentException("批注坐标无效。");
        // All points must share the first boundary point's Z within Epsilon; stroke contours are
        // checked against the same Z below.
        if (draft.Boundary.Any(p => Math.Abs(p.Z - draft.Boundary[0].Z) > Epsilon)) throw new ArgumentException("批注范围必须在同一二维工作平面。");
        if (Math.Abs(draft.TextPosition.Z - draft.Boundary[0].Z) > Epsilon) throw new ArgumentException("批注文字与范围必须在同一二维工作平面。");
        // Outlined kinds need a non-degenerate polygon: at least three points with nonzero signed
        // area, so collinear input fails.
        if (draft.Kind is NoteKind.Rectangle or NoteKind.Polygon or NoteKind.Cloud && (draft.Boundary.Length < 3 || Math.Abs(SignedArea(draft.Boundary)) <= 1e-16)) throw new ArgumentException("范围至少需要三个不共线点；请重新绘制。");
        if (draft.Attachments is null || draft.InkData is null || draft.Strokes is null) throw new ArgumentException("批注数据不完整。");
        foreach (var a in draft.Attachments) if (string.IsNullOrWhiteSpace(a.Name) || a.Bytes is null || a.Bytes.Length == 0 || a.MediaType is not ("image/png" or "image/jpeg" or "image/bmp")) throw new ArgumentException("图片附件为空或格式不支持。");
        if (draft.Kind is NoteKind.Image && draft.Attachments.Length == 0) throw new ArgumentException("请至少添加一张图片。");
        if (draft.Kind is NoteKind.Ink && (draft.InkData.Length == 0 || draft.Strokes.Length == 0)) throw new ArgumentException("没有可保存的笔迹。");
        // Rgb must fit in 24 bits, opacity must be nonzero, and every contour needs 3 to
        // MaxVertices points on the boundary's plane.
        foreach (var s in draft.Strokes) {if(s.Rgb<0||s.Rgb>0xffffff||s.Opacity==0||s.Contours.Length==0)throw new ArgumentException("笔迹颜色、透明度或轮廓无效。"); foreach (var c in s.Contours) if(c.Length is < 3 or > MaxVertices || c.Any(p=>!Valid(p)||Math.Abs(p.Z-draft.Boundary[0].Z)>Epsilon))throw new ArgumentException("笔迹轮廓无效或不在同一二维工作平面。");}
    }
    public static void ValidateOptions(NoteOptions options)
    {
        if (options is null || string.IsNullOrWhiteSpace(options.Layer) || string.IsNullOrWhiteSpace(options.TextStyle)) throw new ArgumentException("请选择图层与文字样式。");
        if (!(Positive(options.Height) && Positive(options.SymbolSize) && Positive(options.ArcLength) && Finite(options.Rotation))) throw new ArgumentException("字高、符号尺寸和云弧长必须为有限正数。");
        if (options.Color is < 1 or > 255) throw new ArgumentException("批注颜色应为 1—255 的 ACI 色号。");
    }
    /// <summary>
    /// Bulge of a 90° arc under the polyline bulge convention, which is the tangent of a quarter of
    /// the included angle.
    /// </summary>
    public static readonly double CloudBulge = Math.Tan(Math.PI / 8);
    public static (NotePoint[] Points, double Bulge) Cloud(IReadOnlyList<NotePoint> input, double arcLength)
    {
        if (!Positive(arcLength) || input is null || input.Count < 3) throw new ArgumentException("云线输入不足。");
        var points = Clean(input); if (points.Length < 3 || Math.Abs(SignedArea(points)) <= 1e-16) throw new ArgumentException("云线范围退化。");
        // For a 90° arc of length L, the radius is L/(π/2) and the chord is 2r·sin(π/4); with L =
        // 10 the chord is about 9.003.
        const double alpha = Math.PI / 4; double chord = 2 * Math.Sin(alpha) * arcLength / (Math.PI / 2);
        List<NotePoint> samples = [];
        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i]; var b = points[(i + 1) % points.Length];
            // Example: a 20-unit edge with that chord gives 3 segments, sampled at t = 0, 1/3 and
            // 2/3, and the end point is the next edge's start. The check caps the running total at
            // MaxVertices.
            var segments = Math.Ceiling(a.Distance(b) / chord); if (!Finite(segments) || segments > MaxVertices - samples.Count) throw new ArgumentException("云弧长过小，采样点过多；请增大云弧长。");
            int count = Math.Max(1, (int)segments);
            for (int j = 0; j < count; j++) samples.Add(Lerp(a, b, (double)j / count));
        }
        // Positive area means counterclockwise winding, which selects the positive bulge.
        return (samples.ToArray(), SignedArea(points) > 0 ? CloudBulge : -CloudBulge);
    }
    public static NotePoint[] Clean(IReadOnlyList<NotePoint> points)
    {
        // Drops points within Epsilon of the last kept one, then drops a final point that closes
        // onto the first, leaving an open outline.
        List<NotePoint> result = []; foreach (var p in points) if (result.Count == 0 || result[^1].Distance(p) > Epsilon) result.Add(p);
        if (result.Count > 1 && result[0].Distance(result[^1]) <= Epsilon) result.RemoveAt(result.Count - 1); return [.. result];
    }
    public static double SignedArea(IReadOnlyList<NotePoint> p)
    {
        // Sums cross products fanned from the first point, using X and Y only, so the result is
        // positive for counterclockwise order. Unit square (0,0),(1,0),(1,1),(0,1): the terms are
        // 1 and 1, giving an area of 1.
        double area = 0; if (p.Count < 3) return 0; var o = p[0];
        for (int i = 1; i < p.Count - 1; i++) area += (p[i].X - o.X) * (p[i + 1].Y - o.Y) - (p[i + 1].X - o.X) * (p[i].Y - o.Y);
        return area / 2;
    }
    public static NotePoint Closest(IReadOnlyList<NotePoint> p, NotePoint target)
    {
        var best = p[0]; var bestD = double.MaxValue;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count]; double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
            // Projects the target onto the edge and clamps it to the segment; a zero-length edge
            // uses its start point. The closing edge from the last point back to the first is
            // included.
            double t = len <= 1e-16 ? 0 : Math.Max(0, Math.Min(1, ((target.X - a.X) * dx + (target.Y - a.Y) * dy) / len));
            var q = Lerp(a, b, t); var d = q.Distance(target); if (d < bestD) (best, bestD) = (q, d);
        }
        return best;
    }
    /// <summary>
    /// Positive also requires a value above Epsilon, so 1e-9 fails.
    /// </summary>
    public static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n); private static bool Positive(double n) => Finite(n) && n > Epsilon;
    private static bool Valid(NotePoint p) => Finite(p.X) && Finite(p.Y) && Finite(p.Z);
    private static NotePoint Lerp(NotePoint a, NotePoint b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
}
