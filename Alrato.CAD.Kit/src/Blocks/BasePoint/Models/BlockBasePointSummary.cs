/*
 * Holds the preview figures that analysis reports before anything is applied.
 */
namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

public sealed record BlockBasePointSummary(
    string DefinitionName,
    BasePointVector LocalBasePoint,
    int DefinitionEntities,
    int DirectReferences,
    int IndirectReferences,
    int PreservedAttributes,
    IReadOnlyList<string> Spaces,
    IReadOnlyList<string> Rejections,
    bool IsNoOp)
{
    /// <summary>
    /// Any rejection blocks applying; IsNoOp is tracked separately.
    /// </summary>
    public bool CanApply => Rejections.Count == 0;
}
