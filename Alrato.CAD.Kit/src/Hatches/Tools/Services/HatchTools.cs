/*
 * Plans, applies and checks a change to the draw order of selected objects in a drawing's current
 * space, and holds the data of a hatch pattern export preview. HatchOrderPlan takes a snapshot at
 * construction: the space's members, its extension-dictionary entries, the ACAD_SORTENTS draw
 * order table, and captured object states. VerifyBefore checks that the snapshot still holds, and
 * Apply writes the planned order. VerifyAfter checks that only the planned change happened.
 * RestoreBeforeAbort writes the old order back, and it acts only after ArmCompensation. Each check
 * compares live state with the snapshot and throws on any difference.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Hatches.Tools.Services {
    internal sealed class HatchOrderPlan {
        private const string SortentsKey = "ACAD_SORTENTS";
        /// <summary>
        /// _table is the sort table found at construction, or null. _dictionary and _owner come
        /// from that table and stay null when there was none.
        /// </summary>
        private readonly ObjectId _space, _table, _dictionary, _owner, _spaceDictionary;
        private readonly Dictionary<string, ObjectId> _entries;
        /// <summary>
        /// Starts equal to _table. Apply replaces it with the space's DrawOrderTableId, so a table
        /// that first appears during Apply is the one checked afterwards.
        /// </summary>
        private ObjectId _appliedTable;
        /// <summary>
        /// _members is in enumeration order and _before is the draw order. _after is the planned
        /// draw order, and _selected holds the chosen ids in _before order.
        /// </summary>
        private readonly ObjectId[] _members, _before, _after, _selected;
        private readonly HatchDrawOrder? _placement;
        /// <summary>
        /// Maps each captured id to a state string, which later checks compare against
        /// StoredStateFiler.Read.
        /// </summary>
        private readonly Dictionary<ObjectId, string> _bindings = new();
        internal HashSet<ObjectId> Changed { get; } = new();
        internal HatchOrderPlan(Database database, Transaction transaction, IEnumerable<ObjectId> selected,
                               HatchDrawOrder? placement, CancellationToken token) {
            _space = database.CurrentSpaceId; _placement = placement;
            var space = (BlockTableRecord)transaction.GetObject(_space, OpenMode.ForRead);
            _members = space.Cast<ObjectId>().ToArray();
            _spaceDictionary = space.ExtensionDictionary;
            _entries = Entries(transaction, _spaceDictionary);
            _table = ExistingTable(_entries);
            _appliedTable = _table;
            // With no sort table, the draw order is the enumeration order, the same rule
            // ReadCurrentOrder uses.
            if (_table.IsNull) _before = _members;
            else {
                var table = (DrawOrderTable)transaction.GetObject(_table, OpenMode.ForRead);
                _dictionary = table.ExtensionDictionary; _owner = table.OwnerId;
                _before = table.GetFullDrawOrder(0).Cast<ObjectId>().ToArray();
            }
            // The draw order must name exactly the space's objects. A count check plus set
            // equality also rejects duplicates hidden by the set.
            if (_members.Length != _before.Length || !new HashSet<ObjectId>(_members).SetEquals(_before))
                throw new NotSupportedException("空间绘制次序与对象集合不一致，请先修复图纸。");
            // Input membership must not affect output selection order.
            var selection = new HashSet<ObjectId>(selected);
            // Filtering _before drops ids that are not in the space and keeps drawing order. For
            // example, _before A,B,C,D with selection {D,B} gives _selected B,D.
            _selected = _before.Where(selection.Contains).ToArray();
            var nonSelected = _before.Where(id => !selection.Contains(id));
            // Continuing the example, Back gives B,D,A,C, and any other placement gives A,C,B,D. A
            // null placement keeps _before, so Apply does nothing.
            _after = placement is null ? _before
                : placement == HatchDrawOrder.Back ? _selected.Concat(nonSelected).ToArray()
                : nonSelected.Concat(_selected).ToArray();
            // In the front case B moves from index 1 to 2, while D stays at index 3, so only B is
            // recorded.
            foreach (var id in _selected) if (Array.IndexOf(_before, id) != Array.IndexOf(_after, id)) Changed.Add(id);
            if (!_spaceDictionary.IsNull) HatchAssociationStage.CaptureOwned(transaction, _spaceDictionary, _bindings, token);
            // Member states are captured only when a placement is planned.
            if (_placement is not null) foreach (var id in _members) HatchAssociationStage.CaptureOwned(transaction, id, _bindings, token);
        }
        internal void VerifyBefore(Transaction transaction, CancellationToken token) {
            VerifyMembers(transaction, _table);
            foreach (var item in _bindings) {
                token.ThrowIfCancellationRequested();
                // An erased id or a different state string means the drawing moved on since the
                // snapshot.
                if (item.Key.IsErased || StoredStateFiler.Read(transaction.GetObject(item.Key, OpenMode.ForRead)) != item.Value)
                    throw new InvalidOperationException("绘制次序或空间对象已变化，请重新分析。");
            }
            // The live order must still equal _before exactly, so that _after stays valid.
            if (!Order(transaction).SequenceEqual(_before)) throw new InvalidOperationException("绘制次序已变化，请重新分析。");
        }
        internal void Apply(Transaction transaction, CancellationToken token) {
            // When nothing moves, no table is opened or created, and _appliedTable keeps its
            // constructor value.
            if (_before.SequenceEqual(_after)) return;
            token.ThrowIfCancellationRequested();
            // Raw draw order is an editor-owned trusted-state exception: it intentionally changes ordering only,
            // cannot alter geometry/topology, and remains covered by compensation plus final before/after verification.
            var space = (BlockTableRecord)transaction.GetObject(_space, OpenMode.ForWrite);
            _appliedTable = space.DrawOrderTableId;
            var table = (DrawOrderTable)transaction.GetObject(_appliedTable, OpenMode.ForWrite);
            token.ThrowIfCancellationRequested();
            using (var ids = new ObjectIdCollection(_after)) {
                // The whole _after list is passed, not only the selected ids, so the entire order
                // is stated.
                table.SetRelativeDrawOrder(ids);
                System.Diagnostics.Debug.WriteLine($"[FsCadHatch] order native call returned placement={_placement} selected={_selected.Length}");
                token.ThrowIfCancellationRequested();
            }
        }
        private bool _armed;
        internal void ArmCompensation() => _armed = true;
        internal void RestoreBeforeAbort(Transaction transaction) {
            // This does nothing unless compensation was armed and the order actually differs from
            // _before.
            if (!_armed || Order(transaction).SequenceEqual(_before)) return;
            var space = (BlockTableRecord)transaction.GetObject(_space, OpenMode.ForRead);
            // The table is looked up again because Apply may have added one that _table does not
            // hold.
            var table = ExistingTable(Entries(transaction, space.ExtensionDictionary));
            if (table.IsNull) throw new InvalidOperationException("无法找到需恢复的绘制次序表。");
            var drawOrder = (DrawOrderTable)transaction.GetObject(table, OpenMode.ForWrite);
            using (var ids = new ObjectIdCollection(_before)) { drawOrder.SetRelativeDrawOrder(ids);
            // The restored order is read back, and a mismatch throws instead of being silently
            // accepted.
            if (!Order(transaction).SequenceEqual(_before)) throw new InvalidOperationException("原生接口未恢复原绘制次序。");
            System.Diagnostics.Debug.WriteLine("[FsCadHatch] original order restored before transaction abort"); }
        }
        internal void VerifyAfter(Transaction transaction, CancellationToken token) {
            VerifyMembers(transaction, _appliedTable);
            var current = Order(transaction);
            if (!current.SequenceEqual(_after)) {
                var drawOrder = (DrawOrderTable)transaction.GetObject(_appliedTable, OpenMode.ForRead);
                // The message lists at most eight ids. Each actual id is shown with its sort
                // handle next to the planned handles.
                throw new InvalidOperationException($"绘制次序与授权计划不符，整批回滚。实际={string.Join(",", current.Take(8).Select(id=>id.Handle+"/"+drawOrder.GetSortHandle(id)))};计划={string.Join(",", _after.Take(8).Select(id=>id.Handle))}");
            }
            if (!_appliedTable.IsNull) {
                var table = (DrawOrderTable)transaction.GetObject(_appliedTable, OpenMode.ForRead);
                // When no table existed, _dictionary is null, so a newly added table must have no
                // extension dictionary either.
                if (table.BlockId != _space || (!_table.IsNull && table.OwnerId != _owner) || table.ExtensionDictionary != _dictionary)
                    throw new InvalidOperationException("绘制次序表身份或附加数据改变，整批回滚。");
            }
            // Only authorized members may change.
            var newTable = _table.IsNull && !_appliedTable.IsNull;
            // Skips the states expected to change: the selected objects, the table when an order
            // was applied, and the space dictionary when it gained a new sort-table entry.
            foreach (var item in _bindings.Where(p => !_selected.Contains(p.Key) && !(p.Key == _table && _placement is not null) && !(newTable && p.Key == _spaceDictionary))) {
                token.ThrowIfCancellationRequested();
                if (item.Key.IsErased || StoredStateFiler.Read(transaction.GetObject(item.Key, OpenMode.ForRead)) != item.Value)
                    throw new InvalidOperationException("绘制次序操作改变了其他对象或元数据，整批回滚。");
            }
        }
        private ObjectId[] Order(Transaction transaction) {
            return ReadCurrentOrder(transaction, _space);
        }
        internal static ObjectId[] ReadCurrentOrder(Transaction transaction, ObjectId spaceId) {
            var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead);
            var table = ExistingTable(Entries(transaction, space.ExtensionDictionary));
            // Uses the same rule as the constructor: table order if there is a table, member
            // enumeration otherwise.
            return table.IsNull ? space.Cast<ObjectId>().ToArray()
                : ((DrawOrderTable)transaction.GetObject(table, OpenMode.ForRead)).GetFullDrawOrder(0).Cast<ObjectId>().ToArray();
        }
        internal static ObjectId ReadExistingTable(Transaction transaction, ObjectId spaceId) =>
            ExistingTable(Entries(transaction, ((BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead)).ExtensionDictionary));
        /// <summary>
        /// Unlike VerifyAfter, members are compared as a set against expectedMembers, because a
        /// topology operation may add or remove objects.
        /// </summary>
        internal void VerifyInsertionMetadata(Transaction transaction, ObjectId[] expectedMembers) {
            var tableId = ReadExistingTable(transaction, _space);
            VerifyMembers(transaction, tableId, expectedMembers);
            if (!tableId.IsNull) {
                var table = (DrawOrderTable)transaction.GetObject(tableId, OpenMode.ForRead);
                if (table.BlockId != _space || (!_table.IsNull && table.OwnerId != _owner) || table.ExtensionDictionary != _dictionary)
                    throw new InvalidOperationException("拓扑操作改变了排序表身份或附加数据。");
            }
            // The old table is always exempt. The space dictionary is also exempt when a table
            // appeared where none existed.
            foreach (var item in _bindings.Where(p => p.Key != _table && !(_table.IsNull && !tableId.IsNull && p.Key == _spaceDictionary)))
                if (item.Key.IsErased || StoredStateFiler.Read(transaction.GetObject(item.Key, OpenMode.ForRead)) != item.Value)
                    throw new InvalidOperationException("拓扑操作改变了空间附加数据。");
        }
        private void VerifyMembers(Transaction transaction, ObjectId expectedTable, ObjectId[]? expectedMembers = null) {
            var space = (BlockTableRecord)transaction.GetObject(_space, OpenMode.ForRead);
            var entries = Entries(transaction, space.ExtensionDictionary);
            // The expected entries are the snapshot plus the sort key pointing at expectedTable. A
            // null expectedTable leaves the snapshot entries unchanged.
            var expected = new Dictionary<string, ObjectId>(_entries, StringComparer.OrdinalIgnoreCase);
            if (!expectedTable.IsNull) expected[SortentsKey] = expectedTable;
            var objects = space.Cast<ObjectId>().ToArray();
            // With no expectedMembers, enumeration order must match exactly. Otherwise only the
            // same set and count are required.
            var membersMatch = expectedMembers is null ? objects.SequenceEqual(_members) : objects.Length == expectedMembers.Length && new HashSet<ObjectId>(objects).SetEquals(expectedMembers);
            // Because && binds tighter than ||, the dictionary-id test applies only when the space
            // had a dictionary at construction.
            if (!_spaceDictionary.IsNull && space.ExtensionDictionary != _spaceDictionary || !membersMatch ||
                entries.Count != expected.Count || expected.Any(pair => !entries.TryGetValue(pair.Key, out var id) || id != pair.Value))
                throw new InvalidOperationException("空间对象或绘制次序表已变化，请重新分析。");
        }
        private static ObjectId ExistingTable(Dictionary<string, ObjectId> entries) => entries.TryGetValue(SortentsKey, out var id) ? id : ObjectId.Null;
        private static Dictionary<string, ObjectId> Entries(Transaction transaction, ObjectId dictionaryId) {
            var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            // A null dictionary id yields an empty map, so "no dictionary" and "no entries" look
            // the same.
            if (!dictionaryId.IsNull) foreach (DBDictionaryEntry entry in (DBDictionary)transaction.GetObject(dictionaryId, OpenMode.ForRead)) result.Add(entry.Key, entry.Value);
            return result;
        }
    }
    /// <summary>
    /// Carries one export preview: the source hatch, the path, the pattern and the source hatch
    /// settings. Used is a settable flag.
    /// </summary>
    public sealed class HatchPatExportPreview {
        internal HatchPatExportPreview(Database source, ObjectId id, string state, string path,
                                       HatchPatPattern pattern, string sourceName, double scale, double angle, HatchPoint origin) {
            // Space is read from the database's current space at construction and does not follow
            // later space changes.
            Source = source; Space = source.CurrentSpaceId; Id = id; State = state; Path = path; Pattern = pattern;
            SourcePatternName = sourceName; SourceScale = scale; SourceAngleRadians = angle; SourceOrigin = origin;
        }
        internal Database Source { get; }
        internal ObjectId Space { get; }
        internal ObjectId Id { get; }
        internal string State { get; }
        internal bool Used { get; set; }
        public string Path { get; }
        public HatchPatPattern Pattern { get; }
        public string SourcePatternName { get; }
        public double SourceScale { get; }
        public double SourceAngleRadians { get; }
        public HatchPoint SourceOrigin { get; }
    }

}
