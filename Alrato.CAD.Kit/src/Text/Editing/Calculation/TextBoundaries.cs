/*
 * Finds the offsets inside a string where one user-visible character ends and the next begins,
 * leaving out 0 and the end. It takes the text element starts from
 * StringInfo.ParseCombiningCharacters and walks the string one code point at a time. Along the way
 * it drops any start that the extra rules below treat as continuing the cluster before it.
 */
using System.Globalization;

namespace Alrato.CAD.Kit.Text.Editing.Calculation;

public static class TextBoundaries
{
    public static IReadOnlyList<int> Internal(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        const int Zwj = 0x200D;
        List<int> boundaries = [];
        HashSet<int> combining = new(StringInfo.ParseCombiningCharacters(text));
        int previous = -1;
        UnicodeCategory previousCategory = UnicodeCategory.OtherNotAssigned;
        int regional = 0;
        // A start is kept only if no continuation rule fires; previous, previousCategory and
        // regional carry state over from the prior code point.
        for (int i = 0; i < text.Length;)
        {
            int current = char.ConvertToUtf32(text, i);
            UnicodeCategory currentCategory = CharUnicodeInfo.GetUnicodeCategory(text, i);
            bool combiningCategory = currentCategory is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
            bool emoji = current is >= 0x1F3FB and <= 0x1F3FF || current is >= 0xFE00 and <= 0xFE0F ||
                current is >= 0xE0020 and <= 0xE007F || current == Zwj;
            bool continuation = combiningCategory || emoji || previous == Zwj;
            continuation = continuation || HangulContinuation(previous, current) ||
                previousCategory == UnicodeCategory.Format;
            continuation = continuation || previous is >= 0x0900 and <= 0x0DFF && ((previous & 0x7F) == 0x4D || previous == 0x0DCA) &&
                previousCategory is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
            bool flag = current is >= 0x1F1E6 and <= 0x1F1FF;
            // An odd run of regional indicators before this one pairs it with the last. For flags
            // at 0, 2 and 4, offset 2 is dropped and offset 4 can stay.
            if (flag && regional % 2 == 1) continuation = true;
            // A carriage return followed by a line feed never splits, even when both are text
            // element starts.
            if (i > 0 && combining.Contains(i) && !continuation && !(previous == '\r' && current == '\n')) boundaries.Add(i);
            regional = flag ? regional + 1 : 0;
            previous = current;
            previousCategory = currentCategory;
            // A supplementary code point fills two chars, so both are skipped.
            i += current > 0xFFFF ? 2 : 1;
        }
        return boundaries.AsReadOnly();
    }

    static bool HangulContinuation(int previous, int current)
    {
        int old = Hangul(previous);
        int next = Hangul(current);
        return old == 1 && next is 1 or 2 or 4 or 5 || old is 2 or 4 && next is 2 or 3 || old is 3 or 5 && next == 3;
    }

    /// <summary>
    /// Classes 1 to 3 are leading, vowel and trailing jamo. A precomposed syllable is 4 when its
    /// offset from 0xAC00 is a multiple of 28 (no trailing consonant), else 5.
    /// </summary>
    internal static int Hangul(int code) => code is >= 0x1100 and <= 0x115F or >= 0xA960 and <= 0xA97C
        ? 1 : code is >= 0x1160 and <= 0x11A7 or >= 0xD7B0 and <= 0xD7C6 ? 2
        : code is >= 0x11A8 and <= 0x11FF or >= 0xD7CB and <= 0xD7FB ? 3
        : code is >= 0xAC00 and <= 0xD7A3 ? (code - 0xAC00) % 28 == 0 ? 4 : 5 : 0;
}
