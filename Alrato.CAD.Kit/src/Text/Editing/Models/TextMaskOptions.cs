/*
 * Immutable mask settings: margin defaults to zero and position tolerance to 1e-06.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public sealed record TextMaskOptions(
    double Margin = 0d,
    double PositionTolerance = 1e-06);
