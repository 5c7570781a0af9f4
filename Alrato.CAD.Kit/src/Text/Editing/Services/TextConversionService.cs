/*
 * Wraps TextStructureExecutor for the Convert kind, so preparing and applying a conversion both go
 * through one shared structural executor.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

public sealed class TextConversionService
{
    public TextStructurePreview Prepare(Database database, IEnumerable<ObjectId> ids, TextConversionOptions options,
        CancellationToken token = default) => TextStructureExecutor.Prepare(database, ids, TextStructureKind.Convert, options, null, null, token);
    public TextEditingApplyResult Apply(Database database, TextStructurePreview preview, CancellationToken token = default) => TextStructureExecutor.Apply(database, preview, TextStructureKind.Convert, token);
}
