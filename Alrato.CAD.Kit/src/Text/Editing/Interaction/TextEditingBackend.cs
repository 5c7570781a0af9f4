/*
 * Reads the entries for the given IDs once and indexes them by key. It turns each window request
 * into a preview through the text services and applies a chosen preview through TextEditingCad.
 * The first entry's ID is kept as the source for Copy.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Text.Editing.Services;

namespace Alrato.CAD.Kit.Text.Editing.Interaction;

/// <summary>内存会话，不拥有 CAD 事务。</summary>
internal sealed class TextEditingBackend
{
    private readonly Database _database;
    private readonly Dictionary<string, TextEditingEntry> _entries;
    private readonly ObjectId _source;

    internal IReadOnlyList<TextEditingEntry> Entries { get; }

    internal TextEditingBackend(Database database, IEnumerable<ObjectId> ids)
    {
        _database = database;
        Entries = new TextExtractionService().Read(database, ids);
        // ToDictionary throws on a duplicate key, so the entries read must have unique keys;
        // matching is ordinal.
        _entries = Entries.ToDictionary(entry => entry.Key, StringComparer.Ordinal);
        // With no entries the source is ObjectId.Null.
        _source = Entries.Count > 0 ? Entries[0].Id : ObjectId.Null;
    }

    internal TextEditingPreview Prepare(TextEditingRequest request)
    {
        // An unknown key throws. The order of Keys decides selected[0], which is the first object
        // in Exchange and the object others are joined onto in Join.
        var selected = request.Keys.Select(key => _entries[key].Id).ToArray();
        if (selected.Length == 0) throw new ArgumentException("请先勾选本次操作的对象。");

        // Arms are tried in order. An Edit request with options applies them to every checked
        // object. Without options it uses every pair in Values, not only the checked keys. Count
        // guards send, for example, a Join with one checked object to the final throw.
        return request.Action switch
        {
            TextEditingAction.Edit when request.Edit is not null
                => new TextContentService().PrepareEdit(_database, selected, request.Edit),
            TextEditingAction.Edit
                => new TextContentService().PrepareEdit(
                    _database,
                    request.Values.ToDictionary(pair => _entries[pair.Key].Id, pair => pair.Value)),
            TextEditingAction.Copy
                => new TextContentService().PrepareCopy(_database, _source, selected, request.CarryInline),
            TextEditingAction.Exchange when selected.Length == 2
                => new TextContentService().PrepareExchange(_database, selected[0], selected[1], request.CarryInline),
            TextEditingAction.Format
                => new TextFormatService().Prepare(_database, selected, request.Format),
            TextEditingAction.Join when selected.Length >= 2
                => new TextCompositionService().PrepareJoin(_database, selected[0], selected.Skip(1), request.Separator),
            TextEditingAction.Break when selected.Length == 1
                => new TextCompositionService().PrepareBreak(_database, selected[0], request.BreakOffset),
            _ => throw new ArgumentException("交换须勾选两个对象，合并至少两个，打断只能一个。"),
        };
    }

    /// <summary>
    /// The apply step is run with no cancellation token, so it cannot be cancelled from here.
    /// </summary>
    internal TextEditingApplyResult Apply(TextEditingPreview preview) =>
        TextEditingCad.Apply(_database, preview, CancellationToken.None);
}
