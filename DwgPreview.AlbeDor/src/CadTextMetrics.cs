/*
 * Lays out one TEXT entity glyph by glyph from TrueType metrics, producing per-glyph ink boxes,
 * cumulative pen positions, local bounds and a placement matrix. Create finds the style's font and
 * derives an em size from the TEXT height, the font baseline and the ink of capital A. It then
 * walks the contents, accumulating advances, and builds the rotation, mirror and width transform
 * at the saved baseline. Ink extents are measured once per font and character at a fixed design
 * size. Unsupported or invalid input gives null with an issue message instead of an approximate
 * layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace DwgPreview.AlbeDor;

/// <summary>Exact TEXT glyph layout, without font or layout compatibility fallback.</summary>
internal sealed record CadTextMetrics(
    string FontName, double EmSize, CadTextGlyph[] Glyphs,
    double[] AdvancePositions, Box2 LocalBounds, Matrix3 Transform)
{
    private const double DesignSize = 1024d;
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TtfFont,
        Dictionary<char, Box2>> InkCache = new();

    /// <summary>
    /// Returns the union of every contour and hole point of the glyph shaped at DesignSize, using
    /// 12 divisions per curve. Each result is cached per font and character, and the method throws
    /// NotSupportedException when the font yields no shape.
    /// </summary>
    private static Box2 DesignInk(TtfFont font, char code)
    {
        var cache = InkCache.GetOrCreateValue(font);
        if (cache.TryGetValue(code, out var ink)) return ink;
        ink = new Box2();
        foreach (var shape in (font.GetTextShape(code, DesignSize, 0)
            ?? throw new NotSupportedException("Missing TrueType glyph outline.")).Shapes)
        {
            var outline = shape.extractPoints(12);
            ink.ExpandByPoints(outline.shape.ToArray());
            if (outline.holes != null)
                foreach (var hole in outline.holes) ink.ExpandByPoints(hole.ToArray());
        }
        cache.Add(code, ink);
        return ink;
    }

    /// <summary>
    /// Maps the LocalBounds polygon through Transform, and then through parent when one is given,
    /// and takes its axis-aligned box, so rotated text gets a box enclosing its rotated rectangle.
    /// </summary>
    internal Box2 Bounds(Matrix3? parent = null)
        => (parent is null ? LocalBounds.ToPolygon(Transform) : LocalBounds.ToPolygon(Transform)
            .ApplyMatrix(parent)).ComputeBoundingBox();

    internal static CadTextMetrics? Create(LcText text, out string? issue)
    {
        issue = null;
        // Only text carrying a saved baseline can be placed; other text returns null without an
        // issue.
        if (text is not ICadPreviewText { SavedBaseline: not null } saved) return null;
        var style = text.Document.TextStyles.GetTextStyleByName(text.TextStyleName);
        if (style is null) { issue = "TEXT metric layout has no admitted text style."; return null; }
        // A font key stored with the text wins. Otherwise a missing style font is swapped for its
        // replacement only when replacement is enabled, and a font that is not TrueType returns
        // null without an issue.
        var font = FontManager.GetFont(saved.SourceFontKey
            ?? (style.IsFontMiss && style.IsUseReplaceFont ? style.ReplaceFontFileName : style.FontFileName)) as TtfFont;
        if (font is null) return null;
        try
        {
            if (text.Oblique != 0) throw new NotSupportedException("TEXT oblique metric layout is not verified; retaining SDK layout.");
            if (!font.IsLoaded) font.GetTextShape('A', 1d, 0d);
            var typeface = font.Loader.Typeface;
            if (!typeface.CharacterToGlyphMap.TryGetValue('A', out _))
                throw new NotSupportedException("TrueType font has no capital A metric.");
            // Em fraction that the TEXT height maps to; for example 0.7 with Height 2.5 and
            // DimScale 1 gives emSize ≈ 3.571.
            var baseline = typeface.Baseline - DesignInk(font, 'A').Min.Y / DesignSize;
            var emSize = text.Height * text.DimScale / baseline;
            if (!(PreviewCompatibility.IsFinite(emSize) && emSize > 0
                && PreviewCompatibility.IsFinite(text.WidthFactor) && text.WidthFactor > 0))
                throw new InvalidDataException("Invalid TEXT design size.");
            var glyphs = new List<CadTextGlyph>();
            // Holds the pen positions: it starts at 0 and gains one entry per character, so it
            // ends with Contents.Length + 1 values.
            var pending = new List<double> { 0 };
            var advance = 0d;
            var minX = 0d;
            var maxX = 0d;
            var minY = double.PositiveInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var code in text.Contents)
            {
                // A control character, a surrogate half or a character without a glyph aborts the
                // whole layout rather than being skipped.
                if (char.IsControl(code) || char.IsSurrogate(code)
                    || !typeface.CharacterToGlyphMap.TryGetValue(code, out var glyph))
                    throw new NotSupportedException($"TrueType metric layout is unavailable for U+{(int)code:X4}; retaining SDK fallback.");
                var delta = typeface.AdvanceWidths[glyph] * emSize;
                if (!PreviewCompatibility.IsFinite(delta) || delta < 0) throw new InvalidDataException("Invalid TrueType glyph advance.");
                // Whitespace moves the pen but adds no glyph and no ink to the bounds.
                if (!char.IsWhiteSpace(code))
                {
                    var ink = DesignInk(font, code);
                    var x = ink.Min.X * emSize / DesignSize;
                    var y = (typeface.Baseline - ink.Max.Y / DesignSize) * emSize;
                    var height = ink.Height * emSize / DesignSize;
                    if (new[] { x, y, height }.Any(value => !PreviewCompatibility.IsFinite(value)) || height < 0)
                        throw new InvalidDataException("Invalid TrueType glyph outline bounds.");
                    glyphs.Add(new(code, new(advance + x, y),
                        advance, delta, new Box2(new(advance + x, y), new(advance + ink.Max.X * emSize / DesignSize, y + height))));
                    minX = Math.Min(minX, advance + x);
                    maxX = Math.Max(maxX, advance + ink.Max.X * emSize / DesignSize);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y + height);
                }
                advance += delta;
                pending.Add(advance);
            }
            if (glyphs.Count == 0) { minY = 0; maxY = 0; }
            var radian = text.Rotation * Math.PI / 180d;
            var cos = Math.Cos(radian);
            var sin = Math.Sin(radian);
            var signX = text.WidthFactor * (text.IsBackward ? -1 : 1);
            var signY = text.IsUpsideDown ? -1 : 1;
            var origin = saved.SavedBaseline;
            // Row-major layout: the first column is the rotated and scaled X axis, the second is
            // the rotated Y axis, and the third is the saved baseline used as the translation.
            var transform = new Matrix3().Set(cos * signX, -sin * signY, origin.X,
                sin * signX, cos * signY, origin.Y, 0, 0, 1);
            return new CadTextMetrics(font.Name, emSize, glyphs.ToArray(), pending.ToArray(),
                new Box2(new Vector2(minX, minY), new Vector2(Math.Max(advance, maxX), maxY)), transform);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidDataException or KeyNotFoundException)
        {
            // Only these three exception kinds become an issue message; any other exception
            // reaches the caller.
            issue = ex.Message;
            return null;
        }
    }
}
