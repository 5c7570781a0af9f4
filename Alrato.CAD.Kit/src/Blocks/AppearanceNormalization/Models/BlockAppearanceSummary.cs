namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

/// <summary>What the user reviews before applying: counts, options and one line per definition.</summary>
public sealed record BlockAppearanceSummary(
    int SelectedCount,
    int ReferenceCount,
    BlockAppearanceOptions Options,
    IReadOnlyList<BlockAppearanceDefinitionSummary> Definitions,
    IReadOnlyDictionary<BlockAppearanceSkipReason, int> Skipped);
