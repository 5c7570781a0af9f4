/*
 * Takes a snapshot of drawing state before a text edit and later checks that nothing changed
 * except the additions the edit is allowed to make. The constructor records a header signature,
 * the current-space draw order and a fingerprint for each text style record. It then walks outward
 * from the named objects dictionary, recording dictionaries and other reached objects. Verify
 * re-reads the same data and throws TextEditingCad.Stale() on any difference. A new style is
 * accepted only if its StyleKey is in newStyles, and a new dictionary entry only if its id is in
 * nativeResources. StyleKey and NativeResourceSignature build the signatures that callers compare
 * for such additions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Runtime;
using System.Runtime.CompilerServices;

namespace Alrato.CAD.Kit.Text.Editing.Services;

/// <summary>
/// 为当前文字样式、命名对象词典及其下属对象和扩展词典维护内容指纹。
/// </summary>
internal sealed class TextStructureState
{
    /// <summary>
    /// Fingerprints of the non-dictionary objects reached in the walk, keyed by id.
    /// </summary>
    private readonly Dictionary<ObjectId, string> _objects = [];
    /// <summary>
    /// Dictionaries reached in the walk, each stored with its attributes and its entries sorted by
    /// key.
    /// </summary>
    private readonly Dictionary<ObjectId, DictionaryState> _dictionaries = [];

    /// <summary>
    /// 编辑前当前空间的绘制顺序（已删除对象除外）。
    /// </summary>
    internal IReadOnlyList<ObjectId> Order { get; }

    /// <summary>
    /// 文字样式表中各记录的指纹快照。
    /// </summary>
    internal Dictionary<ObjectId, string> Styles { get; } = [];

    /// <summary>
    /// 当前空间、图层、文字样式、标注样式和单位的组合签名。
    /// </summary>
    internal string Header { get; }

    internal TextStructureState(Database db, Transaction tr, CancellationToken token)
    {
        Header = ReadHeader(db);
        Order = ReadOrder(db, tr);
        foreach (ObjectId id in (SymbolTable)(TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
        { Styles.Add(id, StoredStateFiler.Read(tr.GetObject(id, OpenMode.ForRead))); }
        // The walk is depth-first on an explicit stack; visited stops an id from being captured
        // twice when several paths (entries, extension dictionaries, owned ids) lead to it, and it
        // also breaks cycles.
        Stack<ObjectId> pending = new();
        pending.Push(db.NamedObjectsDictionaryId);
        HashSet<ObjectId> visited = [];
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            ObjectId id = pending.Pop();
            // The validity check comes before visited.Add, so an invalid id is skipped without
            // being marked as visited.
            if (!TextEditingCad.Valid(db, id) || !visited.Add(id)) { continue; }
            DBObject value = tr.GetObject(id, OpenMode.ForRead);
            if (value is DBDictionary dictionary)
            {
                // Ordinal sorting fixes the order in which entries are pushed; Verify looks
                // entries up by key, so its checks do not rely on this order.
                var entries = dictionary.Cast<DBDictionaryEntry>()
                    .Select(entry => new KeyValuePair<string, ObjectId>(entry.Key, entry.Value))
                    .OrderBy(entry => entry.Key, StringComparer.Ordinal)
                    .ToArray();
                _dictionaries.Add(id, new DictionaryState(dictionary.OwnerId, dictionary.ExtensionDictionary,
                    dictionary.TreatElementsAsHard, (int)dictionary.MergeStyle, Data(dictionary), entries));
                foreach (KeyValuePair<string, ObjectId> entry in entries) { pending.Push(entry.Value); }
            }
            else { _objects.Add(id, StoredStateFiler.Read(value)); }
            // Extension dictionaries of both dictionaries and plain objects are followed, so their
            // contents are also fingerprinted.
            if (!value.ExtensionDictionary.IsNull) { pending.Push(value.ExtensionDictionary); }
            foreach (ObjectId owned in StoredStateFiler.ReadOwned(value)) { pending.Push(owned); }
        }
    }

    internal static ObjectId[] ReadOrder(Database db, Transaction tr)
    {
        var blockTable = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        // With no draw order table, the block record's own enumeration order is returned.
        if (blockTable.DrawOrderTableId.IsNull) { return [.. blockTable.Cast<ObjectId>()]; }
        using ObjectIdCollection draw = ((DrawOrderTable)tr.GetObject(blockTable.DrawOrderTableId,
            OpenMode.ForRead)).GetFullDrawOrder(0);
        // Erased ids are dropped from the full draw order.
        return [.. draw.Cast<ObjectId>().Where(id => !id.IsErased)];
    }

    internal void Verify(Database db, Transaction tr, IReadOnlyCollection<ObjectId> nativeResources,
        IReadOnlyCollection<string> newStyles, CancellationToken token)
    {
        // Any change to current space, layer, text style, dimension style or units fails at once.
        if (Header != ReadHeader(db)) { throw TextEditingCad.Stale(); }
        List<ObjectId> actualStyles = [];
        foreach (ObjectId id in (SymbolTable)(TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
        {
            actualStyles.Add(id);
            // A known style must keep its fingerprint; an unknown one must match a key in
            // newStyles, and StyleKey itself throws for records that carry extra data.
            if (Styles.TryGetValue(id, out string? signature))
            {
                if (StoredStateFiler.Read(tr.GetObject(id, OpenMode.ForRead)) != signature)
                { throw TextEditingCad.Stale(); }
            }
            else if (!newStyles.Contains(StyleKey(id, tr)))
            { throw TextEditingCad.Stale(); }
        }
        // A style that was in the snapshot but is gone now also counts as stale.
        if (Styles.Keys.Any(id => !actualStyles.Contains(id))) { throw TextEditingCad.Stale(); }
        foreach (KeyValuePair<ObjectId, string> pair in _objects)
        {
            token.ThrowIfCancellationRequested();
            if (!TextEditingCad.Valid(db, pair.Key) ||
                StoredStateFiler.Read(tr.GetObject(pair.Key, OpenMode.ForRead)) != pair.Value)
            { throw TextEditingCad.Stale(); }
        }
        foreach (KeyValuePair<ObjectId, DictionaryState> pair in _dictionaries)
        {
            token.ThrowIfCancellationRequested();
            if (tr.GetObject(pair.Key, OpenMode.ForRead) is not DBDictionary dictionary ||
                dictionary.OwnerId != pair.Value.Owner || dictionary.ExtensionDictionary != pair.Value.Extension ||
                dictionary.TreatElementsAsHard != pair.Value.Hard || (int)dictionary.MergeStyle != pair.Value.Merge ||
                Data(dictionary) != pair.Value.XData)
            { throw TextEditingCad.Stale(); }
            Dictionary<string, ObjectId> entries = dictionary.Cast<DBDictionaryEntry>()
                .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
            foreach (KeyValuePair<string, ObjectId> previous in pair.Value.Entries)
            {
                // Each recorded entry must still exist under the same key and point to the same
                // id.
                if (!entries.TryGetValue(previous.Key, out ObjectId actual) || actual != previous.Value)
                { throw TextEditingCad.Stale(); }
            }
            // Only keys absent from the snapshot are checked here; they must be listed native
            // resources and must not be objects captured before.
            foreach (KeyValuePair<string, ObjectId> added in entries.Where(entry =>
                         !pair.Value.Entries.Any(old => old.Key == entry.Key)))
            {
                if (!nativeResources.Contains(added.Value) || _objects.ContainsKey(added.Value) ||
                    _dictionaries.ContainsKey(added.Value))
                { throw TextEditingCad.Stale(); }
            }
        }
    }

    internal static string StyleKey(ObjectId id, Transaction tr)
    {
        var record = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
        using ResultBuffer? data = record.XData;
        using ObjectIdCollection persistent = record.GetPersistentReactorIds();
        // Records with xdata, an extension dictionary or persistent reactors are refused rather
        // than fingerprinted.
        if (data?.AsArray().Length > 0 || !record.ExtensionDictionary.IsNull || persistent.Count > 0)
        { throw new NotSupportedException("不接受带附加数据/关联的原生新增文字样式。"); }
        using TextStyleTableRecord clone = (TextStyleTableRecord)record.Clone();
        clone.Name = "TEXT_CONVERSION_STYLE";
        Dictionary<ObjectId, string> mapping = new();
        if (!clone.OwnerId.IsNull) { mapping[clone.OwnerId] = "null"; }
        return StoredStateFiler.Canonical(clone, mapping, true);
    }

    internal bool Existed(ObjectId id) => _objects.ContainsKey(id) || _dictionaries.ContainsKey(id);

    /// <summary>
    /// A dictionary's signature covers its owner, extension dictionary, hard flag, merge style and
    /// xdata but not its entries; any other object uses its fingerprint.
    /// </summary>
    internal static string NativeResourceSignature(DBObject value) =>
        value is DBDictionary dictionary ? FormattableString.Invariant(
            $"{dictionary.OwnerId}|{dictionary.ExtensionDictionary}|{dictionary.TreatElementsAsHard}|{(int)dictionary.MergeStyle}|{Data(dictionary)}") : StoredStateFiler.Read(value);

    private static string ReadHeader(Database db) =>
        FormattableString.Invariant($"{db.CurrentSpaceId}|{db.Clayer}|{db.Textstyle}|{db.Dimstyle}|{db.Insunits}");

    /// <summary>
    /// The xdata is wrapped in a temporary Xrecord so that StoredStateFiler.Canonical can serialize
    /// it; an object with no xdata yields an empty string.
    /// </summary>
    private static string Data(DBObject value)
    {
        using ResultBuffer? data = value.XData;
        if (data is null) { return ""; }
        using Xrecord sample = new() { Data = data };
        return StoredStateFiler.Canonical(sample, new Dictionary<ObjectId, string>(), false);
    }

    private sealed record DictionaryState(ObjectId Owner, ObjectId Extension,
        bool Hard, int Merge, string XData, KeyValuePair<string, ObjectId>[] Entries);
}
