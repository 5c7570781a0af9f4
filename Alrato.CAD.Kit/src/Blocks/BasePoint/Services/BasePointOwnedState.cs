/*
 * Serializes and walks the ownership tree of a drawing entity. Capture wblock-clones the entity
 * into a scratch database, optionally transforms the clone, and writes each owned object once as a
 * record of its source handle, runtime class name and filer data. Because each record is keyed by
 * the source handle, two captures can be compared as strings whatever handles the clone received.
 * Owned follows the same filer-reported ownership breadth-first inside the live database and
 * yields the objects below the root.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Services;

internal static class BasePointOwnedState
{
    /// <summary>克隆源对象的拥有子树，保持重复对象共享关系并规范化绘图句柄。</summary>
    internal static string Capture(Entity source, Matrix3d? shift)
    {
        using var probe = new Database(true, true);
        using var transaction = probe.TransactionManager.StartTransaction();
        var blocks = (BlockTable)transaction.GetObject(probe.BlockTableId, OpenMode.ForRead);
        var modelSpace = blocks[BlockTableRecord.ModelSpace];
        using var mapping = new IdMapping();
        // The mapping pairs each source id with its clone id; DuplicateRecordCloning.Ignore keeps
        // any record already present in the scratch database.
        source.Database.WblockCloneObjects(new ObjectIdCollection(new[] { source.ObjectId }), modelSpace, mapping, DuplicateRecordCloning.Ignore, false);
        // Keys are clone ids and values are the source handle strings; the map is handed to the
        // filer as CanonicalIds and also supplies each record's leading key.
        var canonical = new Dictionary<ObjectId, string>();
        foreach (IdPair pair in mapping)
            if (!pair.Value.IsNull) canonical[pair.Value] = pair.Key.Handle.ToString();
        // The clone is opened for write only when a shift has to be applied to it.
        var root = (Entity)transaction.GetObject(mapping[source.ObjectId].Value, shift is null ? OpenMode.ForRead : OpenMode.ForWrite);
        if (shift is Matrix3d transform) root.TransformBy(transform);
        StringBuilder result = new();
        HashSet<ObjectId> visited = new();
        void Append(ObjectId id)
        {
            // An object reached along several ownership paths is written once; the walk is
            // depth-first and preorder, in filer.OwnedIds order.
            if (!visited.Add(id)) return;
            // Any object reached that did not come through the clone mapping aborts the capture.
            if (!canonical.TryGetValue(id, out var clone)) throw new InvalidOperationException("多段线拥有对象缺少源映射。");
            var value = transaction.GetObject(id, OpenMode.ForRead);
            using var filer = new BasePointStateFiler(new[] { value.OwnerId, value.ObjectId }) { CanonicalIds = canonical };
            value.DwgOut(filer);
            if (filer.FilerStatus != ErrorStatus.OK) throw new InvalidOperationException("多段线拥有状态读取失败：" + filer.FilerStatus);
            result.Append(clone).Append('|').Append(value.GetRXClass().Name).Append('|').Append(filer.Data).Append(';');
            foreach (ObjectId child in filer.OwnedIds) Append(child);
        }
        Append(root.ObjectId);
        return result.ToString();
    }

    /// <summary>枚举模型空间中的指定实体及其完整拥有子树。</summary>
    internal static IEnumerable<ObjectId> Owned(Database database, ObjectId root, Transaction transaction)
    {
        // This is a lazy iterator, so the transaction must stay open while enumerating, and read
        // failures surface only as items are pulled.
        var visited = new HashSet<ObjectId>(); var pending = new Queue<ObjectId>();
        pending.Enqueue(root);
        while (pending.Count != 0)
        {
            var id = pending.Dequeue();
            if (!visited.Add(id)) continue;
            var value = transaction.GetObject(id, OpenMode.ForRead);
            using var filer = new BasePointStateFiler(new[] { value.OwnerId, value.ObjectId });
            value.DwgOut(filer);
            if (filer.FilerStatus != ErrorStatus.OK) throw new InvalidOperationException("多段线拥有关系读取失败：" + filer.FilerStatus);
            foreach (ObjectId owned in filer.OwnedIds)
            {
                // Ownership that points into another database is rejected by comparing the native
                // database pointers.
                if (owned.Database.UnmanagedObject != database.UnmanagedObject) throw new InvalidOperationException("多段线存在跨库拥有关系。");
                pending.Enqueue(owned);
            }
            // The root is walked but not yielded, so only its owned subtree is returned.
            if (id != root) yield return id;
        }
    }
}
