/*
 * Angle input box that ties the AngleUnit dependency property into the unit-box base. Values are
 * formatted through the converter handed to FormatRaw and parsed through the box's own
 * UnitConverter, both in the current AngleUnit. When the unit changes, OnUnitChanged formats the
 * current Value with the previous unit and DecimalPlaces and passes that text to RefreshIfClean
 * with affectsParsing set.
 */
using System.Windows;

namespace Alrato.UI.CAD.Units;

/// <summary>
/// 度数、弧度、百分度的角度输入框。
///
/// 契约：
/// <list type="bullet">
///   <item><see cref="AngleUnit" /> 是声明式依赖属性，可由 XAML 绑定。</item>
///   <item>角度的格式化与解析由单位转换器统一实现。</item>
/// </list>
/// </summary>
public sealed class CadAngleBox : CadUnitBox
{
    public static readonly DependencyProperty AngleUnitProperty =
        DependencyProperty.Register(
            nameof(AngleUnit),
            typeof(CadAngleUnit),
            typeof(CadAngleBox),
            new PropertyMetadata(
                CadAngleUnit.Degrees,
                OnUnitChanged));

    public CadAngleUnit AngleUnit
    {
        get => (CadAngleUnit)GetValue(AngleUnitProperty);
        set => SetValue(AngleUnitProperty, value);
    }

    protected override string FormatRaw(
        double value,
        ICadUnitConverter converter,
        int precision)
        => converter.FormatAngle(value, AngleUnit, precision);

    protected override double? ParseRaw(string text)
        => UnitConverter.TryParseAngle(
            text,
            AngleUnit,
            out var raw)
            ? raw
            : null;

    private static void OnUnitChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var box = (CadAngleBox)d;
        // The old unit is read from e.OldValue because AngleUnit already holds the new unit when
        // this callback runs; a null Value passes an empty string instead.
        box.RefreshIfClean(
            box.Value is null
                ? ""
                : box.UnitConverter.FormatAngle(
                    box.Value.Value,
                    (CadAngleUnit)e.OldValue,
                    box.DecimalPlaces),
            affectsParsing: true);
    }
}
