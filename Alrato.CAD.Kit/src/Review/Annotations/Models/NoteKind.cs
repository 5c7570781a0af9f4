/*
 * Nine kinds of review note, with Text first and so the default.
 */
namespace Alrato.CAD.Kit.Review.Annotations.Models;

public enum NoteKind
{
    Text,
    Rectangle,
    Polygon,
    Cloud,
    Tick,
    Cross,
    Question,
    Image,
    Ink
}
