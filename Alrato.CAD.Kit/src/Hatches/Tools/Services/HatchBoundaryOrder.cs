/*
 * Snapshots the current space's draw order before a topology operation and later commits the
 * expected order: every original object stays in place, each immediately followed by its split
 * hatch parts, with generated boundaries appended at the end. Apply builds and writes that order,
 * and VerifyAfter rechecks it. Restore puts the original relative order back, but only after Arm
 * has been called.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>保存并提交拓扑操作新增显示减去颗粒操作吸收后的绘制次序。</summary>
internal sealed class HatchBoundaryOrder {
    private readonly ObjectId _space;
    private readonly ObjectId[] _before;
    private readonly HatchOrderPlan _preflight;
    private ObjectId[] _after;
    private bool _armed;

    internal HatchBoundaryOrder(Database database, Transaction transaction,
        IEnumerable<ObjectId> sources, CancellationToken token) {
        _space = database.CurrentSpaceId;
        _before = HatchOrderPlan.ReadCurrentOrder(transaction, _space);
        _preflight = new HatchOrderPlan(database, transaction, sources, null,
            token: token);
    }

    internal void VerifyBefore(Transaction transaction, CancellationToken token) =>
        _preflight.VerifyBefore(transaction, token);

    internal void Arm() => _armed = true;

    internal void Apply(Transaction transaction,
        IReadOnlyDictionary<ObjectId, ObjectId[]> parts,
        IReadOnlyList<ObjectId> boundaries, CancellationToken token) {
        // For a snapshot [A, B], parts {A: [A1, A2]} and boundaries [X], the expected order is [A,
        // A1, A2, B, X]; objects without an entry contribute only themselves.
        _after = _before.SelectMany(id => new[] { id }.Concat(
            parts.TryGetValue(id, out var a) ? a : [])).Concat(boundaries).ToArray();
        var actual = HatchOrderPlan.ReadCurrentOrder(transaction, _space);
        // The length check catches duplicates that the set comparison misses, and the last test
        // requires the originals to keep their relative order among the new objects.
        if (!actual.ToHashSet().SetEquals(_after) || actual.Length != _after.Length
            || !actual.Where(_before.Contains).SequenceEqual(_before))
            throw new InvalidOperationException("拓扑操作出现额外对象增删或改变既有绘制次序，整批回滚。");
        // Nothing is written when the host already produced the expected order.
        if (actual.SequenceEqual(_after)) return;
        token.ThrowIfCancellationRequested();
        var space = (BlockTableRecord)transaction.GetObject(_space, OpenMode.ForWrite);
        var table = (DrawOrderTable)transaction.GetObject(space.DrawOrderTableId,
            OpenMode.ForWrite);
        using var ids = new ObjectIdCollection(_after);
        table.SetRelativeDrawOrder(ids);
        token.ThrowIfCancellationRequested();
        VerifyAfter(transaction);
    }

    internal void VerifyAfter(Transaction transaction) {
        // Throws when Apply has not yet computed the expected order.
        if (_after == null || !HatchOrderPlan.ReadCurrentOrder(transaction, _space)
            .SequenceEqual(_after))
            throw new InvalidOperationException("宿主未保持分离填充与原对象的相邻次序，整批回滚。");
        _preflight.VerifyInsertionMetadata(transaction, _after);
    }

    internal void Restore(Transaction transaction) {
        if (!_armed) return;
        var actual = HatchOrderPlan.ReadCurrentOrder(transaction, _space);
        // Only the relative order of the original objects matters here, so added objects may sit
        // anywhere.
        if (actual.Where(_before.Contains).SequenceEqual(_before)) return;
        var id = HatchOrderPlan.ReadExistingTable(transaction, _space);
        if (id.IsNull) throw new InvalidOperationException("原绘制次序表不可恢复。");
        var table = (DrawOrderTable)transaction.GetObject(id, OpenMode.ForWrite);
        using var ids = new ObjectIdCollection(_before);
        table.SetRelativeDrawOrder(ids);
        var restored = HatchOrderPlan.ReadCurrentOrder(transaction, _space)
            .Where(item => _before.Contains(item)).ToArray();
        if (!restored.SequenceEqual(_before))
            throw new InvalidOperationException("宿主未恢复拓扑操作前的绘制次序。");
        Debug.WriteLine("[FsCadHatch] topology original relative order restored");
    }
}
