/*
 * Turns plain MTEXT into rows of TEXT-like preview lines, using a TrueType font's measured glyphs,
 * and supplies preview TEXT, attribute and MTEXT elements whose bounds come from those
 * measurements. Adapt turns away MTEXT with formatting codes, styled faces or no usable TTF.
 * Otherwise it copies the object into a CadPreviewMText, sets its font key and wrap width, then
 * calls Build. Build wraps each paragraph by measured width, stacks baselines from height and line
 * spacing, applies the attachment point and rotation, and stores one CadPreviewText per row.
 * CadTextFonts finds fonts already in FontManager, or loads a TTF from the system fonts folder and
 * registers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using Path = System.IO.Path;
using TtfFont = ThreeJs4Net.TtfFont;
using LcFont = ThreeJs4Net.LcFont;
using FontManager = ThreeJs4Net.FontManager;

namespace DwgPreview.AlbeDor
{
    // Each MTEXT paragraph is composed into TEXT-like rows using the glyph
    // advances measured by CadTextMetrics; the composed rows replace the
    // single unwrapped display line of each paragraph.
    internal static class CadMTextLayout
    {
        // Returns the original MTEXT when the text uses syntax the composed
        // TEXT rows cannot carry (control codes, stacks, formatting), when the
        // style is bold, italic or oblique, or when no TTF font is available.
        internal static LcMText Adapt(LcDocument document, LcMText source,
            string fontFile, double width, List<string> issues)
        {
            // \P separators are paragraph breaks; map them to the LF that
            // ExplainToFragment treats as a line break.
            string str = source.Contents.Replace("\\P", "\n");
            // A null style means the style name did not resolve, and the check below then keeps
            // the source.
            LcTextStyle textStyle = document.TextStyles.GetTextStyleByName(source.TextStyleName);
            // The test runs after \P is mapped, so LF is the only control character that passes;
            // any remaining backslash or brace, even a literal one, sends the text back unchanged.
            if (str.Any(c =>
                c == '\\' || c == '{' || c == '}' ||
                (char.IsControl(c) && c != '\n')) || textStyle == null
                || textStyle.Bold || textStyle.Italic
                || textStyle.ObliqueAngle != 0)
                return source;
            // Resolve is tried only when fontFile itself ends in .ttf; otherwise the style's font
            // path below is the only source.
            TtfFont font = null;
            if (string.Equals(Path.GetExtension(fontFile), ".ttf",
                StringComparison.OrdinalIgnoreCase))
                font = CadTextFonts.Resolve(fontFile, issues);
            // A font-miss style is drawn with its replace font, so compose
            // against that loaded TTF.
            string stylePath = textStyle.IsFontMiss && textStyle.IsUseReplaceFont
                ? textStyle.ReplaceFontFileName : textStyle.FontFileName;
            // The lookup uses the exact FontManager key; a registered non-TTF font gives null
            // through the as-cast, so the source is kept.
            if (font == null && !string.IsNullOrWhiteSpace(stylePath)
                && FontManager.GetAllFont().TryGetValue(stylePath, out var admittedFont))
                font = admittedFont as TtfFont;
            if (font == null) return source;
            try
            {
                // Copy does not build rows for a source that is not a CadPreviewMText, so FontKey
                // and SourceWidth must be set before the explicit Build call.
                var result = document.CreateObject<CadPreviewMText>();
                result.Copy(source);
                result.FontKey = font.Name;
                result.SourceWidth = width;
                Build(result);
                return result;
            }
            catch (Exception exception)
            {
                // Any exception from Build, such as invalid height or spacing, an unknown
                // attachment or unmeasurable glyphs, leaves the SDK MTEXT in place and records
                // why.
                issues.Add("MTEXT ordinary layout unavailable; retaining SDK layout: " + exception.Message);
                return source;
            }
        }

        /// <summary>
        /// Unions the ink box of every glyph; callers test the result with IsEmpty, since
        /// whitespace-only text has no ink.
        /// </summary>
        internal static Box2 Ink(CadTextMetrics metrics)
        {
            var result = new Box2();
            foreach (var glyph in metrics.Glyphs) result.Union(glyph.InkBounds);
            return result;
        }

        /// <summary>
        /// Keeps the vertical ink extent but rebuilds the horizontal extent from font bearings. A
        /// cursor walks the advances; each non-space glyph gives left = cursor + left bearing and
        /// right = cursor + advance − right bearing, all times EmSize. Example "ab" with advances
        /// 0.5, bearings 0.05 and EmSize 10: "a" gives 0.5 to 4.5; the cursor moves to 5; "b"
        /// reaches 9.5. The box is 0.5 to 9.5, width 9 at width factor 1. Leading spaces push the
        /// left edge right, and trailing spaces add nothing.
        /// </summary>
        private static Box2 AlignmentBounds(string value, CadTextMetrics metrics, double widthFactor)
        {
            var result = Ink(metrics);
            if (result.IsEmpty()) return result;
            // The cast needs the measured font to be a TTF; Build measures with the TTF key that
            // Adapt chose.
            var font = (TtfFont)FontManager.GetFont(metrics.FontName);
            var typeface = font.Loader.Typeface;
            var cursor = 0d;
            var left = double.PositiveInfinity;
            var right = double.NegativeInfinity;
            foreach (var character in value)
            {
                var glyphIndex = typeface.CharacterToGlyphMap[(int)character];
                if (!char.IsWhiteSpace(character)) {
                    left = Math.Min(left, cursor + typeface.LeftSideBearings[glyphIndex] * metrics.EmSize);
                    right = Math.Max(right, cursor + (typeface.AdvanceWidths[glyphIndex]
                        - typeface.RightSideBearings[glyphIndex]) * metrics.EmSize);
                }
                cursor += typeface.AdvanceWidths[glyphIndex] * metrics.EmSize;
            }
            // Min.X is clamped at zero, so a negative left bearing never moves the row's left edge
            // left of its origin.
            result.Min.X = Math.Max(0d, left) * widthFactor;
            result.Max.X = right * widthFactor;
            return result;
        }

        /// <summary>
        /// Accepts only a finite positive height, a finite wrap width of zero or more, and a
        /// spacing factor from 0.25 to 4; anything else throws before any rows are built.
        /// </summary>
        internal static void Build(CadPreviewMText text)
        {
            if (!PreviewCompatibility.IsFinite(text.TextHeight) || text.TextHeight <= 0
                || !PreviewCompatibility.IsFinite(text.SourceWidth) || text.SourceWidth < 0
                || !PreviewCompatibility.IsFinite(text.LineSpacingFactor)
                || text.LineSpacingFactor < 0.25 || text.LineSpacingFactor > 4)
                throw new InvalidDataException("Invalid MTEXT height/width/line spacing.");
            // Subtracting 7 maps the nine accepted attachment values to 0..8: the remainder by 3
            // picks the column and the quotient picks the row, both used below.
            var alignment = (int)text.TextAlignment - 7;
            if (alignment < 0 || alignment > 8) throw new NotSupportedException("Unknown MTEXT attachment.");
            // One hidden probe at the origin, with the same style, font, height and width factor
            // as the rows, measures every candidate string.
            var probe = text.Document.CreateObject<CadPreviewText>();
            probe.TextStyleName = text.TextStyleName; probe.SourceFontKey = text.FontKey;
            probe.Height = text.TextHeight; probe.WidthFactor = text.TextStyle.WidthFactor;
            probe.SavedBaseline = new Vector2(); probe.Location = new Vector2();
            // Wrapping measures growing prefixes many times, so results are cached by exact
            // ordinal text.
            var measured = new Dictionary<string, (CadTextMetrics Metrics, Box2 Bounds)>(StringComparer.Ordinal);
            (CadTextMetrics Metrics, Box2 Bounds) Measure(string value) {
                if (measured.TryGetValue(value, out var existing)) return existing;
                probe.TextString = value;
                // A failed measurement throws, which Adapt catches to keep the SDK layout.
                if (CadTextMetrics.Create(probe, out var reason) is not { } created)
                    throw new NotSupportedException(reason ?? "Unsupported MTEXT glyphs.");
                return measured[value] = (created, AlignmentBounds(value, created, probe.WidthFactor));
            }
            // Whitespace-only strings have empty bounds and count as zero width, so they never
            // force a wrap.
            double TextWidth(string value) { var bounds = Measure(value).Bounds; return bounds.IsEmpty() ? 0 : bounds.Width; }
            var strings = new List<string>();
            var paragraphStarts = new HashSet<int>();
            // Greedy word wrap. Index of each paragraph's first row is recorded for spacing, and
            // width 0 disables wrapping. Whitespace tokens wait in pending and are inserted only
            // between words: pending at a row start is dropped, and trailing spaces never reach
            // the row. An empty paragraph still adds one empty row.
            void AddParagraph(string value) {
                paragraphStarts.Add(strings.Count);
                if (text.SourceWidth == 0) { strings.Add(value.TrimEnd()); return; }
                string line = "", pending = "";
                foreach (var token in Tokens(value)) {
                    if (token.All(char.IsWhiteSpace)) { pending += token; continue; }
                    // Example with width 10: line "ab" and pending " " plus token "cd" measures
                    // "ab cd"; at 9 it stays, but at 11 "ab" is flushed and "cd" starts the next
                    // row.
                    var candidate = line + (line.Length == 0 ? "" : pending) + token;
                    if (line.Length > 0 && TextWidth(candidate) > text.SourceWidth) {
                        strings.Add(line); line = ""; pending = "";
                    }
                    // A token wider than the box is split by characters; a single character wider
                    // than the box still gets a row of its own.
                    if (TextWidth(token) > text.SourceWidth) {
                        foreach (var character in token) {
                            var extended = line + character;
                            if (line.Length > 0 && TextWidth(extended) > text.SourceWidth) { strings.Add(line); line = ""; }
                            line += character;
                        }
                    } else { line = line + (line.Length == 0 ? "" : pending) + token; }
                    pending = "";
                }
                strings.Add(line);
            }
            // Rows and paragraphs are cleared first so the fragments read below come only from
            // this explanation.
            text.MTextLines.Clear(); text.Paragraphs.Clear(); text.CharCount = 0;
            text.ExplainToFragment();
            string paragraph = "";
            // Fragment texts are joined and each line-break fragment closes a paragraph, so N
            // breaks give N+1 paragraphs; a trailing break yields a final empty row.
            foreach (var fragment in text.MTextLines.SelectMany(line => line.TextLists)) {
                if (fragment.LineBreak) { AddParagraph(paragraph); paragraph = ""; }
                else paragraph += fragment.Text;
            }
            AddParagraph(paragraph);
            if (strings.Count == 0) throw new InvalidDataException("MTEXT has no paragraphs.");
            var metricsAndBounds = strings.Select(Measure).ToArray();
            var nominal = text.TextHeight;
            // Baseline pitch is 5/3 of the height times the factor; height 2.5 and factor 1 give
            // about 4.1667.
            double expectedGap = nominal * 5.0 / 3.0 * text.LineSpacingFactor;
            bool exact = text.LineSpacingStyle == LineSpacingStyle.Exactly;
            // Each row's height is its ink top above the baseline; rows without ink count as the
            // nominal height.
            var heights = metricsAndBounds.Select(s => s.Bounds.IsEmpty() ? nominal : s.Bounds.Max.Y).ToArray();
            var baselines = new double[metricsAndBounds.Length];
            // The first baseline sits one nominal height below the insertion point, or lower if
            // the row's ink is taller and spacing is not Exactly.
            baselines[0] = -(exact ? nominal : Math.Max(nominal, heights[0]));
            // Without Exactly, each step adds half of the previous row's overshoot above nominal,
            // unless this row starts a paragraph, plus this row's own overshoot. With nominal 2.5,
            // previous ink 3.5 and current 3, the step is 4.1667 + 0.5 + 0.5 = 5.1667 inside a
            // paragraph, or 4.6667 at a paragraph start.
            for (int index = 1; index < baselines.Length; index++)
                baselines[index] = baselines[index - 1] - expectedGap - (exact ? 0 :
                    (paragraphStarts.Contains(index) ? 0 : Math.Max(0, heights[index - 1] - nominal) / 2) +
                    Math.Max(0, heights[index] - nominal));
            var last = metricsAndBounds[metricsAndBounds.Length - 1].Bounds;
            // Exactly reserves a third of the height as descent; otherwise it uses the last row's
            // ink depth below its baseline.
            var bottom = exact ? nominal / 3 : last.IsEmpty() ? 0 : -last.Min.Y;
            // Example: one row, Exactly, height 2.5 gives baseline −2.5, descent 0.8333 and
            // content height 3.3333.
            var contentHeight = -baselines[baselines.Length - 1] + bottom;
            // Both factors are 0, 0.5 or 1: left, centre or right for the column, and top, middle
            // or bottom for the row.
            double horizontal = alignment % 3 / 2.0, vertical = alignment / 3 / 2.0;
            var displayLines = new List<CadPreviewText>();
            for (int index = 0; index < strings.Count; index++)
            {
                var bounds = metricsAndBounds[index].Bounds;
                // −Min.X puts each row's ink at x = 0, and subtracting the column factor times its
                // own width aligns every row on its own. The vertical factor lifts all baselines,
                // so the box hangs from, centres on or rests on the insertion point. Rotation is
                // in degrees about the origin, then the offset is moved to Location.
                var location = new Vector2(bounds.IsEmpty() ? 0 : -bounds.Min.X - horizontal * bounds.Width,
                    baselines[index] + vertical * contentHeight)
                    .RotateAround(new Vector2(), text.Rotation * Math.PI / 180).Add(text.Location);
                var line = text.Document.CreateObject<CadPreviewText>();
                line.CopyStyle(text); line.Visible = text.Visible; line.Renderable = text.Renderable;
                line.TextString = strings[index]; line.TextStyleName = text.TextStyleName;
                line.Height = nominal; line.WidthFactor = probe.WidthFactor; line.SourceFontKey = text.FontKey;
                // Location gets a clone, so it and SavedBaseline never share one vector object.
                line.Location = location.Clone(); line.SavedBaseline = location; line.Rotation = text.Rotation;
                displayLines.Add(line);
            }
            text.DisplayLines = displayLines.ToArray();
            // The box width is that of the widest row; rows without ink count as zero.
            text.BoxWidth = metricsAndBounds.Max(s => s.Bounds.IsEmpty() ? 0 : s.Bounds.Width);
            text.BoxHeight = contentHeight; text.Height = contentHeight;
            // The first point is the box's top-left corner and the end point its bottom-right,
            // both offset from Location by the attachment factors.
            text.Firstpoint = text.Location.Clone().Add(-horizontal * text.BoxWidth, vertical * contentHeight);
            text.Endpoint = text.Firstpoint.Clone().Add(text.BoxWidth, -contentHeight);
            text.IsChange = text.IsReExplain = false; text.ResetBoundingBox();
        }

        // Word tokens for wrapping: spaces accumulate as word padding and
        // CJK ideographs split apart.
        private static IEnumerable<string> Tokens(string value)
        {
            // Example "ab 中文" yields "ab", " ", "中", "文"; every whitespace character is its own
            // token.
            var word = new StringBuilder();
            foreach (var code in value)
            {
                bool boundary = char.IsWhiteSpace(code) || (code >= 0x3400 && code <= 0x9fff);
                if (boundary && word.Length > 0) { yield return word.ToString(); word.Clear(); }
                if (boundary) yield return code.ToString(); else word.Append(code);
            }
            if (word.Length > 0) yield return word.ToString();
        }
    }

    // Attribute reference whose bounds follow the measured text metrics,
    // falling back to the SDK bounds when no metrics are available.
    internal sealed class CadPreviewAttributeRef : LcAttributeRef, ICadPreviewText
    {
        /// <summary>
        /// Setting the baseline resets the cached bounds so they are measured again.
        /// </summary>
        private Vector2 savedBaseline;
        public string SourceFontKey { get; set; }
        public Vector2 SavedBaseline {
            get => savedBaseline; set { savedBaseline = value; ResetBoundingBox(); }
        }

        public override Box2 GetBoundingBox() => Bounds(null);
        public override Box2 GetBoundingBox(Matrix3 matrix) => Bounds(matrix);
        /// <summary>
        /// Hidden or non-renderable attributes have empty bounds. Without metrics the SDK bounds
        /// are used; otherwise the untransformed metric bounds are cached and, given a parent
        /// matrix, the transformed bounds are returned.
        /// </summary>
        private Box2 Bounds(Matrix3 parent)
        {
            if (Invisible || !Renderable || !GetVisible()) return Box2.Empty;
            if (CadTextMetrics.Create(this, out _) is not { } metrics)
                return parent == null ? base.GetBoundingBox() : base.GetBoundingBox(parent);
            _ = Position; _boudingBox = metrics.Bounds();
            return parent == null ? _boudingBox : metrics.Bounds(parent);
        }

        /// <summary>
        /// The attribute flags are copied after base.Copy, then placement is copied by the same
        /// helper that CadPreviewText uses.
        /// </summary>
        public override void Copy(LcElement source)
        {
            base.Copy(source);
            var attribute = (LcAttributeRef)source;
            Invisible = attribute.Invisible; Verifiable = attribute.Verifiable;
            Preset = attribute.Preset; Prompt = attribute.Prompt;
            IsMTextAttributeDefinition = attribute.IsMTextAttributeDefinition;
            LockPositionInBlock = attribute.LockPositionInBlock;
            CadTextPlacement.Copy(this, attribute);
        }

        public override LcElement Clone()
        {
            // Creating through the document keeps the clone a CadPreviewAttributeRef rather than
            // the SDK base type.
            var result = Document.CreateObject<CadPreviewAttributeRef>();
            result.Copy(this);
            return result;
        }
    }

    // MTEXT whose display lines are the rows composed by CadMTextLayout.Build.
    internal sealed class CadPreviewMText : LcMText
    {
        /// <summary>
        /// FontKey is passed to every row as its source font; SourceWidth is the wrap width, where
        /// 0 means no wrapping.
        /// </summary>
        internal string FontKey { get; set; } = "";
        internal double SourceWidth { get; set; }
        internal CadPreviewText[] DisplayLines { get; set; } = Array.Empty<CadPreviewText>();

        public override Box2 GetBoundingBox() => Bounds(null);
        public override Box2 GetBoundingBox(Matrix3 matrix) => Bounds(matrix);
        /// <summary>
        /// Unions each row's ink after its metric transform and the optional parent matrix; rows
        /// without ink are skipped and any unmeasurable row throws.
        /// </summary>
        private Box2 Bounds(Matrix3 parent)
        {
            var result = new Box2();
            foreach (var display in DisplayLines)
            {
                var metrics = CadTextMetrics.Create(display, out _)
                    ?? throw new InvalidDataException("MText line metric layout is unavailable.");
                var ink = CadMTextLayout.Ink(metrics);
                if (ink.IsEmpty()) continue;
                var polygon = ink.ToPolygon(metrics.Transform);
                result.Union((parent == null ? polygon : polygon.ApplyMatrix(parent)).ComputeBoundingBox());
            }
            return result;
        }

        // Copies the MTEXT fields explicitly and rebuilds the composed rows
        // when the source is itself a composed MTEXT.
        public override void Copy(LcElement source)
        {
            var mtext = (LcMText)source;
            // Fields are copied one by one instead of through base.Copy; a source that is not a
            // composed MTEXT gets no rows here, and its caller must set FontKey and SourceWidth
            // and call Build.
            this.CopyStyle(source);
            Visible = source.Visible; Renderable = source.Renderable;
            IsBaseElement = source.IsBaseElement;
            // The parameter provider is cloned for this element instead of being shared with the
            // source.
            ParameterProvider = source.ParameterProvider?.CloneTo(this);
            Location = mtext.Location.Clone(); Rotation = mtext.Rotation;
            TextStyleName = mtext.TextStyleName; TextStyle = mtext.TextStyle;
            Contents = mtext.Contents; Mtext = mtext.Mtext; TextHeight = mtext.TextHeight;
            TextAlignment = mtext.TextAlignment; TextDirection = mtext.TextDirection;
            LineSpacingFactor = mtext.LineSpacingFactor; LineSpacingStyle = mtext.LineSpacingStyle;
            if (mtext is CadPreviewMText cadText) { FontKey = cadText.FontKey; SourceWidth = cadText.SourceWidth;
                CadMTextLayout.Build(this); }
        }

        public override LcElement Clone() { var result = Document.CreateObject<CadPreviewMText>(); result.Copy(this); return result; }
    }

    // TEXT whose bounds follow the measured text metrics; without metrics,
    // mirrored or specially aligned text uses the transformed SDK polygon.
    internal sealed class CadPreviewText : LcText, ICadPreviewText
    {
        private Vector2 savedBaseline;
        public string SourceFontKey { get; set; }
        public Vector2 SavedBaseline {
            get => savedBaseline; set { savedBaseline = value; ResetBoundingBox(); }
        }

        internal Vector2 DrawOffset => CadTextPlacement.DrawOffset(this);

        /// <summary>
        /// Without metrics, backward, upside-down, Align, Full and Middle text takes the
        /// transformed polygon instead of the SDK bounds.
        /// </summary>
        private bool NeedsBounds =>
            IsBackward || IsUpsideDown ||
            AlignmentMode is Alignment.Align or Alignment.Full or Alignment.Middle;

        /// <summary>
        /// Non-renderable text skips measurement and always takes the SDK bounds.
        /// </summary>
        public override Box2 GetBoundingBox()
            => !Renderable || CadTextMetrics.Create(this, out _) is not { } metrics
                ? Renderable && NeedsBounds ? DisplayPolygon().ComputeBoundingBox() : base.GetBoundingBox()
                : MetricBounds(metrics);
        public override Box2 GetBoundingBox(Matrix3 matrix)
            => !Renderable || CadTextMetrics.Create(this, out _) is not { } metrics
                ? Renderable && NeedsBounds ? DisplayPolygon().ApplyMatrix(matrix).ComputeBoundingBox() : base.GetBoundingBox(matrix)
                : MetricBounds(metrics, matrix);
        private Box2 MetricBounds(CadTextMetrics metrics, Matrix3 parent = null)
        {
            var _ = Position; _boudingBox = metrics.Bounds();
            return parent == null ? _boudingBox : metrics.Bounds(parent);
        }

        internal Matrix3 SdkMirror() => CadTextPlacement.SdkMirror(this);
        /// <summary>
        /// The SDK mirror and the draw-offset translation are applied to a clone, so the stored
        /// Polygon is left unchanged.
        /// </summary>
        private Curve2d DisplayPolygon()
        {
            var mirror = SdkMirror();
            mirror *= Matrix3.GetTranslate(DrawOffset);
            return Polygon.Clone().ApplyMatrix(mirror);
        }

        public override void Copy(LcElement source)
        {
            base.Copy(source);
            CadTextPlacement.Copy(this, (LcText)source);
        }
        public override LcElement Clone() { var result = Document.CreateObject<CadPreviewText>(); result.Copy(this); return result; }
    }

    internal static class CadTextFonts
    {
        /// <summary>
        /// Matches a registered font by name, by file name, or, for a request without an extension,
        /// by file stem: "simfang" matches a font whose file is SIMFANG.TTF.
        /// </summary>
        internal static LcFont FindAdmitted(string request, List<string> issues = null)
        {
            if (string.IsNullOrWhiteSpace(request)) return null;
            var leaf = Path.GetFileName(request);
            var font = FontManager.GetAllFont().Values.FirstOrDefault(font =>
                font.Name.Equals(request, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(font.FilePath).Equals(leaf, StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(leaf).Length == 0
                    && Path.GetFileNameWithoutExtension(font.FilePath).Equals(leaf, StringComparison.OrdinalIgnoreCase));
            // Requests with a directory or an extension stop here, matched or not; only bare names
            // can take the FangSong fallback.
            if (font != null || leaf != request || Path.GetExtension(leaf).Length != 0) return font;
            // Family-less FangSong keys are served by a loaded SIMFANG.TTF of
            // the same family; only the GB2312 spellings report the substitution.
            bool familyLess = request.Equals("FangSong_GB2312", StringComparison.OrdinalIgnoreCase)
                || request.Equals("仿宋_GB2312", StringComparison.OrdinalIgnoreCase); // AutoCAD localised font table key
            // Plain FangSong also gets SIMFANG.TTF, but without an issue note.
            if (!familyLess && !request.Equals("FangSong", StringComparison.OrdinalIgnoreCase)) return null;
            var simfang = FontManager.GetAllFont().Values.OfType<TtfFont>().FirstOrDefault(font =>
                Path.GetFileName(font.FilePath).Equals("SIMFANG.TTF", StringComparison.OrdinalIgnoreCase));
            if (simfang != null && familyLess)
                issues?.Add("旧字体 " + request + " 未随运行库提供，使用已加载的同族字体 " + simfang.Name + "。");
            return simfang;
        }

        /// <summary>
        /// Only names ending in .ttf are looked up, inside the system fonts folder; a combined path
        /// that leaves that folder throws instead of returning null.
        /// </summary>
        internal static TtfFont Resolve(string request, List<string> issues)
        {
            if (string.IsNullOrWhiteSpace(request)) return null;
            var leaf = Path.GetFileName(request);
            if (!leaf.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) return null;
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var candidate = Path.GetFullPath(Path.Combine(fonts, leaf));
            if (!candidate.StartsWith(fonts.TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid source font filename.");
            var all = FontManager.GetAllFont();
            if (File.Exists(candidate))
            {
                var loaded = all.Values.OfType<TtfFont>().FirstOrDefault(font =>
                    font.FilePath.Equals(candidate, StringComparison.OrdinalIgnoreCase));
                // A font already loaded from the same path is reused before any new load.
                if (loaded != null) return loaded;
                // The leaf is lowercased so spellings that differ only in case share one registry
                // key.
                var name = "DwgPreview:SystemTtf:" + leaf.ToLowerInvariant();
                try
                {
                    var font = new TtfFont(candidate) { Name = name };
                    // Registering in both dictionaries lets Adapt's key lookup and the later
                    // per-name metric lookups find this font.
                    all.Add(name, font); FontManager.GetAllTtfFont().Add(name, font); return font;
                }
                catch (Exception exception)
                {
                    issues.Add("Installed TEXT font could not be admitted: " + leaf + ": " + exception.Message);
                }
            }
            // If the file is missing or failed to load, any registered TTF with the same file name
            // is used, wherever it was loaded from.
            var result = all.Values.OfType<TtfFont>().FirstOrDefault(font =>
                Path.GetFileName(font.FilePath).Equals(leaf, StringComparison.OrdinalIgnoreCase));
            if (result == null) issues.Add("TEXT source font is unavailable; retaining the SDK font fallback: " + leaf);
            return result;
        }
    }
}
