/*
 * Copies layers and a hatch's associated object closure from a source drawing into a new side
 * database with WblockCloneObjects, then compares each clone's canonical stored state with its
 * source before anything else happens. The id map and alias table built while cloning let later
 * calls translate source ids, compute the expected states of staged objects, and pair newly
 * created real objects with their staged counterparts. CaptureGraph runs first and separately,
 * collecting the closure and recording the stored state of each object it reaches. The stage owns
 * its database and transaction: Dispose releases both, and a failing constructor releases them
 * itself.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>Stages the associated closure in an isolated database and verifies the copies. Original drawing state is not changed.</summary>
internal sealed class HatchAssociationStage : IDisposable
{
    internal Database Database { get; }
    internal Transaction Transaction { get; }
    internal ObjectId LayerId { get; }
    /// <summary>
    /// Source id to clone id, filled by Map from every IdMapping.
    /// </summary>
    private readonly Dictionary<ObjectId, ObjectId> _mapping = new();
    /// <summary>
    /// Staged id to a stable name, passed to Canonical: the source handle for clones, or names
    /// assigned by BindNewGraph and ExpectedAfter.
    /// </summary>
    private readonly Dictionary<ObjectId, string> _aliases = new();
    /// <summary>
    /// Keyed by the real new object's id; the value is its staged counterpart.
    /// </summary>
    private readonly Dictionary<ObjectId, ObjectId> _newObjects = new();

    /// <summary>
    /// Wraps the preview's single layer so that it becomes LayerId.
    /// </summary>
    internal HatchAssociationStage(Database source, Transaction sourceTransaction, HatchCreatePreview preview, CancellationToken token) : this(source, sourceTransaction, [preview.LayerId], preview.GraphIds, token) { }
    internal HatchAssociationStage(Database source, Transaction sourceTransaction, IEnumerable<ObjectId> layerIds, ObjectId[] graph, CancellationToken token)
    {
        // Creates a default drawing with no document attached; it is disposed in Close.
        Database = new Database(true, true);
        Transaction? localTransaction = null;
        try
        {
        var sourceTable = (BlockTable)sourceTransaction.GetObject(source.BlockTableId, OpenMode.ForRead);
        // When the source is working in a paper space, the stage switches TileMode so that its own
        // current space is also a paper space.
        if (source.CurrentSpaceId != sourceTable[BlockTableRecord.ModelSpace]) Database.TileMode = false;
        localTransaction = Database.TransactionManager.StartTransaction();
        Transaction = localTransaction;
        using (var mapping = new IdMapping())
        {
            var ordered=layerIds.Distinct().ToArray();
            using var layers = new ObjectIdCollection(ordered);
            // layerIds must not be empty, and its first distinct id must appear in the mapping, or
            // LayerId throws.
            source.WblockCloneObjects(layers, Database.LayerTableId, mapping, DuplicateRecordCloning.Ignore, false); Map(mapping); LayerId = _mapping[ordered[0]];
        }
        if (graph.Length != 0) using (var mapping = new IdMapping())
        {
            using var ids = new ObjectIdCollection(graph);
            source.WblockCloneObjects(ids, Database.CurrentSpaceId, mapping, DuplicateRecordCloning.Ignore, false);
            Map(mapping);
        }
        // Gives the staged current space the source space's handle as its alias, so owner
        // references compare equal.
        _aliases[Database.CurrentSpaceId] = source.CurrentSpaceId.Handle.ToString();
        foreach (var id in graph)
        {
            token.ThrowIfCancellationRequested();
            if (!_mapping.TryGetValue(id, out var clone)) throw new NotSupportedException("关联闭包复制不完整，未修改源图。");
            // The source is rendered with no aliases and the clone with _aliases, which name each
            // clone by its source handle. A mismatch therefore means the copy differs in stored
            // data or references.
            var expected = StoredStateFiler.Canonical(sourceTransaction.GetObject(id, OpenMode.ForRead), new Dictionary<ObjectId, string>(), true);
            var actual = StoredStateFiler.Canonical(Transaction.GetObject(clone, OpenMode.ForRead), _aliases, true);
            if (expected != actual)
            {
                System.Diagnostics.Debug.WriteLine($"[FsCadHatch] association clone mismatch id={id.Handle} type={Transaction.GetObject(clone, OpenMode.ForRead).GetType().Name} expectedLength={expected.Length} actualLength={actual.Length}");
                throw new NotSupportedException("关联闭包的原生复制状态不一致，未修改源图：" + id.Handle);
            }
        }
        }
        catch { Close(localTransaction); throw; }
    }
    /// <summary>
    /// Throws KeyNotFoundException for any id that was not cloned.
    /// </summary>
    internal ObjectId[] Translate(ObjectId[] ids) => ids.Select(id => _mapping[id]).ToArray();
    internal ObjectId Translate(ObjectId id) => _mapping[id];
    /// <summary>
    /// Keyed by source id; each value is the canonical state of that id's staged clone.
    /// </summary>
    internal Dictionary<ObjectId, string> ExpectedGraph(IEnumerable<ObjectId> ids) => ids.ToDictionary(id => id, id => StoredStateFiler.Canonical(Transaction.GetObject(_mapping[id], OpenMode.ForRead), _aliases, true));
    /// <summary>
    /// Pairs staged and real objects breadth-first, matching owned children by position. For
    /// example, "h" with two children yields "h/0" and "h/1". Any name that is already bound, any
    /// type mismatch, or any difference in child count throws, and bindings added before the throw
    /// stay in place.
    /// </summary>
    internal void BindNewGraph(ObjectId staged, ObjectId actual, Transaction actualTransaction, string name, Dictionary<ObjectId, string> actualAliases)
    {
        var queue=new Queue<(ObjectId Staged,ObjectId Actual,string Name)>();
        queue.Enqueue((staged,actual,name));
        while(queue.Count!=0){var current=queue.Dequeue();if(_aliases.ContainsKey(current.Staged)||actualAliases.ContainsKey(current.Actual))throw new InvalidOperationException("新增对象意外共享既有所有权。");_aliases.Add(current.Staged,current.Name);actualAliases.Add(current.Actual,current.Name);_newObjects.Add(current.Actual,current.Staged);
            var expected=Transaction.GetObject(current.Staged,OpenMode.ForRead);var real=actualTransaction.GetObject(current.Actual,OpenMode.ForRead);if(expected.GetType()!=real.GetType())throw new InvalidOperationException("新增对象类型与原生计划不符。");
            var expectedChildren=StoredStateFiler.ReadOwned(expected).ToArray();var realChildren=StoredStateFiler.ReadOwned(real).ToArray();if(expectedChildren.Length!=realChildren.Length)throw new InvalidOperationException("新增附加数据的所有权与计划不符。");
            for(int i=0;i<expectedChildren.Length;i++)queue.Enqueue((expectedChildren[i],realChildren[i],current.Name+"/"+i));}
    }
    internal Dictionary<ObjectId,string> ExpectedNewGraph()=>_newObjects.ToDictionary(p=>p.Key,p=>StoredStateFiler.Canonical(Transaction.GetObject(p.Value,OpenMode.ForRead),_aliases,true));
    internal Dictionary<ObjectId,string> ExpectedAfter(ObjectId stagedHatch,ObjectId actualHatch,IEnumerable<ObjectId> sourceIds,out Dictionary<ObjectId,string> actualAliases)
    {_aliases[stagedHatch]="created-hatch";actualAliases=new(){[actualHatch]="created-hatch"};
        return sourceIds.ToDictionary(id=>id,id=>StoredStateFiler.Canonical(Transaction.GetObject(_mapping[id],OpenMode.ForRead),_aliases,true));
    }

    private void Map(IdMapping mapping)
    {
        foreach (IdPair pair in mapping)
            if (!pair.Key.IsNull && !pair.Value.IsNull)
            {
                _mapping[pair.Key] = pair.Value;
                _aliases[pair.Value] = pair.Key.Handle.ToString();
            }
    }

    /// <summary>Captures a conservative associated source closure before the native hatch is created.</summary>
    internal static ObjectId[] CaptureGraph(Database database, Transaction transaction, IEnumerable<ObjectId> roots, Dictionary<ObjectId, string> bindings, CancellationToken token)
    {
        // Breadth-first walk from the roots; every visited id is returned, so the roots are
        // included.
        var root = new HashSet<ObjectId>(roots);
        var visited = new HashSet<ObjectId>();
        var queue = new Queue<ObjectId>(root);
        while (queue.Count != 0)
        {
            token.ThrowIfCancellationRequested();
            var id = queue.Dequeue();
            if (!visited.Add(id)) continue;
            if (id.IsNull || !id.IsValid || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject) throw new NotSupportedException("关联闭包包含失效对象。");
            var obj = transaction.GetObject(id, OpenMode.ForRead);
            // Every node must be an entity owned directly by the current space.
            if (obj is not Entity entity || entity.OwnerId != database.CurrentSpaceId) throw new NotSupportedException("关联闭包跨越当前空间，无法安全创建。");
            if (obj.GetType() == typeof(Hatch))
            {
                var hatch = (Hatch)obj;
                // A non-associative hatch is allowed only as a root; elsewhere the walk cannot
                // account for it.
                if (!hatch.Associative && !root.Contains(id)) throw new NotSupportedException("边界存在无法解释的非关联填充反应器。");
                if (hatch.Associative) foreach (ObjectId dependency in hatch.GetAssociatedObjectIds()) queue.Enqueue(dependency);
            }
            else if (!HatchCreationInput.Primitive(obj)) throw new NotSupportedException("关联闭包包含尚未验证的边界类型。");
            // Every persistent reactor must be a Hatch, and it is queued, so the walk follows
            // links from hatch to boundary and from boundary back to hatch.
            foreach (ObjectId reactor in entity.GetPersistentReactorIds())
            {
                if (reactor.IsNull || !reactor.IsValid || reactor.IsErased || transaction.GetObject(reactor, OpenMode.ForRead).GetType() != typeof(Hatch)) throw new NotSupportedException("边界包含未知持久反应器，不能证明关联保持。");
                queue.Enqueue(reactor);
            }
            // Records the stored state of the entity and of its layer, together with their owned
            // objects.
            CaptureOwned(transaction, id, bindings, token);
            CaptureOwned(transaction, entity.LayerId, bindings, token);
        }
        return visited.ToArray();
    }
    internal static void CaptureOwned(Transaction transaction, ObjectId root, Dictionary<ObjectId, string> bindings, CancellationToken token)
    {
        // Ids already in bindings are skipped, so a layer shared by several entities is recorded
        // once and cycles stop.
        var queue = new Queue<ObjectId>(); queue.Enqueue(root);
        while (queue.Count != 0)
        {
            token.ThrowIfCancellationRequested();
            var id = queue.Dequeue(); if (bindings.ContainsKey(id)) continue;
            var obj = transaction.GetObject(id, OpenMode.ForRead);
            bindings.Add(id, StoredStateFiler.Read(obj));
            foreach (var child in StoredStateFiler.ReadOwned(obj)) queue.Enqueue(child);
        }
    }
    public void Dispose() => Close(Transaction);

    /// <summary>
    /// The transaction is disposed before the database, and the database is disposed even if
    /// disposing the transaction throws.
    /// </summary>
    private void Close(Transaction? transaction)
    {
        try { transaction?.Dispose(); }
        finally { Database.Dispose(); }
    }
}
