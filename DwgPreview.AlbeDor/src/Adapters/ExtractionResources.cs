/*
 * Copies line types and text styles from an extracted CAD document into an AlbeDor LcDocument,
 * putting a fallback font in place of any requested font that is not among the loaded fonts.
 * Initialize imports every line type through CadLineTypes. It then creates or updates one
 * LcTextStyle per source style, resolving font names with Find against FontManager's loaded fonts.
 * Warnings for each style are stored under the style name, ignoring case. AddStyleIssues later
 * appends them to a caller's list, so it only reports something after Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Text;
using ThreeJs4Net;

namespace DwgPreview.AlbeDor.Adapters
{
    internal sealed class ExtractionResources
    {
        private LcDocument document;
        private ExtractedCadDocument source;
        /// <summary>
        /// Keyed by style name ignoring case; a later source style with the same name overwrites
        /// the earlier entry.
        /// </summary>
        private readonly Dictionary<string, string[]> styleIssues;
        public ExtractionResources(LcDocument document, ExtractedCadDocument input) { this.document = document; source = input; styleIssues = new(StringComparer.OrdinalIgnoreCase); LineTypes = new(this.document, source.LineTypeScale); }
        internal CadLineTypes LineTypes { get; }

        internal void Initialize()
        {
            foreach (var lineType in source.LineTypes) LineTypes.Import(lineType.Name, lineType.Description, lineType.Dashes.ToArray(), lineType.HasComplexSegments);
            // Returning here, before the Standard lookup, means a template without a usable
            // default font fails only when there are styles to resolve.
            if (source.TextStyles.Count == 0) return;
            // First throws if the document has no style named Standard.
            var defaultStyle = document.TextStyles.First(style => style.StyleName.Equals("Standard", StringComparison.OrdinalIgnoreCase));
            // The fallback is the loaded font matching Standard's font file, and it replaces every
            // style font that Find cannot locate.
            var fallback = Find(defaultStyle.FontFileName)?.Name ?? throw new InvalidDataException("预览模板缺少已加载的默认字体：" + defaultStyle.FontFileName);
            foreach (var source in this.source.TextStyles)
            {
                var issues = new List<string>();
                // An existing style with the same name in any case is updated in place rather than
                // duplicated.
                var style = document.TextStyles.FirstOrDefault(item => item.StyleName.Equals(source.Name, StringComparison.OrdinalIgnoreCase));
                if (style is null)
                {
                    style = document.CreateObject<LcTextStyle>();
                    style.StyleName = source.Name;
                    document.TextStyles.Add(style);
                }
                style.FontFileName = Resolve(source.Font, fallback, issues);
                // A blank big font leaves BigFontFileName null and IsUsingBigFont false. An
                // unknown but non-blank big font resolves to the fallback and still counts as in
                // use.
                style.BigFontFileName = String.IsNullOrWhiteSpace(source.BigFont) ? null : Resolve(source.BigFont, fallback, issues);
                style.IsUsingBigFont = !String.IsNullOrWhiteSpace(source.BigFont);
                // The missing and replacement flags are cleared because Resolve has already put
                // the fallback into the file name fields.
                style.IsFontMiss = false; style.IsBigFontMiss = false; style.IsUseReplaceFont = false;
                style.IsUseReplaceBigFont = false; style.ReplaceFontFileName = null; style.ReplaceBigFontFileName = null;
                style.WidthFactor = source.WidthFactor; style.TextSize = source.Height;
                // The source angle is in radians and AlbeDor expects degrees; for example, 0.2618
                // rad becomes 15 degrees.
                style.ObliqueAngle = source.ObliqueAngle * 180 / Math.PI; style.Vertical = source.Vertical;
                // Each issue gets the style name as a prefix; a style whose fonts all resolved
                // stores an empty array.
                styleIssues[source.Name] = issues.Select(issue => "文字样式 " + source.Name + "：" + issue).ToArray();
            }
        }

        internal void AddStyleIssues(string name, List<string> issues)
        {
            if (styleIssues.TryGetValue(name, out var result)) issues.AddRange(result);
        }

        /// <summary>
        /// Returns the found font's Name, or records an issue naming the request and returns the
        /// fallback.
        /// </summary>
        private static string Resolve(string request, string fallback, List<string> issues)
        {
            var font = Find(request);
            if (font is not null) return font.Name;
            issues.Add("字体不可用，使用 " + fallback + "：" + request);
            return fallback;
        }

        /// <summary>
        /// Returns null for a blank request, otherwise the first loaded font that matches. A font
        /// matches by Name, by file name, or, only when the request has no extension, by file name
        /// without extension. For example, the request "simplex" matches a font whose FilePath ends
        /// in simplex.shx.
        /// </summary>
        private static LcFont Find(string request)
        {
            if (String.IsNullOrWhiteSpace(request)) return null;
            var leaf = Path.GetFileName(request);
            return FontManager.GetAllFont().Values.FirstOrDefault(font => font.Name.Equals(request, StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(font.FilePath).Equals(leaf, StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(leaf).Length == 0 && Path.GetFileNameWithoutExtension(font.FilePath).Equals(leaf, StringComparison.OrdinalIgnoreCase));
        }
    }
}
