/*
 * Implements ICadUnitConverter by handing every call to AutoCAD's runtime Converter.
 * CadDistanceUnit and CadAngleUnit are cast straight to AutoCAD's DistanceUnitFormat and
 * AngularUnitFormat, so their numeric values must line up.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;

using AcRuntimeConverter = Autodesk.AutoCAD.Runtime.Converter;

namespace Alrato.UI.CAD.Units;

/// <summary>Delegates to AutoCAD's existing distance and angle parsers/formatters.</summary>
public sealed class CadUnitFormatter : ICadUnitConverter
{
    /// <summary>
    /// The shared instance serves as the default value of CadUnitBox.UnitConverterProperty.
    /// </summary>
    public static ICadUnitConverter Default { get; } = new CadUnitFormatter();

    public string FormatDistance(double value, CadDistanceUnit unit, int precision)
        => AcRuntimeConverter.DistanceToString(value, (DistanceUnitFormat)unit, precision);

    public string FormatAngle(double radians, CadAngleUnit unit, int precision)
        => AcRuntimeConverter.AngleToString(radians, (AngularUnitFormat)unit, precision);

    /// <summary>
    /// Blank text fails without calling AutoCAD, and other text is trimmed first. Argument, format
    /// and overflow exceptions become false with a debug message, while any other exception
    /// propagates. NaN or infinite results also count as failure.
    /// </summary>
    public bool TryParseDistance(string text, CadDistanceUnit unit, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try { value = AcRuntimeConverter.StringToDistance(text.Trim(), (DistanceUnitFormat)unit); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException) { Debug.WriteLine($"[CadUnits] distance parse: {ex.Message}"); return false; }
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Mirrors TryParseDistance, and the result is in radians.
    /// </summary>
    public bool TryParseAngle(string text, CadAngleUnit unit, out double radians)
    {
        radians = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try { radians = AcRuntimeConverter.StringToAngle(text.Trim(), (AngularUnitFormat)unit); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException) { Debug.WriteLine($"[CadUnits] angle parse: {ex.Message}"); return false; }
        return !double.IsNaN(radians) && !double.IsInfinity(radians);
    }
}
