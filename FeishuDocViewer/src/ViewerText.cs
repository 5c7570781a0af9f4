using System.Text.RegularExpressions;

namespace FeishuDocViewer
{
    internal static class ViewerText
    {
        private static readonly Regex ZeroWidthCharacters = new Regex("[\u200B-\u200D\uFEFF]", RegexOptions.CultureInvariant);
        private static readonly Regex WhitespaceRuns = new Regex(@"\s+", RegexOptions.CultureInvariant);

        /// <summary>
        /// Normalizes a section title the way the scroll script does before its exact match:
        /// zero-width characters removed, whitespace runs made one space, ends trimmed. A title
        /// left empty is refused.
        /// </summary>
        public static string NormalizeSection(string section)
        {
            string withoutZeroWidth = ZeroWidthCharacters.Replace(section ?? string.Empty, string.Empty);
            string normalized = WhitespaceRuns.Replace(withoutZeroWidth, " ").Trim();
            if (normalized.Length == 0)
            {
                throw new ViewerCommandLineException("章节标题不能为空。");
            }
            return normalized;
        }
    }
}
