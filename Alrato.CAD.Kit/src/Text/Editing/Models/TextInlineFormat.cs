namespace Alrato.CAD.Kit.Text.Editing.Models;

/// <summary>
/// Bit flags selecting inline format properties; None is zero and the others are single bits.
/// </summary>
[Flags]
public enum TextInlineFormat
{
    None = 0,
    Font = 1,
    Height = 2,
    Width = 4,
    Color = 8,
    Tracking = 16,
    Oblique = 32,
    Decoration = 64,
    Alignment = 128
}
