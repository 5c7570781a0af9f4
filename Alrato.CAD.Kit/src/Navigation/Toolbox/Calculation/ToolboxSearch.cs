/*
 * Filters and ranks toolbox tools against a free-text query. The query is split on whitespace, and
 * every word must occur, ignoring case, somewhere in a tool's combined text, or that tool is
 * dropped. Surviving tools are sorted by a summed score in which exact command or alias matches
 * outweigh exact title matches, keyword matches, title substrings and description substrings. A
 * null or blank query returns all tools unfiltered in their input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Navigation.Toolbox.Models;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Calculation
{
    public static class ToolboxSearch
    {
        /// <summary>
        /// The ideographic space U+3000 is included so queries typed with a full-width space still
        /// split into words.
        /// </summary>
        private static readonly char[] Separators = { ' ', '\t', '\r', '\n', '\u3000' };
        /// <summary>
        /// Weights add up per query word. Example: "line" against a tool with command "LINE" and
        /// title "Line" scores 100 + 80 + 10 (title contains it) = 190, then +20 if a keyword
        /// equals it and +5 if the description contains it.
        /// </summary>
        private const int ExactCommandScore = 100;
        private const int ExactTitleScore = 80;
        private const int KeywordScore = 20;
        private const int TitleScore = 10;
        private const int DescriptionScore = 5;

        public static IReadOnlyList<ToolboxTool> Find(IEnumerable<ToolboxTool> tools, string query)
        {
            if (tools is null) throw new ArgumentNullException(nameof(tools));
            var words = (query ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Array.AsReadOnly(tools.ToArray());

            // A score of -1 marks a rejected tool. OrderByDescending is a stable sort, so tools
            // with equal scores keep their input order.
            return Array.AsReadOnly(tools.Select(tool => new { Tool = tool, Score = Score(tool, words) })
                .Where(item => item.Score >= 0).OrderByDescending(item => item.Score).Select(item => item.Tool).ToArray());
        }

        private static int Score(ToolboxTool tool, IEnumerable<string> words)
        {
            // Fields are joined with single spaces and query words never contain a space, so a
            // match cannot span two fields. The category title and aliases here only decide
            // whether a tool matches; the category never adds score.
            var all = string.Join(" ", new[]
            {
                tool.Title, tool.Description, tool.Keywords, tool.CommandName, tool.Category.Title,
                string.Join(" ", tool.Aliases)
            });
            // Keywords are split with the same separators, so the keyword bonus needs a
            // whole-token match, not a substring.
            var keywords = tool.Keywords.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var score = 0;
            foreach (var word in words)
            {
                // Words combine with AND: one unmatched word rejects the tool outright.
                if (!Contains(all, word)) return -1;
                // The bonus is added once per word, even if both the command and several aliases
                // match.
                if (Equal(tool.CommandName, word) || tool.Aliases.Any(alias => Equal(alias, word))) score += ExactCommandScore;
                if (Equal(tool.Title, word)) score += ExactTitleScore;
                if (keywords.Any(keyword => Equal(keyword, word))) score += KeywordScore;
                if (Contains(tool.Title, word)) score += TitleScore;
                if (Contains(tool.Description, word)) score += DescriptionScore;
            }
            return score;
        }

        private static bool Equal(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        private static bool Contains(string value, string word) => value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
