// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Runtime (not the real library): the converter
// between numbers and the host's distance and angle notations (decimal, scientific, feet-inches, fractions,
// degrees/minutes/seconds, grads, radians, surveyor bearings). Angles are radians counterclockwise from east.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DistanceUnitFormat { Current = -1, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5 }

    public enum AngularUnitFormat { Current = -1, Degrees = 0, DegreesMinutesSeconds = 1, Grads = 2, Radians = 3, SurveyorUnits = 4 }
}

namespace Autodesk.AutoCAD.Runtime
{
    public static class Converter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static string Fixed(double v, int precision) => v.ToString("F" + Math.Max(0, Math.Min(precision, 15)), Inv);

        /// <summary>Whole part and a fraction with denominator 2^precision.</summary>
        static string Fraction(double v, int precision)
        {
            var den = 1 << Math.Max(0, Math.Min(precision, 8));
            var total = (long)Math.Round(Math.Abs(v) * den);
            long whole = total / den, num = total % den;
            var d = den;
            while (num != 0 && num % 2 == 0) { num /= 2; d /= 2; }
            var sign = v < 0 && total != 0 ? "-" : "";
            if (num == 0) return sign + whole.ToString(Inv);
            return sign + (whole != 0 ? whole.ToString(Inv) + " " : "") + num.ToString(Inv) + "/" + d.ToString(Inv);
        }

        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
        {
            switch (format)
            {
                case DistanceUnitFormat.Scientific:
                    return value.ToString("0." + new string('0', Math.Max(0, Math.Min(precision, 15))) + "E+00", Inv);
                case DistanceUnitFormat.Engineering:
                {
                    var sign = value < 0 ? "-" : "";
                    var a = Math.Abs(value);
                    var feet = Math.Floor(a / 12);
                    return sign + feet.ToString(Inv) + "'-" + Fixed(a - feet * 12, precision) + "\"";
                }
                case DistanceUnitFormat.Architectural:
                {
                    var sign = value < 0 ? "-" : "";
                    var a = Math.Abs(value);
                    var feet = Math.Floor(a / 12);
                    return sign + feet.ToString(Inv) + "'-" + Fraction(a - feet * 12, precision) + "\"";
                }
                case DistanceUnitFormat.Fractional: return Fraction(value, precision);
                default: return Fixed(value, precision);
            }
        }

        static readonly Regex FeetInches = new Regex(@"^(?<sign>-)?\s*(?:(?<ft>\d+(?:\.\d+)?)')?\s*-?\s*(?:(?<in>\d+(?:\.\d+)?)?(?:\s*(?<num>\d+)/(?<den>\d+))?\s*""?)?$");

        /// <summary>Reads a distance written in any of the notations (the format names the default one).</summary>
        public static double StringToDistance(string distance, DistanceUnitFormat format)
        {
            if (distance == null) throw new ArgumentNullException(nameof(distance));
            var s = distance.Trim();
            if (double.TryParse(s, NumberStyles.Float, Inv, out var plain)) return plain;
            var m = FeetInches.Match(s);
            if (!m.Success || s.Length == 0 || s == "-") throw new FormatException("Not a distance: " + distance);
            double v = 0;
            if (m.Groups["ft"].Success) v += double.Parse(m.Groups["ft"].Value, Inv) * 12;
            if (m.Groups["in"].Success) v += double.Parse(m.Groups["in"].Value, Inv);
            if (m.Groups["num"].Success)
            {
                var den = double.Parse(m.Groups["den"].Value, Inv);
                if (den == 0) throw new FormatException("Zero denominator: " + distance);
                v += double.Parse(m.Groups["num"].Value, Inv) / den;
            }
            if (!m.Groups["ft"].Success && !m.Groups["in"].Success && !m.Groups["num"].Success) throw new FormatException("Not a distance: " + distance);
            return m.Groups["sign"].Success ? -v : v;
        }

