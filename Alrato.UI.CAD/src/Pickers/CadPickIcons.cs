/*
 * Builds three frozen 24 by 24 vector icons, for point, distance and entity picking. Each is built
 * once, when the class is first used, and handed out through a property or through ForMode. All
 * icons share one frozen pen with round caps, so the images can be cached and shared between
 * threads.
 */
using System.Windows;
using System.Windows.Media;

namespace Alrato.UI.CAD.Pickers;

/// <summary>
/// 拾取 Tab 上使用的矢量图标。
/// </summary>
public static class CadPickIcons
{
    /// <summary>
    /// Static initializers run in textual order, so IconPen must stay above the icon properties.
    /// Create uses it; if it were moved below them, the icons would be drawn with a null pen.
    /// </summary>
    private static readonly Pen IconPen = Stroke();

    /// <summary>
    /// 点拾取图标。
    /// </summary>
    public static ImageSource Point { get; } = Create(CadPickMode.Point);

    /// <summary>
    /// 距离拾取图标。
    /// </summary>
    public static ImageSource Distance { get; } = Create(CadPickMode.Distance);

    /// <summary>
    /// 实体拾取图标。
    /// </summary>
    public static ImageSource Entity { get; } = Create(CadPickMode.Entity);

    /// <summary>
    /// 返回指定拾取模式的图标。
    /// </summary>
    /// <param name="mode">拾取模式。</param>
    /// <returns>可缓存的图像。</returns>
    public static ImageSource ForMode(CadPickMode mode) => mode switch
    {
        CadPickMode.Distance => Distance,
        CadPickMode.Entity => Entity,
        _ => Point,
    };

    private static DrawingImage Create(CadPickMode mode)
    {
        DrawingGroup drawing = new();
        using (DrawingContext dc = drawing.Open())
        {
            // A transparent 24 by 24 rectangle sets the drawing's bounds. Without it, the image
            // would shrink to the bounds of its strokes.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 24, 24));
            switch (mode)
            {
                case CadPickMode.Distance:
                    Path(dc, "M21.3 15.3 a2.4 2.4 0 0 1 0 3.4 l-2.6 2.6 a2.4 2.4 0 0 1-3.4 0 L2.7 8.7 a2.41 2.41 0 0 1 0-3.4 l2.6-2.6 a2.41 2.41 0 0 1 3.4 0 Z");
                    Path(dc, "M14.5 12.5 l2-2 M11.5 9.5 l2-2 M8.5 6.5 l2-2 M17.5 15.5 l2-2");
                    break;
                case CadPickMode.Entity:
                    Path(dc, "M12.034 12.681 a.498 .498 0 0 1 .647-.647 l9 3.5 a.5 .5 0 0 1-.033 .943 l-3.444 1.068 a1 1 0 0 0-.66 .66 l-1.067 3.443 a.5 .5 0 0 1-.943 .033 Z");
                    Path(dc, "M5 3 a2 2 0 0 0-2 2 M19 3 a2 2 0 0 1 2 2 M5 21 a2 2 0 0 1-2-2 M9 3 h1 M9 21 h2 M14 3 h1 M3 9 v1 M21 9 v2 M3 14 v1");
                    break;
                // Every mode other than Distance and Entity gets a circle of radius 10 centred at
                // (12,12) plus the path strokes. This matches the fallback in ForMode.
                default:
                    dc.DrawEllipse(null, IconPen, new Point(12, 12), 10, 10);
                    Path(dc, "M22 12 H18 M6 12 H2 M12 6 V2 M12 22 V18");
                    break;
            }
        }
        // The drawing and then the image are frozen, so the shared images cannot change.
        drawing.Freeze();
        DrawingImage image = new(drawing);
        image.Freeze();
        return image;
    }

    private static Pen Stroke()
    {
        // Builds a fixed-colour brush and a pen of width 2 with round caps and joins, both frozen.
        System.Windows.Media.SolidColorBrush brush = new(System.Windows.Media.Color.FromRgb(0x0F, 0x6C, 0xBD));
        brush.Freeze();
        Pen pen = new(brush, 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Parses the path markup on each call and only strokes it with the shared pen, with no fill.
    /// </summary>
    private static void Path(System.Windows.Media.DrawingContext dc, string path) =>
        dc.DrawGeometry(null, IconPen, Geometry.Parse(path));
}
