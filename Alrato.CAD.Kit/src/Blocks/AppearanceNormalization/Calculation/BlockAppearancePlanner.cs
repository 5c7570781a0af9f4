using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Calculation;

/// <summary>
/// Plans the layer-0 / ByLayer changes from value snapshots. A definition referenced several
/// times is planned once (by its key), in first-seen order; members carrying a skip reason are
/// counted, never changed.
/// </summary>
internal static class BlockAppearancePlanner
{
    internal static BlockAppearancePlan CreatePlan(
        IEnumerable<BlockAppearanceDefinitionSnapshot> definitions,
        BlockAppearanceOptions options)
    {
        if (definitions is null) throw new ArgumentNullException(nameof(definitions));
        if (options is null) throw new ArgumentNullException(nameof(options));
        var summaries = new List<BlockAppearanceDefinitionSummary>();
        var changes = new List<BlockAppearanceChange>();
        var skipped = new Dictionary<BlockAppearanceSkipReason, int>();
        var seen = new HashSet<int>();
        foreach (var definition in definitions)
        {
            if (definition is null || !seen.Add(definition.Key)) continue;
            int planned = 0, layer = 0, color = 0, unchanged = 0, skippedEntities = 0;
            foreach (var entity in definition.Entities)
            {
                if (entity.SkipReason is { } reason)
                {
                    skipped.TryGetValue(reason, out var count);
                    skipped[reason] = count + 1;
                    skippedEntities++;
                    continue;
                }
                var setLayer = options.SetLayerToZero && !entity.IsOnLayerZero;
                var setColor = options.SetColorByLayer && !entity.IsColorByLayer;
                if (!setLayer && !setColor) { unchanged++; continue; }
                changes.Add(new BlockAppearanceChange(definition.Key, entity.Key, setLayer, setColor));
                planned++;
                if (setLayer) layer++;
                if (setColor) color++;
            }
            summaries.Add(new BlockAppearanceDefinitionSummary(definition.Name, planned, layer, color, unchanged, skippedEntities));
        }
        return new BlockAppearancePlan(summaries.AsReadOnly(), changes.AsReadOnly(), skipped);
    }
}
