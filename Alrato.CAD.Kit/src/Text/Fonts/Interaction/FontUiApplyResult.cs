/*
 * Pairs a font replacement result with a nullable refresh warning string.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Interaction;
using Alrato.CAD.Kit.Text.Fonts.Models;
internal sealed record FontUiApplyResult(FontReplacementResult Result, string? RefreshWarning);
