/*
 * Tokenizes CAD text written in a single-line or multiline escape syntax, pairing each raw source
 * slice with the text it displays, and rebuilds raw strings from edits given as offsets into that
 * displayed text. Parse validates the input and builds the token list once; Plain joins every
 * token's display, so each offset the editing methods take indexes Plain. No edit changes the
 * instance: each returns a new raw string, passing changed text through Encode and copying the raw
 * slice of every other token. Input that the tokenizer or an edit cannot represent is rejected
 * with NotSupportedException rather than rewritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Calculation;

public sealed class TextSyntax
{
    /// <summary>
    /// Nesting limit for brace groups: Parse rejects deeper input, and Isolate refuses to add a
    /// group once this depth is already reached.
    /// </summary>
    private const int MaximumScopeDepth = 8;
    private readonly List<Token> _tokens;
    /// <summary>
    /// Chooses the rule set for Parse and for every Encode call an edit makes, so edits write back
    /// in the syntax they were read in.
    /// </summary>
    private readonly bool _multiline;

    /// <summary>
    /// Only Parse calls this constructor, so every instance has passed its checks.
    /// </summary>
    private TextSyntax(string raw, bool multiline, List<Token> tokens)
    {
        Raw = raw;
        _multiline = multiline;
        _tokens = tokens;
        // Control tokens have an empty Display and occupy no offset, so several raw tokens can sit
        // at the same Plain position.
        Plain = string.Concat(tokens.Select(token => token.Display));
    }

    public string Raw { get; }
    public string Plain { get; }
    /// <summary>
    /// Braces alone do not count as formatting; ReplaceRange uses this to decide whether a control
    /// inside an edited range is fatal.
    /// </summary>
    public bool HasFormat => _tokens.Any(token => token.Control && token.Raw is not ("{" or "}"));
    public bool HasProtectedContent => _tokens.Any(token => token.Protected);
    /// <summary>
    /// Only the multiline \K and \k codes match; the single-line %%k token does not.
    /// </summary>
    internal bool HasStrikethrough => _tokens.Any(token => token.Control && token.Raw is "\\K" or "\\k");

    public static TextSyntax Parse(string raw, bool multiline)
    {
        if (raw is null) throw new ArgumentNullException(nameof(raw));
        // Any "%<" anywhere rejects the whole string before tokenizing.
        if (raw.IndexOf("%<", StringComparison.Ordinal) >= 0)
            throw new NotSupportedException("字段内容只读，本工具不会将字段转成文字。");
        var tokens = new List<Token>();
        var depth = 0;
        for (var index = 0; index < raw.Length; index++)
        {
            var character = raw[index];
            // Needs three characters, so a trailing "%%" falls through and becomes two literal '%'
            // tokens. Example: "%%d" is one token with raw "%%d" and display "°"; "%%%" displays
            // "%" only in single-line text.
            if (character == '%' && index + 2 < raw.Length && raw[index + 1] == '%')
            {
                var control = char.ToLowerInvariant(raw[index + 2]);
                var sequence = raw[index..(index + 3)];
                var display = control switch
                {
                    'd' => "°",
                    'p' => "±",
                    'c' => "∅",
                    '%' when !multiline => "%",
                    _ => ""
                };
                if (display.Length > 0)
                    tokens.Add(new(sequence, display));
                else if (!multiline && control is 'u' or 'o' or 'k')
                    tokens.Add(new(sequence, "", false, TextInlineFormat.Decoration, true));
                else
                    throw new NotSupportedException("尚未支持的 DBText %% 控制序列。请保留原对象并使用原生编辑器。");
                index += 2;
                continue;
            }

            // Braces group only in multiline text. Depth is checked at each brace, so a "}" before
            // its "{" fails at once; the overall balance is checked after the loop.
            if (multiline && character is '{' or '}')
            {
                depth += character == '{' ? 1 : -1;
                if (depth < 0)
                    throw new NotSupportedException("MText 格式作用域不平衡。");
                if (depth > MaximumScopeDepth)
                    throw new NotSupportedException("MText 格式分组超过原生支持的八层，不能继续写入。");
                tokens.Add(new(character.ToString(), "", false, TextInlineFormat.None, true));
                continue;
            }

            // Runs in both modes before the multiline escapes: "\U+" and four hex digits form one
            // 7-character token showing that UTF-16 unit, e.g. "\U+00B0" shows "°". In multiline
            // text, invalid digits reach the format switch with 'U' and are rejected.
            if (character == '\\' && index + 6 < raw.Length && raw[index + 1] == 'U' &&
                raw[index + 2] == '+' && ushort.TryParse(raw.Substring(index + 3, 4),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var unicode))
            {
                tokens.Add(new(raw.Substring(index, 7), ((char)unicode).ToString()));
                index += 6;
                continue;
            }

            // Here a backslash always starts an escape; index moves to the code letter, and each
            // branch must leave index on its last consumed character.
            if (multiline && character == '\\')
            {
                if (++index == raw.Length)
                    throw new NotSupportedException("不完整的 MText 转义。");
                var control = raw[index];
                if (control is '\\' or '{' or '}')
                {
                    tokens.Add(new($"\\{control}", control.ToString()));
                    continue;
                }
                if (control is 'P' or '~')
                {
                    // \P shows as a newline and \~ as a no-break space, each one display
                    // character.
                    tokens.Add(new($"\\{control}", control == 'P' ? "\n" : "\u00A0"));
                    continue;
                }
                if (control == 'U' && index + 5 < raw.Length && raw[index + 1] == '+' &&
                    ushort.TryParse(raw.Substring(index + 2, 4),
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var mtext))
                {
                    tokens.Add(new(raw.Substring(index - 1, 7), ((char)mtext).ToString()));
                    index += 5;
                    continue;
                }
                // Decoration codes take no parameter and no semicolon.
                if (control is 'K' or 'L' or 'O' or 'k' or 'l' or 'o')
                {
                    tokens.Add(new($"\\{control}", "", false, TextInlineFormat.Decoration, true));
                    continue;
                }
                var format = control switch
                {
                    'F' or 'f' => TextInlineFormat.Font,
                    'H' => TextInlineFormat.Height,
                    'W' => TextInlineFormat.Width,
                    'C' or 'c' => TextInlineFormat.Color,
                    'T' => TextInlineFormat.Tracking,
                    'Q' => TextInlineFormat.Oblique,
                    'A' => TextInlineFormat.Alignment,
                    _ => TextInlineFormat.None
                };
                // S and p pass with no format flag; any other letter not mapped above throws.
                if (format == TextInlineFormat.None && control is not ('S' or 'p'))
                    throw new NotSupportedException($"尚未支持的 MText 控制码：\\{control}");
                var end = index + 1;
                // Skips the character after each backslash, so "\;" does not end the parameter.
                // Example: "\H2.5x;AB" gives parameter "2.5x", original "\H2.5x;", and index stops
                // on the ';'.
                while (end < raw.Length && raw[end] != ';')
                {
                    if (raw[end] == '\\' && end + 1 < raw.Length)
                        end++;
                    end++;
                }
                if (end == raw.Length)
                    throw new NotSupportedException("MText 参数缺少结束分号。");
                var parameter = raw.Substring(index + 1, end - index - 1);
                if (parameter.Length == 0)
                    throw new NotSupportedException("空 MText 格式参数。");
                ValidateParameter(control, parameter);
                var original = raw.Substring(index - 1, end - index + 2);
                // Stacks are the only visible tokens edits must not split: "\S1#2;" displays
                // "1/2". Every other code becomes a zero-width control tagged with its format
                // flag.
                tokens.Add(control == 'S'
                    ? new(original, parameter.Replace('#', '/').Replace('^', '/'), true)
                    : new(original, "", false, format, true));
                index = end;
                continue;
            }

            // Null is refused in both modes; carriage return and line feed only in single-line
            // text.
            if (character == '\0' || !multiline && character is '\r' or '\n')
                throw new NotSupportedException("单行文字不接受换行，内容不能包含空字符。");
            // CRLF becomes one token and a lone CR also displays "\n", so Plain uses '\n' for
            // every break while each token's raw keeps the original characters.
            if (multiline && character == '\r' && index + 1 < raw.Length && raw[index + 1] == '\n')
            {
                tokens.Add(new("\r\n", "\n"));
                index++;
                continue;
            }
            tokens.Add(new(character.ToString(), character == '\r' ? "\n" : character.ToString()));
        }
        if (depth != 0)
            throw new NotSupportedException("MText 格式作用域不平衡。");
        // Keep lone surrogates together with the following half.
        for (var index = 0; index + 1 < tokens.Count; index++)
        {
            var current = tokens[index];
            var next = tokens[index + 1];
            // Example: "\U+D83D\U+DE00" first yields two tokens holding one surrogate each; they
            // merge into one token with the 14-character raw, so no edit offset can fall between
            // the halves.
            if (current.Display.Length == 1 && char.IsHighSurrogate(current.Display[0]) &&
                next.Display.Length == 1 && char.IsLowSurrogate(next.Display[0]))
            {
                tokens[index] = new(current.Raw + next.Raw, current.Display + next.Display);
                tokens.RemoveAt(index + 1);
            }
        }
        return new(raw, multiline, tokens);
    }

    /// <summary>
    /// Throws unless the parameter fits its code; codes not checked here, such as p, accept any
    /// non-empty parameter.
    /// </summary>
    private static void ValidateParameter(char code, string parameter)
    {
        if (code is 'H' or 'Q' or 'T' or 'W')
        {
            // H may end in 'x' or 'X', which is stripped before parsing; H and W must be finite
            // and positive, Q and T only finite, so "1.5x" passes for H but "0" fails.
            var number = code == 'H' && parameter.EndsWith("x", StringComparison.OrdinalIgnoreCase)
                ? parameter[..^1] : parameter;
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                double.IsNaN(value) || double.IsInfinity(value) ||
                code is 'H' or 'W' && value <= 0)
                throw new NotSupportedException($"无法识别的 MText 数值参数：\\{code}{parameter}");
        }
        // Stack alignment accepts exactly "0", "1" or "2".
        if (code == 'A' && parameter is not ("0" or "1" or "2"))
            throw new NotSupportedException("无法识别的 MText 堆叠对齐参数。");
        // NumberStyles.None allows only unsigned decimal digits: C accepts 0 to 256, c accepts 0
        // to 0xFFFFFF.
        if (code is 'C' or 'c' && (!int.TryParse(parameter,
                NumberStyles.None, CultureInfo.InvariantCulture, out var color) ||
                color < 0 || code == 'C' && color > 256 || code == 'c' && color > 0xFFFFFF))
            throw new NotSupportedException("无法识别的 MText 颜色参数。");
        // Only the part before the first '|' is checked, and it must not be empty.
        if (code is 'F' or 'f' && parameter.Split('|')[0].Length == 0)
            throw new NotSupportedException("MText 字体名称为空。");
        if (code == 'S' && parameter.IndexOfAny(['/', '^', '#']) < 0)
            throw new NotSupportedException("无法识别的 MText 堆叠结构。");
    }

    /// <summary>
    /// Escapes plain text so that Parse reads it back with Plain equal to the input. Backslashes
    /// are replaced first so the backslashes added by later replacements are not doubled.
    /// </summary>
    public static string Encode(string value, bool multiline)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        if (value.IndexOf('\0') >= 0 || value.IndexOf("%<", StringComparison.Ordinal) >= 0)
            throw new NotSupportedException("不允许通过纯文字输入创建字段或空字符。");
        if (!multiline)
        {
            if (value.IndexOfAny(['\r', '\n']) >= 0)
                throw new NotSupportedException("单行文字不能承载多行内容，请另行进行对象转换。");
            // Single-line text has no backslash escape, so '\' and '%' go through \U+ units, which
            // Parse decodes in both modes: "a\b%" becomes "a\U+005Cb\U+0025".
            return value.Replace("\\", "\\U+005C").Replace("%", "\\U+0025");
        }
        // Example: "{50%}\r\n" becomes "\{50\U+0025\}\P"; CRLF and lone CR are folded to '\n'
        // before it turns into \P.
        return value
            .Replace("\\", "\\\\")
            .Replace("%", "\\U+0025")
            .Replace("{", "\\{")
            .Replace("}", "\\}")
            .Replace("\r\n", "\n").Replace("\r", "\n")
            .Replace("\n", "\\P");
    }

    /// <summary>
    /// Offsets and lengths count UTF-16 units of Plain.
    /// </summary>
    public string Set(string value) => ReplaceRange(0, Plain.Length, value);

    public string Insert(int offset, string value) => ReplaceRange(offset, 0, value);

    public string Remove(int offset, int length) => ReplaceRange(offset, length, "");

    public string Replace(string find, string replacement)
    {
        if (string.IsNullOrEmpty(find))
            throw new ArgumentException("查找内容不能为空。", nameof(find));
        var matches = new List<int>();
        // Matches are ordinal and non-overlapping, resuming after each match: "aa" in "aaaa"
        // matches at 0 and 2, not 1. With no match Raw is returned untouched.
        for (var index = 0; index <= Plain.Length - find.Length;)
        {
            var match = Plain.IndexOf(find, index, StringComparison.Ordinal);
            if (match < 0)
                break;
            matches.Add(match);
            index = match + find.Length;
        }
        // Apply from the end so displayed offsets remain valid while raw escape
        // sequences are rewritten and encoded independently for each match.
        var raw = Raw;
        foreach (var match in matches.AsEnumerable().Reverse())
            raw = Parse(raw, _multiline).ReplaceRange(match, find.Length, replacement);
        return raw;
    }

    /// <summary>
    /// Maps a display range onto whole tokens and splices: prefix raw, encoded replacement, braces
    /// from inside the range, then suffix raw.
    /// </summary>
    private string ReplaceRange(int start, int length, string replacement)
    {
        if (replacement is null) throw new ArgumentNullException(nameof(replacement));
        if (start < 0 || length < 0 || start + length > Plain.Length)
            throw new ArgumentOutOfRangeException(nameof(start));
        // Replacing text with identical text returns Raw even where the later checks would throw.
        if (Plain.Substring(start, length) == replacement)
            return Raw;
        var boundaries = TextBoundaries.Internal(Plain);
        // Start and end strictly inside Plain must both be in the set TextBoundaries.Internal
        // returns; offsets 0 and Plain.Length always pass.
        if (start > 0 && start < Plain.Length && !boundaries.Contains(start) ||
            start + length > 0 && start + length < Plain.Length && !boundaries.Contains(start + length))
            throw new NotSupportedException("变更切开了 Unicode 文本元素。");
        var end = start + length;
        var current = 0;
        var firstToken = -1;
        var lastToken = -1;
        // current is each token's starting display offset; firstToken and lastToken become the
        // first and last visible tokens the range covers, each wholly inside it.
        for (var index = 0; index < _tokens.Count; index++)
        {
            var token = _tokens[index];
            // With HasFormat, any control strictly inside the range throws, so a range can only
            // carry braces; controls exactly at start or end are outside it.
            if (token.Control && current > start && current < end && HasFormat)
                throw new NotSupportedException("变更跨越局部格式边界；请按格式区段分别编辑，或先明确清除对应格式。");
            if (token.Display.Length > 0 && current < end && current + token.Display.Length > start)
            {
                if (token.Protected)
                    throw new NotSupportedException("堆叠内容不能当作普通字符改写。");
                // A multi-unit display, such as a merged surrogate pair, that only partly overlaps
                // the range throws here.
                if (current < start || current + token.Display.Length > end)
                    throw new NotSupportedException("变更切开了文字控制序列。");
                if (firstToken < 0)
                    firstToken = index;
                lastToken = index;
            }
            current += token.Display.Length;
        }
        // An insertion covers no token, so its position is found separately: the first visible
        // token starting at start, which puts new text after the controls in front of that
        // character. Example: tokens "a", "\H2;", "b" with start 1 pick "b", giving "a\H2;" + text
        // + "b". At the end of Plain it is the token after the last visible one, ahead of trailing
        // controls.
        if (length == 0)
        {
            current = 0;
            firstToken = -1;
            for (var index = 0; index < _tokens.Count; index++)
            {
                var token = _tokens[index];
                if (token.Display.Length > 0 && current == start)
                {
                    firstToken = index;
                    break;
                }
                current += token.Display.Length;
                if (current == start && token.Display.Length > 0)
                    firstToken = index + 1;
            }
            if (firstToken < 0)
                firstToken = _tokens.TakeWhile(token => token.Raw != "}").Count();
            lastToken = firstToken - 1;
        }
        if (firstToken < 0)
            throw new NotSupportedException("找不到可编辑的文字区段。");
        // Keep the control sequences of the replaced range after the replacement.
        var openingScopes = string.Concat(_tokens.Skip(firstToken)
            .Take(Math.Max(0, lastToken - firstToken + 1))
            .Where(token => token.Control).Select(token => token.Raw));
        var prefix = _tokens.Take(firstToken).ToArray();
        // A final literal '%' or '\' in the prefix is re-encoded so it cannot join the replacement
        // into a new sequence: single-line "a%%" plus "d" would otherwise read back as "a°", and
        // "a\" plus "U+0041" as "aA".
        var escapedPrefix = string.Concat(prefix.Select((token, index) =>
            index == prefix.Length - 1 && token.Raw is "%" or "\\"
                ? Encode(token.Display, _multiline) : token.Raw));
        // Example: raw "a{b}c" replacing "bc" with "X" keeps "}" after the replacement and yields
        // "a{X}".
        return escapedPrefix
            + Encode(replacement, _multiline)
            + openingScopes
            + string.Concat(_tokens.Skip(lastToken + 1).Select(token => token.Raw));
    }

    public string ChangeCase(bool upper) => ChangeCase(upper ? TextEditOperation.Upper : TextEditOperation.Lower);

    /// <summary>
    /// Casing is culture-invariant and per token. Title uppercases a token after one that is
    /// neither letter nor digit, apostrophes excepted, so "don't" becomes "Don't"; Sentence
    /// uppercases the first cased token at the start or after '.', '!', '?', their full-width forms
    /// or a line break; Toggle lowers all-uppercase tokens and uppercases the rest.
    /// </summary>
    public string ChangeCase(TextEditOperation operation)
    {
        if (operation is not (TextEditOperation.Upper or TextEditOperation.Lower or TextEditOperation.Title or
            TextEditOperation.Sentence or TextEditOperation.Toggle))
            throw new ArgumentOutOfRangeException(nameof(operation));
        var result = new StringBuilder();
        var startsWord = true;
        var startsSentence = true;
        var changed = false;
        foreach (var token in _tokens)
        {
            // Stacks make the whole operation fail instead of being skipped.
            if (token.Protected)
                throw new NotSupportedException("包含堆叠的文字请按区段编辑。");
            if (token.Display.Length == 0)
            {
                result.Append(token.Raw);
                continue;
            }
            var upperText = token.Display.ToUpperInvariant();
            var lowerText = token.Display.ToLowerInvariant();
            var replacement = operation switch
            {
                TextEditOperation.Upper => upperText,
                TextEditOperation.Lower => lowerText,
                TextEditOperation.Title => startsWord ? upperText : lowerText,
                TextEditOperation.Sentence => startsSentence ? upperText : lowerText,
                _ => token.Display == upperText ? lowerText : upperText
            };
            // %% tokens never count as a change and keep their raw form. Literal '%' and '\'
            // tokens are always re-encoded, which is why an unchanged result returns Raw. Others
            // keep their raw when case is unchanged, so "\U+0061" survives Lower but becomes "A"
            // under Upper.
            changed |= replacement != token.Display && !token.Raw.StartsWith("%%", StringComparison.Ordinal);
            result.Append(token.Raw is "%" or "\\" ? Encode(replacement, _multiline)
                : replacement == token.Display || token.Raw.StartsWith("%%", StringComparison.Ordinal)
                    ? token.Raw : Encode(replacement, _multiline));
            if (upperText != lowerText)
                startsSentence = false;
            if (token.Display.IndexOfAny(['.', '。', '!', '！', '?', '？', '\r', '\n']) >= 0)
                startsSentence = true;
            // Combining marks leave startsWord as it was, so a mark after a letter does not start
            // a new word.
            var category = CharUnicodeInfo.GetUnicodeCategory(token.Display, 0);
            if (category is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
                UnicodeCategory.EnclosingMark))
                startsWord = !char.IsLetterOrDigit(token.Display, 0) &&
                    token.Display is not ("'" or "’");
        }
        return changed ? result.ToString() : Raw;
    }

    public string Clear(TextInlineFormat fields)
        => string.Concat(_tokens.Where(token => (token.Format & fields) == 0).Select(token => token.Raw));

    public string SetWidthFactor(double factor)
    {
        if (!_multiline)
            throw new NotSupportedException("局部字宽比只用于 MText 或多行属性。");
        if (double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0)
            throw new ArgumentOutOfRangeException(nameof(factor));
        // Existing width codes are removed and one is put in front, using round-trip invariant
        // formatting: 0.75 gives "\W0.75;" and then the cleared raw.
        return $"\\W{factor.ToString("R", CultureInfo.InvariantCulture)};{Clear(TextInlineFormat.Width)}";
    }

    /// <summary>Closes a fragment scope so display-only formats cannot leak.</summary>
    internal string Isolate()
    {
        if (!_multiline)
            throw new InvalidOperationException("只有多行内容需要格式作用域封闭。");
        // Wrapping is needed only when a non-brace control lies outside every group: "\H2;ab"
        // becomes "{\H2;ab}", while "{\H2;a}b" is returned as is. At the depth limit the extra
        // level would exceed what Parse accepts, so it throws.
        var depth = 0;
        var maximumDepth = 0;
        var requiresProtection = false;
        foreach (var token in _tokens)
        {
            if (token.Control && token.Raw == "{") depth++;
            else if (token.Control && token.Raw == "}") depth--;
            else if (token.Control && depth == 0) requiresProtection = true;
            maximumDepth = Math.Max(maximumDepth, depth);
        }
        if (!requiresProtection)
            return Raw;
        if (maximumDepth == MaximumScopeDepth)
            throw new NotSupportedException("此片段的八层分组未封闭全部局部格式，不能再增加隔离层；请先整理格式。");
        return "{" + Raw + "}";
    }

    /// <summary>
    /// Emits the closest native MText equivalent of a single-line fragment.
    /// </summary>
    public string AsMultiline()
    {
        if (_multiline)
            return Raw;
        var result = new StringBuilder();
        // In single-line text every control token is %%u, %%o or %%k, and Raw[2] is its letter.
        // Each flips that toggle and emits the uppercase code when turning on, lowercase when off:
        // "%%uab%%u" becomes "\Lab\l". Visible text is encoded for multiline, so "%" becomes
        // "\U+0025" and "%%d" becomes "°".
        var state = new Dictionary<char, bool> { ['u'] = false, ['o'] = false, ['k'] = false };
        foreach (var token in _tokens)
        {
            if (token.Control)
            {
                var code = char.ToLowerInvariant(token.Raw[2]);
                state[code] = !state[code];
                var uppercase = code switch { 'u' => 'L', 'o' => 'O', _ => 'K' };
                result.Append('\\').Append(state[code] ? uppercase : char.ToLowerInvariant(uppercase));
            }
            else result.Append(Encode(token.Display, true));
        }
        // Close any toggles still open so the formatting does not leak.
        foreach (var entry in state.Where(entry => entry.Value))
            result.Append('\\').Append(entry.Key == 'u' ? 'l' : entry.Key);
        return result.ToString();
    }

    internal IReadOnlyList<int> BreakOffsets()
    {
        if (_multiline || HasFormat || HasProtectedContent)
            throw new NotSupportedException("打断仅支持没有局部控制格式的普通单行文字。");
        // Each display offset in the boundary set is recorded as the raw offset reached by then.
        // Example: raw "a%%db" has display/raw lengths 1/1, 1/3, 1/1, so display offsets 1 and 2
        // map to raw 1 and 4 and a split never cuts "%%d".
        var offsets = new List<int>();
        var displayOffset = 0;
        var rawOffset = 0;
        var boundaries = TextBoundaries.Internal(Plain);
        foreach (var token in _tokens)
        {
            displayOffset += token.Display.Length;
            rawOffset += token.Raw.Length;
            if (boundaries.Contains(displayOffset))
                offsets.Add(rawOffset);
        }
        return offsets.AsReadOnly();
    }

    /// <summary>
    /// Raw is the exact source slice and Display what it shows; Control tokens always have an empty
    /// Display, and Protected marks stacks, which show text but are edited only as a whole.
    /// </summary>
    private sealed record Token(string Raw, string Display, bool Protected = false, TextInlineFormat Format = TextInlineFormat.None, bool Control = false);
}
