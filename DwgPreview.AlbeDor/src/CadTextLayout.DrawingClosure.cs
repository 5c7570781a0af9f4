/*
 * Contains a glyph layout record, handling for zero-length hatch dashes, and an OpenGL control
 * with its failure exception. Hatch dots are handled in two halves that share one 0.1 cap.
 * WithEvaluationPattern swaps in a rebuilt pattern in which each dot takes part of the following
 * gap. DisplayCurves later recognises the resulting short marks in the pattern's frame and turns
 * them back into points. PreviewGlControl keeps the first GLFW failure from handle creation and
 * rethrows it, wrapped, from InitializeContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DwgPreview.AlbeDor.Adapters;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace DwgPreview.AlbeDor;

internal sealed record CadTextGlyph(
    char Code,
    Vector2 Offset,
    double AdvanceStart,
    double AdvanceWidth,
    Box2 InkBounds);

/// <summary>
/// Regular hatch patterns may hold zero-length dashes (dots). While the pattern is evaluated,
/// a dot followed by a gap is expanded into a short dash taken from that gap, and the
/// resulting marks are displayed as points again.
/// </summary>
internal static class HatchPatternDrawing {
    internal static void WithEvaluationPattern(LcHatch hatch, Action evaluate) {
        var source = hatch.Pattern;
        // Non-pattern fills, and patterns without a zero-length dash, are evaluated with no
        // substitution.
        if (source.Fill != HatchFillType.PatternFill ||
            !source.LineDefinitions.Any(line => line.Dashes.Contains(0))) {
            evaluate();
            return;
        }

        var lines = source.LineDefinitions.Select(line => new HatchPatternLine(line)).ToList();
        foreach (var line in lines) {
            var dashes = line.Dashes.ToArray();
            var removed = new HashSet<int>();
            for (int index = 0; index < dashes.Length; index++) {
                // A zero already merged into an earlier dot is skipped.
                if (dashes[index] != 0 || removed.Contains(index)) continue;
                int next = (index + 1) % dashes.Length;
                // Zeros straight after a dot are marked for removal, so a run of dots collapses
                // into one; wrapping back to the dot means every entry is zero.
                while (dashes[next] == 0 && next != index) { removed.Add(next); next = (next + 1) % dashes.Length; }
                if (next == index) {
                    throw new System.IO.InvalidDataException("Hatch dot pattern has no finite period.");
                }
                // A dot followed by a positive dash is dropped from the evaluation list.
                if (dashes[next] > 0) {
                    removed.Add(index);
                    continue;
                }
                // The dot takes at most 0.1 and never more than half the gap; e.g. [0, -0.5]
                // becomes [0.1, -0.4], keeping the period at 0.5. DotKind uses the same cap and
                // must stay in step.
                double overlap = Math.Min(2 * 0.05f, -dashes[next] / 2);
                dashes[index] = overlap;
                dashes[next] += overlap;
                // A gap wrapped round to the first entry is shortened at the start of the list,
                // which would draw every entry earlier by the overlap; the line starts that much
                // further along instead, so the dot keeps its place.
                if (next < index) {
                    line.BasePoint_X += overlap * Math.Cos(line.LineAngle);
                    line.BasePoint_Y += overlap * Math.Sin(line.LineAngle);
                }
            }
            // Merged zeros and dropped dots are filtered out by their original index.
            line.Dashes = dashes.Where((_, index) => !removed.Contains(index)).ToList();
        }

        /* Clone the definition and substitute it only while the pattern is evaluated. */
        var pattern = new HatchPattern(source.Name, lines, string.Empty) {
            Type = source.Type,
            Style = source.Style,
            Fill = source.Fill,
            Origin = source.Origin.Clone(),
            Angle = source.Angle,
            Scale = source.Scale,
        };
        hatch.Pattern = pattern;
        // The finally restores the original pattern even when evaluation throws.
        try { evaluate(); } finally { hatch.Pattern = source; }
    }

    internal static IEnumerable<Curve2d> DisplayCurves(
        HatchPattern pattern, IEnumerable<Curve2d> curves) {
        if (pattern is null || pattern.Fill != HatchFillType.PatternFill ||
            !pattern.LineDefinitions.Any(line => line.Dashes.Contains(0))) {
            return curves;
        }
        // The checks above run eagerly; the local iterator filters lazily as the caller
        // enumerates.
        return DisplayCurveSource();

        IEnumerable<Curve2d> DisplayCurveSource() {
            foreach (var curve in curves) {
                // Kind 1 becomes a point at the mark's start, kind 0 passes unchanged, kind 2 is
                // dropped; non-line curves always pass.
                int kind = curve is Line2d mark ? DotKind(pattern, mark) : 0;
                if (kind == 1) yield return new Point2d { XY = ((Line2d)curve).Start.Clone() };
                else if (kind == 0) yield return curve;
            }
        }
    }

    private static int DotKind(HatchPattern pattern, Line2d mark) {
        // Anything longer than the scaled cap plus tolerance is an ordinary dash.
        if (mark.Length > 2 * 0.05f * pattern.Scale + 1e-6) return 0;
        foreach (var line in pattern.LineDefinitions.Where(line => line.Dashes.Contains(0))) {
            // Maps the mark's start into the dash line's frame: undo pattern origin, angle and
            // scale, then the line's base point and angle.
            var local = mark.Start.Clone().Sub(pattern.Origin).RotateAround(
                    new Vector2(), -pattern.Angle).MultiplyScalar(1 / pattern.Scale)
                .Sub(new Vector2(line.BasePoint_X, line.BasePoint_Y))
                .RotateAround(new Vector2(), -line.LineAngle);
            // A zero PatternOffset_Y gives a non-finite band; points more than 1e-7 off a row are
            // skipped for this line.
            double band = Math.Round(local.Y / line.PatternOffset_Y);
            double period = line.Dashes.Sum(Math.Abs);
            if (!PreviewCompatibility.IsFinite(band) ||
                period <= 0 || Math.Abs(local.Y - band * line.PatternOffset_Y) > 1e-7) {
                continue;
            }
            double sourceX = 0;
            double markX = local.X - band * line.PatternOffset_X;
            for (int i = 0; i < line.Dashes.Count; i++) {
                double length = line.Dashes[i];
                if (length == 0) {
                    int next = (i + 1) % line.Dashes.Count;
                    while (line.Dashes[next] == 0 && next != i)
                        next = (next + 1) % line.Dashes.Count;
                    if (line.Dashes[next] < 0) {
                        double overlap = Math.Min(2 * 0.05f, -line.Dashes[next] / 2);
                        // Offset from this dot folded into one period; e.g. period 0.5, dot at 0,
                        // mark at 1.0 gives 0, kind 1, while a mark at 1.05 with overlap 0.1 gives
                        // 0.05, kind 2.
                        double relative = markX - sourceX;
                        relative -= Math.Round(relative / period) * period;
                        if (Math.Abs(relative) < 1e-7) return 1;
                        if (relative > 0 && relative < overlap - 1e-7) return 2;
                    }
                }
                // sourceX becomes the start of the next entry within the period.
                sourceX += Math.Abs(length);
            }
        }
        return 0;
    }
}

