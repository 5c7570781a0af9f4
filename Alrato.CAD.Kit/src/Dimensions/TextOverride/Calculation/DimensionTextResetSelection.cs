using System.Collections.ObjectModel;
using System.Globalization;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;

/// <summary>Parses strict ordinal user input without inferring intent.</summary>
public static class DimensionTextResetSelection {
    /// <summary>Parses comma selections or the literal token "All".</summary>
    /// <param name="items">Checked report items, in display order.</param>
    /// <param name="input">The user's text input.</param>
    /// <returns>Unique object keys in original report order.</returns>
    public static IReadOnlyList<string> Parse(IReadOnlyList<DimensionTextAuditItem> items, string? input) {
        if (items is null) throw new ArgumentNullException(nameof(items));
        // Blank input selects nothing and is not treated as an error.
        if (input is null || string.IsNullOrWhiteSpace(input)) return Array.Empty<string>();
        // "All" is trimmed and case-insensitive. It silently skips items that cannot be reset,
        // whereas a numbered pick of such an item throws.
        if (string.Equals(input.Trim(), "All", StringComparison.OrdinalIgnoreCase))
            return new ReadOnlyCollection<string>(items.Where(item => item.CanReset)
                .Select(item => item.Key).ToArray());

        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Splits on ASCII and full-width commas. Empty tokens are kept, so "1,,2" or a trailing
        // comma fails parsing.
        foreach (var token in input.Split(new[] { ',', '，' }, StringSplitOptions.None)) {
            // NumberStyles.None rejects signs, decimals and separators. Ordinals are 1-based, and
            // spaces around a token are allowed.
            if (!int.TryParse(token.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var ordinal) ||
                ordinal < 1 || ordinal > items.Count)
                throw new ArgumentException("请输入报告中的有效序号，以逗号分隔；或输入 All。", nameof(input));
            var item = items[ordinal - 1];
            if (!item.CanReset)
                throw new ArgumentException(
                    $"序号 {ordinal} 不可复位：{item.Reason ?? "覆盖为空或不在可复位范围"}。", nameof(input));
            // Duplicate picks collapse, and the result follows report order: "3,1,3" yields the
            // keys of items 1 and 3.
            keys.Add(item.Key);
        }
        return new ReadOnlyCollection<string>(items.Where(item => keys.Contains(item.Key))
            .Select(item => item.Key).ToArray());
    }
}
