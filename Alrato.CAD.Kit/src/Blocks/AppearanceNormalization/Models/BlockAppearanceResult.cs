namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

/// <summary>Summary returned from a block appearance normalization pass.</summary>
public sealed record BlockAppearanceResult(int ChangedDefinitions, int ChangedEntities, int LayerChanges, int ColorChanges);
