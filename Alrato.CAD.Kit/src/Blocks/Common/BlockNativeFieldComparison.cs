/*
 * Compares two field streams of records written as code:length:value; and read in pairs. Codes
 * must match, numeric codes are compared within a relative tolerance, all other values exactly,
 * and both streams must end together.
 */
using System;
using System.Globalization;

namespace Alrato.CAD.Kit.Blocks.Common;

/// <summary>比较逐字段原生流中掠过的浮点往返误差。</summary>
internal static class BlockNativeFieldComparison
{
    private const double NumericRoundoffMargin = 1.7763568394002505e-15;

    internal static bool Matches(string expected, string actual)
    {
        var expectedOffset = 0;
        var actualOffset = 0;
        while (expectedOffset < expected.Length && actualOffset < actual.Length)
        {
            var left = Read(expected, ref expectedOffset);
            var right = Read(actual, ref actualOffset);
            if (left.Code != right.Code) return false;
            if (left.Code is "D" or "PX" or "PY" or "PZ" or "VX" or "VY" or "VZ" or "SX" or "SY" or "SZ")
            {
                // The tolerance scales with the larger magnitude, at least 1: for 1000 against
                // 1000 plus 1e-12 the allowance is 1000 times the margin, so they match; NaN,
                // infinity or unparsable text fails.
                if (!double.TryParse(left.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var expectedNumber) ||
                    !double.TryParse(right.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var actualNumber) ||
                    double.IsNaN(expectedNumber) || double.IsNaN(actualNumber) || double.IsInfinity(expectedNumber) || double.IsInfinity(actualNumber) ||
                    Math.Abs(expectedNumber - actualNumber) > NumericRoundoffMargin * Math.Max(1.0, Math.Max(Math.Abs(expectedNumber), Math.Abs(actualNumber)))) return false;
            }
            else if (left.Value != right.Value) return false;
        }
        // A stream with records left over after the other ends does not match.
        return expectedOffset == expected.Length && actualOffset == actual.Length;
    }

    private static (string Code, string Value) Read(string text, ref int offset)
    {
        var firstSeparator = text.IndexOf(':', offset);
        var secondSeparator = firstSeparator < 0 ? -1 : text.IndexOf(':', firstSeparator + 1);
        // Malformed input throws: a missing separator, a length that is not plain digits, or a
        // value not followed by ';' at its declared end.
        if (firstSeparator < 0 || secondSeparator < 0 || !int.TryParse(text.Substring(firstSeparator + 1, secondSeparator - firstSeparator - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length < 0 || secondSeparator + length + 1 >= text.Length || text[secondSeparator + length + 1] != ';')
            throw new ArgumentException("原生字段流格式不完整。");
        var code = text.Substring(offset, firstSeparator - offset);
        var value = text.Substring(secondSeparator + 1, length);
        // Example: at offset 0 in "D:3:1.5;" the separators are at 1 and 3, the value is "1.5",
        // and the offset moves to 8, the start of the next record.
        offset = secondSeparator + length + 2;
        return (code, value);
    }
}
