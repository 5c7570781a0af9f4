/*
 * Twelve justification points: baseline, bottom, middle and top rows, each with left, center and
 * right.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public enum TextJustificationPoint
{
    BaselineLeft,
    BaselineCenter,
    BaselineRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    TopLeft,
    TopCenter,
    TopRight
}
