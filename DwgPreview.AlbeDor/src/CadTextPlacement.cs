/*
 * Maps CAD TEXT justification codes, flip flags and the oblique angle onto an LcText element, and
 * derives the offset and mirror matrix used when drawing it. Apply checks the codes and picks the
 * Alignment value and anchor point. For preview texts it also records the font key and the
 * baseline, and it appends recoverable problems to the caller's issues list instead of throwing.
 * Copy moves the same flag, oblique and preview state between elements. DrawOffset and SdkMirror
 * only read the element's alignment, height, rotation, location and flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;

namespace DwgPreview.AlbeDor;

internal static class CadTextPlacement
{
    internal static void Apply(LcText target, int horizontal, int vertical, Vector2 position, Vector2 alignment, double rotation,
        bool backward, bool upsideDown, bool reflected, List<string> issues, string? fontFile = null, double oblique = 0)
    {
        // Horizontal codes 0–5 and vertical codes 0–3 are accepted, and codes 3 and above are
        // valid only with vertical 0; for example, horizontal 4 with vertical 2 throws.
        if (horizontal is < 0 or > 5 || vertical is < 0 or > 3 || (horizontal >= 3 && vertical != 0))
        {
            throw new InvalidDataException("Invalid TEXT justification modes.");
        }

        // Codes 3 and 5 are two-point modes and are laid out in the left column.
        bool twoPoint = horizontal is 3 or 5;
        int column = twoPoint ? 0 : horizontal;
        // Vertical 0 gives values 1–3, vertical 1 gives 13–15, vertical 2 gives 10–12 and vertical
        // 3 gives 7–9, each offset by the column; for example, horizontal 2 with vertical 1 gives
        // 15, and horizontal 4 gives 5.
        target.AlignmentMode = vertical switch
        {
            0 => (Alignment)(column + 1),
            1 => (Alignment)(13 + column),
            2 => (Alignment)(10 + column),
            _ => (Alignment)(7 + column)
        };
        // Left-baseline text and two-point modes anchor at the first point; every other mode
        // anchors at the alignment point.
        target.Location = (horizontal == 0 && vertical == 0) || twoPoint ? position : alignment;
        target.Rotation = rotation;
        target.IsBackward = backward;
        // A reflected entity flips the upside-down flag, so when both flags are set they cancel
        // out.
        target.IsUpsideDown = upsideDown ^ reflected;
        // The oblique angle in radians is reduced to the range −π..π, snapped to 0 when tiny and
        // otherwise converted to degrees; for example, 2π+0.1 becomes 0.1 rad, about 5.73°.
        double slant = Math.IEEERemainder(oblique, 2 * Math.PI);
        target.Oblique = Math.Abs(slant) < 1e-8 ? 0 : slant * 180 / Math.PI;

        if (target is ICadPreviewText preview)
        {
            preview.SourceFontKey = CadTextFonts.Resolve(fontFile, issues)?.Name;
            // The first point is saved as the baseline even when Location took the alignment
            // point.
            preview.SavedBaseline = position.Clone();
            CadTextMetrics.Create(target, out string? metricsIssue);
            if (metricsIssue != null)
            {
                issues.Add(metricsIssue);
            }
        }

        if (twoPoint)
        {
            issues.Add("TEXT Aligned/Fit two-point scaling is not verified; displaying its saved baseline position and size.");
        }
    }

    /// <summary>
    /// If the source is not a preview text, the target's font key and saved baseline become null.
    /// </summary>
    internal static void Copy(LcText target, LcText source)
    {
        target.IsBackward = source.IsBackward;
        target.IsUpsideDown = source.IsUpsideDown;
        target.Oblique = source.Oblique;
        if (target is not ICadPreviewText preview)
        {
            return;
        }

        ICadPreviewText? origin = source as ICadPreviewText;
        preview.SourceFontKey = origin?.SourceFontKey;
        preview.SavedBaseline = origin?.SavedBaseline?.Clone();
    }

    internal static Vector2 DrawOffset(LcText text)
    {
        // Only values 13–15 (vertical code 1 in Apply) are shifted, by 0.3×height against the text
        // direction; at height 10 and rotation 0 the offset is (0, −3).
        if ((int)text.AlignmentMode is < 13 or > 15)
        {
            return new Vector2();
        }

        return new Vector2(0, -0.3 * text.Height).RotateAround(new Vector2(), text.Rotation * Math.PI / 180);
    }

    /// <summary>
    /// Upside-down text mirrors across the line through Location along the text direction, and
    /// backward text mirrors across the perpendicular line. When both are set the two mirrors
    /// compose, and when neither is set the result stays Identity.
    /// </summary>
    internal static Matrix3 SdkMirror(LcText text)
    {
        Matrix3 mirror = Matrix3.Identity;
        double angle = text.Rotation * Math.PI / 180;
        var direction = new Vector2(Math.Cos(angle), Math.Sin(angle));
        if (text.IsUpsideDown)
        {
            mirror *= Matrix3.GetMirror(text.Location, text.Location + direction);
        }
        if (text.IsBackward)
        {
            mirror *= Matrix3.GetMirror(text.Location, text.Location + new Vector2(-direction.Y, direction.X));
        }
        return mirror;
    }
}
