/*
 * Rewrites an SDK DXF, given as alternating group-code and value lines, so that its one HATCH
 * carries a custom PAT pattern. Embed copies pairs through unchanged, except inside the AcDbHatch
 * subclass. There it replaces the name and the solid flag. At the pattern-type code it writes the
 * transformed definition and drops the seed's own pattern data up to the seed-point count.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Calculation;

/// <summary>Embeds a custom PAT as the single normal Hatch in an SDK-owned DXF seed.</summary>
internal static class HatchPatDxf
{
    internal static string[] Embed(string[] seed, HatchPatPattern pattern,
        double scale, double angleRadians, HatchPoint origin)
    {
        if (seed.Length % 2 != 0) throw new FormatException("SDK DXF 的组码不完整。");
        var output = new List<string>();
        var inHatch = false;
        var inNormalHatch = false;
        var replaced = false;
        var replacements = 0;
        var hatchCount = 0;
        var angle = Normalize(angleRadians);
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        for (var i = 0; i < seed.Length; i += 2)
        {
            if (!int.TryParse(seed[i].Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var code)) throw new FormatException("SDK DXF 组码无效。");
            var value = seed[i + 1].Trim();
            // Any code 0 ends the previous entity, and only a HATCH opens a new hatch context and
            // is counted.
            if (code == 0)
            {
                inHatch = value == "HATCH";
                inNormalHatch = false;
                if (inHatch) hatchCount++;
            }
            if (inHatch && code == 100) inNormalHatch = value == "AcDbHatch";
            // Once the pattern is written, seed codes are skipped until code 98, which then falls
            // through to the copy branch; reaching a new entity first means the seed-point count
            // is missing.
            if (replaced)
            {
                if (code != 98)
                {
                    if (code == 0) throw new FormatException("SDK Hatch 缺少种子点计数组码。");
                    continue;
                }
                replaced = false;
            }
            if (inNormalHatch && code == 2) Add(2, pattern.Name);
            else if (inNormalHatch && code == 70) Add(70, "0");
            else if (inNormalHatch && code == 76)
            {
                replacements++;
                Add(76, "2"); AddNumber(52, angle * 180d / Math.PI); AddNumber(41, scale);
                Add(77, "0"); Add(78, pattern.Lines.Count.ToString(CultureInfo.InvariantCulture));
                foreach (var line in pattern.Lines)
                {
                    // Line direction is the PAT angle plus the hatch angle, so 45° under a 90°
                    // hatch gives 135°.
                    var lineAngle = Normalize(line.AngleDegrees % 360d * Math.PI / 180d + angle);
                    AddNumber(53, lineAngle * 180d / Math.PI);
                    // The base point is rotated, scaled, then shifted: base (1, 0), angle 90°,
                    // scale 2 and origin (10, 0) give (10, 2).
                    AddNumber(43, (line.BaseX * cos - line.BaseY * sin) * scale + origin.X);
                    AddNumber(44, (line.BaseX * sin + line.BaseY * cos) * scale + origin.Y);
                    // PAT offsets are along and across the line, so they turn by the line's own
                    // direction rather than the hatch angle.
                    AddNumber(45, (line.DeltaX * Math.Cos(lineAngle) - line.DeltaY * Math.Sin(lineAngle)) * scale);
                    AddNumber(46, (line.DeltaX * Math.Sin(lineAngle) + line.DeltaY * Math.Cos(lineAngle)) * scale);
                    Add(79, line.Dashes.Count.ToString(CultureInfo.InvariantCulture));
                    foreach (var dash in line.Dashes) AddNumber(49, dash * scale);
                }
                replaced = true;
            }
            else { output.Add(seed[i]); output.Add(seed[i + 1]); }
        }
        // Requires exactly one HATCH, one rewritten pattern-type code, and no skip still open at
        // the end of the seed.
        if (hatchCount != 1 || replacements != 1 || replaced) throw new FormatException("SDK DXF 必须包含且仅包含一个完整普通 Hatch。");
        return output.ToArray();

        void Add(int code, string value)
        {
            output.Add(code.ToString(CultureInfo.InvariantCulture));
            output.Add(value);
        }

        void AddNumber(int code, double value)
        {
            // Non-finite results from extreme scale or coordinates are refused, and "R" keeps each
            // written double round-trippable.
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("PAT 参数变换超出有限数值范围。");
            Add(code, value.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Maps any angle into [0, 2π), so -π/2 becomes 3π/2.
    /// </summary>
    private static double Normalize(double angle) =>
        (angle % (Math.PI * 2) + Math.PI * 2) % (Math.PI * 2);
}
