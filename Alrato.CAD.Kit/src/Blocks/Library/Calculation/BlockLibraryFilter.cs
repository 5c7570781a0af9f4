/*
 * Filters library entries by whitespace-separated keywords, and every keyword must occur somewhere
 * in the entry path, ignoring case. The constructor splits the query once and prepares two forms
 * of each word. One is a glob wrapped in stars. The other is a literal, kept only when the word
 * has no * or ?. Matches tests every word against the path, using a plain substring search when a
 * literal exists and the glob matcher otherwise. A blank query yields no words, so All returns
 * true and every entry matches.
 */
using Alrato.CAD.Kit.Blocks.Library.Models;

namespace Alrato.CAD.Kit.Blocks.Library.Calculation;

/// <summary>资源路径关键字过滤。</summary>
public sealed class BlockLibraryFilter
{
    /// <summary>
    /// Longer queries are rejected in the constructor, which caps the number of words and the glob
    /// length matched against each path.
    /// </summary>
    private const int MaximumQueryLength = 256;
    private readonly (string Glob, string? Literal)[] _words;

    /// <summary>创建过滤器；以空白分隔的关键字须全部匹配。</summary>
    /// <exception cref="ArgumentNullException">query 为空。</exception>
    /// <exception cref="ArgumentException">过滤文字过长。</exception>
    public BlockLibraryFilter(string query)
    {
        if (query is null) throw new ArgumentNullException(nameof(query));
        if (query.Length > MaximumQueryLength)
        {
            throw new ArgumentException("搜索文字不能超过 256 字符。", nameof(query));
        }

        // Example: "door 1?0" gives ("*door*", "door") and ("*1?0*", null), so the second word is
        // matched as a glob and the first by substring search.
        _words = [.. query
            .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => (
                Glob: "*" + word + "*",
                Literal: word.IndexOf('*') >= 0 || word.IndexOf('?') >= 0 ? null : word))];
    }

    /// <summary>检查资源路径；支持 * 和 ?。</summary>
    public bool Matches(BlockLibraryEntry entry) =>
        _words.All(word => word.Literal is { } literal
            ? entry.Path.IndexOf(literal, StringComparison.OrdinalIgnoreCase) >= 0
            : MatchesGlob(entry.Path, word.Glob));

    /// <summary>
    /// Iterative wildcard matcher. A ? matches any one character, a * matches any run, and other
    /// characters are compared after ToUpperInvariant. Only the most recent star is remembered, and
    /// on a mismatch the matcher backtracks to it.
    /// </summary>
    private static bool MatchesGlob(string text, string pattern)
    {
        var textIndex = 0;
        var patternIndex = 0;
        var star = -1;
        var restart = 0;
        while (textIndex < text.Length)
        {
            if (patternIndex < pattern.Length &&
                (pattern[patternIndex] == '?' ||
                    (pattern[patternIndex] != '*' &&
                        char.ToUpperInvariant(pattern[patternIndex]) == char.ToUpperInvariant(text[textIndex]))))
            {
                textIndex++;
                patternIndex++;
                continue;
            }

            if (patternIndex < pattern.Length && pattern[patternIndex] == '*')
            {
                // Records where the star sits and the text position where it first matches zero
                // characters.
                star = patternIndex++;
                restart = textIndex;
                continue;
            }

            if (star >= 0)
            {
                // Lets the last star absorb one more text character, then retries the pattern
                // right after the star.
                patternIndex = star + 1;
                textIndex = ++restart;
                continue;
            }

            return false;
        }

        // Trailing stars match the empty remainder, for example "*ab*" against "xab" once the text
        // is used up.
        while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
        {
            patternIndex++;
        }

        return patternIndex == pattern.Length;
    }
}
