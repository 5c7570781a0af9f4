/*
 * Takes a snapshot of an entity's extension-dictionary tree and xdata, copies it onto another
 * entity, and checks the result. Only plain DBDictionary and Xrecord objects are accepted. Capture
 * reads the tree breadth-first into Node records, storing every array in copied form. CopyTo
 * rebuilds the tree on a target entity and maps each source ObjectId to the new object's id. It
 * then captures the target again and compares the two snapshots through that map. ValidateClone
 * and ValidateTransformedXData do the same read-back comparison on targets that were produced
 * elsewhere.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Collections;
namespace Alrato.CAD.Kit.Runtime.Entities;
/// <summary>Closed capture of a source entity's native extension dictionary.  Unknown custom object
/// classes are refused rather than shared or skipped.  Pointers in Xrecord data are remapped or the
/// whole proxy operation is rolled back.</summary>
internal sealed class EntityMetadata
{
    /// <summary>
    /// Nodes are stored in breadth-first order, so each parent comes before its children.
    /// </summary>
    private readonly Node[] _nodes;
    private readonly TypedValue[] _data;
    /// <summary>
    /// This is the source entity's id; Matches requires the map to send it to the compared target's
    /// id.
    /// </summary>
    private readonly ObjectId _root;
    private EntityMetadata(ObjectId root, TypedValue[] data, Node[] nodes)
    { _root = root; _data = data; _nodes = nodes; }
    internal static EntityMetadata Capture(Entity entity, Transaction tr, CancellationToken token)
    {
        // A source entity that has persistent reactors of its own is refused before anything is
        // read.
        using var reactors = entity.GetPersistentReactorIds();
        if (reactors.Count != 0) throw new NotSupportedException("来源带持久关联反应器；转换/派生不能自动决定关联迁移。");
        var nodes = new List<Node>(); var seen = new HashSet<ObjectId>();
        // Path is the lookup key for a node during copy and comparison. Parent holds the parent's
        // Path, and "" means the entity itself.
        var q = new Queue<(ObjectId Id, string Path, string Parent, string Key, bool Extension)>();
        if (!entity.ExtensionDictionary.IsNull) q.Enqueue((entity.ExtensionDictionary, "ext", "", "", true));
        while (q.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var cur = q.Dequeue();
            // Reaching the same id a second time aborts the capture, so shared or cyclic ownership
            // is never flattened into copies.
            if (!seen.Add(cur.Id)) throw new NotSupportedException("附加数据所有权存在循环或重复。");
            var value = tr.GetObject(cur.Id, OpenMode.ForRead);
            using (var ids = value.GetPersistentReactorIds())
                if (ids.Cast<ObjectId>().Any(id => id != value.OwnerId)) throw new NotSupportedException("附加数据带所有者之外的持久关联；保持来源不变。");
            // An exact type match is required, together with a matching RX class name. Subclasses
            // and custom objects fall through to the throw.
            if (value.GetType() == typeof(DBDictionary) && value.GetRXClass().Name == RXObject.GetClass(typeof(DBDictionary)).Name)
            {
                var d = (DBDictionary)value;
                nodes.Add(new Node(cur.Id, value.OwnerId, cur.Path, cur.Parent, cur.Key, cur.Extension, true,
                    d.TreatElementsAsHard, (int)d.MergeStyle, false, [], ReadXData(value)));
                // Each key gets a length prefix. For example, key "a/b" gives "ext/3:a/b", while
                // key "a" with child "b" gives "ext/1:a/1:b".
                foreach (DBDictionaryEntry e in d) q.Enqueue((e.Value, $"{cur.Path}/{e.Key.Length}:{e.Key}", cur.Path, e.Key, false));
            }
            else if (value.GetType() == typeof(Xrecord) && value.GetRXClass().Name == RXObject.GetClass(typeof(Xrecord)).Name)
            {
                var r = (Xrecord)value;
                using var rb = r.Data;
                nodes.Add(new Node(cur.Id, value.OwnerId, cur.Path, cur.Parent, cur.Key, cur.Extension, false,
                    false, (int)r.MergeStyle, r.XlateReferences, Freeze(rb?.AsArray()), ReadXData(value)));
            }
            else throw new NotSupportedException("仅复制原生字典/Xrecord 附加数据，不复制未知自定义数据类型：" +
                value.GetRXClass().Name);
            // Objects nested under the tree can carry their own extension dictionaries; these are
            // walked with the "/ext" suffix.
            if (!value.ExtensionDictionary.IsNull) q.Enqueue((value.ExtensionDictionary, cur.Path + "/ext", cur.Path, "", true));
        }
        // Xdata on the entity itself is kept apart from the nodes and is remapped separately.
        return new(entity.ObjectId, ReadXData(entity), [.. nodes]);
    }
    internal void CopyTo(Entity target, Transaction tr, CancellationToken token)
    {
        // The target must start with no extension dictionary, so existing data is never merged or
        // overwritten.
        if (!target.ExtensionDictionary.IsNull) throw new InvalidOperationException("目标已有扩展字典，不能静默覆盖。");
        // The map is seeded with the root, so references back to the source entity point to the
        // target.
        Dictionary<ObjectId, ObjectId> map = new() { [_root] = target.ObjectId };
        Dictionary<string, DBObject> objects = new(StringComparer.Ordinal) { [""] = target };
        foreach (var node in _nodes)
        {
            // This lookup only works because of capture order: the parent's path was added to
            // objects in an earlier pass.
            token.ThrowIfCancellationRequested(); var parent = objects[node.Parent];
            DBObject child;
            if (node.Extension)
            {
                // Extension nodes are made through the parent's own extension dictionary, not
                // through SetAt.
                parent.UpgradeOpen(); parent.CreateExtensionDictionary();
                child = tr.GetObject(parent.ExtensionDictionary, OpenMode.ForWrite);
            }
            else
            {
                child = node.Dictionary ? new DBDictionary() : new Xrecord();
                try
                {
                    var pd = (DBDictionary)parent; pd.UpgradeOpen(); pd.SetAt(node.Key, child);
                    tr.AddNewlyCreatedDBObject(child, true);
                }
                catch { child.Dispose(); throw; }
            }
            // Ids are mapped as each object is created. The data is written in a second pass, so
            // references to nodes created later can also be resolved.
            map.Add(node.Id, child.ObjectId); objects.Add(node.Path, child);
            if (child is DBDictionary d) { d.TreatElementsAsHard = node.Hard; d.MergeStyle = (DuplicateRecordCloning)node.Merge; }
            if (child is Xrecord r) { r.XlateReferences = node.Translate; r.MergeStyle = (DuplicateRecordCloning)node.Merge; }
        }
        WriteXData(target, Remap(_data, map));
        foreach (var node in _nodes)
        {
            var value = objects[node.Path]; WriteXData(value, Remap(node.XData, map));
            if (value is Xrecord r) using (ResultBuffer rb = new(Remap(node.Data, map))) r.Data = rb;
        }
        // The target is captured again and compared against this snapshot with the finished map.
        EntityMetadata actual = Capture(target, tr, token);
        if (!Matches(actual, map)) throw new InvalidOperationException("派生对象附加数据读回不符；整批回滚。");
    }
    internal void ValidateClone(Entity target, Transaction tr, IReadOnlyDictionary<ObjectId, ObjectId> map,
        CancellationToken token)
    { if (!Matches(Capture(target, tr, token), map)) throw new InvalidOperationException("原生副本的附加数据/内部引用与来源映射不符；整批回滚。"); }

    /// <summary>
    /// Returns true for the root entity id or the id of any captured node.
    /// </summary>
    internal bool Covers(ObjectId id) => id == _root || _nodes.Any(n => n.Id == id);

    internal void ValidateTransformed(Entity expected, Entity target, Transaction tr,
        IReadOnlyDictionary<ObjectId, ObjectId> map, CancellationToken token)
    {
        ValidateTransformedXData(ReadXData(expected), target, tr, map, token);
    }

    internal void ValidateTransformedXData(TypedValue[] expected, Entity target, Transaction tr,
        IReadOnlyDictionary<ObjectId, ObjectId> map, CancellationToken token)
    {
        EntityMetadata actual = Capture(target, tr, token);
        // Root xdata comes from the expected entity rather than this snapshot, so the built-in
        // root comparison is switched off.
        if (!Matches(actual, map, false) || !ValuesEqual(Remap(expected, map), actual._data))
            throw new InvalidOperationException("变换后的原生副本附加数据与授权变换不符；整批回滚。");
    }

    private bool Matches(EntityMetadata actual, IReadOnlyDictionary<ObjectId, ObjectId> map,
        bool compareRootData = true)
    {
        if (!map.TryGetValue(_root, out ObjectId expectedRoot) || expectedRoot != actual._root ||
            (compareRootData && !ValuesEqual(Remap(_data, map), actual._data)) || _nodes.Length != actual._nodes.Length)
            return false;
        Dictionary<string,Node> b=actual._nodes.ToDictionary(n=>n.Path,StringComparer.Ordinal);
        return _nodes.All(a => b.TryGetValue(a.Path,out var c) && map.TryGetValue(a.Id,out ObjectId mapped)
            && mapped==c.Id && c.Owner==(map.TryGetValue(a.Owner,out var owner)?owner:a.Owner)
            && c.Dictionary==a.Dictionary
            && c.Hard==a.Hard && c.Merge==a.Merge && c.Translate==a.Translate && c.Extension==a.Extension
            && ValuesEqual(Remap(a.Data,map),c.Data) && ValuesEqual(Remap(a.XData,map),c.XData));
    }
    /// <summary>
    /// Two kinds of value are rewritten: ObjectId values, and type-1005 handle strings that match a
    /// mapped source handle ignoring case. Arrays are cloned so the snapshot is never shared.
    /// </summary>
    private static TypedValue[] Remap(TypedValue[] values, IReadOnlyDictionary<ObjectId, ObjectId> map) => values.Select(v =>
    {
        object? value = v.Value;
        if (value is ObjectId id && map.TryGetValue(id, out ObjectId nu)) value = nu;
        if (v.TypeCode == 1005 && value is string handle)
            foreach (var p in map) if (handle.Equals(p.Key.Handle.ToString(), StringComparison.OrdinalIgnoreCase))
            { value = p.Value.Handle.ToString(); break; }
        return new TypedValue(v.TypeCode, value is Array na ? na.Clone() : value);
    }).ToArray();
    private static TypedValue[] Freeze(TypedValue[]? values) => values?.Select(v =>
        new TypedValue(v.TypeCode, v.Value is Array array ? array.Clone() : v.Value)).ToArray() ?? [];

    internal static TypedValue[] ReadXData(DBObject value)
    { using var rb=value.XData; return Freeze(rb?.AsArray()); }

    private static void WriteXData(DBObject value, TypedValue[] data)
    { if (data.Length == 0) return; using ResultBuffer rb = new(data); value.XData = rb; }

    /// <summary>
    /// Sequences must match in length, order and type code. Array values are compared element by
    /// element.
    /// </summary>
    internal static bool ValuesEqual(TypedValue[] a, TypedValue[] b) => a.Length == b.Length
        && a.Zip(b, (x, y) => x.TypeCode == y.TypeCode && StructuralComparisons.StructuralEqualityComparer.Equals(x.Value, y.Value))
            .All(v => v);

    /// <summary>
    /// Merge holds the DuplicateRecordCloning value as an int. Translate is only set for Xrecords,
    /// and Hard only for dictionaries.
    /// </summary>
    private sealed record Node(ObjectId Id, ObjectId Owner, string Path, string Parent, string Key, bool Extension,
        bool Dictionary, bool Hard, int Merge, bool Translate, TypedValue[] Data, TypedValue[] XData);
}
