/*
 * Supplies hatch pattern definitions as read-only lists of CadHatchPatternItem, either from a
 * fixed built-in table or by parsing PAT-format text. The built-in table is rebuilt on every call,
 * and each result starts with the solid item followed by predefined line families. The text parser
 * reads the input once. It keeps the pattern being assembled in local state, which is flushed into
 * the result whenever a new '*' header starts and once more at the end of input. Both paths pass
 * line-family numbers in the same order: angle, origin X, origin Y, offset X, offset Y, then
 * optional dash lengths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Alrato.UI.CAD.Hatch
{
    /// <summary>
    /// Holds no instance state, so Default and any new instance return equivalent lists.
    /// </summary>
    public sealed class CadHatchPatternProvider : ICadHatchPatternProvider
    {
        public static CadHatchPatternProvider Default { get; } = new CadHatchPatternProvider();
        /// <summary>
        /// Builds new items on every call, apart from the shared Solid entry, so callers should not
        /// rely on getting the same instances across calls.
        /// </summary>
        public IReadOnlyList<CadHatchPatternItem> GetHatchPatterns() => CreateStandardPatterns();

        public static IReadOnlyList<CadHatchPatternItem> CreateStandardPatterns()
        {
            // Each line definition takes angle in degrees, X0, Y0, DX, DY and an optional dash
            // list. As in PAT files, a positive dash value draws, a negative value leaves a gap
            // and zero marks a dot. For example, ANSI33's second family starts at X 3.175 and
            // alternates a 3.175 dash with a 3.175 gap.
            return new[]
            {
                CadHatchPatternItem.Solid,
                new CadHatchPatternItem(
                    "ANSI31",
                    "标准 45° 剖面线",
                    CadHatchPatternType.Predefined,
                    new[] { new CadHatchLineDefinition(45, 0d, 0d, 0d, 3.175d) }),
                new CadHatchPatternItem(
                    "ANSI32",
                    "钢铁/结构剖面双斜线",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 9.525d),
                        new CadHatchLineDefinition(45, 0.9525d, 0d, 0d, 9.525d),
                    }),
                new CadHatchPatternItem(
                    "ANSI33",
                    "青铜/合金剖面虚实线",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 6.35d),
                        new CadHatchLineDefinition(45, 3.175d, 0d, 0d, 6.35d, new[] { 3.175d, -3.175d }),
                    }),
                new CadHatchPatternItem(
                    "ANSI34",
                    "塑料/橡胶剖面多斜线",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 12.7d),
                        new CadHatchLineDefinition(45, 0.79375d, 0d, 0d, 12.7d),
                        new CadHatchLineDefinition(45, 1.5875d, 0d, 0d, 12.7d),
                    }),
                new CadHatchPatternItem(
                    "ANSI37",
                    "45° 交叉十字网格",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 3.175d),
                        new CadHatchLineDefinition(135, 0d, 0d, 0d, 3.175d),
                    }),
                new CadHatchPatternItem(
                    "ANSI38",
                    "耐火材料双向交叉",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(60, 0d, 0d, 0d, 4d),
                        new CadHatchLineDefinition(120, 0d, 0d, 0d, 4d),
                    }),
                new CadHatchPatternItem(
                    "LINE",
                    "水平平行线",
                    CadHatchPatternType.Predefined,
                    new[] { new CadHatchLineDefinition(0, 0d, 0d, 0d, 3.175d) }),
                new CadHatchPatternItem(
                    "GRID",
                    "正交方格网",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(0, 0d, 0d, 0d, 3.175d),
                        new CadHatchLineDefinition(90, 0d, 0d, 0d, 3.175d),
                    }),
                new CadHatchPatternItem(
                    "NET",
                    "45° 细密菱形网",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 2d),
                        new CadHatchLineDefinition(135, 0d, 0d, 0d, 2d),
                    }),
                new CadHatchPatternItem(
                    "CROSS",
                    "十字交叉点划线",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(0, 0d, 0d, 0d, 4d, new[] { 2d, -2d }),
                        new CadHatchLineDefinition(90, 0d, 0d, 0d, 4d, new[] { 2d, -2d }),
                    }),
                new CadHatchPatternItem(
                    "DOTS",
                    "点状点阵填充",
                    CadHatchPatternType.Predefined,
                    new[] { new CadHatchLineDefinition(0, 0d, 0d, 0d, 3.175d, new[] { 0d, -3.175d }) }),
                
                // --- 混凝土类 ---
                new CadHatchPatternItem(
                    "CONCR",
                    "素混凝土/粗骨料截面",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(33, 0d, 0d, 2.8d, 4.2d, new[] { 1.2d, -1.8d, 0.4d, -2.0d }),
                        new CadHatchLineDefinition(123, 0d, 0d, 3.5d, 3.8d, new[] { 1.5d, -2.2d, 0.5d, -1.5d }),
                    }),
                new CadHatchPatternItem(
                    "AR-CONC",
                    "钢筋混凝土骨料剖面",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 6.0d),
                        new CadHatchLineDefinition(30, 0d, 0d, 2.5d, 3.5d, new[] { 1.0d, -2.0d, 0.5d, -1.5d }),
                    }),
                
                // --- 砖石/砖块类 ---
                new CadHatchPatternItem(
                    "BRICK",
                    "标准砖砌体咬接排布",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(0, 0d, 0d, 0d, 3.0d),
                        new CadHatchLineDefinition(90, 0d, 0d, 6.0d, 3.0d, new[] { 3.0d, -3.0d }),
                        new CadHatchLineDefinition(90, 3.0d, 1.5d, 6.0d, 3.0d, new[] { 3.0d, -3.0d }),
                    }),
                
                // --- 钢材与金属 ---
                new CadHatchPatternItem(
                    "STEEL",
                    "钢构件斜向双线",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 9.0d),
                        new CadHatchLineDefinition(45, 1.0d, 0d, 0d, 9.0d),
                    }),
                
                // --- 岩土与地质层 ---
                new CadHatchPatternItem(
                    "EARTH",
                    "地基天然土层/夯填土",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(0, 0d, 0d, 0d, 4.0d),
                        new CadHatchLineDefinition(45, 0d, 0d, 4.0d, 4.0d, new[] { 2.0d, -2.0d }),
                        new CadHatchLineDefinition(135, 2.0d, 0d, 4.0d, 4.0d, new[] { 2.0d, -2.0d }),
                    }),
                new CadHatchPatternItem(
                    "CLAY",
                    "黏土层/粉质黏土",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(45, 0d, 0d, 0d, 4.0d, new[] { 2.5d, -1.5d }),
                        new CadHatchLineDefinition(135, 0d, 0d, 0d, 8.0d, new[] { 1.5d, -2.5d }),
                    }),
                new CadHatchPatternItem(
                    "GRAVEL",
                    "碎石/角砾透水层",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(60, 0d, 0d, 3.0d, 4.0d, new[] { 1.5d, -2.0d, 1.0d, -1.5d }),
                        new CadHatchLineDefinition(120, 1.0d, 1.0d, 3.0d, 4.0d, new[] { 1.2d, -1.8d }),
                    }),
                new CadHatchPatternItem(
                    "SAND",
                    "砂层/回填中砂",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(0, 0d, 0d, 0d, 2.0d, new[] { 0d, -2.0d }),
                        new CadHatchLineDefinition(0, 1.0d, 1.0d, 0d, 2.0d, new[] { 0d, -2.0d }),
                    }),
                new CadHatchPatternItem(
                    "WATER",
                    "水体/渗透水面波浪线",
                    CadHatchPatternType.Predefined,
                    new[]
                    {
                        new CadHatchLineDefinition(0, 0d, 0d, 0d, 3.0d, new[] { 4.0d, -2.0d, 1.0d, -1.0d }),
                        new CadHatchLineDefinition(0, 2.0d, 1.5d, 0d, 3.0d, new[] { 4.0d, -2.0d, 1.0d, -1.0d }),
                    }),
            };
        }

        /// <summary>
        /// Parses one field with the invariant culture, so '.' is the decimal separator whatever
        /// the user's locale. NumberStyles.Float allows a sign, an exponent and surrounding
        /// whitespace, but not thousands separators. TryParse can still accept the NaN and Infinity
        /// symbols, which the extra checks reject, so only finite values pass. For example, '1e3'
        /// yields 1000 and 'NaN' fails.
        /// </summary>
        private static bool TryFinite(string text, out double value) =>
            double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value) && !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Reads until the reader returns null and returns every named pattern found, each marked
        /// Custom; the reader is not disposed here. A malformed family line aborts the whole load
        /// with InvalidDataException, so no partial list is returned. Empty input yields an empty
        /// list.
        /// </summary>
        public static IReadOnlyList<CadHatchPatternItem> LoadFromPatStream(TextReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            var result = new List<CadHatchPatternItem>();
            // Holds the pattern being assembled. An empty name means no header, or only a blank
            // header, has been seen yet, and family lines are then skipped.
            string currentName = string.Empty, currentDesc = string.Empty;
            var currentLines = new List<CadHatchLineDefinition>();

            // Emits the pending pattern if its name is non-blank, even when it has no line
            // families, then resets the state. Duplicate names are kept as separate items.
            void Flush()
            {
                if (!string.IsNullOrWhiteSpace(currentName))
                    result.Add(new CadHatchPatternItem(currentName, currentDesc, CadHatchPatternType.Custom, currentLines));
                // Allocates a new list instead of clearing the old one, so the next pattern never
                // adds lines to the list handed to the item just emitted.
                currentName = string.Empty; currentDesc = string.Empty; currentLines = new List<CadHatchLineDefinition>();
            }

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Everything from the first ';' onward is a comment, header lines included, so a
                // description cannot contain ';'. Lines that are blank or hold only a comment are
                // skipped.
                int comment = line.IndexOf(';');
                string clean = (comment < 0 ? line : line.Substring(0, comment)).Trim();
                if (clean.Length == 0) continue;
                // A '*' line starts a new pattern and flushes the previous one first. Text before
                // the first comma becomes the name and the rest becomes the description, so
                // '*ANSI31, Steel' gives the name 'ANSI31' and the description 'Steel'. Without a
                // comma, the whole body is the name.
                if (clean.StartsWith("*", StringComparison.Ordinal))
                {
                    Flush();
                    string body = clean.Substring(1).Trim();
                    int split = body.IndexOf(',');
                    if (split >= 0) { currentName = body.Substring(0, split).Trim(); currentDesc = body.Substring(split + 1).Trim(); }
                    else { currentName = body; currentDesc = string.Empty; }
                    continue;
                }
                // Family lines before the first named header, or under a blank header, are ignored
                // rather than rejected.
                if (string.IsNullOrWhiteSpace(currentName)) continue;
                // Commas, spaces and tabs all separate fields, and empty entries are dropped, so
                // '45, 0,0' and '45 0 0' split the same way.
                string[] parts = clean.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // The first five fields are angle, X0, Y0, DX and DY. For example, '45, 0,0,
                // 0,3.175, 3.175,-3.175' gives angle 45, origin (0,0), offset (0,3.175) and dashes
                // [3.175, -3.175].
                if (parts.Length < 5) throw new InvalidDataException("PAT 图案 " + currentName + " 的线族需要至少五个数值。");
                if (!(TryFinite(parts[0], out double angle) && TryFinite(parts[1], out double x0)
                    && TryFinite(parts[2], out double y0) && TryFinite(parts[3], out double dx)
                    && TryFinite(parts[4], out double dy)))
                    throw new InvalidDataException("PAT 图案 " + currentName + " 含无效或非有限数值。");
                // Any fields after the fifth are dash lengths, kept in order. A line with exactly
                // five numbers gets an empty list, which the swatch draws as a continuous line.
                var dashes = new List<double>();
                for (int i = 5; i < parts.Length; i++)
                {
                    double dash;
                    if (!TryFinite(parts[i], out dash))
                        throw new InvalidDataException("PAT 图案 " + currentName + " 含无效的虚线数值：" + parts[i]);
                    dashes.Add(dash);
                }
                currentLines.Add(new CadHatchLineDefinition(angle, x0, y0, dx, dy, dashes));
            }
            // The final flush emits the last pattern, since no following header closes it.
            Flush();
            return result;
        }
    }
}
