/*
 * Pairs a font name with its resolution and SHX font kind.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontCandidate(string Name, FontResolution Resolution, ShxFontKind Kind);
