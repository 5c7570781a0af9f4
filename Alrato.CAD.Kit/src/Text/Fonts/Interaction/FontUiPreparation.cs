/*
 * Bundles a numeric id with a replacement plan and its diagnostics list.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Interaction;
using Alrato.CAD.Kit.Text.Fonts.Models;
internal sealed record FontUiPreparation(long Id, FontReplacementPlan Plan, IReadOnlyList<FontDiagnostic> Diagnostics);
