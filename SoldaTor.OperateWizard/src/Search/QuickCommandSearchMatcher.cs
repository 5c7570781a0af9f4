/*
 * Scores a command against a quick-search query. The query is normalized once as a whole and once
 * as distinct whitespace-separated terms. GetMatchRank tries the whole query against four name
 * fields and the search index, then checks each term on its own, with an abbreviation of the
 * command's Chinese name as the last fallback.
 */
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Search;

public sealed class QuickCommandSearchMatcher
{
    /// <summary>
    /// Extra name characters allowed in an abbreviation: a query of length n must finish within n +
    /// 2 characters, counted from where its first character matched.
    /// </summary>
    private const int MaximumAbbreviationSkippedCharacters = 2;

    private readonly string _query;
    private readonly string[] _terms;

    public QuickCommandSearchMatcher(string query)
    {
        _query = OperateWizardSearchIndex.Normalize(query);
        // Splitting on default(char[]) breaks on any whitespace. Terms that normalize to empty are
        // dropped and duplicates removed, so each term is checked once.
        _terms = (query ?? string.Empty)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Select(OperateWizardSearchIndex.Normalize)
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public bool IsEmpty => _query.Length == 0;

    /// <summary>
    /// Returns -1 for a separator or no match. Otherwise it returns 0 for an exact field, 1 for a
    /// prefix, 2 for a substring and 3 for an index match on the whole query. It returns 4 when
    /// every term is found somewhere, and 5 when at least one term matched only as an abbreviation.
    /// </summary>
    public int GetMatchRank(ButtonModel command, string groupName)
    {
        if (IsEmpty || command.IsSeparator)
            return -1;

        string[] directFields =
        {
            OperateWizardSearchIndex.Normalize(command.CmdChsName),
            OperateWizardSearchIndex.Normalize(command.CommandId),
            OperateWizardSearchIndex.Normalize(command.CmdGlobalName),
            OperateWizardSearchIndex.Normalize(command.Alias)
        };

        if (directFields.Any(field => string.Equals(field, _query, StringComparison.Ordinal)))
            return 0;
        if (directFields.Any(field => field.StartsWith(_query, StringComparison.Ordinal)))
            return 1;
        if (directFields.Any(field => Contains(field, _query)))
            return 2;
        if (OperateWizardSearchIndex.Matches(command, _query))
            return 3;

        string normalizedGroup = OperateWizardSearchIndex.Normalize(groupName);
        string normalizedNote = OperateWizardSearchIndex.Normalize(command.CmdNote);
        int worstTermRank = 4;
        foreach (string term in _terms)
        {
            bool exactTerm = directFields.Any(field => Contains(field, term));
            if (exactTerm || Contains(normalizedGroup, term) || Contains(normalizedNote, term) || OperateWizardSearchIndex.Matches(command, term))
                continue;

            // The abbreviation test uses only the normalized Chinese name. A term that fails it
            // rejects the whole command, so every term must match in some way.
            if (!MatchesChineseAbbreviation(directFields[0], term))
                return -1;

            worstTermRank = 5;
        }

        return worstTermRank;
    }

    private static bool Contains(string value, string query) =>
        value.IndexOf(query, StringComparison.Ordinal) >= 0;

    private static bool MatchesChineseAbbreviation(string name, string query)
    {
        if (query.Length < 2 || !query.All(IsChineseCharacter))
            return false;

        // Each occurrence of the query's first character starts a fresh in-order scan. For
        // example, a two-character query matched at position 0 looks for its second character at
        // positions 1 to 3.
        for (int start = 0; start < name.Length; start++)
        {
            if (name[start] != query[0])
                continue;

            int queryIndex = 1;
            int searchEnd = Math.Min(name.Length, start + query.Length + MaximumAbbreviationSkippedCharacters);
            for (int nameIndex = start + 1; nameIndex < searchEnd; nameIndex++)
            {
                if (name[nameIndex] != query[queryIndex])
                    continue;
                if (++queryIndex == query.Length)
                    return true;
            }
        }
        return false;
    }

    private static bool IsChineseCharacter(char value) =>
        value is (>= '\u4e00' and <= '\u9fff') or (>= '\u3400' and <= '\u4dbf');
}
