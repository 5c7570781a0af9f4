/*
 * Validates and merges font preset lists. Normalize trims fields, requires non-blank names and
 * rejects duplicates that differ only in case. Reconcile lays the normalized user entries over the
 * official defaults.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Configuration;

using System.IO;
using Alrato.CAD.Kit.Text.Fonts.Models;

/// <summary>
/// 字体预设的规范化与合并规则。
/// </summary>
public static class FontPresetRules
{
    /// <summary>
    /// 修剪字段并拒绝重复名称。
    /// </summary>
    public static IReadOnlyList<FontPreset> Normalize(IEnumerable<FontPreset> presets)
    {
        if (presets is null) throw new ArgumentNullException(nameof(presets));
        var result = new List<FontPreset>();
        // Names are compared ordinally, ignoring case, after trimming, so " romans" following
        // "ROMANS" counts as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in presets)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Name))
                throw new InvalidDataException("字体预设名称不能为空。");
            var name = item.Name.Trim();
            if (!names.Add(name)) throw new InvalidDataException("字体预设名称重复：" + name);
            // Null font fields become empty strings.
            result.Add(new FontPreset(name, item.ShxFont?.Trim() ?? "", item.BigFont?.Trim() ?? ""));
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// 合并用户清单与官方清单：同名项采用官方名称大小写，恢复时取官方字段；缺少的官方项追加在末尾。
    /// </summary>
    public static IReadOnlyList<FontPreset> Reconcile(
        IEnumerable<FontPreset> user, IEnumerable<FontPreset> defaults, bool restore = false)
    {
        var official = Normalize(defaults);
        // Only the default list must be non-empty; an empty user list yields the defaults alone.
        if (official.Count == 0) throw new InvalidDataException("默认预设清单不能为空。");
        var officialByName = official.ToDictionary(item => item.Name, StringComparer.OrdinalIgnoreCase);
        var output = new List<FontPreset>();
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Normalize(user))
        {
            // A matching user entry takes the official spelling, so "romans" becomes "Romans";
            // with restore, the official font fields also replace the user's.
            if (officialByName.TryGetValue(item.Name, out var match))
                output.Add(restore
                    ? match with { }
                    : item with { Name = match.Name, ShxFont = item.ShxFont, BigFont = item.BigFont });
            else output.Add(item with { });
            written.Add(item.Name);
        }
        // Official entries the user list lacks follow in official order; written.Add returns false
        // for names already emitted.
        foreach (var item in official)
            if (written.Add(item.Name)) output.Add(item with { });
        return output.AsReadOnly();
    }
}
