/*
 * Carries Analyze's result: a public report, plus the source database, current space and
 * per-handle bindings that Apply re-verifies before resetting anything.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Services;

public sealed class DimensionTextPreview
{
    internal DimensionTextPreview(Database database, ObjectId currentSpace, DimensionTextAuditReport report,
        IDictionary<string, DimensionTextBinding> bindings)
    {
        SourceDatabase = database; CurrentSpace = currentSpace; Report = report;
        // The bindings are copied into a new ordinal dictionary and wrapped read-only, so later
        // edits to the caller's dictionary cannot change the preview.
        Bindings = new ReadOnlyDictionary<string, DimensionTextBinding>(new Dictionary<string, DimensionTextBinding>(bindings, StringComparer.Ordinal));
    }

    public DimensionTextAuditReport Report { get; }
    internal Database SourceDatabase { get; }
    internal ObjectId CurrentSpace { get; }
    internal IReadOnlyDictionary<string, DimensionTextBinding> Bindings { get; }
}

internal sealed record DimensionTextBinding(ObjectId Id, string OriginalText, bool IsLocked, DimensionTextCadState State);
