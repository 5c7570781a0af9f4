/*
 * Immutable conversion settings: a required target, opt-in flags that default to false, and a
 * default position tolerance of 1e-06.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public sealed record TextConversionOptions(
    TextConversionTarget Target,
    bool AllowFormattingLoss = false,
    bool AllowAuxiliaryGeometry = false,
    double PositionTolerance = 1e-06)
{
    /// <summary>
    /// Init-only, so it is set in an object initializer rather than the constructor, and it
    /// defaults to false.
    /// </summary>
    public bool AllowNewStyles { get; init; }
}
