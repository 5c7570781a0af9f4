// Stand-in for the number formatting types of Wpf.Ui.Controls (Wpf.Ui is not served): the formatter
// and parser interfaces, the number box's enums, and the culture-aware formatter a number box uses
// until the caller sets its own.
using System.Globalization;

namespace Wpf.Ui.Controls;

public interface INumberFormatter
{
    string FormatDouble(double? value);
}

public interface INumberParser
{
    /// <summary>Null when the text is not a number.</summary>
    double? ParseDouble(string? value);
}

public enum NumberBoxSpinButtonPlacementMode
{
    Hidden,
    Compact,
}

public enum NumberBoxValidationMode
{
    InvalidInputOverwritten,
}

/// <summary>
/// Formats and parses in the current culture: "1234.5" in zh-CN and "1234,5" in de-DE. Formatting
/// keeps full precision (the "G" format); rounding is left to the number box.
/// </summary>
public sealed class CultureNumberFormatter : INumberFormatter, INumberParser
{
    public string FormatDouble(double? value) =>
        value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>Leading/trailing blanks, a sign, thousands separators and an exponent are accepted.</summary>
    public double? ParseDouble(string? value) =>
        double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.CurrentCulture, out var number)
            ? number
            : null;
}
