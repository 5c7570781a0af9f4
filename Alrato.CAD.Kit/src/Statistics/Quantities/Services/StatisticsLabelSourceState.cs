/*
 * Takes a snapshot of the source objects and block spaces behind a batch of quantity records, and
 * checks it again later so that the batch can be rolled back if anything changed. Capture first
 * records the target space's members, then walks each record's source space or handles and expands
 * block definitions as its kind and input require. Verify must then run in a transaction where the
 * planned labels' ids are known. It throws if any snapshotted object is gone or has a different
 * state, or if any snapshotted space gained or lost ids other than those labels.
 */
namespace Alrato.CAD.Kit.Statistics.Quantities.Services;

using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Statistics.Quantities.Models;

internal sealed class StatisticsLabelSourceState {
    /// <summary>
    /// Object id mapped to its captured state text; Recursive records whether it came from
    /// StatisticsCad.State (true) or StoredStateFiler.Read (false), so Verify uses the same reader.
    /// </summary>
    private readonly Dictionary<ObjectId, (string State, bool Recursive)> _objects = [];
    private readonly Dictionary<ObjectId, HashSet<ObjectId>> _spaces = [];
    private readonly HashSet<ObjectId> _definitions = [];
    /// <summary>
    /// Definitions whose entries have been walked; _geometryDefinitions holds those walked with
    /// geometry, whose membership is also snapshotted.
    /// </summary>
    private readonly HashSet<ObjectId> _expandedDefinitions = [];
    private readonly HashSet<ObjectId> _geometryDefinitions = [];

    internal static StatisticsLabelSourceState Capture(
        Database database,
        Transaction transaction,
        IReadOnlyList<QuantityRecord> records,
        ObjectId targetSpace,
        CancellationToken token) {
        var result = new StatisticsLabelSourceState();
        // The target space is snapshotted first, so any extra object that appears there other than
        // a planned label fails Verify.
        result.ReadSpace(targetSpace, transaction);
        foreach (var created in records) {
            token.ThrowIfCancellationRequested();
            var request = created.Request;
            var source = StatisticsCad.Resolve(database, request.SpaceHandle);
            // For "space" and "point" input every member of the source space is a candidate, and
            // the space's membership is snapshotted at the same time; other inputs use only the
            // explicit handles.
            var ids = request.Input is "space" or "point"
                ? result.ReadSpace(source, transaction)
                : request.Handles.Select(handle => StatisticsCad.Resolve(database, handle));
            foreach (var id in ids) {
                token.ThrowIfCancellationRequested();
                var value = transaction.GetObject(id, OpenMode.ForRead);
                // When counting blocks over a space, non-block entities are covered only by the
                // membership snapshot.
                if (request.Input == "space" && request.Kind == QuantityKind.Blocks && value is not BlockReference) continue;
                result.ReadObject(value, transaction, token);
                if (value is BlockReference reference && (request.Kind == QuantityKind.Blocks || request.Input == "point"))
                    result.ReadBlock(reference, request.IncludeNested, transaction, token, geometry: request.Input == "point");
            }
            // A non-empty reference handle is opened as a BlockReference and its definition is
            // walked without geometry.
            if (request.ReferenceHandle.Length > 0) {
                var reference = (BlockReference)transaction.GetObject(StatisticsCad.Resolve(database, request.ReferenceHandle), OpenMode.ForRead);
                result.ReadObject(reference, transaction, token);
                result.ReadBlock(reference, request.IncludeNested, transaction, token);
            }
        }
        return result;
    }

    internal void Verify(Transaction transaction, ISet<ObjectId> plannedLabels, CancellationToken token) {
        foreach (var item in _objects) {
            token.ThrowIfCancellationRequested();
            if (!item.Key.IsValid || item.Key.IsErased)
                throw new InvalidOperationException("标记写入期间来源被删除，已回滚整批。");
            var value = transaction.GetObject(item.Key, OpenMode.ForRead);
            // State is re-read with the same method used at capture, so equal sources compare
            // equal.
            var state = item.Value.Recursive ? StatisticsCad.State(value, transaction, token) : StoredStateFiler.Read(value);
            if (state != item.Value.State) throw new InvalidOperationException($"标记写入期间来源发生变化，已回滚整批：{item.Key.Handle}");
        }

        foreach (var item in _spaces) {
            token.ThrowIfCancellationRequested();
            var value = (BlockTableRecord)transaction.GetObject(item.Key, OpenMode.ForRead);
            // Planned label ids are removed before comparing, so only unexpected additions or
            // removals make SetEquals fail.
            var current = new HashSet<ObjectId>(value.Cast<ObjectId>().Where(id => !plannedLabels.Contains(id)));
            if (!current.SetEquals(item.Value))
                throw new InvalidOperationException("标记写入期间来源或目标空间新增/移除了未授权对象，已回滚整批。");
        }
    }

    private HashSet<ObjectId> ReadSpace(ObjectId id, Transaction transaction) {
        // The first snapshot of a space is kept; later calls return the cached set rather than
        // re-reading it.
        if (_spaces.TryGetValue(id, out var value)) return value;
        value = [.. ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Cast<ObjectId>()];
        _spaces.Add(id, value);
        return value;
    }

    private void ReadObject(DBObject value, Transaction transaction, CancellationToken token) {
        if (!_objects.ContainsKey(value.ObjectId))
            _objects.Add(value.ObjectId, (StatisticsCad.State(value, transaction, token), true));
    }

    private void ReadBlock(BlockReference reference, bool nested, Transaction transaction, CancellationToken token, int depth = 0, bool geometry = false) {
        token.ThrowIfCancellationRequested();
        if (depth > 256) throw new InvalidOperationException("块依赖超出可安全复核的深度，未创建标记。");
        // A dynamic block reference contributes both its own record and the dynamic definition;
        // Distinct leaves one id when they are the same.
        foreach (var id in new[] { reference.BlockTableRecord, reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord }.Distinct()) {
            var newDefinition = _definitions.Add(id);
            // Since | binds tighter than &&, the Add runs only when nested or geometry is set, so
            // a definition is marked expanded only when it is actually walked.
            var expanded = nested | geometry && _expandedDefinitions.Add(id);
            var spatialDefinition = geometry && _geometryDefinitions.Add(id);
            // A known definition is revisited only when this call asks for more than before: for
            // example, it was first seen unnested and is now nested. This also stops repeated
            // definitions from recursing again.
            if (!newDefinition && !expanded && !spatialDefinition) continue;
            var definition = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            _objects[id] = (StoredStateFiler.Read(definition), false);
            // External, overlay and dependent definitions are tracked only by their own stored
            // state; their entries are not walked.
            if (definition.IsFromExternalReference || definition.IsFromOverlayReference || definition.IsDependent) continue;
            if (spatialDefinition) ReadSpace(id, transaction);
            foreach (ObjectId entryId in definition) {
                token.ThrowIfCancellationRequested();
                var value = transaction.GetObject(entryId, OpenMode.ForRead);
                // Attribute definitions are always recorded; every other entry is recorded only
                // for geometry.
                if (spatialDefinition || value is AttributeDefinition) ReadObject(value, transaction, token);
                if ((expanded || spatialDefinition) && value is BlockReference child) {
                    ReadObject(child, transaction, token);
                    ReadBlock(child, true, transaction, token, depth + 1, geometry);
                }
            }
        }
    }
}
