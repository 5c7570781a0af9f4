/*
 * Takes a snapshot, inside one transaction, of a static block definition and the objects around
 * it. The snapshot covers its members, draw order, extension dictionary, sortents table, nested
 * definitions and the references to it. A later step can then add background entities and check
 * that nothing else changed before committing. The constructor records ids and metadata itself and
 * hands the objects it reads to a CurveInputState, which checks them again in its own Validate.
 * Validate runs after the additions are appended to the definition; RestoreOrderBeforeAbort puts
 * back the original relative order in an existing sortents table before the work is abandoned.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.Common;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Runtime.Entities;
using System.Diagnostics;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

internal sealed class BlockBackgroundState {
    /// <summary>
    /// Key under which the definition's extension dictionary stores its DrawOrderTable; lookups go
    /// through case-insensitive dictionaries, so any casing matches.
    /// </summary>
    private const string SortentsKey = "ACAD_SORTENTS";
    /// <summary>
    /// Collects every object read during capture; its Validate call at the start of Validate
    /// detects changes to the representative reference, the layer, nested definitions, owned
    /// objects and peer references.
    /// </summary>
    private readonly CurveInputState _frozen;
    private readonly ObjectId _definition;
    private readonly ObjectId _owner;
    private readonly ObjectId _dictionary;
    private readonly ObjectId _sort;
    private readonly ObjectId[] _members;
    /// <summary>
    /// Original members in draw order; when no sortents table exists this is the same array as
    /// _members, because draw order then follows the definition's iteration order.
    /// </summary>
    private readonly ObjectId[] _order;
    /// <summary>
    /// Filled from GetBlockReferenceIds(true, true), so it holds direct references only;
    /// ReferenceCount reports this length.
    /// </summary>
    private readonly ObjectId[] _references;
    /// <summary>
    /// Union of the direct references and those returned with directOnly false, so it also covers
    /// references reached through nesting.
    /// </summary>
    private readonly ObjectId[] _affected;
    private readonly ObjectId[] _definitionReactors;
    private readonly string _header;
    private readonly Dictionary<string, ObjectId> _entries;
    /// <summary>
    /// Null when the definition had no extension dictionary at capture; Validate then requires any
    /// dictionary that has appeared since to look freshly generated.
    /// </summary>
    private readonly Metadata? _dictionaryMetadata;
    /// <summary>
    /// Null when no sortents table existed; a table added later must then pass Generated instead of
    /// a metadata comparison.
    /// </summary>
    private readonly Metadata? _sortMetadata;
    /// <summary>
    /// This flag and _merge are read only when the dictionary existed; otherwise they keep their
    /// defaults and are never compared.
    /// </summary>
    private readonly bool _hard;
    private readonly int _merge;

    internal BlockBackgroundState(
        Database database,
        ObjectId representative,
        ObjectId layer,
        Transaction tr,
        CancellationToken token
    ) {
        BlockReference reference = (BlockReference)tr.GetObject(
            representative,
            OpenMode.ForRead
        );
        BlockTableRecord definition = (BlockTableRecord)tr.GetObject(
            reference.BlockTableRecord,
            OpenMode.ForRead
        );
        // Dynamic blocks, external or overlay references and layouts are refused before anything
        // is recorded.
        if (
            reference.IsDynamicBlock ||
            definition.IsDynamicBlock ||
            definition.IsFromExternalReference ||
            definition.IsFromOverlayReference ||
            definition.IsLayout
        ) {
            throw new NotSupportedException(
                "块背景只修改本图静态普通块定义；动态块、外参和布局不支持。"
            );
        }
        using (ObjectIdCollection definitionReactors = definition.GetPersistentReactorIds()) {
            _definitionReactors = [.. definitionReactors.Cast<ObjectId>()];
        }
        _definition = definition.ObjectId;
        _owner = definition.OwnerId;
        _dictionary = definition.ExtensionDictionary;
        // Header text of the definition, compared as a string in Validate to catch edits to its
        // own properties.
        _header = EntityInputState.BlockHeader(definition, tr, false);
        // Iteration order of the block table record; Validate requires this exact prefix, followed
        // by the additions.
        _members = [.. definition.Cast<ObjectId>()];
        _entries = Entries(_dictionary, tr);
        _sort = _entries.TryGetValue(SortentsKey, out ObjectId sort)
            ? sort
            : ObjectId.Null;
        _frozen = new CurveInputState(database);
        _frozen.Add(reference, tr, token, true);
        _frozen.Add(tr.GetObject(layer, OpenMode.ForRead), tr, token);
        if (!_dictionary.IsNull) {
            DBDictionary ownedDictionary = (DBDictionary)tr.GetObject(
                _dictionary,
                OpenMode.ForRead
            );
            _dictionaryMetadata = CaptureMetadata(ownedDictionary);
            _hard = ownedDictionary.TreatElementsAsHard;
            _merge = (int)ownedDictionary.MergeStyle;
            // The sortents table is left out here and captured separately, because adding entities
            // will change its contents; only its metadata and owned objects are fixed.
            CaptureOwnedExcept(ownedDictionary, new HashSet<ObjectId> { _sort }, tr, token);
        }
        if (!_sort.IsNull) {
            DrawOrderTable table = (DrawOrderTable)tr.GetObject(_sort, OpenMode.ForRead);
            _sortMetadata = CaptureMetadata(table);
            CaptureOwnedExcept(table, new HashSet<ObjectId>(), tr, token);
            using ObjectIdCollection order = table.GetFullDrawOrder(0);
            _order = [.. order.Cast<ObjectId>()];
        } else _order = _members;
        // The draw order must list exactly the definition's members; for example, members {A,B,C}
        // with table order {A,C} fail on length, and nothing is captured further.
        if (
            _members.Length != _order.Length ||
            !new HashSet<ObjectId>(_members).SetEquals(_order)
        ) {
            throw new NotSupportedException("块定义成员与绘制次序不一致，请先修复块。");
        }
        // The dictionary and the table were already handled above; ObjectId.Null in this set is
        // harmless when either is missing.
        HashSet<ObjectId> ignored = [_dictionary, _sort];
        CaptureOwnedExcept(definition, ignored, tr, token);
        // Breadth-first walk over nested block references; visited starts with this definition, so
        // a self-nesting chain stops and each nested definition is frozen only once.
        Queue<ObjectId> queue = new(_members);
        HashSet<ObjectId> visited = [_definition];
        while (queue.Count != 0) {
            token.ThrowIfCancellationRequested();
            DBObject value = tr.GetObject(queue.Dequeue(), OpenMode.ForRead);
            if (value is not BlockReference nested ||
                !visited.Add(nested.BlockTableRecord)) continue;
            BlockTableRecord nestedDefinition = (BlockTableRecord)tr.GetObject(
                nested.BlockTableRecord,
                OpenMode.ForRead
            );
            _frozen.Add(nestedDefinition, tr, token);
            // Enqueues the nested definition's own entities, so that deeper levels are reached.
            foreach (ObjectId id in nestedDefinition) queue.Enqueue(id);
        }
        using ObjectIdCollection allReferences = definition.GetBlockReferenceIds(
            true,
            true
        );
        _references = [.. allReferences.Cast<ObjectId>()];
        using ObjectIdCollection direct = definition.GetBlockReferenceIds(false, true);
        // Distinct removes references that appear in both lists.
        _affected = [.. _references.Concat(direct.Cast<ObjectId>()).Distinct()];
        foreach (ObjectId id in _affected) {
            token.ThrowIfCancellationRequested();
            BlockReference peer = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
            LayerTableRecord peerLayer = (LayerTableRecord)tr.GetObject(
                peer.LayerId,
                OpenMode.ForRead
            );
            // Changing the shared definition would alter every reference to it, so one reference
            // on a locked layer blocks the whole operation.
            if (peerLayer.IsLocked) {
                throw new NotSupportedException(
                    "同一定义或嵌套父级存在锁层参照；不通过修改共享定义绕过锁层保护。"
                );
            }
            _frozen.Add(peer, tr, token);
        }
    }

    internal int ReferenceCount => _references.Length;
    internal int AffectedReferenceCount => _affected.Length;
    internal ObjectId Definition => _definition;
    /// <summary>
    /// Additions come first, ahead of the original order; additions [X,Y] with order [A,B] give
    /// [X,Y,A,B].
    /// </summary>
    internal ObjectId[] PlannedOrder(IReadOnlyList<ObjectId> additions) =>
        [.. additions.Concat(_order)];

    internal void Validate(
        Database database,
        Transaction tr,
        IReadOnlyList<ObjectId> additions,
        ObjectId appliedSort,
        bool ordered,
        CancellationToken token
    ) {
        token.ThrowIfCancellationRequested();
        // Frozen objects are checked first, so unrelated edits surface as that validator's failure
        // before the definition checks run.
        _frozen.Validate(database, tr, token);
        if (!_definition.IsValid || _definition.IsErased) throw Stale();
        BlockTableRecord definition = (BlockTableRecord)tr.GetObject(
            _definition,
            OpenMode.ForRead
        );
        // Members must be the originals followed by the additions in this exact sequence, so any
        // erased, inserted or reordered member is reported as stale.
        if (definition.OwnerId != _owner ||
            EntityInputState.BlockHeader(definition, tr, false) != _header ||
            !definition.Cast<ObjectId>().SequenceEqual(_members.Concat(additions))) {
            throw Stale();
        }
        using ObjectIdCollection allReferences = definition.GetBlockReferenceIds(
            true,
            false
        );
        using ObjectIdCollection directReferences = definition.GetBlockReferenceIds(
            false,
            false
        );
        using ObjectIdCollection persistentReactors = definition.GetPersistentReactorIds();
        // All three comparisons are set comparisons, so order is ignored, but any reference or
        // reactor that was added or removed fails.
        if (!new HashSet<ObjectId>(_references).SetEquals(
                allReferences.Cast<ObjectId>()
            ) ||
            !new HashSet<ObjectId>(_affected).SetEquals(
                allReferences.Cast<ObjectId>()
                    .Concat(directReferences.Cast<ObjectId>())
            ) ||
            !new HashSet<ObjectId>(_definitionReactors).SetEquals(
                persistentReactors.Cast<ObjectId>()
            )) throw Stale();
        // appliedSort is non-null when a table was created during the edit; otherwise the original
        // table, possibly null, is expected.
        ObjectId table = appliedSort.IsNull ? _sort : appliedSort;
        Dictionary<string, ObjectId> expectedEntries = new(
            _entries,
            StringComparer.OrdinalIgnoreCase
        );
        // For example, with no dictionary at capture and appliedSort T, the only expected entry is
        // ACAD_SORTENTS mapped to T.
        if (!table.IsNull) expectedEntries[SortentsKey] = table;
        // A dictionary that existed must keep its id; when none existed, a new one may appear and
        // is vetted below by CheckGenerated.
        if (!_dictionary.IsNull && definition.ExtensionDictionary != _dictionary) {
            throw Stale();
        }
        Dictionary<string, ObjectId> actual = Entries(
            definition.ExtensionDictionary,
            tr
        );
        // Equal counts plus every expected key resolving to the same id means no entry was added,
        // removed or redirected.
        if (actual.Count != expectedEntries.Count ||
            expectedEntries.Any(pair => !actual.TryGetValue(pair.Key, out ObjectId id) ||
                                        id != pair.Value)) {
            throw Stale();
        }
        if (!definition.ExtensionDictionary.IsNull) {
            DBDictionary value = (DBDictionary)tr.GetObject(
                definition.ExtensionDictionary,
                OpenMode.ForRead
            );
            if (_dictionaryMetadata is not null) {
                if (!MatchesMetadata(value, _dictionaryMetadata) ||
                    value.TreatElementsAsHard != _hard ||
                    (int)value.MergeStyle != _merge) throw Stale();
            } else CheckGenerated(value, definition.ObjectId);
        }
        if (!table.IsNull) {
            DrawOrderTable value = (DrawOrderTable)tr.GetObject(
                table,
                OpenMode.ForRead
            );
            // The table must belong to this definition; a table that existed before is compared
            // with its captured metadata, and a new one must look generated.
            if (value.BlockId != _definition ||
                (_sortMetadata is not null ? !MatchesMetadata(value, _sortMetadata)
                                            : !Generated(value))) {
                throw Stale();
            }
        }
        ObjectId[] currentOrder = CurrentOrder(definition, table, tr);
        // Current draw order must hold exactly the originals plus the additions, with no extra or
        // missing ids.
        if (currentOrder.Length != _members.Length + additions.Count ||
            !new HashSet<ObjectId>(currentOrder).SetEquals(_members.Concat(additions))) {
            throw Stale();
        }
        HashSet<ObjectId> original = new(_members);
        // Filtering to originals must reproduce _order. When ordered is set, the whole order must
        // also be additions then _order: with _order [A,B] and additions [X], current [A,X,B]
        // passes the first test but fails the second, because [X,A,B] is required.
        if (!currentOrder.Where(original.Contains).SequenceEqual(_order) ||
            (ordered && !currentOrder.SequenceEqual(additions.Concat(_order)))) {
            // Logs handles, only the first six of the current order and of the additions, to
            // diagnose the mismatch before throwing.
            Trace.WriteLine(
                "[FsCadBlockBackground] Stage=OrderMismatch; " +
                $"Ordered={ordered}; Original={string.Join(",", _order.Select(id => id.Handle.ToString()))}; " +
                $"ActualOriginal={string.Join(",", currentOrder.Where(original.Contains).Select(id => id.Handle.ToString()))}; " +
                $"Additions={additions.Count}; FirstActual={string.Join(",", currentOrder.Take(6).Select(id => id.Handle.ToString()))}; " +
                $"FirstNew={string.Join(",", additions.Take(6).Select(id => id.Handle.ToString()))}"
            );
            throw new InvalidOperationException(
                "块背景遮罩未处于原内容下方或改动了原相对次序；不提交。"
            );
        }
    }
    /// <summary>
    /// Does nothing when the definition has no sortents entry or when the originals are already in
    /// their captured relative order.
    /// </summary>
    internal void RestoreOrderBeforeAbort(Transaction tr) {
        BlockTableRecord definition = (BlockTableRecord)tr.GetObject(
            _definition,
            OpenMode.ForRead
        );
        Dictionary<string, ObjectId> entries = Entries(
            definition.ExtensionDictionary,
            tr
        );
        if (!entries.TryGetValue(SortentsKey, out ObjectId table)) return;
        HashSet<ObjectId> original = new(_members);
        ObjectId[] current = CurrentOrder(definition, table, tr)
            .Where(original.Contains)
            .ToArray();
        if (current.SequenceEqual(_order)) return;
        DrawOrderTable value = (DrawOrderTable)tr.GetObject(table, OpenMode.ForWrite);
        using ObjectIdCollection restored = new(_order);
        // Only original ids are passed, so only their placement relative to each other is set.
        value.SetRelativeDrawOrder(restored);
        // Reads the table again to confirm the restore took effect, rather than assuming it did.
        if (!CurrentOrder(definition, table, tr)
                .Where(original.Contains)
                .SequenceEqual(_order)) {
            throw new InvalidOperationException(
                "无法恢复块原绘制次序，请检查当前宿主排序支持。"
            );
        }
    }

    /// <summary>
    /// Adds each object that the filer reports as owned by value to the frozen set, skipping
    /// excluded ids.
    /// </summary>
    private void CaptureOwnedExcept(
        DBObject value,
        ISet<ObjectId> excluded,
        Transaction tr,
        CancellationToken token
    ) {
        foreach (ObjectId id in StoredStateFiler.ReadOwned(value)) {
            if (!excluded.Contains(id)) _frozen.Add(
                tr.GetObject(id, OpenMode.ForRead),
                tr,
                token
            );
        }
    }
    /// <summary>
    /// Records owner, extension dictionary, xdata and persistent reactors so that MatchesMetadata
    /// can compare them later.
    /// </summary>
    private static Metadata CaptureMetadata(DBObject value) {
        using ObjectIdCollection reactors = value.GetPersistentReactorIds();
        return new Metadata(
            value.OwnerId,
            value.ExtensionDictionary,
            CurveMetadata.ReadXData(value),
            [.. reactors.Cast<ObjectId>()]
        );
    }
    /// <summary>
    /// Reactors are compared as sets, so a change only in their order still matches.
    /// </summary>
    private static bool MatchesMetadata(DBObject value, Metadata expected) {
        using ObjectIdCollection reactors = value.GetPersistentReactorIds();
        return value.OwnerId == expected.Owner &&
               value.ExtensionDictionary == expected.Extension &&
               CurveMetadata.ValuesEqual(
                   CurveMetadata.ReadXData(value),
                   expected.XData
               ) &&
               new HashSet<ObjectId>(expected.Reactors).SetEquals(
                   reactors.Cast<ObjectId>()
               );
    }
    private sealed record Metadata(
        ObjectId Owner,
        ObjectId Extension,
        TypedValue[] XData,
        ObjectId[] Reactors
    );
    /// <summary>
    /// A newly made object has no extension dictionary and no xdata, and its reactors, if any, are
    /// only its owner; an empty reactor list passes.
    /// </summary>
    private static bool Generated(DBObject value) {
        using ObjectIdCollection reactors = value.GetPersistentReactorIds();
        return value.ExtensionDictionary.IsNull &&
               CurveMetadata.ReadXData(value).Length == 0 &&
               reactors.Cast<ObjectId>().All(id => id == value.OwnerId);
    }
    private static void CheckGenerated(DBDictionary dictionary, ObjectId owner) {
        if (dictionary.OwnerId != owner || !Generated(dictionary)) throw Stale();
    }
    /// <summary>
    /// Returns an empty map for a null id; keys are matched case-insensitively.
    /// </summary>
    private static Dictionary<string, ObjectId> Entries(
        ObjectId dictionary,
        Transaction tr
    ) {
        Dictionary<string, ObjectId> result = new(
            StringComparer.OrdinalIgnoreCase
        );
        if (!dictionary.IsNull) {
            DBDictionary value = (DBDictionary)tr.GetObject(
                dictionary,
                OpenMode.ForRead
            );
            foreach (DBDictionaryEntry entry in value) {
                result.Add(entry.Key, entry.Value);
            }
        }
        return result;
    }
    /// <summary>
    /// With no table, draw order is the definition's iteration order; otherwise it comes from the
    /// table's full draw order.
    /// </summary>
    private static ObjectId[] CurrentOrder(
        BlockTableRecord definition,
        ObjectId table,
        Transaction tr
    ) {
        if (table.IsNull)
            return [.. definition.Cast<ObjectId>()];
        DrawOrderTable value = (DrawOrderTable)tr.GetObject(table, OpenMode.ForRead);
        using ObjectIdCollection order = value.GetFullDrawOrder(0);
        return [.. order.Cast<ObjectId>()];
    }

    /// <summary>
    /// Builds a new exception on each call; callers throw it.
    /// </summary>
    private static InvalidOperationException Stale() => new(
        "块定义、参照、附加数据或图层已变化，请重新预览块背景；本次不提交。"
    );
}
