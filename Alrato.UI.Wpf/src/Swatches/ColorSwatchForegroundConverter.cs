using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Swatches;

/// <summary>
/// Chooses a black or white swatch vector from its composited background while tolerating the
/// temporary empty-values state WPF emits before the adjacent binding resolves.
/// </summary>
public sealed class ColorSwatchForegroundConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Without an opaque solid glyph brush there is no colour to average against;
        // fall back to the system text color.
        var glyphBrush = values.Length >= 2 ? values[1] as SolidColorBrush : null;
        if (glyphBrush is null || glyphBrush.Color.A != 255 || glyphBrush.Opacity < 1)
            return SystemColors.ControlTextBrush;

        // A visual brush may be binding-resolved or shared; never mutate it to sample it.
        if (values[0] is Brush && values[0] is not SolidColorBrush)
            return SystemColors.ControlTextBrush;

        var backgroundBrush = values[0] as SolidColorBrush;
        var background = backgroundBrush?.Color ?? Colors.Transparent;
        // Coverage combines colour alpha and brush opacity; a null background gives 0, leaving the
        // glyph colour alone. Example: alpha 128 at opacity 1 gives about 0.502.
        var backgroundOpacity = (background.A / 255.0) * (backgroundBrush?.Opacity ?? 0.0);
        var overlay = glyphBrush.Color;

        // Example: that half-covered pure red over a white glyph brush gives red 1.0 and green and
        // blue about 0.498.
        var red = Blend(background.R, overlay.R, backgroundOpacity);
        var green = Blend(background.G, overlay.G, backgroundOpacity);
        var blue = Blend(background.B, overlay.B, backgroundOpacity);

        // WCAG relative luminance: compare the two candidate contrast ratios directly.
        var luminance = 0.2126 * ToLinear(red) + 0.7152 * ToLinear(green) +
            0.0722 * ToLinear(blue);
        // Black wins once luminance reaches about 0.179, where both ratios are about 4.58.
        var blackContrast = (luminance + 0.05) / 0.05;
        var whiteContrast = 1.05 / (luminance + 0.05);
        return blackContrast >= whiteContrast ? Brushes.Black : Brushes.White;
    }

    public object[] ConvertBack(
        object value,
        Type[] targetTypes,
        object parameter,
        CultureInfo culture) => throw new NotSupportedException();

    private static double Blend(byte foreground, byte background, double opacity) =>
        ((foreground * opacity) + (background * (1 - opacity))) / 255.0;

    private static double ToLinear(double component) =>
        component <= 0.04045
            ? component / 12.92
            : Math.Pow((component + 0.055) / 1.055, 2.4);
}
