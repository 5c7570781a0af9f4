using System.Globalization;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.Usage;

/// <summary>
/// Picks the recent and frequent commands of a category from its usage record. Commands in skip
/// are left out; the sets are read, never changed.
/// </summary>
public sealed class OperateWizardUsagePolicy
{
    private readonly OperateWizardLayoutDefaults _defaults;

    public OperateWizardUsagePolicy(OperateWizardLayoutDefaults defaults)
    {
        _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
    }

    /// <summary>The most recently used commands first, up to RecentLimit.</summary>
    public IReadOnlyList<ButtonModel> GetRecent(
        CategoryModel category,
        OperateWizardCategoryNavigationState navigation,
        ISet<string>? skip = null)
    {
        return navigation.Usage
            .Where(usage => category.CommandsById.ContainsKey(usage.Key) && skip?.Contains(usage.Key) != true)
            .OrderByDescending(usage => usage.Value.LastUsedUtc)
            .Take(Math.Max(0, _defaults.RecentLimit))
            .Select(usage => category.CommandsById[usage.Key])
            .ToList();
    }

    /// <summary>
    /// Commands used at least FrequentMinimumCount times in the retention window, ranked by their
    /// daily counts decayed with the half-life (a day half-life ago counts half), up to
    /// FrequentLimit.
    /// </summary>
    public IReadOnlyList<ButtonModel> GetFrequent(
        CategoryModel category,
        OperateWizardCategoryNavigationState navigation,
        DateTime utcNow,
        ISet<string>? skip = null)
    {
        var today = utcNow.ToUniversalTime().Date;
        var firstDay = today.AddDays(-(_defaults.UsageRetentionDays - 1));
        var halfLife = _defaults.UsageHalfLifeDays > 0 ? _defaults.UsageHalfLifeDays : 1;
        var ranked = new List<(ButtonModel Command, double Score, DateTime LastUsed)>();
        foreach (var usage in navigation.Usage)
        {
            if (!category.CommandsById.TryGetValue(usage.Key, out var command) || skip?.Contains(usage.Key) == true)
                continue;
            long count = 0;
            double score = 0;
            foreach (var day in usage.Value.DailyCounts)
            {
                if (!DateTime.TryParseExact(day.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var date) || date < firstDay || day.Value <= 0)
                    continue;
                count += day.Value;
                score += day.Value * Math.Pow(.5, Math.Max(0, (today - date).TotalDays) / halfLife);
            }
            if (count >= _defaults.FrequentMinimumCount)
                ranked.Add((command, score, usage.Value.LastUsedUtc));
        }

        return ranked
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.LastUsed)
            .Take(Math.Max(0, _defaults.FrequentLimit))
            .Select(item => item.Command)
            .ToList();
    }
}
