/*
 * Writes a pattern back to PAT text and converts world-space hatch line data into PAT line values.
 * Write formats the header and one comma-separated line per family. It then parses its own output
 * with HatchPatParser, so any text it returns is read back by that parser as one pattern with the
 * same name and line count.
 */
using System;
using System.Globalization;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Calculation;

/// <summary>Serializes one pattern in AutoCAD SDK format, preserving line and dash order.</summary>
public static class HatchPatWriter
{
    const string NumberFormat = "G15";
    const int MaximumDashCount = 6;

    public static string Write(HatchPatPattern pattern)
    {
        if (pattern == null) throw new ArgumentNullException(nameof(pattern));
        // Lines with more than six dashes are refused outright rather than shortened.
        if (System.Linq.Enumerable.Any(pattern.Lines, line => line.Dashes.Count > MaximumDashCount))
            throw new System.NotSupportedException("普通 PAT 每条线最多支持 6 个点划段；未截断或创建文件。");
        var lines = new[] { "*" + pattern.Name + "," + pattern.Description };
        lines = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(
            lines, System.Linq.Enumerable.Select(pattern.Lines, line => string.Join(",", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Concat(new[] { line.AngleDegrees, line.BaseX, line.BaseY, line.DeltaX, line.DeltaY },
                line.Dashes), Format)))));
        // Re-parsing catches a name or description that alters structure: a comma in the name or a
        // line break in the description yields a different name or pattern count.
        var text = string.Join("\r\n", lines) + "\r\n\r\n";
        var parsed = HatchPatParser.Parse(text);
        if (parsed.Count != 1 || parsed[0].Name != pattern.Name || parsed[0].Lines.Count != pattern.Lines.Count)
            throw new System.FormatException("PAT 名称或描述不能改变定义结构。");
        return text;
    }

    internal static HatchPatLine FromDefinition(double direction, double baseX, double baseY,
        double offsetX, double offsetY, System.Collections.Generic.IEnumerable<double> dashes,
        double scale, double rotation, HatchPoint origin)
    {
        var originX = baseX - origin.X;
        var originY = baseY - origin.Y;
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);
        // This inverts the DXF transform: origin removed, rotation undone, scale divided out, and
        // offsets turned back into along and across components by the world direction.
        var angle = ((direction - rotation) % (Math.PI * 2) + Math.PI * 2) % (Math.PI * 2);
        return new HatchPatLine(angle * 180 / Math.PI,
            (originX * cos + originY * sin) / scale, (-originX * sin + originY * cos) / scale,
            (offsetX * Math.Cos(direction) + offsetY * Math.Sin(direction)) / scale,
            (-offsetX * Math.Sin(direction) + offsetY * Math.Cos(direction)) / scale,
            System.Linq.Enumerable.Select(dashes, dash => dash / scale));
    }

    /// <summary>
    /// G15 in invariant culture gives '.' decimals without group separators, which keeps the
    /// comma-split fields intact for the parser.
    /// </summary>
    internal static string Format(double value) =>
        value.ToString(NumberFormat, CultureInfo.InvariantCulture);
}
