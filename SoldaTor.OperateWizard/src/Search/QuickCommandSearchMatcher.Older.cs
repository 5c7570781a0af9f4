/*
 * Ranks how well a command button matches a search query, returning -1 for no match and otherwise
 * 0 to 5, with smaller numbers for stricter matches. The constructor normalizes the whole query
 * once and splits it into distinct terms, so GetMatchRank can then be called for many commands.
 * The whole query is tried as an exact, prefix or substring match on four name fields, then
 * through OperateWizardSearchIndex.Matches. Failing that, every term must match on its own, either
 * as ordinary text or as an in-order abbreviation of CmdChsName.
 */
using System;
using System.Linq;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Search;

public sealed class QuickCommandSearchMatcher
{
    /// <summary>
    /// Limits the abbreviation window to the query's characters plus at most this many skipped name
    /// characters.
    /// </summary>
    private const int MaximumAbbreviationSkippedCharacters = 2;

    private readonly string _query;
    private readonly string[] _terms;

    public QuickCommandSearchMatcher(string query)
    {
        _query = OperateWizardSearchIndex.Normalize(query);
        // A null separator array splits on any whitespace. Terms that normalize to empty are
        // dropped and duplicates kept once, so a query of only spaces yields no terms.
        _terms = (query ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Select(OperateWizardSearchIndex.Normalize)
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public bool IsEmpty => _query.Length == 0;

    public int GetMatchRank(ButtonModel command, string groupName)
    {
        if (IsEmpty || command.IsSeparator)
        {
            return -1;
        }

        string[] prioritizedFields =
        {
            OperateWizardSearchIndex.Normalize(command.CmdChsName),
            OperateWizardSearchIndex.Normalize(command.CommandId),
            OperateWizardSearchIndex.Normalize(command.CmdGlobalName),
            OperateWizardSearchIndex.Normalize(command.Alias)
        };
        if (prioritizedFields.Any(field => string.Equals(field, _query, StringComparison.Ordinal)))
        {
            return 0;
        }

        if (prioritizedFields.Any(field => field.StartsWith(_query, StringComparison.Ordinal)))
        {
            return 1;
        }

        if (prioritizedFields.Any(field => Contains(field, _query)))
        {
            return 2;
        }

        if (OperateWizardSearchIndex.Matches(command, _query))
        {
            return 3;
        }

        string normalizedGroupName = OperateWizardSearchIndex.Normalize(groupName);
        string normalizedNote = OperateWizardSearchIndex.Normalize(command.CmdNote);
        // Stays 4 if every term matched as ordinary text, and drops to 5 once any term needed the
        // abbreviation rule. A term that fails both makes the whole result -1.
        int lowestRank = 4;
        foreach (string term in _terms)
        {
            bool matchesOrdinaryText = prioritizedFields.Any(field => Contains(field, term))
                || Contains(normalizedGroupName, term)
                || Contains(normalizedNote, term)
                || OperateWizardSearchIndex.Matches(command, term);
            if (matchesOrdinaryText)
            {
                continue;
            }

            if (!MatchesChineseAbbreviation(prioritizedFields[0], term))
            {
                return -1;
            }

            lowestRank = 5;
        }

        return lowestRank;
    }

    private static bool Contains(string value, string query)
    {
        return value.IndexOf(query, StringComparison.Ordinal) >= 0;
    }

    private static bool MatchesChineseAbbreviation(string name, string query)
    {
        if (query.Length < 2 || !query.All(IsChineseCharacter))
        {
            return false;
        }

        for (int start = 0; start < name.Length; start++)
        {
            if (name[start] != query[0])
            {
                continue;
            }

            // For a two-character query starting at index 3, the window ends before index 7, so
            // the second character may sit at index 4, 5 or 6.
            int lastNameIndex = Math.Min(name.Length, start + query.Length + MaximumAbbreviationSkippedCharacters);
            int currentQueryIndex = 1;
            int nextNameIndex = start + 1;
            while (nextNameIndex < lastNameIndex)
            {
                if (name[nextNameIndex] == query[currentQueryIndex])
                {
                    currentQueryIndex++;
                    if (currentQueryIndex == query.Length)
                    {
                        return true;
                    }
                }

                nextNameIndex++;
            }
        }

        return false;
    }

    private static bool IsChineseCharacter(char value)
    {
        return value is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF';
    }
}
