/*
 * Groups read-only lists of style snapshots, font candidates and diagnostics into one record.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Interaction;

using Alrato.CAD.Kit.Text.Fonts.Models;

internal sealed record FontUiSnapshot(IReadOnlyList<FontStyleSnapshot> Styles, IReadOnlyList<FontCandidate> Candidates, IReadOnlyList<FontDiagnostic> Diagnostics);
