/*
 * Asynchronous font manager operations: refresh a snapshot and prepare replacements for named
 * fonts, while apply takes only a long preparation id and a token.
 */
using Alrato.CAD.Kit.Text.Fonts.Models;

namespace Alrato.CAD.Kit.Text.Fonts.Interaction;

internal interface IFontManagerBackend
{
    Task<FontUiSnapshot> RefreshAsync( CancellationToken cancellationToken );

    Task<FontUiPreparation> PrepareAsync( FontReplacementOptions options, IReadOnlyList<string> names, CancellationToken cancellationToken );

    Task<FontUiApplyResult> ApplyAsync( long preparationId, CancellationToken cancellationToken );
}
