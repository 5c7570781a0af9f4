/*
 * Builds a layer merge plan from a source layer, a target layer and the entities found on the
 * source. Problems are collected as blockers and warnings rather than thrown; only null arguments
 * and duplicate candidate keys raise exceptions.
 */
using Alrato.CAD.Kit.Layers.Merge.Models;

namespace Alrato.CAD.Kit.Layers.Merge.Calculation;

public static class LayerMergePlanner
{
    public static LayerMergePlan Build(LayerMergeLayer source, LayerMergeLayer target,
        IEnumerable<LayerMergeCandidate> candidates, LayerMergeOptions options)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (target is null) throw new ArgumentNullException(nameof(target));
        if (candidates is null) throw new ArgumentNullException(nameof(candidates));
        if (options is null) throw new ArgumentNullException(nameof(options));
        // When both keys are equal it returns an empty plan marked as same-layer, before the
        // candidates are enumerated or checked for duplicates.
        if (source.Key == target.Key)
            return new LayerMergePlan(true, false,
                Array.AsReadOnly(Array.Empty<LayerMergeCandidate>()),
                Array.AsReadOnly(Array.Empty<string>()),
                Array.AsReadOnly(Array.Empty<string>()));
        // The candidates are read into an array once, so the duplicate check, the unsupported
        // filter and the returned plan all see the same sequence. Keys compare ordinally, so "A"
        // and "a" count as distinct.
        var candidateList = candidates.ToArray();
        if (candidateList.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != candidateList.Length)
            throw new ArgumentException("实体标识重复。", nameof(candidates));
        var blockers = new List<string>();
        var warnings = new List<string>();
        if (source.Name == "0" || IsDefpoints(source.Name) || source.IsCurrent || source.IsDependent || source.IsLocked)
            blockers.Add("源层是 0、DEFPOINTS、当前层、依赖层或锁定层，不能迁移。");
        if (IsDefpoints(target.Name) || target.IsDependent || target.IsLocked)
            blockers.Add("目标是 DEFPOINTS、依赖层或锁定层，不能迁移。");
        // Each unsupported candidate adds one blocker naming its key, location and reason, so a
        // single unsupported entity blocks the whole plan.
        blockers.AddRange(candidateList.Where(x => !x.Supported)
            .Select(x => $"{x.Key} ({x.Location})：{x.Reason}"));
        warnings.Add("仅改 LayerId；ByLayer 外观会随目标层变化，共享块定义的全部引用受影响。");
        if (target.IsOff || target.IsFrozen)
            warnings.Add("目标层关闭或冻结，迁移后对象可能不可见；不自动开层/解冻。");
        if (target.Name == "0") warnings.Add("目标是 0 层，块内实体可能按插入图层继承显示。");
        if (options.DeleteSourceLayer)
            warnings.Add("额外授权删除源层；迁移后仍须 SDK Purge 证明可清理，否则整次回滚。");
        return new LayerMergePlan(false, options.DeleteSourceLayer,
            Array.AsReadOnly(candidateList),
            blockers.AsReadOnly(),
            warnings.AsReadOnly());
    }
    private static bool IsDefpoints(string name) => string.Equals(name, "DEFPOINTS", StringComparison.OrdinalIgnoreCase);
}
