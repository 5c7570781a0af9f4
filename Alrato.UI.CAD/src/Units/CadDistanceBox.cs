/*
 * Distance variant of CadUnitBox that formats and parses through UnitConverter using the
 * DistanceUnit property. Changing the unit reformats text the user has not edited. Edited text is
 * instead marked stale, because it would now be parsed under a different unit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Alrato.UI.CAD.Units;

/// <summary>
/// Traditional CAD distance input. The native AutoCAD parser still interprets the text, but the
/// selected distance unit is explicit and binding-observable.
/// </summary>
public sealed class CadDistanceBox : CadUnitBox
{
    public static readonly DependencyProperty DistanceUnitProperty =
        DependencyProperty.Register(
            nameof(DistanceUnit),
            typeof(CadDistanceUnit),
            typeof(CadDistanceBox),
            new PropertyMetadata(CadDistanceUnit.Decimal, OnUnitChanged));

    public CadDistanceUnit DistanceUnit
    {
        get => (CadDistanceUnit)GetValue(DistanceUnitProperty);
        set => SetValue(DistanceUnitProperty, value);
    }

    protected override string FormatRaw(double value, ICadUnitConverter converter, int precision)
        => converter.FormatDistance(value, DistanceUnit, precision);

    /// <summary>
    /// Yields null on any parse failure, and the base class passes that on as "no number".
    /// </summary>
    protected override double? ParseRaw(string text)
        => UnitConverter.TryParseDistance(text, DistanceUnit, out var value) ? value : null;

    private static void OnUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (CadDistanceBox)d;
        // Rebuilds what the display would have been under the old unit and the current precision,
        // so RefreshIfClean can tell whether the user edited the text. A null Value compares
        // against "".
        box.RefreshIfClean(box.Value is { } value
            ? box.UnitConverter.FormatDistance(value, (CadDistanceUnit)e.OldValue, box.DecimalPlaces)
            : "", affectsParsing: true);
    }
}
