/*
 * Carries each selected text's UCS anchor and string into the planner, and holds the numbering and
 * row-grouping settings, whose Validate method rejects bad values before any planning starts.
 */
namespace Alrato.CAD.Kit.Text.Sequence.Models;

/// <summary>UCS coordinates and current string captured from a prepared selection.</summary>
public sealed record TextSequenceInput(string Key, double X, double Y, double Z, string Text);

/// <summary>Validated reading order and decimal number settings.</summary>
public sealed record TextSequenceOptions(
    long Start = 1,
    long Step = 1,
    int MinimumDigits = 3,
    string Prefix = "",
    string Suffix = "",
    double RowTolerance = 0)
{
    public const int MaximumMinimumDigits = 99;

    public void Validate()
    {
        if (Step <= 0) throw new ArgumentOutOfRangeException(nameof(Step), "步长必须为正整数。");
        if (MinimumDigits is < 1 or > MaximumMinimumDigits)
            throw new ArgumentOutOfRangeException(nameof(MinimumDigits), "最少数字位数必须在 1 到 99 之间。");
        // NaN and the infinities are rejected explicitly because NaN compares false with zero and
        // would otherwise slip past the negative check.
        if (double.IsNaN(RowTolerance) || double.IsInfinity(RowTolerance) || RowTolerance < 0)
            throw new ArgumentOutOfRangeException(
                nameof(RowTolerance), "行容差必须为有限非负数，单位为图纸单位。");
        ValidateAffix(Prefix, nameof(Prefix));
        ValidateAffix(Suffix, nameof(Suffix));
    }

    private static void ValidateAffix(string value, string name)
    {
        if (value is null) throw new ArgumentNullException(name);
        // Affixes must stay single-line plain text, so line breaks, NUL and the "%<" sequence that
        // opens an AutoCAD field expression are all refused.
        if (value.IndexOfAny(['\r', '\n', '\0']) >= 0 || value.IndexOf("%<", StringComparison.Ordinal) >= 0)
            throw new ArgumentException("前后缀必须是普通单行文字，不能包含字段表达式或空字符。", name);
    }
}
