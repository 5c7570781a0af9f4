using System.Globalization;

using Alrato.CAD.Kit.Text.Sequence.Models;

namespace Alrato.CAD.Kit.Text.Sequence.Calculation;

/// <summary>
/// Numbers texts in reading order on the UCS: rows from top to bottom, each row from left to
/// right. A text joins the current row while its Y is within RowTolerance of the row's first
/// (highest) text; equal positions fall back to the ordinal key so the order never depends on the
/// selection order.
/// </summary>
public static class TextSequencePlanner
{
    public static TextSequencePlan Build(IEnumerable<TextSequenceInput> inputs, TextSequenceOptions options)
    {
        if (inputs is null) throw new ArgumentNullException(nameof(inputs));
        if (options is null) throw new ArgumentNullException(nameof(options));
        options.Validate();
        var items = inputs.ToArray();
        if (items.Any(item => item is null || string.IsNullOrEmpty(item.Key)))
            throw new ArgumentException("编号输入含空对象或空键。", nameof(inputs));
        if (items.Select(item => item.Key).Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw new ArgumentException("编号输入含重复键。", nameof(inputs));
        if (items.Any(item => !Finite(item.X) || !Finite(item.Y) || !Finite(item.Z)))
            throw new ArgumentException("编号输入含非有限坐标。", nameof(inputs));

        var byHeight = items
            .OrderByDescending(item => item.Y)
            .ThenBy(item => item.X)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .ToList();
        var ordered = new List<TextSequenceInput>(byHeight.Count);
        var index = 0;
        while (index < byHeight.Count)
        {
            var rowY = byHeight[index].Y;
            var end = index;
            while (end < byHeight.Count && rowY - byHeight[end].Y <= options.RowTolerance) end++;
            ordered.AddRange(byHeight.Skip(index).Take(end - index)
                .OrderBy(item => item.X)
                .ThenBy(item => item.Key, StringComparer.Ordinal));
            index = end;
        }

        var changes = new List<TextSequenceChange>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            long number;
            try { number = checked(options.Start + (long)i * options.Step); }
            catch (OverflowException) { throw new ArgumentOutOfRangeException(nameof(options), "编号超出整数范围。"); }
            var text = options.Prefix
                + number.ToString("D" + options.MinimumDigits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
                + options.Suffix;
            changes.Add(new TextSequenceChange(i, ordered[i].Key, ordered[i].Text, text));
        }
        return new TextSequencePlan(changes);
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
