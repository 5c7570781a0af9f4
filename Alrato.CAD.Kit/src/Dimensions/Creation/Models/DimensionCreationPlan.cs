/*
 * An immutable result of linear-dimension planning, made of a fixed item list and an optional
 * rejection reason.
 */
using System.Collections.ObjectModel;

namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public sealed class DimensionCreationPlan
{
    internal DimensionCreationPlan(IEnumerable<DimensionCreationItem> items, string? reason = null)
    {
        // ToArray copies the sequence once, so later changes to the caller's source do not reach
        // Items.
        Items = new ReadOnlyCollection<DimensionCreationItem>(items.ToArray());
        Reason = reason;
    }

    public IReadOnlyList<DimensionCreationItem> Items { get; }
    public string? Reason { get; }
    /// <summary>
    /// An empty plan with a null reason still cannot be applied.
    /// </summary>
    public bool CanApply => Reason is null && Items.Count > 0;
}
