/*
 * Records per-definition counts of planned, changed, unchanged and skipped entities.
 */
namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

public sealed record BlockAppearanceDefinitionSummary(string Name, int PlannedEntities,
    int LayerChanges, int ColorChanges, int UnchangedEntities, int SkippedEntities);
