/*
 * Abstract base that plugs CAD unit formatting into FsNumberBox by installing Adapter as
 * NumberFormatter, with subclasses supplying FormatRaw and ParseRaw. When the converter, unit or
 * precision changes, RefreshIfClean reformats text the user has not touched. If an edited draft
 * would be parsed under a changed context, the draft is flagged stale: parsing returns null and an
 * error is shown until the text matches the formatted Value again or is empty.
 */
using System;
using System.Windows;

using Alrato.UI.Wpf.Controls;

using global::Wpf.Ui.Controls;

namespace Alrato.UI.CAD.Units;

/// <summary>
/// Base orchestration for CAD unit controls.
/// </summary>
public abstract class CadUnitBox : FsNumberBox
{
    /// <summary>
    /// The validation callback rejects null and any value that is not an ICadUnitConverter.
    /// </summary>
    public static readonly DependencyProperty UnitConverterProperty =
        DependencyProperty.Register(
            nameof(UnitConverter),
            typeof(ICadUnitConverter),
            typeof(CadUnitBox),
            new PropertyMetadata(CadUnitFormatter.Default, OnConverterChanged),
            value => value is ICadUnitConverter);

    static CadUnitBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(CadUnitBox),
            new FrameworkPropertyMetadata(typeof(FsNumberBox)));
        // Defaults to 2 places and coerces values into 0..8, so 12 becomes 8 and -1 becomes 0.
        DecimalPlacesProperty.OverrideMetadata(
            typeof(CadUnitBox),
            new FrameworkPropertyMetadata(
                2,
                OnPrecisionChanged,
                (_, value) => Math.Max(0, Math.Min(8, (int)value))));
    }

    /// <summary>
    /// Set when an edited draft was left under an outdated unit or converter. While it is set,
    /// Adapter.ParseDouble refuses to parse.
    /// </summary>
    private bool _staleDraft;

    protected CadUnitBox()
    {
        RoundValueToDecimalPlaces = false;
        InvalidInputBehavior = Alrato.UI.Wpf.Editing.NumberInvalidInputBehavior.Legacy;
        NumberFormatter = new Adapter(this);
    }

    public ICadUnitConverter UnitConverter
    {
        get => (ICadUnitConverter)GetValue(UnitConverterProperty);
        set => SetValue(UnitConverterProperty, value);
    }

    protected abstract string FormatRaw(double value, ICadUnitConverter converter, int precision);
    protected abstract double? ParseRaw(string text);

    protected void RefreshIfClean(string previousDisplay, bool affectsParsing = false)
    {
        // A precision change passes affectsParsing false, because an edited draft still parses the
        // same way and can be left alone.
        if (Text == previousDisplay)
            RefreshFormattedText();
        else if (affectsParsing)
        {
            _staleDraft = true;
            Alrato.UI.Wpf.Editing.InputFeedback.SetError(this, "单位或转换上下文已改变，请取消当前草稿后重新输入。");
        }
    }

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Clears the stale flag and the error once the text equals the current formatting of
        // Value, or is empty when there is no Value.
        if (_staleDraft && (Value is { } v
            ? Text == FormatRaw(v, UnitConverter, DecimalPlaces)
            : Text.Length == 0))
        {
            _staleDraft = false;
            Alrato.UI.Wpf.Editing.InputFeedback.Clear(this);
        }
    }

    private static void OnConverterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (CadUnitBox)d;
        box.RefreshIfClean(box.Value is { } value
            ? box.FormatRaw(value, (ICadUnitConverter)e.OldValue, box.DecimalPlaces)
            : "", affectsParsing: true);
    }

    private static void OnPrecisionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadUnitBox box && box.Value is { } value)
            box.RefreshIfClean(box.FormatRaw(value, box.UnitConverter, (int)e.OldValue), affectsParsing: false);
    }

    /// <summary>
    /// Routes Wpf.Ui formatting and parsing through the CAD converter. Integer and unsigned
    /// parsing is not supported.
    /// </summary>
    private sealed class Adapter(CadUnitBox owner) : INumberFormatter, INumberParser
    {
        public string FormatDouble(double? value)
            => value is { } v ? owner.FormatRaw(v, owner.UnitConverter, owner.DecimalPlaces) : "";

        public string FormatInt(int? value) => FormatDouble(value);
        public string FormatUInt(uint? value) => FormatDouble(value);

        /// <summary>
        /// Returns null while the draft is stale, so outdated text is never turned into a number.
        /// </summary>
        public double? ParseDouble(string? value)
            => owner._staleDraft ? null : owner.ParseRaw(value ?? "");

        /// <summary>
        /// Whole-number parsing always fails. Formatting of whole numbers reuses the double path.
        /// </summary>
        public int? ParseInt(string? value) => null;
        public uint? ParseUInt(string? value) => null;
    }
}
