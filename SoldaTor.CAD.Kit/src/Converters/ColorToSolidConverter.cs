/*
 * Converts a WPF color, or an AutoCAD color index given as an int or a numeric string, into a
 * brush for one-way bindings. Index values go through FromShort, which makes ByBlock, ByLayer and
 * out-of-range indexes transparent and looks up every other index in the ACI palette. Any other
 * input yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.AutoCAD.Colors;


namespace SoldaTor.CAD.Kit.Converters;

public sealed class ColorToSolidConverter : IValueConverter
{
    private const short ByBlockIndex = 0;
    private const short ByLayerIndex = 256;

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is System.Windows.Media.Color)
        {
            var color = (System.Windows.Media.Color)value;
            return new SolidColorBrush(color);
        }

        // A numeric string such as "7" becomes index 7. Non-numeric text, or a number outside the
        // short range, falls through to the int check and then returns null.
        if (value is string s && !string.IsNullOrEmpty(s) && short.TryParse(s, out var shortVal))
        {
            return FromShort(shortVal);
        }

        if (value is int i)
        {
            var shortIndex = (short)i;
            return FromShort(shortIndex);
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();


    private static object FromShort(short colorIndex)
    {
        if (colorIndex == ByBlockIndex || colorIndex == ByLayerIndex)
        {
            return System.Windows.Media.Brushes.Transparent;
        }

        // ByLayer (256) was already handled above, so only indexes 1 to 255 reach the palette
        // lookup.
        if (colorIndex < 0 || colorIndex > 256)
        {
            return System.Windows.Media.Brushes.Transparent;
        }

        var color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
        // Copies the alpha and RGB channels of the AutoCAD color's System.Drawing value into a WPF
        // color.
        var argb = System.Windows.Media.Color.FromArgb(color.ColorValue.A, color.ColorValue.R, color.ColorValue.G, color.ColorValue.B);
        return new SolidColorBrush(argb);
    }
}
