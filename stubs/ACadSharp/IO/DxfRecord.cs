// Stand-in for ACadSharp (not served): DxfReader's view of the file as group-code/value pairs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CSMath;

namespace ACadSharp.IO
{
    /// <summary>One object of a DXF file: the value of its 0 group and the pairs up to the next 0 group.</summary>
    internal sealed class DxfRecord
    {
        internal DxfRecord(string type, int line)
        {
            Type = type;
            Line = line;
        }

        internal string Type { get; }
        /// <summary>The line of the file where the record starts, for messages.</summary>
        internal int Line { get; }
        internal List<KeyValuePair<int, string>> Pairs { get; } = new List<KeyValuePair<int, string>>();

        internal bool Has(int code) => Index(code) >= 0;

        internal string Str(int code, string fallback = null)
        {
            int i = Index(code);
            return i < 0 ? fallback : Pairs[i].Value;
        }

        internal double Dbl(int code, double fallback = 0)
        {
            int i = Index(code);
            return i < 0 ? fallback : ParseDouble(Pairs[i]);
        }

        internal int Int(int code, int fallback = 0)
        {
            int i = Index(code);
            return i < 0 ? fallback : ParseInt(Pairs[i]);
        }

        /// <summary>The point whose X is group <paramref name="code"/>, Y code+10 and Z code+20.</summary>
        internal XYZ Point(int code, XYZ fallback = default)
            => new XYZ(Dbl(code, fallback.X), Dbl(code + 10, fallback.Y), Dbl(code + 20, fallback.Z));

        internal ulong Handle(int code = 5)
        {
            string value = Str(code);
            if (string.IsNullOrWhiteSpace(value)) return 0;
            if (!ulong.TryParse(value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle))
                throw new InvalidDataException($"handle '{value}' is not hexadecimal");
            return handle;
        }

        /// <summary>
        /// The pairs before the first group <paramref name="code"/> (e.g. 101, an embedded object whose
        /// groups reuse the entity's codes with other meanings), and the pairs after it.
        /// </summary>
        internal (DxfRecord Main, DxfRecord Embedded) SplitAt(int code)
        {
            int i = Index(code);
            if (i < 0) return (this, null);
            var main = new DxfRecord(Type, Line);
            var embedded = new DxfRecord(Type, Line);
            main.Pairs.AddRange(Pairs.GetRange(0, i));
            embedded.Pairs.AddRange(Pairs.GetRange(i + 1, Pairs.Count - i - 1));
            return (main, embedded);
        }

        /// <summary>The points given by repeated X (code), Y (code+10) and Z (code+20) groups, in order.</summary>
        internal List<XYZ> Points(int code)
        {
            var result = new List<XYZ>();
            foreach (var pair in Pairs)
            {
                if (pair.Key == code) result.Add(new XYZ(ParseDouble(pair), 0, 0));
                else if (result.Count == 0) continue;
                else if (pair.Key == code + 10) { var p = result[result.Count - 1]; result[result.Count - 1] = new XYZ(p.X, ParseDouble(pair), p.Z); }
                else if (pair.Key == code + 20) { var p = result[result.Count - 1]; result[result.Count - 1] = new XYZ(p.X, p.Y, ParseDouble(pair)); }
            }
            return result;
        }

        private int Index(int code)
        {
            for (int i = 0; i < Pairs.Count; i++)
                if (Pairs[i].Key == code) return i;
            return -1;
        }

        internal double ParseDouble(KeyValuePair<int, string> pair)
        {
            if (double.TryParse(pair.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return value;
            throw new InvalidDataException($"group {pair.Key} value '{pair.Value}' is not a number");
        }

        internal int ParseInt(KeyValuePair<int, string> pair)
        {
            string text = pair.Value.Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return value;
            // Some writers put a real number where an integer belongs (e.g. "1.0").
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real) && real == Math.Floor(real))
                return (int)real;
            throw new InvalidDataException($"group {pair.Key} value '{pair.Value}' is not an integer");
        }
    }
}
