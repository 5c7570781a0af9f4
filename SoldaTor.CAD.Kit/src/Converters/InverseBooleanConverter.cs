/*
 * Negates a bool in both binding directions, so two-way bindings round-trip; non-bool values,
 * including null, pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldaTor.CAD.Kit.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool b) return value;
        return !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool b) return value;
        return !b;
    }
}
