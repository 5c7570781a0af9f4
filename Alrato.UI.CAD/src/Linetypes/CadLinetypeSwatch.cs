/*
 * Draws a small linetype preview: a faint rounded background with one horizontal line across it,
 * inset 4 px at each end. ByLayer and ByBlock get a thin muted solid line, and other names are
 * drawn solid or dashed from the signed segment list, scaled so that about three repeats of the
 * pattern fit. Stroke colours come from theme resources, and every property that changes the
 * picture is marked AffectsRender so that the swatch redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Alrato.UI.CAD.Linetypes;

/// <summary>
/// AutoCAD 线型预览色块
/// 描边颜色取自 WPF 主题资源，背景以 DrawRoundedRectangle 绘制。
/// </summary>
public sealed class CadLinetypeSwatch : FrameworkElement
{
    // 私有资源依赖属性，仅用于组件内部的主题联动
    private static readonly DependencyProperty StrokeBrushProperty =
        DependencyProperty.Register("StrokeBrush", typeof(Brush), typeof(CadLinetypeSwatch),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(40, 45, 55)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    // 私有资源依赖属性，仅用于组件内部的主题联动
    private static readonly DependencyProperty MutedStrokeBrushProperty =
        DependencyProperty.Register("MutedStrokeBrush", typeof(Brush), typeof(CadLinetypeSwatch),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(120, 125, 135)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PatternSegmentsProperty =
        DependencyProperty.Register(nameof(PatternSegments), typeof(IReadOnlyList<double>), typeof(CadLinetypeSwatch),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnPatternSegmentsChanged));

    public static readonly DependencyProperty IsContinuousProperty =
        DependencyProperty.Register(nameof(IsContinuous), typeof(bool), typeof(CadLinetypeSwatch),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// 用于辅助判定 ByLayer/ByBlock 或 Continuous 的线型名称
    /// </summary>
    public static readonly DependencyProperty LinetypeNameProperty =
        DependencyProperty.Register(nameof(LinetypeName), typeof(string), typeof(CadLinetypeSwatch),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Turns dashed mode on when any segment is negative, using SetCurrentValue so a binding on
    /// IsContinuous stays attached. A list of only positive values leaves IsContinuous unchanged.
    /// </summary>
    private static void OnPatternSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadLinetypeSwatch swatch && e.NewValue is IReadOnlyList<double> segments)
        {
            // 只有负值（空白）存在时切换为虚线模式
            if (segments.Count > 0 && segments.Any(s => s < 0))
            {
                swatch.SetCurrentValue(IsContinuousProperty, false);
            }
        }
    }

    public CadLinetypeSwatch()
    {
        // OnRender falls back to this fixed 56 x 14 size while ActualWidth and ActualHeight are
        // still zero.
        Width = 56;
        Height = 14;
        VerticalAlignment = VerticalAlignment.Center;

        // 绑定主题资源令牌
        SetResourceReference(StrokeBrushProperty, "Alrato.UI.TextDark");
        SetResourceReference(MutedStrokeBrushProperty, "Alrato.UI.TextMuted");
    }

    public IReadOnlyList<double> PatternSegments
    {
        get => (IReadOnlyList<double>)GetValue(PatternSegmentsProperty);
        set => SetValue(PatternSegmentsProperty, value);
    }

    public bool IsContinuous
    {
        get => (bool)GetValue(IsContinuousProperty);
        set => SetValue(IsContinuousProperty, value);
    }

    public string LinetypeName
    {
        get => (string)GetValue(LinetypeNameProperty);
        set => SetValue(LinetypeNameProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        double centerY = h / 2.0;

        // 1. 绘制半透明圆角背景
        var bounds = new Rect(0, 0, w, h);
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)),
            new Pen(new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)), 1.0),
            bounds,
            2.0, 2.0);

        // 2. ByLayer / ByBlock：弱化色实线
        string name = LinetypeName ?? string.Empty;
        var brush = (Brush)GetValue(StrokeBrushProperty);
        if (name.Equals(CadLinetypeItem.ByLayerName, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(CadLinetypeItem.ByBlockName, StringComparison.OrdinalIgnoreCase))
        {
            // This check runs before the pattern check, so ByLayer and ByBlock always get the
            // muted line, whatever their segments or IsContinuous say.
            var mutedPen = new Pen((Brush)GetValue(MutedStrokeBrushProperty), 1.25);

            dc.DrawLine(mutedPen,
                new Point(4, centerY),
                new Point(w - 4, centerY));
            return;
        }

        // 3. 降级检测：实线 or 无采样序列
        bool isSolid = IsContinuous || PatternSegments == null || PatternSegments.Count == 0;
        // A null or empty segment list is drawn solid even when IsContinuous is false.
        if (isSolid)
        {
            var solidPen = new Pen(brush, 1.5);
            dc.DrawLine(solidPen,
                new Point(4, centerY),
                new Point(w - 4, centerY));
            return;
        }

        // 4. 真实的虚线/点状绘制
        var dashCollection = new DoubleCollection();
        double totalCadLength = 0;
        foreach (var seg in PatternSegments)
        {
            totalCadLength += Math.Abs(seg);
        }

        // When all lengths are zero, scaling is skipped and the collection stays empty, so the pen
        // below falls back to a solid style.
        if (totalCadLength > 0.0001)
        {
            // 可视区域宽度为 w - 8，按照可视化长度校准
            double scale = (w - 8.0) / 3.0; // 显示约 3 个重复周期
            // Example: at the default width of 56, scale = (56 - 8) / 3 = 16 px per repeat. For
            // {12.7, -6.35} the total is 19.05, so displayScale ≈ 0.84, and the dash and gap
            // become about 10.67 px and 5.33 px.
            double displayScale = scale / totalCadLength;

            // Continuing the example, 10.67 px and 5.33 px become dash units of about 7.11 and
            // 3.56. A zero-length segment still comes out as 0.5 px.
            foreach (var seg in PatternSegments)
            {
                // 实际段长即使偏小也保底 0.5px 的可见度
                double segLength = Math.Max(0.5, Math.Abs(seg) * displayScale);

                // DashStyle 单元长度是基于 StrokeThickness 的倍数，将所有单位长度按线宽 1.5 进行归一化比例换算
                dashCollection.Add(segLength / 1.5);
            }
        }

        var dashPen = new Pen(brush, 1.5)
        {
            DashStyle = dashCollection.Count > 0
                ? new DashStyle(dashCollection, 0)
                : DashStyles.Solid
        };

        // Only the end points at 4 and w - 4 are given, and the dash style repeats along that line
        // starting from offset 0.
        dc.DrawLine(dashPen,
            new Point(4, centerY),
            new Point(w - 4, centerY));
    }
}
