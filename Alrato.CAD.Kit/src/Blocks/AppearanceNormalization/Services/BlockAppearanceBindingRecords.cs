/*
 * Immutable records linking block references, block definitions and member entities by AutoCAD
 * ObjectId, with each entity's layer and color.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Services;

internal sealed record BlockAppearanceReferenceBinding(
    ObjectId Id,
    ObjectId DefinitionId
);

internal sealed record BlockAppearanceDefinitionBinding(
    ObjectId Id,
    string Name,
    ObjectId[] Members
);

internal sealed record BlockAppearanceEntityBinding(
    ObjectId Id,
    ObjectId DefinitionId,
    ObjectId LayerId,
    BlockAppearanceColorState Color
);

/// <summary>
/// As a readonly record struct, two states are equal only when value, color name and book name all
/// match.
/// </summary>
internal readonly record struct BlockAppearanceColorState(
    EntityColor Value,
    string ColorName,
    string BookName
);
