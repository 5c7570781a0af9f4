/*
 * Validates a hatch's saved pattern-family lines and builds a native HatchPattern from them. Each
 * line is checked for finite values, mirrored when the hatch is reflected, and rejected if its
 * rows have no perpendicular spacing or its dash list has no visible mark. The assembled pattern
 * then has its own scale and rotation removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace DwgPreview.AlbeDor;

/// <summary>
/// Converts only the source DWG HATCH pattern family into AlbeDor's native
/// pat/shx HatchPattern resource.
/// </summary>
static class CadHatchPatterns
{
    internal static HatchPattern FromSaved(string name, int type, int style,
        double angle, double scale, bool reflected, IEnumerable<HatchPatternLine> saved)
    {
        if (!PreviewCompatibility.IsFinite(angle) || !PreviewCompatibility.IsFinite(scale) || scale <= 0)
            throw new InvalidDataException("Invalid saved hatch angle/scale.");
        var converted = new List<HatchPatternLine>();
        foreach (var source in saved)
        {
            if (new[] { source.LineAngle, source.BasePoint_X, source.BasePoint_Y, source.PatternOffset_X, source.PatternOffset_Y }
                .Concat(source.Dashes).Any(value => !PreviewCompatibility.IsFinite(value)))
                throw new InvalidDataException("Nonfinite hatch pattern definition.");
            var line = new HatchPatternLine(source);
            if (reflected)
            {
                // Reflection mirrors across the Y axis: angle θ becomes π−θ and X components flip,
                // so 30° becomes 150°.
                line.LineAngle = Math.PI - line.LineAngle;
                line.BasePoint_X = -line.BasePoint_X;
                line.PatternOffset_X = -line.PatternOffset_X;
            }
            // Row spacing is the offset's component along the line normal (−sinθ, cosθ); at θ=0
            // with offset (1, 0.5) it is 0.5.
            var perpendicular = -Math.Sin(line.LineAngle) * line.PatternOffset_X +
                Math.Cos(line.LineAngle) * line.PatternOffset_Y;
            // Dashes need at least one non-negative entry (a dash or dot) and a nonzero total
            // length; an empty list means a solid line and passes.
            if (perpendicular == 0 || (line.Dashes.Count > 0 &&
                (!line.Dashes.Any(value => value >= 0) || line.Dashes.Sum(Math.Abs) == 0)))
                throw new NotSupportedException("Hatch family has no perpendicular spacing or visible marks.");
            converted.Add(line);
        }
        if (converted.Count == 0) throw new InvalidDataException("Pattern hatch has no saved definition lines.");
        var pattern = new HatchPattern(name, converted, "")
        {
            Type = (HatchType)type,
            Style = (HatchStyle)style,
            Fill = default(HatchFillType),
            Origin = new Vector2(),
            Angle = reflected ? Math.PI - angle : angle,
            Scale = scale,
        };
        HatchPattern.RemoveScaleAndRotation(pattern, pattern.Scale, pattern.Angle, pattern.Origin);
        return pattern;
    }
}
