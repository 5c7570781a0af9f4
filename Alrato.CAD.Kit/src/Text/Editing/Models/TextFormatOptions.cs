/*
 * Immutable formatting request where each nullable setting defaults to null, and ClearInline
 * defaults to None.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public sealed record TextFormatOptions(
    string? StyleName = null,
    double? Height = null,
    double? Rotation = null,
    string? LayerName = null,
    double? WidthFactor = null,
    double? MTextWidth = null,
    TextInlineFormat ClearInline = TextInlineFormat.None)
{
    /// <summary>
    /// Init-only, so it is set in an object initializer rather than the constructor.
    /// </summary>
    public double? MTextWidthFactor { get; init; }
}
