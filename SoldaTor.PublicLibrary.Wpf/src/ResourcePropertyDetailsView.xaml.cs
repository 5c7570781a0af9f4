/*
 * Code-behind for a user control, plus a multi-value converter that gives the property area the
 * height left after the notice and change areas are subtracted from the available height, clamped
 * at zero.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourcePropertyDetailsView : UserControl
{
    public ResourcePropertyDetailsView()
    {
        InitializeComponent();
    }
}

public sealed class PropertyAreaHeightConverter : IMultiValueConverter
{
    public static PropertyAreaHeightConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // This matches only exactly three doubles, and any other count or type yields 0.0. For
        // example, 500, 120 and 80 give 300, while 100, 80 and 40 clamp to 0.
        return values is [double available, double notices, double changes] ? Math.Max(0, available - notices - changes) : 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
