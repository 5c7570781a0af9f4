// Stand-in for ToolGood.Words.Pinyin.WordsHelper (the ToolGood.Words package is not served): converts
// Chinese characters to pinyin with the table in pinyin.txt; other characters pass through unchanged.
using System.IO;
using System.Text;

namespace ToolGood.Words.Pinyin;

public static class WordsHelper
{
    private static readonly Dictionary<char, string> Table = LoadTable();

    /// <summary>
    /// Whole syllables, each capitalised, e.g. "绘制" gives "HuiZhi". The table holds no tone
    /// marks, so tone only keeps the plain syllables.
    /// </summary>
    public static string GetPinyin(string text, bool tone = false)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var builder = new StringBuilder(text.Length * 3);
        foreach (var ch in text)
        {
            if (Table.TryGetValue(ch, out var syllable))
                builder.Append(char.ToUpperInvariant(syllable[0])).Append(syllable, 1, syllable.Length - 1);
            else
                builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The first letter of each syllable, upper case, e.g. "绘制" gives "HZ".
    /// </summary>
    public static string GetFirstPinyin(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
            builder.Append(Table.TryGetValue(ch, out var syllable) ? char.ToUpperInvariant(syllable[0]) : ch);
        return builder.ToString();
    }

    /// <summary>
    /// Each line of the table is a character, a space and its syllable; lines starting with '#'
    /// are comments.
    /// </summary>
    private static Dictionary<char, string> LoadTable()
    {
        var table = new Dictionary<char, string>();
        using var stream = typeof(WordsHelper).Assembly.GetManifestResourceStream("ToolGood.Words.pinyin.txt")
            ?? throw new InvalidOperationException("pinyin table missing");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length < 3 || line[0] == '#') continue;
            table[line[0]] = line.Substring(1).Trim().ToLowerInvariant();
        }
        return table;
    }
}
