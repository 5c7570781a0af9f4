/*
 * Holds what a block-import preview computed, so a later step can run the import against the same
 * target. It keeps the request, options, summary, target state string and symbol bindings, and
 * only Summary is public.
 */
using Autodesk.AutoCAD.DatabaseServices;

using Alrato.CAD.Kit.Blocks.ImportCollision.Models;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

public sealed class BlockImportPreview {
    internal BlockImportPreview(Database database,
        BlockImportRequest request, BlockImportOptions options,
        BlockImportSummary summary, string targetState,
        IReadOnlyList<ImportSymbolBinding> symbols) {
        // The unmanaged pointer and current-space id are taken when the preview is built, so a
        // later caller can tell whether the database or space has changed.
        TargetIdentity = database.UnmanagedObject;
        CurrentSpace = database.CurrentSpaceId;
        Request = request;
        Options = options;
        Summary = summary;
        TargetState = targetState;
        Symbols = symbols;
    }

    public BlockImportSummary Summary { get; }
    internal nint TargetIdentity { get; }
    internal ObjectId CurrentSpace { get; }
    internal BlockImportRequest Request { get; }
    internal BlockImportOptions Options { get; }
    internal string TargetState { get; }
    internal IReadOnlyList<ImportSymbolBinding> Symbols { get; }
}
