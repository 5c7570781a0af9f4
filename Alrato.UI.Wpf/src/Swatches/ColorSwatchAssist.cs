using System.Windows;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Swatches;

/// <summary>
/// Attached properties used by the reusable color-swatch template. Consumers bind their
/// semantic color to <see cref="SurfaceBrushProperty"/> and reserve the optional hint for editable slots.
/// </summary>
public static class ColorSwatchAssist
{
    /// <summary>
    /// Background represented by the adjacent swatch. Leave it transparent for host-owned
    /// headers or other surfaces that cannot be sampled through a local rectangle.
    /// </summary>
    public static readonly DependencyProperty SurfaceBrushProperty =
        DependencyProperty.RegisterAttached(
            "SurfaceBrush",
            typeof(Brush),
            typeof(ColorSwatchAssist),
            new FrameworkPropertyMetadata(Brushes.Transparent));

    /// <summary>
    /// The default is Transparent, but null can be stored explicitly, hence the nullable return.
    /// </summary>
    public static Brush? GetSurfaceBrush(DependencyObject target) =>
        (Brush?)target.GetValue(SurfaceBrushProperty);

    public static void SetSurfaceBrush(DependencyObject target, Brush? value) =>
        target.SetValue(SurfaceBrushProperty, value);

    /// <summary>
    /// Whether an editable descriptor should reveal the small pencil cue while hovered.
    /// </summary>
    public static readonly DependencyProperty ShowEditHintProperty =
        DependencyProperty.RegisterAttached(
            "ShowEditHint",
            typeof(bool),
            typeof(ColorSwatchAssist),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Defaults to true, so the hint shows unless a consumer turns it off.
    /// </summary>
    public static bool GetShowEditHint(DependencyObject target) =>
        (bool)target.GetValue(ShowEditHintProperty);

    public static void SetShowEditHint(DependencyObject target, bool value) =>
        target.SetValue(ShowEditHintProperty, value);
}
