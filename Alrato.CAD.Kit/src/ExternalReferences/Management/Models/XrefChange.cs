namespace Alrato.CAD.Kit.ExternalReferences.Management.Models;

/// <summary>
/// Serializable final presentation of the two-phase XRef preview. The UI does
/// not infer resources or consequences; it renders this host-produced summary.
/// </summary>
public sealed record XrefChange(
    string DefinitionKey,
    string Name,
    string BeforePath,
    string AfterPath,
    string HostState,
    int DirectReferences,
    int IndirectReferences,
    string Effect)
{
    /// <summary>
    /// Defaults to an empty list when left out, so rendering needs no null check.
    /// </summary>
    public IReadOnlyList<XrefReferenceImpact> ReferenceImpacts { get; init; } =
        [];
}