/// <summary>
/// OpenGL view host that keeps the first context creation failure and reports it when the
/// context is initialized.
/// </summary>
internal sealed class PreviewGlControl : OpenTK.WinForms.GLControl {
    private OpenTK.Windowing.GraphicsLibraryFramework.GLFWException creationError;

    public PreviewGlControl(OpenTK.WinForms.GLControlSettings settings)
        : base(settings) { }

    protected override void OnHandleCreated(EventArgs e) {
        // The GLFW failure is swallowed and only the first one kept, so InitializeContext can
        // report it.
        try { base.OnHandleCreated(e); }
        catch (OpenTK.Windowing.GraphicsLibraryFramework.GLFWException ex) {
            creationError ??= ex;
        }
    }

    internal void InitializeContext() {
        // Reading Handle creates the handle if needed, which runs OnHandleCreated and may record a
        // failure before the check.
        _ = Handle;
        if (creationError is { } failure)
            throw new PreviewGraphicsUnavailableException(failure);
        // This failure is wrapped the same way, so both paths surface as one exception type.
        try { MakeCurrent(); }
        catch (OpenTK.Windowing.GraphicsLibraryFramework.GLFWException error) {
            throw new PreviewGraphicsUnavailableException(error);
        }
    }
}

/// <summary>Raised when the OpenGL backend cannot start in this session.</summary>
internal sealed class PreviewGraphicsUnavailableException : InvalidOperationException {
    public PreviewGraphicsUnavailableException(OpenTK.Windowing.GraphicsLibraryFramework.GLFWException error)
        : base("当前会话无法初始化图纸预览所需的 OpenGL。请检查显卡驱动或远程显示环境，然后重新加载。", error) { }
}
