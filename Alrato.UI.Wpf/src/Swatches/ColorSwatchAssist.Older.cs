/*
 * Attached Brush property that stores the surface colour drawn behind a colour swatch for other
 * code to read.
 */
using System.Windows;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Swatches;

/// <summary>
/// Carries the parent surface brush behind a colour swatch.
/// </summary>
public static class ColorSwatchAssist
{
    public static Brush GetSurfaceBrush(DependencyObject target) => (Brush)target.GetValue(SurfaceBrushProperty);
    public static void SetSurfaceBrush(DependencyObject target, Brush value) => target.SetValue(SurfaceBrushProperty, value);

    /// <summary>
    /// Defaults to transparent, so unset targets report a see-through surface rather than null.
    /// </summary>
    public static readonly DependencyProperty SurfaceBrushProperty =
        DependencyProperty.RegisterAttached(
            "SurfaceBrush",
            typeof(Brush),
            typeof(ColorSwatchAssist),
            new FrameworkPropertyMetadata(Brushes.Transparent));
}
