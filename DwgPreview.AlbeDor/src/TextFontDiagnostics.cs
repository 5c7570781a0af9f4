/*
 * Writes a TextFonts.json diagnostic that links the report's font resolutions to the text elements
 * that use them. The file records each selected font's provider, file path and hash, plus
 * per-glyph details for up to 32 text elements. Elements whose style had its font changed are
 * sampled first. Each font lookup and each element is wrapped in its own try block, so one failure
 * adds an error entry instead of stopping the whole dump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace DwgPreview.AlbeDor;

internal static class TextFontDiagnostics
{
    internal static void Save(string directory, LcDocument document, AuditedDrawing audit, ProbeReport report)
    {
        // When the report has no text fonts, nothing is written and no TextFonts.json is created.
        if (report.TextFonts.Count == 0)
            return;

        // These are the style names whose font resolution is anything other than "original",
        // matched case-insensitively; they decide which text elements are sampled first.
        var changedFonts = report.TextFonts
            .Where(font => font.Status != "original")
            .Select(font => font.StyleName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only audit sources that carry a AlbeDorId can be matched back to a text element;
        // ToDictionary throws if two sources share an id.
        var sources = audit.Sources.Where(source => source.AlbeDorId.HasValue)
            .ToDictionary(source => source.AlbeDorId!.Value);
        var providers = new List<object>();
        // Null selected fonts are dropped, and names that differ only in case are looked up once.
        foreach (var name in report.TextFonts.Select(font => font.SelectedFont).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var font = ThreeJs4Net.FontManager.GetFont(name);
                providers.Add(new
                {
                    selectedFont = name,
                    providerType = font?.GetType().Name,
                    filePath = font?.FilePath,
                    fileSha256 = font != null && File.Exists(font.FilePath) ? ProbeIo.Hash(font.FilePath) : null
                });
            }
            catch (Exception ex)
            {
                providers.Add(new { selectedFont = name, error = ex.Message });
            }
        }
        var exactLines = new List<object>();
        // Ordering by the boolean puts true first, so texts with changed-font styles fill the 32
        // slots before the others; this 32 must match sampledLimit below.
        foreach (var text in Enumerable.OfType<LcText>(audit.Elements).OrderByDescending(text => changedFonts.Contains(text.TextStyleName)).Take(32))
        {
            // A text with no matching audit source keeps source as null, so its handle and source
            // fields are written as null.
            sources.TryGetValue(text.Id, out var source);
            try
            {
                var style = document.TextStyles.GetTextStyleByName(text.TextStyleName)?.GetTextStyle(new global::AlbeDor.MathLib.TextStyle());
                var metrics = CadTextMetrics.Create(text, out var metricError);
                var state = text.GetColorValue();
                exactLines.Add(new
                {
                    sourceId = text.Id,
                    sourceHandle = source?.Handle,
                    styleName = text.TextStyleName,
                    contentPrefix = new string(text.Contents.Take(96).ToArray()),
                    contentLength = text.Contents.Length,
                    contentCodePointsPrefix = text.Contents.Take(24)
                        .Select(code => $"U+{(int)code:X4}")
                        .ToArray(),
                    renderable = text.Renderable,
                    inputColorArgb = state.ToString("X8"),
                    resolvedDisplayColorRgb = PreviewTextColors.DisplayRgb(
                        state,
                        report.Options,
                        default(CadDisplayColor),
                        ink: true).ToString("X6"),
                    contentHeight = text.Height,
                    widthFactor = text.WidthFactor,
                    fontFileName = style?.FontFileName,
                    bigFontFileName = style?.BigFontFileName,
                    fontName = metrics?.FontName,
                    glyphMetrics = metrics?.Glyphs.Length,
                    emSize = metrics?.EmSize,
                    advanceWidth = metrics?.AdvancePositions.LastOrDefault(),
                    metricError,
                    previewBaseElementCount = source?.PrimitiveCount,
                    sourceIssues = source?.PreviewIssues.ToArray()
                });
            }
            catch (Exception ex) { exactLines.Add(new { sourceId = text.Id, sourceHandle = source?.Handle, error = ex.Message }); }
        }
        // Every sampled element and every font provider appears in this single file, including the
        // entries that only carry an error message.
        ProbeIo.WriteDiagnostics(Path.Combine(directory, "TextFonts.json"), new
        {
            schema = "dwg-preview.text-fonts.v1",
            sourceSha256 = report.SourceSha256,
            substituteMissingFonts = report.Options.SubstituteMissingFonts,
            exactColorRule = "exact_background_match_uses_foreground",
            customBackgroundArgb = report.Options.Background,
            resolutions = report.TextFonts,
            fontProviders = providers,
            sampledLimit = 32,
            glyphDetails = exactLines
        });
    }
}
