namespace Alrato.CAD.Kit.Selection.Query.Models;

/// <summary>
/// Describes an encoded property value and the kind of value it represents.
/// </summary>
/// <param name="Kind">The value kind; Missing is used when the requested property is not found on the entity.</param>
/// <param name="Text">The encoded text value used for string-like, color, enum, and reference comparisons.</param>
/// <param name="Number">The encoded number, tick value, or property identifier used when Kind is Number or Time.</param>
/// <param name="Identity">The stable identifier used when Kind is HandleReference and the target Handle itself should be compared.</param>
public sealed record SelectionValue(
    SelectionValueKind Kind,
    string Text,
    double Number = 0,
    string Identity = "")
{
    /// <summary>
    /// Gets a user-facing category shown when the same property exists on multiple object types.
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Gets solid-fill state when the value came from a hatch; otherwise, it is null.
    /// </summary>
    public bool? IsSolid { get; init; }
}
