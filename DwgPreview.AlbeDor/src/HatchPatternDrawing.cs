/*
 * Deals with hatch pattern lines that contain zero-length dashes (dots). WithEvaluationPattern
 * swaps in a copy of the pattern where each dot becomes a short dash taken from the gap after it,
 * and runs the caller's evaluation against that copy. It restores the original pattern when the
 * evaluation finishes. DisplayCurves then looks at the resulting segments. It turns a segment that
 * starts exactly at a widened dot back into a point, and drops short pieces that begin inside one.
 * DotKind uses the same dot length and cluster scan, so the two methods match only while they
 * agree on DotExtension and the gap rule.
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

internal static class HatchPatternDrawing
{
    /// <summary>
    /// The longest length a dot is widened to, in pattern units; DotKind scales it by the pattern
    /// scale.
    /// </summary>
    private const double DotExtension = 0.10000000149011612;

    /// <summary>
    /// Evaluates the hatch with each dot widened to a short dash taken from the gap that follows it.
    /// </summary>
    internal static void WithEvaluationPattern(LcHatch hatch, Action evaluate)
    {
        var pattern = hatch.Pattern;
        if (pattern.Fill == HatchFillType.PatternFill
            && pattern.LineDefinitions.Any(line => line.Dashes.Contains(0)))
        {
            // The swap works on copies of the line definitions, so the pattern stored on the hatch
            // is never edited.
            var evaluation = pattern.LineDefinitions
                .Select(line => new HatchPatternLine(line))
                .ToList();
            foreach (var patternLine in evaluation)
            {
                var dashes = patternLine.Dashes.ToArray();
                var removed = new HashSet<int>();
                for (var index = 0; index < dashes.Length; index++)
                {
                    // A zero already marked removed sat inside an earlier cluster of dots and is
                    // skipped.
                    if (dashes[index] != 0 || removed.Contains(index)) continue;
                    // Scans forward, wrapping past the end, to the first non-zero entry; any zeros
                    // passed on the way are marked removed, so coincident dots collapse into one.
                    var clusterPeriod = (index + 1) % dashes.Length;
                    while (dashes[clusterPeriod] == 0 && clusterPeriod != index)
                    {
                        removed.Add(clusterPeriod);
                        clusterPeriod = (clusterPeriod + 1) % dashes.Length;
                    }
                    // A line made entirely of zeros brings the scan back to its start, and no dash
                    // length can be derived from it.
                    if (clusterPeriod == index)
                        throw new InvalidDataException("Hatch dot pattern has no finite period.");
                    // A dot followed by a dash lies at the dash's start and is already drawn, so
                    // it is dropped.
                    if (dashes[clusterPeriod] > 0)
                    {
                        removed.Add(index);
                        continue;
                    }
                    // The dot takes at most half the following gap. For example, [0, -0.5] becomes
                    // [0.1, -0.4] and [0, -0.1] becomes [0.05, -0.05]; the sum of absolute
                    // lengths, which is the repeat period, stays the same.
                    var dotLength = Math.Min(DotExtension, -dashes[clusterPeriod] / 2.0);
                    dashes[index] = dotLength;
                    dashes[clusterPeriod] += dotLength;
                    // A gap wrapped round to the first entry is shortened at the start of the list,
                    // which would draw every entry earlier by the dot length; the line starts that
                    // much further along instead, so the dot keeps its place.
                    if (clusterPeriod < index)
                    {
                        patternLine.BasePoint_X += dotLength * Math.Cos(patternLine.LineAngle);
                        patternLine.BasePoint_Y += dotLength * Math.Sin(patternLine.LineAngle);
                    }
                }
                // Entries marked removed are filtered out only after the whole line has been
                // processed, so indexes stay valid during the loop.
                patternLine.Dashes = dashes.Where((_, index) => !removed.Contains(index)).ToList();
            }
            var displayPattern = new HatchPattern(pattern.Name, evaluation, "")
            {
                Type = pattern.Type,
                Style = pattern.Style,
                Fill = pattern.Fill,
                Origin = pattern.Origin.Clone(),
                Angle = pattern.Angle,
                Scale = pattern.Scale
            };
            hatch.Pattern = displayPattern;
            // The finally block puts the original pattern back even when evaluate throws.
            try { evaluate(); }
            finally { hatch.Pattern = pattern; }
        }
        else
        {
            evaluate();
        }
    }
    internal static IEnumerable<Curve2d> DisplayCurves(HatchPattern? pattern, IEnumerable<Curve2d> curves)
    {
        // Without dot entries, the input sequence is returned as is and no classification is done.
        if (pattern is null || pattern.Fill != HatchFillType.PatternFill
            || !pattern.LineDefinitions.Any(line => line.Dashes.Contains(0)))
        {
            return curves;
        }
        return Emit();
        IEnumerable<Curve2d> Emit()
        {
            foreach (var curve in curves)
            {
                // Kind 1 becomes a point at the segment start, kind 0 passes through, and kind 2
                // is dropped; non-line curves always pass through.
                var kind = curve is Line2d line ? DotKind(pattern, line) : 0;
                if (kind == 1)
                    yield return new Point2d { XY = ((Line2d)curve).Start.Clone() };
                else if (kind == 0)
                    yield return curve;
            }
        }
    }
    private static int DotKind(HatchPattern pattern, Line2d mark)
    {
        // Anything longer than a scaled, widened dot (plus a small tolerance) is an ordinary dash.
        if (mark.Length > DotExtension * pattern.Scale + 1e-6) return 0;
        foreach (var line in pattern.LineDefinitions.Where(line => line.Dashes.Contains(0)))
        {
            // Maps the segment start into the line definition's own frame: removes the pattern
            // origin, rotation and scale, then the line's base point and angle, so X runs along
            // the line and Y across its rows.
            var inLine = mark.Start.Clone().Sub(pattern.Origin)
                .RotateAround(new Vector2(), -pattern.Angle).MultiplyScalar(1 / pattern.Scale)
                .Sub(new Vector2(line.BasePoint_X, line.BasePoint_Y))
                .RotateAround(new Vector2(), -line.LineAngle);
            // Y over the row offset gives the nearest row index. A start more than 1e-7 off that
            // row is skipped, and so is a period that fails the finiteness check, as happens when
            // the row offset is zero.
            var period = Math.Round(inLine.Y / line.PatternOffset_Y);
            var pitch = line.Dashes.Sum(Math.Abs);
            if (!PreviewCompatibility.IsFinite(period) || pitch <= 0 || Math.Abs(inLine.Y - period * line.PatternOffset_Y) > 1e-7)
                continue;
            var lineCoordinate = 0.0;
            // Removes the along-line shift that rows accumulate, leaving the position within this
            // row's dash sequence.
            var phase = inLine.X - period * line.PatternOffset_X;
            for (var index = 0; index < line.Dashes.Count; index++)
            {
                var length = line.Dashes[index];
                if (length == 0)
                {
                    var clusterPeriod = (index + 1) % line.Dashes.Count;
                    while (line.Dashes[clusterPeriod] == 0 && clusterPeriod != index)
                        clusterPeriod = (clusterPeriod + 1) % line.Dashes.Count;
                    if (line.Dashes[clusterPeriod] < 0)
                    {
                        var gap = Math.Min(DotExtension, -line.Dashes[clusterPeriod] / 2);
                        // The distance from this dot's position is folded into the range of one
                        // pitch around zero. For example, with pitch 0.5 and a distance of 0.5,
                        // local is 0 and the segment counts as the dot itself.
                        var local = phase - lineCoordinate - Math.Round((phase - lineCoordinate) / pitch) * pitch;
                        if (Math.Abs(local) < 1e-7) return 1;
                        // A start inside the widened part but not at its beginning is a clipped
                        // remnant of the dot.
                        if (local > 0 && local < gap - 1e-7) return 2;
                    }
                }
                lineCoordinate += Math.Abs(length);
            }
        }
        return 0;
    }
}
