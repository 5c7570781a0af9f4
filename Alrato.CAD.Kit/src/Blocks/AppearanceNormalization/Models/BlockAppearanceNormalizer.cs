/*
 * Records model a block appearance pass: definition snapshots hold per-entity layer-zero and
 * ByLayer color flags, and a plan holds definition summaries, per-entity changes and skip counts
 * by reason.
 */
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

/// <summary>
/// SkipReason stays null unless a caller supplies one.
/// </summary>
internal sealed record BlockAppearanceEntitySnapshot(
    int Key,
    bool IsOnLayerZero,
    bool IsColorByLayer,
    BlockAppearanceSkipReason? SkipReason = null);

internal sealed record BlockAppearanceDefinitionSnapshot(
    int Key,
    string Name,
    IReadOnlyList<BlockAppearanceEntitySnapshot> Entities);

/// <summary>
/// Both flags can be true in one change, asking for layer and color updates together.
/// </summary>
internal sealed record BlockAppearanceChange(int DefinitionKey, int EntityKey, bool SetLayerToZero, bool SetColorByLayer);

internal sealed record BlockAppearancePlan(
    IReadOnlyList<BlockAppearanceDefinitionSummary> Definitions,
    IReadOnlyList<BlockAppearanceChange> Changes,
    IReadOnlyDictionary<BlockAppearanceSkipReason, int> Skipped);
