/*
 * Shapes available for ink notes: Line, Rectangle or Ellipse; Line is the default.
 */
namespace Alrato.CAD.Kit.Review.Annotations.Models;

public enum NoteInkShape
{
    Line,
    Rectangle,
    Ellipse
}
