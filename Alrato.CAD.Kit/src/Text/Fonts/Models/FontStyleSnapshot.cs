/*
 * Captures one text style's font fields plus the resolutions of its primary and big fonts.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontStyleSnapshot(
    string Key,
    string Name,
    string FileName,
    string BigFontFileName,
    string TypeFace,
    bool IsShapeFile,
    bool IsDependent,
    FontResolution Primary,
    FontResolution BigFont)
{
    /// <summary>
    /// Any non-blank TypeFace counts as TrueType, whatever FileName holds.
    /// </summary>
    public bool IsTrueType => !string.IsNullOrWhiteSpace(TypeFace);
}
