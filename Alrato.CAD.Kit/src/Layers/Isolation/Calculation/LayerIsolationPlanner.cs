/*
 * Works out, from layer data only, which layers an isolation switches off and what to do with each
 * layer on restore.
 */
namespace Alrato.CAD.Kit.Layers.Isolation.Calculation;

using Alrato.CAD.Kit.Layers.Isolation.Models;

public static class LayerIsolationPlanner
{
    public static LayerIsolationPlan Build(IEnumerable<LayerIsolationInput> input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        var layers = input.ToArray();
        // Keys are compared ordinally, so "a" and "A" count as two layers.
        if (layers.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != layers.Length)
            throw new ArgumentException("图层标识重复。", nameof(input));
        if (!layers.Any(x => x.IsTarget)) throw new ArgumentException("至少指定一个保留层。", nameof(input));
        if (layers.Any(x => x.IsTarget && (x.IsOff || x.IsFrozen)))
            throw new InvalidOperationException("目标图层已关闭或冻结，请先明确调整其状态；本工具不自动开层或解冻。");
        // Layers that are already off or frozen are left out, so they stay as they are. Non-target
        // current or dependent layers are returned by name instead.
        return new(
            Array.AsReadOnly(layers.Where(x => !x.IsTarget && !x.IsCurrent && !x.IsDependent && !x.IsOff && !x.IsFrozen).Select(x => x.Key).ToArray()),
            Array.AsReadOnly(layers.Where(x => !x.IsTarget && (x.IsCurrent || x.IsDependent)).Select(x => x.Name).ToArray()));
    }

    public static IReadOnlyList<LayerRestoreDecision> Restore(IEnumerable<LayerRestoreInput> input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // A missing layer comes first, then a layer already at its original IsOff value, then a
        // conflict. For example, an unchanged writable layer that is now off but was originally on
        // gives Restore.
        return Array.AsReadOnly(input.Select(x => new LayerRestoreDecision(x.Key, x.Name, !x.Exists
            ? LayerRestoreDisposition.Missing : x.IsOff == x.OriginalIsOff ? LayerRestoreDisposition.AlreadyRestored
            : x.ExternallyChanged || !x.CanWrite ? LayerRestoreDisposition.Conflict
            : LayerRestoreDisposition.Restore)).ToArray());
    }
}
