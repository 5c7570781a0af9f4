/*
 * SHX font kinds, with Unknown first and so the default value.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public enum ShxFontKind
{
    Unknown,
    TextFont,
    BigFont,
    Shape
}
