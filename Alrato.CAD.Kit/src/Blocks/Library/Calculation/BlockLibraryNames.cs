/*
 * Derives a display name and size from resource file or directory names, and orders entries for
 * listing. Parse splits a trailing bracketed size marker off the name. Comparer puts directories
 * before files and sorts by natural order of Name. Ties are broken by Path ignoring case, so
 * entries with equal names still get a fixed order.
 */
using Alrato.CAD.Kit.Blocks.Library.Models;

namespace Alrato.CAD.Kit.Blocks.Library.Calculation;

/// <summary>资源名称解析；末尾方括号内为显示尺寸。</summary>
public static class BlockLibraryNames
{
    /// <summary>解析资源图标名和显示尺寸。</summary>
    public static (string Name, string Size) Parse(string name, bool isDirectory)
    {
        // Files lose their extension before the marker is looked for; directory names are used
        // whole.
        var value = isDirectory ? name : Path.GetFileNameWithoutExtension(name);
        // Only the last '[' counts. It must not be the first character, the name must end with
        // ']', and at least one character must lie between the brackets. Example:
        // "Door[600x2100].dwg" becomes "Door[600x2100]" with markerStart 4, giving ("Door",
        // "600x2100"). "[A3]" (markerStart 0) and "Door[]" (4 is not less than 4) keep the whole
        // value and an empty size.
        var markerStart = value.LastIndexOf('[');
        return markerStart > 0 &&
            value.EndsWith("]", StringComparison.Ordinal) &&
            markerStart < value.Length - 2
            ? (value[..markerStart], value[(markerStart + 1)..^1])
            : (value, "");
    }

    /// <summary>目录在前并按自然数值排序。</summary>
    public static IComparer<BlockLibraryEntry> Comparer { get; } =
        Comparer<BlockLibraryEntry>.Create(static (left, right) =>
            left.IsDirectory == right.IsDirectory
                ? CompareNatural(left.Name, right.Name) is var nameResult and not 0
                    ? nameResult
                    : StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path)
                : left.IsDirectory ? -1 : 1);

    /// <summary>
    /// Compares characters case-insensitively, but treats runs of digits on both sides as numbers
    /// without parsing them, so runs of any length cannot overflow.
    /// </summary>
    private static int CompareNatural(string left, string right)
    {
        var leftIndex = 0;
        var rightIndex = 0;
        while (leftIndex < left.Length && rightIndex < right.Length)
        {
            if (left[leftIndex] is >= '0' and <= '9' &&
                right[rightIndex] is >= '0' and <= '9')
            {
                var leftStart = leftIndex;
                var rightStart = rightIndex;
                // Leading zeros are skipped so that "007" and "7" compare by the same significant
                // digits.
                while (leftIndex < left.Length && left[leftIndex] == '0')
                {
                    leftIndex++;
                }
                while (rightIndex < right.Length && right[rightIndex] == '0')
                {
                    rightIndex++;
                }

                var leftNumberStart = leftIndex;
                var rightNumberStart = rightIndex;
                while (leftIndex < left.Length && left[leftIndex] is >= '0' and <= '9')
                {
                    leftIndex++;
                }
                while (rightIndex < right.Length && right[rightIndex] is >= '0' and <= '9')
                {
                    rightIndex++;
                }

                // A longer significant run is the larger number. Example: "a2" and "a10" have 1
                // and 2 significant digits, so "a2" sorts first.
                var significanceComparison = (leftIndex - leftNumberStart)
                    .CompareTo(rightIndex - rightNumberStart);
                if (significanceComparison != 0)
                {
                    return significanceComparison;
                }

                // With equal significant lengths, an ordinal digit comparison gives numeric order,
                // so "a19" comes before "a21".
                var digitComparison = string.Compare(
                    left, leftNumberStart, right, rightNumberStart,
                    leftIndex - leftNumberStart, StringComparison.Ordinal);
                if (digitComparison != 0)
                {
                    return digitComparison;
                }

                // Equal values fall back to total run length including zeros, so "a1" sorts before
                // "a01".
                var lengthComparison = (leftIndex - leftStart).CompareTo(rightIndex - rightStart);
                if (lengthComparison != 0)
                {
                    return lengthComparison;
                }
            }
            else
            {
                var comparison = char.ToUpperInvariant(left[leftIndex++])
                    .CompareTo(char.ToUpperInvariant(right[rightIndex++]));
                if (comparison != 0)
                {
                    return comparison;
                }
            }
        }

        // When one side runs out, the side with fewer characters left sorts first, e.g. "ab"
        // before "abc". Both exhausted gives 0.
        return (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
    }
}
