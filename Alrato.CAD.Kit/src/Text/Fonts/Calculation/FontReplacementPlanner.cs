/*
 * Turns the font status of each text style into a sorted, read-only plan of which fields to
 * replace. It also orders a font candidate list for display. Build checks the options and both
 * target fonts first. It then rejects incomplete snapshots and those with a duplicate key. Only
 * after that does it ask Decide, per style in ordinal key order, whether to write the primary
 * field and the big-font field. Prepare merges candidates that resolve to the same file into one
 * entry and sorts everything by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrato.CAD.Kit.Text.Fonts.Models;

namespace Alrato.CAD.Kit.Text.Fonts.Calculation;

internal static class FontCatalogPresentation
{
    /// <summary>
    /// Among resolved candidates, one entry is kept per resolved path, compared case-insensitively.
    /// A bare name is preferred over a rooted path, then the alphabetically first name wins. For
    /// example, txt.shx and a rooted path to the same file leave only txt.shx. Every unresolved
    /// candidate is kept, duplicates included. The merged list is sorted by name, ignoring case.
    /// </summary>
    internal static IReadOnlyList<FontCandidate> Prepare(IEnumerable<FontCandidate> candidates)
    {
        var values = candidates.ToArray();
        var platform = values.Where(HasResolvedPath).GroupBy(item => item.Resolution.ResolvedPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(item => Path.IsPathRooted(item.Name) ? 1 : 0).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).First());
        return platform.Concat(values.Where(item => !HasResolvedPath(item))).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    private static bool HasResolvedPath(FontCandidate item) => item.Resolution.Status == FontResolutionStatus.Resolved && item.Resolution.ResolvedPath.Length > 0;
}

/// <summary>Creates a deterministic, read-only plan.</summary>
public static class FontReplacementPlanner
{
    public static FontReplacementPlan Build(IEnumerable<FontStyleSnapshot> styles, FontReplacementOptions options, FontCandidate? primaryTarget, FontCandidate? bigFontTarget)
    {
        if (styles is null) throw new ArgumentNullException(nameof(styles));
        if (options is null) throw new ArgumentNullException(nameof(options));
        // The targets are validated before any snapshot, so a bad target throws even when the
        // style list is empty.
        options.Validate();
        ValidateTarget(options.PrimaryFont, primaryTarget, true, options.AllowUnknownShxTargets);
        ValidateTarget(options.BigFont, bigFontTarget, false, options.AllowUnknownShxTargets);
        var snapshots = styles.ToArray();
        // Keys are compared ordinally, so two keys that differ only in case are both accepted.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var style in snapshots)
            if (style is null || string.IsNullOrWhiteSpace(style.Key) || !keys.Add(style.Key) || style.Name is null || style.FileName is null || style.BigFontFileName is null || style.TypeFace is null || style.Primary is null || style.BigFont is null ||
                !Enum.IsDefined(typeof(FontResolutionStatus), style.Primary.Status) || !Enum.IsDefined(typeof(FontResolutionStatus), style.BigFont.Status))
                throw new ArgumentException("样式快照必须完整，且 Key 不为空或重复。", nameof(styles));
        // Ordering by key makes the plan the same whatever order the styles arrive in.
        var decisions = snapshots
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => Decide(item, options));
        return new FontReplacementPlan(options, decisions);
    }

    private static FontReplacementDecision Decide(FontStyleSnapshot style, FontReplacementOptions options)
    {
        // Styles that depend on an external reference are never changed, in any mode.
        if (style.IsDependent) return new FontReplacementDecision(style.Key, style.Name, false, false, "外参从属样式保持原值");
        var missingOnly = options.Mode == FontReplacementMode.MissingOnly;
        var primaryMissing = style.Primary.Status == FontResolutionStatus.Missing;
        var bigMissing = style.BigFont.Status == FontResolutionStatus.Missing;
        // In MissingOnly mode a field qualifies only when its status is Missing; Unverified and
        // Failed do not count. Shape-file styles never get a primary write.
        var replacePrimary = !string.IsNullOrWhiteSpace(options.PrimaryFont) && !style.IsShapeFile && (!missingOnly || primaryMissing);
        // The big font is also written when the primary will be written and the style is TrueType
        // or has no big-font file. For example, in MissingOnly mode a TrueType style with primary
        // Missing and BigFont Resolved gets replacePrimary true, so replaceBig is true as well.
        // This test uses replacePrimary before the equality filter below.
        var replaceBig = !string.IsNullOrWhiteSpace(options.BigFont) && (!missingOnly || bigMissing || replacePrimary && (style.IsTrueType || string.IsNullOrWhiteSpace(style.BigFontFileName)));
        // A field that already names the target (trimmed, case-insensitive) is dropped unless it
        // is Missing. A TrueType primary is kept even when the names match.
        replacePrimary = replacePrimary && (primaryMissing || style.IsTrueType || !string.Equals(style.FileName.Trim(), options.PrimaryFont.Trim(), StringComparison.OrdinalIgnoreCase));
        replaceBig = replaceBig && (bigMissing || !string.Equals(style.BigFontFileName.Trim(), options.BigFont.Trim(), StringComparison.OrdinalIgnoreCase));
        var reason = replacePrimary || replaceBig ? "按已授权字段替换" : "无需要写入的已授权字段";
        if (style.IsShapeFile && !string.IsNullOrWhiteSpace(options.PrimaryFont)) reason += "；shape 主字体不转换";
        // Adds a note to the reason that Unverified or Failed statuses were not treated as
        // missing.
        if (missingOnly && (style.Primary.Status is FontResolutionStatus.Unverified or FontResolutionStatus.Failed || style.BigFont.Status is FontResolutionStatus.Unverified or FontResolutionStatus.Failed)) reason += "；不确定状态未作为缺失自动修复";
        return new FontReplacementDecision(style.Key, style.Name, replacePrimary, replaceBig, reason);
    }

    private static void ValidateTarget(string name, FontCandidate? candidate, bool primary, bool allowUnknown)
    {
        // A blank name means that field is not written, so no candidate is needed and a null
        // candidate passes.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The candidate must name the same font (trimmed, case-insensitive) and be Resolved to a
        // non-blank .shx path. FontResolutionRules.FromPath must also report Resolved for that
        // name and path.
        if (candidate is null || string.IsNullOrWhiteSpace(candidate.Name) || candidate.Resolution is null || !string.Equals(candidate.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase) || candidate.Resolution.Status != FontResolutionStatus.Resolved || string.IsNullOrWhiteSpace(candidate.Resolution.ResolvedPath) || !string.Equals(Path.GetExtension(candidate.Resolution.ResolvedPath), ".shx", StringComparison.OrdinalIgnoreCase) ||
            FontResolutionRules.FromPath(name, candidate.Resolution.ResolvedPath, true).Status != FontResolutionStatus.Resolved)
            throw new ArgumentException("目标必须有当前宿主的明确解析证据：" + name);
        // A Shape candidate is refused for both fields. BigFont is refused for the primary field
        // and TextFont for the big-font field. Unknown is refused unless allowUnknown is set, and
        // any undefined kind value is refused.
        if (candidate.Kind == ShxFontKind.Shape || (primary && candidate.Kind == ShxFontKind.BigFont) || (!primary && candidate.Kind == ShxFontKind.TextFont) || candidate.Kind == ShxFontKind.Unknown && !allowUnknown || !Enum.IsDefined(typeof(ShxFontKind), candidate.Kind))
            throw new ArgumentException("目标角色不允许用于该字段：" + name);
    }
}
