/*
 * Draws a small preview tile for a hatch pattern entirely in OnRender. It paints a clipped
 * background, then either a solid fill or every line family as parallel strokes, then a thin
 * border. All five dependency properties are registered with AffectsRender, so changing any of
 * them re-runs OnRender. Line families are centred on the tile, rotated by PatternAngle, scaled by
 * PatternScale and repeated outward until the tile is covered.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Alrato.UI.CAD.Hatch
{
    /// <summary>
    /// 填充图案缩略图控件——程序化绘制，
    /// 渲染线族偏移、虚线段式样与背景色叠加。
    /// </summary>
    public sealed class CadHatchSwatch : FrameworkElement
    {
        public static readonly DependencyProperty PatternItemProperty =
            DependencyProperty.Register(nameof(PatternItem), typeof(CadHatchPatternItem), typeof(CadHatchSwatch),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PatternScaleProperty =
            DependencyProperty.Register(nameof(PatternScale), typeof(double), typeof(CadHatchSwatch),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PatternAngleProperty =
            DependencyProperty.Register(nameof(PatternAngle), typeof(double), typeof(CadHatchSwatch),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty StrokeBrushProperty =
            DependencyProperty.Register(nameof(StrokeBrush), typeof(Brush), typeof(CadHatchSwatch),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillBrushProperty =
            DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(CadHatchSwatch),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Sets a default 56x24 tile, which explicit sizes or styles can override.
        /// </summary>
        public CadHatchSwatch()
        {
            Width = 56;
            Height = 24;
            VerticalAlignment = VerticalAlignment.Center;
        }

        public CadHatchPatternItem PatternItem { get => (CadHatchPatternItem)GetValue(PatternItemProperty); set => SetValue(PatternItemProperty, value); }
        public double PatternScale { get => (double)GetValue(PatternScaleProperty); set => SetValue(PatternScaleProperty, value); }
        public double PatternAngle { get => (double)GetValue(PatternAngleProperty); set => SetValue(PatternAngleProperty, value); }
        public Brush StrokeBrush { get => (Brush)GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
        public Brush FillBrush { get => (Brush)GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Before layout has run, ActualWidth is 0, so the explicit or default size is used
            // instead. A zero or negative size draws nothing.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            if (width <= 0 || height <= 0) return;

            var bounds = new Rect(0, 0, width, height);
            
            // 绘制边框
            var borderPen = new Pen(new SolidColorBrush(Color.FromArgb(50, 110, 120, 135)), 1);
            borderPen.Freeze();

            // 裁剪到边界
            dc.PushClip(new RectangleGeometry(bounds, 2, 2));

            // 绘制背景色
            var pendingFill = FillBrush ?? new SolidColorBrush(Color.FromRgb(250, 251, 253));
            dc.DrawRectangle(pendingFill, null, bounds);

            var pattern = PatternItem;
            if (pattern == null || pattern.IsSolid)
            {
                // A solid pattern uses FillBrush or a dark default, so without a FillBrush it
                // turns dark rather than keeping the light background. A null pattern just
                // repaints the background.
                var fillBrush = pattern != null 
                    ? (FillBrush ?? new SolidColorBrush(Color.FromRgb(30, 40, 60)))
                    : pendingFill;
                dc.DrawRectangle(fillBrush, null, bounds);
                // Pops the clip before the border so the outline is not cut off. Each exit path
                // must pop exactly once to match PushClip.
                dc.Pop();
                dc.DrawRoundedRectangle(null, borderPen, bounds, 2, 2);
                return;
            }

            var brush = StrokeBrush ?? new SolidColorBrush(Color.FromRgb(40, 45, 55));
            // Floors the scale at 0.1 so that zero or negative values still draw. The extent is
            // the tile diagonal, which crosses the tile at any angle.
            double scale = Math.Max(0.1, PatternScale);
            double angle = PatternAngle;
            double extent = Math.Sqrt(width * width + height * height);
            var origin = new Point(width / 2d, height / 2d);

            foreach (var lineDef in pattern.Lines)
            {
                // Adds each family's own angle to the control-wide PatternAngle. (nx, ny) is the
                // unit normal along which copies are offset, and (alongX, alongY) is the stroke
                // direction.
                double a = (lineDef.AngleDegrees + angle) * Math.PI / 180d;
                double cos = Math.Cos(a), sin = Math.Sin(a);
                double nx = -sin, ny = cos;
                double alongX = cos, alongY = sin;
                // Only |DY| sets the spacing; X0, Y0 and DX are not used in the preview. Spacing
                // under 1 px becomes 3.5, so ANSI31 at scale 0.1 gives 0.3175 and draws at 3.5
                // instead.
                double spacing = Math.Abs(lineDef.DeltaY) * scale;
                if (spacing < 1.0) spacing = 3.5;

                DashStyle dashStyle = null;
                if (lineDef.DashSegments.Count > 0)
                {
                    var dashes = new DoubleCollection();
                    foreach (double segment in lineDef.DashSegments)
                    {
                        // DashStyle lengths are multiples of pen thickness, which is 1 here. Signs
                        // are dropped, and WPF alternates dash and gap by position. Zero-length
                        // dots become 0.5, so [0, -3.175] gives dash 0.5 and gap 3.175.
                        double absSeg = Math.Max(0.5, Math.Abs(segment) * scale);
                        dashes.Add(absSeg / 1.0);
                    }
                    dashStyle = new DashStyle(dashes, 0);
                }

                var pen = new Pen(brush, 1)
                {
                    DashStyle = dashStyle ?? DashStyles.Solid
                };
                pen.Freeze();

                // Computes copies per side to reach half the diagonal, plus one. For a 56x24 tile
                // the diagonal is about 60.9, so with 3.175 spacing, steps = ceil(9.59)+1 = 11 and
                // 23 strokes are drawn.
                int steps = (int)Math.Ceiling(extent / 2d / spacing) + 1;
                for (int i = -steps; i <= steps; i++)
                {
                    double offset = i * spacing;
                    var p = new Point(
                        origin.X + nx * offset,
                        origin.Y + ny * offset);
                    // Each stroke extends one full diagonal both ways from its foot point, so it
                    // always spans the clipped tile.
                    var a0 = new Point(p.X - alongX * extent, p.Y - alongY * extent);
                    var a1 = new Point(p.X + alongX * extent, p.Y + alongY * extent);
                    dc.DrawLine(pen, a0, a1);
                }
            }
            dc.Pop();
            dc.DrawRoundedRectangle(null, borderPen, bounds, 2, 2);
        }
    }
}
