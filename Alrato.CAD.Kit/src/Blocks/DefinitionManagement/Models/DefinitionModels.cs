/*
 * Immutable records for block definition renames: each name change with a temporary name, and a
 * per-operation summary of reference, attribute and source-object counts and whether anything will
 * be written.
 */
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;

public sealed record BlockDefinitionRename(
    string SourceName,
    string TargetName);

public sealed record BlockDefinitionNameChange(
    string SourceName,
    string TargetName,
    string TemporaryName);

public sealed record BlockDefinitionSummary(
    BlockDefinitionOperation Operation,
    IReadOnlyList<BlockDefinitionNameChange> Names,
    int DirectReferences,
    int IndirectReferences,
    int Attributes,
    int SourceObjects,
    bool WillWrite,
    string Effect);

/// <summary>
/// As a readonly record struct, two points are equal only when X, Y and Z all match exactly.
/// </summary>
public readonly record struct DefinitionPoint(double X, double Y, double Z);

internal sealed record BlockRenameTarget(
    string SourceName,
    string DefinitionKey,
    string ProtectionReason);
