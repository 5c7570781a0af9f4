/*
 * Reads PAT text line by line into named patterns, each a header starting with '*' followed by one
 * or more numeric definition lines. A header closes the pattern being collected through the local
 * Complete, which also runs at end of input. Any invalid line throws a FormatException carrying
 * its 1-based line number, so no partial result is returned.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Calculation;

/// <summary>Parses a bounded stream of AutoCAD PAT definitions without security side effects.</summary>
public static class HatchPatParser
{
    public const int MaximumDefinitionLength = 80;
    public const int MaximumNameLength = 31;

    public static IReadOnlyList<HatchPatPattern> Parse(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        var patterns = new List<HatchPatPattern>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<HatchPatLine>();
        string name = null;
        var description = "";
        var headerLine = 0;
        var lineNumber = 0;
        using (var reader = new StringReader(text))
        {
            while (true)
            {
                var raw = reader.ReadLine();
                if (raw == null) { break; }
                lineNumber++;
                // Everything after the first ';' is a comment, and the length limit applies to
                // what remains after trimming, headers included.
                var comment = raw.IndexOf(';');
                var line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
                if (line.Length == 0) { continue; }
                if (line.Length > MaximumDefinitionLength) throw Error(lineNumber, "");
                if (line[0] == '*')
                {
                    Complete();
                    var comma = line.IndexOf(',');
                    // The name runs to the first comma and the description is the rest: "*BRICK,
                    // Brick wall" gives BRICK and "Brick wall".
                    name = (comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1)).Trim();
                    description = comma < 0 ? "" : line.Substring(comma + 1).Trim();
                    headerLine = lineNumber;
                    // Names are 1 to 31 characters, start with a letter or digit, and otherwise
                    // allow only letters, digits, '_', '-' and '$'.
                    if (name.Length == 0 || name.Length > MaximumNameLength || !IsToken(name[0]) ||
                        System.Linq.Enumerable.Any(name, c => !IsToken(c) && c != '_' && c != '-' && c != '$')) throw Error(lineNumber, "");
                    // SOLID is refused in any casing, and duplicate names are also compared
                    // case-insensitively.
                    if (string.Equals(name, "SOLID", StringComparison.OrdinalIgnoreCase)) throw Error(lineNumber, "");
                    if (!names.Add(name)) throw Error(lineNumber, $"图案名称重复：{name}");
                    continue;
                }
                // Definition lines before any header are rejected.
                if (name == null) throw Error(lineNumber, "");
                var fields = line.Split(',');
                // Fields are angle, base X, base Y, offset X, offset Y, then optional dashes, and
                // each must be a finite invariant-culture number.
                if (fields.Length < 5) throw Error(lineNumber, "");
                var values = new double[fields.Length];
                for (var f = 0; f < fields.Length; f++)
                    if (!double.TryParse(fields[f].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out values[f]) || double.IsNaN(values[f]) || double.IsInfinity(values[f]))
                        throw Error(lineNumber, "");
                // A zero perpendicular offset would put every line of the family on top of the
                // others.
                if (values[4] == 0) throw Error(lineNumber, "");
                var dashes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(values, 5));
                // An empty dash list is a continuous line, but a list made only of zeros is
                // refused.
                if (dashes.Length != 0 && System.Linq.Enumerable.All(dashes, d => d == 0))
                    throw Error(lineNumber, "");
                // Caps the line families of one pattern at 32767.
                if (lines.Count == short.MaxValue) throw Error(lineNumber, "");
                lines.Add(new HatchPatLine(values[0], values[1], values[2], values[3], values[4], dashes));
            }
            Complete();
            if (patterns.Count == 0) throw Error(Math.Max(1, lineNumber), "文件没有图案定义。");
            return patterns.AsReadOnly();
        }
        void Complete()
        {
            if (name == null) return;
            // A header with no definition lines is reported at the header's own line.
            if (lines.Count == 0) throw Error(headerLine, "图案至少需要一个行族。");
            patterns.Add(new HatchPatPattern(name, description, lines));
            lines.Clear();
        }
    }

    internal static FormatException Error(int line, string reason) =>
        new FormatException($"PAT 第 {line} 行：{reason}");

    internal static bool IsToken(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';
}
