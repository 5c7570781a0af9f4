/*
 * Immutable records describe a layer merge: the input naming source and target layers and whether
 * to delete the source, per-layer and per-candidate details, a plan listing blockers and warnings,
 * and the final result counts.
 */
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Layers.Merge.Models;

internal sealed record LayerMergeInput(
    string Source = "",
    string Target = "",
    bool DeleteSource = false)
{
    internal LayerMergeInput WithSource(string source)
    {
        return this with
        {
            Source = source,
            DeleteSource = DeleteSource &&
                source.Length > 0 &&
                string.Equals(Source, source, System.StringComparison.OrdinalIgnoreCase)
        };
    }
}

public sealed record LayerMergeLayer(
    string Key,
    string Name,
    bool IsCurrent,
    bool IsDependent,
    bool IsLocked,
    bool IsOff,
    bool IsFrozen);

public sealed record LayerMergeCandidate(
    string Key,
    string Location,
    bool Supported,
    string Reason,
    bool ByLayerColor);

public sealed record LayerMergePlan(
    bool IsSameLayer,
    bool DeleteSourceLayer,
    IReadOnlyList<LayerMergeCandidate> Candidates,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings);

public sealed record LayerMergeResult(
    int MigratedEntities,
    bool SourceLayerDeleted,
    bool Committed);
