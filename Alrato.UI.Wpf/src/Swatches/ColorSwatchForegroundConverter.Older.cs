using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Swatches;

/// <summary>
/// Selects a glyph foreground for a user-facing colour.
/// Fully opaque fills get black or white, whichever contrasts more with the fill blended with the
/// surface carried by <see cref="ColorSwatchAssist"/>; other fills use the system text colour.
/// </summary>
public sealed class ColorSwatchForegroundConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // values[0] is the surface brush and values[1] is the fill. A fill that is missing, partly
        // transparent or faded by Opacity falls back to the system text brush.
        var fill = values.Length >= 2 ? values[1] as SolidColorBrush : null;
        if (fill is null || fill.Color.A != byte.MaxValue || fill.Opacity < 1)
            return SystemColors.ControlTextBrush;

        // Gradient or image surfaces cannot be reduced to one colour. A null or unset surface
        // still falls through and is treated as transparent.
        if (values[0] is Brush && values[0] is not SolidColorBrush)
            return SystemColors.ControlTextBrush;

        var surface = values[0] as SolidColorBrush;
        var surfaceColor = surface?.Color ?? Colors.Transparent;
        // The surface's effective alpha is its colour alpha times its brush opacity. A missing
        // surface gives 0, so the fill colour is used unchanged.
        var alpha = surfaceColor.A / 255.0 * (surface?.Opacity ?? 0);
        var marker = fill.Color;
        // Each channel is surface times alpha plus marker times (1 - alpha), scaled to 0..1.
        var red = Blend(surfaceColor.R, marker.R, alpha);
        var green = Blend(surfaceColor.G, marker.G, alpha);
        var blue = Blend(surfaceColor.B, marker.B, alpha);
        // Relative luminance uses sRGB linearisation with Rec. 709 weights.
        var luminance = 0.2126 * ToLinear(red) + 0.7152 * ToLinear(green) + 0.0722 * ToLinear(blue);
        // These are the contrast ratios against black and against white. For luminance 0.5, black
        // gives 11 and white about 1.91, so black is chosen. A tie also picks black.
        var lightContrast = (luminance + 0.05) / 0.05;
        var darkContrast = 1.05 / (luminance + 0.05);

        return lightContrast >= darkContrast ? Brushes.Black : Brushes.White;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static double Blend(byte foreground, byte background, double opacity) =>
        (foreground * opacity + background * (1.0 - opacity)) / 255.0;

    private static double ToLinear(double component) => component <= 0.04045
        ? component / 12.92
        : Math.Pow((component + 0.055) / 1.055, 2.4);
}
