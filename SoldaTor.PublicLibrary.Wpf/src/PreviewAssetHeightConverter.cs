/*
 * Returns a quarter of a double value, never below zero, and 0 for any other input: 200 gives 50,
 * and -8 gives 0. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class PreviewAssetHeightConverter : IValueConverter
{
    public object Convert(
        object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double bottom ? Math.Max(0, bottom / 4) : 0d;

    public object ConvertBack(
        object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
