/*
 * Snapshots one block definition before an import and later checks that the import left it alone.
 * The constructor records a core fingerprint, the comments, the persistent reactors, the extension
 * dictionary and each of its entries, with the draw-order table kept apart.
 * RestoreNonTransactionalMetadata puts the old comments back and must run before Verify, because
 * Core includes Comments. Verify throws on any difference except a few additions: new dimension or
 * dimension-style reactors, a bare new extension dictionary, or a bare new draw-order table.
 */
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;

using Alrato.CAD.Kit.Blocks.Common;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

internal sealed class BlockImportDefinitionState {
    private readonly ObjectId _id;
    private readonly string _comments;
    private readonly string _core;
    private readonly ObjectId _dictionary;
    private readonly string _dictionaryMetadata;
    private readonly bool _hardElements;
    private readonly HashSet<ObjectId> _reactors;
    private readonly ObjectId _sortents;
    private readonly string _sortentsMetadata;
    /// <summary>
    /// Keys compare ordinally, so entry names that differ only in case count as different entries.
    /// </summary>
    private readonly Dictionary<string, (ObjectId Id, string Metadata)> _entries =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Reads everything through the given transaction in read mode and opens nothing for write.
    /// </summary>
    internal BlockImportDefinitionState(
        BlockTableRecord value, Transaction transaction) {
        _id = value.ObjectId;
        _comments = value.Comments;
        _core = Core(value);
        _dictionary = value.ExtensionDictionary;
        _reactors = [.. value.GetPersistentReactorIds().Cast<ObjectId>()];
        _dictionaryMetadata = string.Empty;
        _sortentsMetadata = string.Empty;
        // With no extension dictionary, both metadata strings stay empty, _hardElements stays
        // false and _sortents stays null.
        if (_dictionary.IsNull) return;
        var dictionary = (DBDictionary)transaction.GetObject(
            _dictionary, OpenMode.ForRead);
        _dictionaryMetadata = BlockMetadataState.Capture(
            dictionary, transaction, null);
        _hardElements = dictionary.TreatElementsAsHard;
        foreach (DBDictionaryEntry entry in dictionary) {
            var entryObject = transaction.GetObject(entry.Value, OpenMode.ForRead);
            // The draw-order table is kept out of _entries, so Verify can accept one that the
            // import creates.
            if (entry.Key == "ACAD_SORTENTS" && entryObject is DrawOrderTable) {
                _sortents = entry.Value;
                _sortentsMetadata = BlockMetadataState.StoredTree(
                    entryObject, transaction);
                continue;
            }
            _entries.Add(entry.Key, (entry.Value, BlockMetadataState.StoredTree(
                entryObject, transaction)));
        }
    }

    // 导入可能改写块注释，此处补回构造时记住的旧值。
    internal void RestoreNonTransactionalMetadata(Transaction transaction) {
        var value = (BlockTableRecord)transaction.GetObject(
            _id, OpenMode.ForRead);
        // The block is upgraded to write only when the comments differ.
        if (value.Comments == _comments) return;
        if (!value.IsWriteEnabled) value.UpgradeOpen();
        value.Comments = _comments;
    }

    internal void Verify(Transaction transaction,
        HashSet<ObjectId> newObjects) {
        var value = (BlockTableRecord)transaction.GetObject(
            _id, OpenMode.ForRead);
        // && binds tighter than ||, so the dictionary id is compared only when one existed before;
        // a newly added dictionary is checked further down.
        if (Core(value) != _core || !_dictionary.IsNull &&
            value.ExtensionDictionary != _dictionary) throw Changed();
        // 导入前已有的持久反应堆必须全部保留；新增的反应堆只允许是本次导入
        // 新建的标注或标注样式，其余一律拒绝。
        var currentReactors = new HashSet<ObjectId>(value.GetPersistentReactorIds().Cast<ObjectId>());
        // Every reactor that existed before must still be present. A reactor the import added
        // passes only if it is in newObjects and is a Dimension or DimStyleTableRecord.
        if (!_reactors.IsSubsetOf(currentReactors)) throw Changed();
        foreach (var id in currentReactors.Except(_reactors)) {
            if (!newObjects.Contains(id) || transaction.GetObject(
                id, OpenMode.ForRead) is not (Dimension or DimStyleTableRecord)) throw Changed();
        }
        if (value.ExtensionDictionary.IsNull) {
            if (!_dictionary.IsNull) throw Changed();
            return;
        }
        var dictionary = (DBDictionary)transaction.GetObject(
            value.ExtensionDictionary, OpenMode.ForRead);
        // A dictionary that did not exist before passes only if this block owns it and it has no
        // xdata, no fields and no nested dictionary. Because _entries is then empty, it may hold
        // nothing but a draw-order table.
        if (_dictionary.IsNull) {
            using var xdata = dictionary.XData;
            if (dictionary.OwnerId != _id || xdata is not null ||
                dictionary.HasFields || !dictionary.ExtensionDictionary.IsNull) throw Changed();
        } else if (BlockMetadataState.Capture(
            dictionary, transaction, null) != _dictionaryMetadata ||
            dictionary.TreatElementsAsHard != _hardElements) {
            throw Changed();
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (DBDictionaryEntry entry in dictionary) {
            var entryObject = transaction.GetObject(entry.Value, OpenMode.ForRead);
            if (entry.Key == "ACAD_SORTENTS" &&
                entryObject is DrawOrderTable) {
                if (!_sortents.IsNull) {
                    if (entry.Value != _sortents ||
                        BlockMetadataState.StoredTree(
                            entryObject, transaction) != _sortentsMetadata)
                        throw Changed();
                } else {
                    // A draw-order table that did not exist before must carry no xdata, no fields
                    // and no extension dictionary.
                    using var xdata = entryObject.XData;
                    if (xdata is not null || entryObject.HasFields ||
                        !entryObject.ExtensionDictionary.IsNull)
                        throw Changed();
                }
                continue;
            }
            names.Add(entry.Key);
            if (!_entries.TryGetValue(entry.Key, out var expected) ||
                expected.Id != entry.Value || expected.Metadata !=
                    BlockMetadataState.StoredTree(entryObject, transaction))
                throw Changed();
        }
        // SetEquals catches entries that were removed, since the loop above only checks entries
        // still present. The Contains check catches a draw-order table that was removed.
        if (!names.SetEquals(_entries.Keys) ||
            (!_sortents.IsNull && !dictionary.Contains("ACAD_SORTENTS")))
            throw Changed();
    }

    /// <summary>
    /// Origin coordinates use the "R" format with the invariant culture, so they round-trip exactly
    /// under any locale; for example, X = 1.5 always becomes "1.5".
    /// </summary>
    private static string Core(BlockTableRecord value) => string.Join("|",
        value.Name, value.Origin.X.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture), value.Origin.Y.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture), value.Origin.Z.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture), value.Units,
        value.Comments, value.Explodable, value.BlockScaling,
        value.Annotative, value.IsLayout, value.IsAnonymous,
        value.IsDynamicBlock, value.IsDependent,
        value.IsFromExternalReference, value.IsFromOverlayReference,
        BlockMetadataState.Header(value, null, false, false));

    private static InvalidOperationException Changed() =>
        new("目标块定义的受保护元数据发生变化，导入整批回滚。");
}
