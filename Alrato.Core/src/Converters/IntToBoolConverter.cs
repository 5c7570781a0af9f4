/*
 * Binding converter that gives true when the source number equals the converter parameter.
 * Converting back returns the parameter as an int when the value is true.
 */
using System;
using System.Windows.Data;

namespace Alrato.Core.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            int currentValue = System.Convert.ToInt32(value);
            int paramValue = System.Convert.ToInt32(parameter);

            return currentValue == paramValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 戻る場合
            if (parameter == null)
                return 0;

            // false returns Binding.DoNothing, so unchecking leaves the source value as it was.
            if (!(bool)value) // 処理なし
                return Binding.DoNothing;

            return System.Convert.ToInt32(parameter);
        }
    }
}
