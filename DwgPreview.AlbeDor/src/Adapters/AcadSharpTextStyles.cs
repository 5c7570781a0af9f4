/*
 * Copies the source drawing's text styles into the document's style table, resolving each font
 * against admitted fonts and returning issue messages per style. The template's Standard style
 * supplies the fallback font and big font. Each non-shape style is validated, its font requested
 * from the file name or extended data, then written onto a matching or new style. A failure in one
 * style is caught and recorded so the rest still import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using AlbeDor.Core;
using AlbeDor.Core.Enums;
using LCTextStyle = AlbeDor.Core.Text.LcTextStyle;

namespace DwgPreview.AlbeDor.Adapters
{
    internal static class AcadSharpTextStyles
    {
        internal static Dictionary<string, string[]> Import(LcDocument document, CadDocument source)
        {
            Dictionary<string, string[]> issuesByStyle = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // First throws if the template has no Standard style; the import also stops if
            // Standard's font is not admitted, because every unresolved font falls back to it.
            LCTextStyle standard = document.TextStyles.First(style => style.StyleName.Equals("Standard", StringComparison.OrdinalIgnoreCase));
            string fallback = CadTextFonts.FindAdmitted(standard.FontFileName, null)?.Name
                ?? throw new InvalidDataException($"The template's fallback font is unavailable: {standard.FontFileName}");
            // May be null; big-font resolution then falls back to the regular fallback font.
            string big = CadTextFonts.FindAdmitted(standard.BigFontFileName, null)?.Name;
            foreach (TextStyle style in source.TextStyles)
            {
                // Shape-file styles are skipped and get no entry in the returned map.
                if (style.IsShapeFile) continue;
                List<string> issues = new List<string>();
                try
                {
                    // Width must be positive while heights may be zero; this runs before any
                    // lookup, so a rejected style leaves the document's style untouched.
                    if (!PreviewCompatibility.IsFinite(style.Width) || style.Width <= 0
                        || !PreviewCompatibility.IsFinite(style.Height) || style.Height < 0
                        || !PreviewCompatibility.IsFinite(style.LastHeight) || style.LastHeight < 0
                        || !PreviewCompatibility.IsFinite(style.ObliqueAngle))
                        throw new InvalidDataException("Invalid text-style size/width/oblique angle");
                    string font = Resolve(FontRequest(style), fallback, issues);
                    // A blank big-font name means none, which also clears IsUsingBigFont below.
                    string bigFont = string.IsNullOrWhiteSpace(style.BigFontFilename) ? null : Resolve(style.BigFontFilename, big ?? fallback, issues);
                    // Names match case-insensitively, so an existing style is updated rather than
                    // duplicated.
                    LCTextStyle lc = document.TextStyles.FirstOrDefault(item => item.StyleName.Equals(style.Name, StringComparison.OrdinalIgnoreCase));
                    if (lc == null) { lc = document.CreateObject<LCTextStyle>(); lc.StyleName = style.Name; document.TextStyles.Add(lc); }
                    lc.FontFileName = font; lc.BigFontFileName = bigFont;
                    lc.IsUsingBigFont = bigFont != null;
                    // Every miss and replace flag is cleared because the stored names are already
                    // admitted or fallback fonts.
                    lc.IsFontMiss = false; lc.IsBigFontMiss = false;
                    lc.IsUseReplaceFont = false; lc.IsUseReplaceBigFont = false;
                    lc.ReplaceFontFileName = null; lc.ReplaceBigFontFileName = null;
                    lc.TextSize = style.Height; lc.AutoTextSize = style.LastHeight; lc.WidthFactor = style.Width;
                    // Radians become degrees, e.g. π/12 becomes 15.
                    lc.ObliqueAngle = style.ObliqueAngle * 180 / Math.PI;
                    lc.Vertical = style.Flags.HasFlag(StyleFlags.VerticalText);
                    lc.Backward = style.MirrorFlag.HasFlag(TextMirrorFlag.Backward);
                    lc.UpsideDown = style.MirrorFlag.HasFlag(TextMirrorFlag.UpsideDown);
                    lc.FontStyle = style.TrueType.HasFlag(FontFlags.Bold) ? style.TrueType.HasFlag(FontFlags.Italic) ? FontStyle.BoldItalic : FontStyle.Bold : style.TrueType.HasFlag(FontFlags.Italic) ? FontStyle.Italic : FontStyle.Regular;
                }
                catch (Exception exception)
                {
                    issues.Add("文字样式导入失败：" + exception.GetType().Name + ": " + exception.Message);
                }
                // Each processed style gets an entry, empty when nothing went wrong; a later style
                // whose name differs only in case replaces the earlier entry in this
                // case-insensitive map.
                issuesByStyle[style.Name] = issues.Select(issue => "文字样式 " + style.Name + ": " + issue).ToArray();
            }
            return issuesByStyle;
        }

        private static string Resolve(string requested, string fallback, List<string> issues)
        {
            ThreeJs4Net.LcFont admitted = CadTextFonts.FindAdmitted(requested, issues);
            if (admitted != null) return admitted.Name;
            issues.Add("字体不可用，使用 " + fallback + "：" + (requested ?? "<empty>"));
            return fallback;
        }

        private static string FontRequest(TextStyle style)
        {
            if (!string.IsNullOrWhiteSpace(style.Filename)) return style.Filename;
            // Without a file name, the first string record of the ACAD extended-data entry is
            // used; if there is none the result is null, which Resolve reports and replaces with
            // the fallback.
            ExtendedData wellKnown = style.ExtendedData.FirstOrDefault(entry => entry.Key.Name.Equals("ACAD", StringComparison.OrdinalIgnoreCase)).Value;
            return wellKnown == null ? null : wellKnown.Records.OfType<ExtendedDataString>().FirstOrDefault()?.Value;
        }
    }
}
