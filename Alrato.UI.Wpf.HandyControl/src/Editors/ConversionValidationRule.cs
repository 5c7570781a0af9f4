/*
 * Turns a conversion delegate into a WPF validation rule. The delegate runs only to see whether it
 * throws, and its result is discarded.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
 
namespace Alrato.UI.Wpf.HandyControl.Editors;
 
internal sealed class ConversionValidationRule : ValidationRule
{
    private readonly Func<object?, CultureInfo, object?> _convert;
 
    internal ConversionValidationRule(Func<object?, CultureInfo, object?> convert)
    {
        _convert = convert;
    }
 
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        try
        {
            _convert(value, cultureInfo);
            return ValidationResult.ValidResult;
        }
        catch (Exception exception) when (
            exception is FormatException
            or OverflowException
            or ArgumentException
            or NotSupportedException)
        {
            // Only these four exception types become validation errors carrying their message; any
            // other exception propagates.
            return new ValidationResult(false, exception.Message);
        }
    }
}
