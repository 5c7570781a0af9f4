/*
 * Immutable justification request: a target point with a default position tolerance of 1e-06.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public sealed record TextJustificationOptions(
    TextJustificationPoint Point,
    double PositionTolerance = 1e-06)
{
    public bool AllowParagraphAlignmentFix { get; init; }
}
