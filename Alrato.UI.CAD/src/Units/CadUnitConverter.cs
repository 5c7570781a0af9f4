/*
 * Unit enums and a converter contract that formats distances and angles at a given precision and
 * parses text back with Try-style methods that report success as a bool. Angles go in and come out
 * in radians whatever display unit is chosen. Distance unit values start at 1, not 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Alrato.UI.CAD.Units;

public enum CadAngleUnit { Degrees, DegMinSec, Gradians, Radians, Surveyor }

public enum CadDistanceUnit { Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5 }

public interface ICadUnitConverter
{
    string FormatDistance(double value, CadDistanceUnit unit, int precision);
    string FormatAngle(double radians, CadAngleUnit unit, int precision);
    bool TryParseDistance(string text, CadDistanceUnit unit, out double value);
    bool TryParseAngle(string text, CadAngleUnit unit, out double radians);
}
