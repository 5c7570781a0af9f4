/*
 * A fixed 48 by 16 element that draws one horizontal line through its middle, with a thickness
 * that grows with the lineweight's millimetre value. It is only a visual cue next to the value's
 * name. Because both properties are registered with AffectsRender, it redraws whenever Value or
 * the stroke brush changes.
 */
using System.Windows;
using System.Windows.Media;
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.Lineweights;

/// <summary>
/// 固定长度的辨识样本，明确不是物理宽度承诺。
/// </summary>
internal sealed class LineweightSample : FrameworkElement
{
    private const double SampleWidth = 48;
    private const double SampleHeight = 16;
    private const double MinimumStroke = 0.75;
    private const double MaximumStroke = 6;
    private const double StrokeScale = 2.5;

    internal static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(CadLineweightValue), typeof(LineweightSample),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Stroke is private and only ever set through a resource reference, so the line follows the
    /// theme brush. DimGray is its registered default.
    /// </summary>
    private static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        "Stroke", typeof(Brush), typeof(LineweightSample),
        new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// 创建样本元素。
    /// </summary>
    public LineweightSample()
    {
        Width = SampleWidth;
        Height = SampleHeight;
        VerticalAlignment = VerticalAlignment.Center;
        ToolTip = "粗细仅供辨识，实际毫米值以文字为准；继承值不推定实际粗细。";
        SetResourceReference(StrokeProperty, "Alrato.UI.TextDark");
    }

    /// <summary>
    /// 样本表示的值。
    /// </summary>
    public CadLineweightValue? Value
    {
        get => (CadLineweightValue?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // A value with no millimetre amount, or no value at all, draws nothing, as the tooltip
        // says for inherited values.
        if (Value?.Millimeters is not { } millimeters) return;
        // For example, 0.25 mm gives 0.75 + 0.625 = 1.375. From 2.1 mm up, the sum reaches 6 and
        // is capped there.
        double thickness = Math.Min(MaximumStroke, MinimumStroke + millimeters * StrokeScale);
        drawingContext.DrawLine(
            new Pen((Brush)GetValue(StrokeProperty), thickness),
            new Point(0, ActualHeight / 2),
            new Point(ActualWidth, ActualHeight / 2));
    }
}
