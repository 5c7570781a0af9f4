namespace Alrato.CAD.Kit.Selection.Query.Models;

using Alrato.CAD.Kit.Selection.Query.ViewModels;
/// <summary>
/// Represents a group of selection conditions or groups joined by a junction.
/// </summary>
public sealed record SelectionGroup : SelectionExpression
{
    /// <summary>
    /// Gets the junction type applied between child conditions or groups.
    /// </summary>
    public SelectionJunction Junction { get; }

    /// <summary>
    /// Gets the ordered child conditions or groups in this group.
    /// </summary>
    public IReadOnlyList<SelectionExpression> Children { get; }

    /// <summary>
    /// Initializes a new selection filter condition group.
    /// </summary>
    /// <param name="junction">The junction type applied between child conditions or groups.</param>
    /// <param name="children">The child conditions or groups.</param>
    /// <param name="enabled">Whether this saved condition group participates in the next visible-data query.</param>
    public SelectionGroup(
        SelectionJunction junction,
        IEnumerable<SelectionExpression> children,
        bool enabled = true) : base(enabled)
    {
        this.Junction = junction;
        // The children are copied into a new array, so later changes to the caller's sequence
        // never alter this group. A null sequence throws, while an empty one is accepted and keeps
        // its original order.
        Children = Array.AsReadOnly(
            (children ?? throw new ArgumentNullException(nameof(children))).ToArray());
    }
}
