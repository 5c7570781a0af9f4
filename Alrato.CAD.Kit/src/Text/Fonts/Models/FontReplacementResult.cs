/*
 * Counts of text styles changed and left unchanged by a replacement.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontReplacementResult(int ChangedStyleCount, int UnchangedStyleCount);
