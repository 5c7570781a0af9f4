using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;

/// <summary>Builds an approval-scoped reset plan from a checked report.</summary>
public static class DimensionTextResetPlanner {
    /// <summary>Builds a plan from an approved set of unique checked keys.</summary>
    /// <param name="items">The checked report snapshot, in original order.</param>
    /// <param name="approvedKeys">The exact keys approved by the user.</param>
    /// <returns>An immutable plan containing only still-stale, committable resets.</returns>
    public static DimensionTextResetPlan Build(
        IReadOnlyList<DimensionTextAuditItem> items,
        IEnumerable<string> approvedKeys) {
        if (items is null) throw new ArgumentNullException(nameof(items));
        if (approvedKeys is null) throw new ArgumentNullException(nameof(approvedKeys));
        // Keys must be non-empty and ordinally unique, so each approved key matches exactly one
        // report item.
        if (items.Any(item => item is null || string.IsNullOrEmpty(item.Key)) ||
            items.Select(item => item.Key).Distinct(StringComparer.Ordinal).Count() != items.Count)
            throw new ArgumentException("检查报告含无效或重复对象键。", nameof(items));
        var selected = new HashSet<string>(approvedKeys, StringComparer.Ordinal);
        // An approved key that is not in the report rejects the whole plan rather than being
        // silently dropped.
        if (selected.Any(key => string.IsNullOrEmpty(key) || !items.Any(item => item.Key == key)))
            throw new ArgumentException("授权包含报告之外的对象，请重新检查。", nameof(approvedKeys));
        var changes = new List<DimensionTextResetChange>();
        var skippedOutsideSelection = 0;
        foreach (var item in items.Where(item => selected.Contains(item.Key))) {
            // Items that are already default, with known original text, are counted as skipped and
            // never reach the CanReset check.
            if (item.Status == DimensionTextReadStatus.Supported && item.OriginalTextAvailable && !item.HasOverride) {
                skippedOutsideSelection++;
                continue;
            }
            // Any other approved item that cannot be reset fails the entire plan, so no partial
            // plan is returned.
            if (!item.CanReset)
                throw new ArgumentException($"对象 {item.Key} 不可复位：{item.Reason ?? "不在支持范围或已锁定"}。",
                    nameof(approvedKeys));
            changes.Add(new DimensionTextResetChange(item.Key, item.OriginalText!));
        }
        // The last count is report items left unapproved: 10 items with 3 approved gives 7. The
        // set is deduplicated and checked against the report, so this count is never negative.
        return new DimensionTextResetPlan(changes, skippedOutsideSelection, items.Count - selected.Count);
    }
}
