/*
 * Draws a fixed 56×24 preview of an arrowhead item and repaints whenever Item changes. OnRender
 * uses the item's PreviewIcon when it has one, scaled evenly and centred in the control. Without
 * an icon, it scales a 56×24 design grid to the actual size and draws a vector sketch. The sketch
 * is chosen by the value's Kind and, for standard arrowheads, by its Name. The stroke colour comes
 * from a resource reference, so the sketch follows theme changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alrato.UI.CAD.Arrows;

/// <summary>
/// 固定绘制的箭头预览。它是 Control，不参与 Tab 导航，也不获取焦点。
/// </summary>
public sealed class CadArrowheadSwatch : Control
{
    /// <summary>
    /// AffectsRender makes any new Item invalidate rendering, so OnRender runs again without a
    /// manual InvalidateVisual call.
    /// </summary>
    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.Register(nameof(Item), typeof(CadArrowheadItem), typeof(CadArrowheadSwatch),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public CadArrowheadSwatch()
    {
        // A resource reference, not a fixed brush, keeps the colour in step with the resource;
        // OnRender uses black when Foreground is null.
        SetResourceReference(ForegroundProperty, "Alrato.UI.TextDark");
        IsTabStop = false; Focusable = false;
    }

    public CadArrowheadItem? Item
    {
        get => (CadArrowheadItem?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    /// <summary>
    /// The control asks for 56×24 whatever the constraint is. This matches the design grid below,
    /// so at its desired size the vector scale is exactly 1.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) => new(56, 24);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A zero size would make the scale factors below zero, and with no item there is nothing
        // to draw.
        if (Item == null || ActualWidth <= 0 || ActualHeight <= 0) return;

        // 有预览图则按等比居中绘制；无图时退回下方符号近似。
        var img = Item.PreviewIcon;
        if (img != null && img.Width > 0 && img.Height > 0)
        {
            // Uniform fit: a 112×24 icon in a 56×24 control gives s = min(0.5, 1) = 0.5, so it is
            // drawn 56×12 at y = 6.
            var s = Math.Min(ActualWidth / img.Width, ActualHeight / img.Height);
            var w = img.Width * s;
            var h = img.Height * s;
            dc.DrawImage(img, new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h));
            return;
        }

        // Every coordinate below is in the 56×24 design space, with the shaft on y = 12 and the
        // tip at x = 12; the Pop at the end undoes this push.
        dc.PushTransform(new ScaleTransform(ActualWidth / 56d, ActualHeight / 24d));
        var brush = Foreground ?? Brushes.Black;
        var pen = new Pen(brush, 1.2);
        var value = Item.Value;
        if (value.Kind == CadArrowheadKind.Standard)
        {
            switch (value.Name)
            {
                case "": Triangle(4.5, true); break;
                case "_CLOSED": Triangle(4.5, false, true); break;
                case "_CLOSEDBLANK": Triangle(4.5, false); break;
                case "_DATUMFILLED": Triangle(8, true); break;
                case "_DATUMBLANK": Triangle(8, false); break;
                case "_OPEN": case "_OPEN30": case "_OPEN90":
                {
                    // For _OPEN90, wings of half 9 over reach 9 give 45° each side, 90° in all.
                    // For _OPEN30, 4.5 over 17 gives about 15° each side. Plain _OPEN uses 6 over
                    // 17.
                    var half = value.Name == "_OPEN90" ? 9d : value.Name == "_OPEN30" ? 4.5d : 6d;
                    var dx = value.Name == "_OPEN90" ? 9 : 17;
                    Line(12, 12, 52, 12); Line(12, 12, 12 + dx, 12 - half); Line(12, 12, 12 + dx, 12 + half);
                    break;
                }
                case "_NONE": Line(12, 12, 52, 12); break;
                case "_OBLIQUE": case "_ARCHTICK":
                    Line(4, 12, 52, 12);
                    // Both names draw the same diagonal, but _ARCHTICK uses a 3-unit pen against
                    // 1.2 for _OBLIQUE.
                    dc.DrawLine(new Pen(brush, value.Name == "_ARCHTICK" ? 3d : 1.2), new Point(16, 19), new Point(28, 5));
                    break;
                case "_BOXFILLED": case "_BOXBLANK":
                    Line(28, 12, 52, 12);
                    // The box spans x 16–28, so the shaft starts at its right edge; only
                    // _BOXFILLED fills it.
                    dc.DrawRectangle(value.Name == "_BOXFILLED" ? brush : null, pen, new Rect(16, 6, 12, 12));
                    break;
                case "_INTEGRAL":
                    Line(4, 12, 52, 12);
                    var g = new StreamGeometry();
                    using (var c = g.Open())
                    {
                        c.BeginFigure(new Point(15, 20), false, false);
                        c.BezierTo(new Point(31, 22), new Point(13, 2), new Point(31, 4), true, false);
                    }
                    dc.DrawGeometry(null, pen, g);
                    break;
                default:
                    // Dot and origin names land here, and so does any standard name not matched
                    // above. Radius is 2 for the small variants and 5 otherwise, and only _DOT and
                    // _DOTSMALL are filled. The shaft starts at the circle's right edge, for
                    // example x = 27 for radius 5.
                    var radius = value.Name is "_DOTSMALL" or "_SMALL" ? 2 : 5;
                    var filled = value.Name is "_DOT" or "_DOTSMALL";
                    Line(22 + radius, 12, 52, 12);
                    dc.DrawEllipse(filled ? brush : null, pen, new Point(22, 12), radius, radius);
                    if (value.Name is "_ORIGIN" or "_ORIGIN2")
                    {
                        // Origin marks run the shaft into the centre through the circle; _ORIGIN2
                        // adds an outer ring of radius 7.5.
                        Line(22, 12, 52, 12);
                        if (value.Name == "_ORIGIN2") dc.DrawEllipse(null, pen, new Point(22, 12), 7.5, 7.5);
                    }
                    break;
            }
        }
        else if (value.Kind == CadArrowheadKind.UseExisting)
        {
            // UseExisting has no shape of its own, so it is shown as three dots.
            foreach (var x in new[] { 17, 28, 39 })
                dc.DrawEllipse(brush, null, new Point(x, 12), 1.6, 1.6);
        }
        else
        {
            // Custom blocks and unknown values share a framed glyph; a cross over it marks an item
            // that is not available.
            dc.DrawRectangle(null, pen, new Rect(17, 4, 22, 16));
            Line(17, 20, 28, 10);
            Line(28, 10, 39, 20);
            if (!Item.IsAvailable) { Line(17, 4, 39, 20); Line(39, 4, 17, 20); }
        }
        dc.Pop();

        void Line(double x1, double y1, double x2, double y2) => dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
        // The tip sits at (12,12) and the base at x = 29, with the given half height. The shaft
        // starts at the base, or at the tip when stemThrough is set, which _CLOSED uses to show
        // the line through an open triangle.
        void Triangle(double halfHeight, bool filled, bool stemThrough = false)
        {
            Line(stemThrough ? 12 : 29, 12, 52, 12);
            var geometry = new StreamGeometry();
            using (var c = geometry.Open())
            {
                // The figure is closed, so the third side runs back to the tip, and it is filled
                // only when requested.
                c.BeginFigure(new Point(12, 12), filled, true);
                c.LineTo(new Point(29, 12 - halfHeight), true, false);
                c.LineTo(new Point(29, 12 + halfHeight), true, false);
            }
            dc.DrawGeometry(filled ? brush : null, pen, geometry);
        }
    }
}
