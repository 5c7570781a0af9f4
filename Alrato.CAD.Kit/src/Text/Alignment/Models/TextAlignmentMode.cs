/*
 * Left, Center or Right text alignment; Left is zero and the default.
 */
namespace Alrato.CAD.Kit.Text.Alignment.Models;

public enum TextAlignmentMode
{
    Left,
    Center,
    Right
}
