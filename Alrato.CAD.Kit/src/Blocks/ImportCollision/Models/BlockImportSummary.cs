/*
 * Immutable record carrying a source path and SHA-256 hash, a unit pair, name changes, reference
 * and attribute counts, and a list of spaces.
 */
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

/// <summary>
/// Record equality compares these values, and the two lists are compared with their own Equals
/// rather than element by element.
/// </summary>
public sealed record BlockImportSummary(
    string SourcePath,
    string SourceSha256,
    string RootName,
    string SourceUnits,
    string TargetUnits,
    IReadOnlyList<BlockImportNameChange> Names,
    int DirectReferences,
    int IndirectReferences,
    int AddedAttributes,
    int RetainedExtraAttributes,
    IReadOnlyList<string> Spaces);