        static string Dms(double degrees, int precision)
        {
            var sign = degrees < 0 ? "-" : "";
            var a = Math.Abs(degrees);
            var d = Math.Floor(a);
            var minutes = (a - d) * 60;
            var mm = Math.Floor(minutes);
            var seconds = (minutes - mm) * 60;
            if (precision <= 0) return sign + Math.Round(a).ToString(Inv) + "d";
            if (precision <= 2) return sign + d.ToString(Inv) + "d" + Math.Round(minutes).ToString(Inv) + "'";
            return sign + d.ToString(Inv) + "d" + mm.ToString(Inv) + "'" + Fixed(seconds, precision - 4 < 0 ? 0 : precision - 4) + "\"";
        }

        public static string AngleToString(double value, AngularUnitFormat format, int precision)
        {
            var degrees = value * 180 / Math.PI;
            switch (format)
            {
                case AngularUnitFormat.DegreesMinutesSeconds: return Dms(degrees, precision);
                case AngularUnitFormat.Grads: return Fixed(value * 200 / Math.PI, precision) + "g";
                case AngularUnitFormat.Radians: return Fixed(value, precision) + "r";
                case AngularUnitFormat.SurveyorUnits:
                {
                    // Bearing from north or south toward east or west.
                    var a = (degrees % 360 + 360) % 360;
                    if (a == 90) return "E";
                    if (a == 270) return "W";
                    var ns = a < 180 ? "N" : "S";
                    var ew = a < 90 || a > 270 ? "E" : "W";
                    var fromNs = ns == "N" ? Math.Abs(90 - a) : Math.Abs(270 - a);
                    return ns + " " + Dms(fromNs, precision) + " " + ew;
                }
                default: return Fixed(degrees, precision);
            }
        }

        static readonly Regex DmsPattern = new Regex(@"^(?<sign>-)?(?<d>\d+(?:\.\d+)?)d(?:(?<m>\d+(?:\.\d+)?)')?(?:(?<s>\d+(?:\.\d+)?)"")?$");
        static readonly Regex Bearing = new Regex(@"^(?<ns>[NS])\s*(?<a>.+?)\s*(?<ew>[EW])$", RegexOptions.IgnoreCase);

        static double Degrees(string s)
        {
            if (double.TryParse(s, NumberStyles.Float, Inv, out var d)) return d;
            var m = DmsPattern.Match(s);
            if (!m.Success) throw new FormatException("Not an angle: " + s);
            var v = double.Parse(m.Groups["d"].Value, Inv);
            if (m.Groups["m"].Success) v += double.Parse(m.Groups["m"].Value, Inv) / 60;
            if (m.Groups["s"].Success) v += double.Parse(m.Groups["s"].Value, Inv) / 3600;
            return m.Groups["sign"].Success ? -v : v;
        }

        /// <summary>Reads an angle in any notation; a bare number is in the given format's unit. Returns radians.</summary>
        public static double StringToAngle(string angle, AngularUnitFormat format)
        {
            if (angle == null) throw new ArgumentNullException(nameof(angle));
            var s = angle.Trim().Replace(" ", "");
            if (s.Length == 0) throw new FormatException("Not an angle.");
            var upper = s.ToUpperInvariant();
            if (upper == "N") return Math.PI / 2;
            if (upper == "S") return 3 * Math.PI / 2;
            if (upper == "E") return 0;
            if (upper == "W") return Math.PI;
            var b = Bearing.Match(s);
            if (b.Success)
            {
                var off = Degrees(b.Groups["a"].Value);
                var north = char.ToUpperInvariant(b.Groups["ns"].Value[0]) == 'N';
                var east = char.ToUpperInvariant(b.Groups["ew"].Value[0]) == 'E';
                var deg = north ? (east ? 90 - off : 90 + off) : (east ? 270 + off : 270 - off);
                return deg * Math.PI / 180;
            }
            var last = char.ToLowerInvariant(s[s.Length - 1]);
            if (last == 'r' && double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, Inv, out var r)) return r;
            if (last == 'g' && double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, Inv, out var g)) return g * Math.PI / 200;
            if (double.TryParse(s, NumberStyles.Float, Inv, out var bare))
            {
                switch (format)
                {
                    case AngularUnitFormat.Radians: return bare;
                    case AngularUnitFormat.Grads: return bare * Math.PI / 200;
                    default: return bare * Math.PI / 180;
                }
            }
            return Degrees(s) * Math.PI / 180;
        }
    }
}
