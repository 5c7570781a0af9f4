/*
 * Builds a wrapping TextBlock from a tooltip string and shows each parenthesized segment in red
 * while the surrounding text keeps the default color. Null or empty input gives null. ConvertBack
 * returns UnsetValue, so binding back changes nothing.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace SoldaTor.CAD.Kit.Converters;

public class ToolTipWithShortcutConverter : IValueConverter
{
    /// <summary>
    /// Matches "(" followed by one or more characters other than ")" and then ")". Empty "()" is
    /// not matched, and a nested group ends at its first ")".
    /// </summary>
    private static readonly Regex s_shortcutRegex = new(@"\([^)]+\)", RegexOptions.Compiled);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null || string.IsNullOrEmpty(value.ToString()))
            return null;

        var text = value.ToString()!;

        var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };

        if (!s_shortcutRegex.IsMatch(text))
        {
            textBlock.Inlines.Add(new Run(text));
            return textBlock;
        }

        var lastIndex = 0;
        // lastIndex marks the end of the previous match, so the text between matches becomes its
        // own plain run. For example, "Save (Ctrl+S)" gives "Save " and then a red "(Ctrl+S)".
        foreach (Match match in s_shortcutRegex.Matches(text))
        {
            if (match.Index > lastIndex)
            {
                textBlock.Inlines.Add(new Run(text.Substring(lastIndex, match.Index - lastIndex)));
            }

            var run = new Run(match.Value)
            {
                Foreground = Brushes.Red
            };
            textBlock.Inlines.Add(run);

            lastIndex = match.Index + match.Length;
        }

        // Adds any text after the last match, such as " now" in "Open (F2) now".
        if (lastIndex < text.Length)
        {
            textBlock.Inlines.Add(new Run(text.Substring(lastIndex)));
        }

        return textBlock;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
