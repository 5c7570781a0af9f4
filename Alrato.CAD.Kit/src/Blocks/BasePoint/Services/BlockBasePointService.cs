/*
 * Builds a verifiable preview of moving a block definition's base point, then applies that preview
 * inside one AutoCAD transaction. Analyze reads the block graph and finds every ancestor and
 * descendant definition. It rejects unsupported objects, then records each affected entity's
 * serialized state before and after the planned change, plus a whole-graph state string before and
 * after. Apply runs only against the same database and current space, with no outer transaction.
 * It rechecks every recorded "before" state, moves the definition's members and compensates direct
 * references, and compares every "after" state. Any mismatch throws before Commit, so nothing is
 * kept.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Blocks.BasePoint.Calculation;
using Alrato.CAD.Kit.Blocks.BasePoint.Models;
using Alrato.CAD.Kit.Blocks.Common;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;
using RXObject = Autodesk.AutoCAD.Runtime.RXObject;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Services;

/// <summary>
/// Previews and applies a whole-block base-point adjustment as one recoverable AutoCAD transaction.
/// </summary>
public sealed class BlockBasePointService
{
    /// <summary>
    /// Depth limit for the recursive descent through nested definitions; deeper nesting is recorded
    /// as a rejection rather than followed.
    /// </summary>
    private const int MaximumGraphDepth = 512;
    /// <summary>
    /// Scales with the largest absolute coordinate of a reference position to widen the
    /// position-match tolerance in Capture for large coordinates.
    /// </summary>
    private const double CoordinateRoundoffFactor = 1.4210854715202004E-14;

    /// <summary>
    /// Verifies direct and nested definitions, references, and all dependent objects in one database image.
    /// No document changes are committed by this method.
    /// </summary>
    public BlockBasePointPreview Analyze(
        Database database,
        ObjectId referenceId,
        Point3d newBasePointWcs,
        BlockBasePointOptions options,
        CancellationToken cancellationToken = default)
    {
        // Runs before any transaction starts, because ValidateDatabase requires that none is
        // active.
        ValidateDatabase(database);
        BlockBasePointCalculator.ValidateOptions(options);
        cancellationToken.ThrowIfCancellationRequested();
        // An erased, null, invalid or foreign-database id is an argument error, not a rejection,
        // because no preview can be built from it.
        if (!Live(database, referenceId)) throw new ArgumentException("参考引用无效或不属于指定数据库。", nameof(referenceId));

        // Rejection reasons gather here instead of throwing, so one preview can list every
        // blocking problem; they are deduplicated in the summary.
        var rejections = new List<string>();
        // Keyed by object id, so each entity gets one binding even when several scans reach it.
        var bindings = new Dictionary<ObjectId, BasePointEntityBinding>();
        var layouts = new SortedSet<string>(StringComparer.Ordinal);
        // This transaction is never committed; it is disposed at return, so Analyze leaves the
        // document as it was.
        using var transaction = database.TransactionManager.StartTransaction();
        if (transaction.GetObject(referenceId, OpenMode.ForRead) is not BlockReference reference)
            throw new ArgumentException("请选择一个块引用。", nameof(referenceId));
        // Only a reference placed directly in the current space is accepted; the check adds a
        // rejection rather than throwing.
        if (reference.OwnerId != database.CurrentSpaceId) rejections.Add("参考引用必须位于当前空间顶层。");

        var definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        // The SDK's own reference list, compared below with the references found by scanning the
        // database, so an incomplete scan is caught.
        var sdkReferences = definition.GetBlockReferenceIds(false, true).Cast<ObjectId>().ToHashSet();
        // Reading the graph once gives the lookups used below and the before-state string that
        // Apply compares later.
        Graph graph = ReadGraph(database, transaction, cancellationToken);

        // Collects every reference to the definition and to each ancestor definition that contains
        // it, directly or through nesting.
        var scannedReferences = new HashSet<ObjectId>();
        var queue = new Queue<ObjectId>();
        // Breadth-first walk upward: each definition that holds a reference to one already in the
        // closure becomes an ancestor and is queued once.
        var closure = new HashSet<ObjectId> { definition.ObjectId };
        queue.Enqueue(definition.ObjectId);
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectId id = queue.Dequeue();
            // ILookup returns an empty sequence for a key with no entries, so definitions with no
            // references end the walk without special handling.
            foreach (ReferenceInfo item in graph.ByDefinition[id])
            {
                _ = scannedReferences.Add(item.Id);
                DefinitionInfo owner = graph.Definitions[item.Owner];
                // A reference owned by a layout is a top level; its space name is reported instead
                // of walking further up.
                if (owner.IsLayout) _ = layouts.Add(owner.SpaceName);
                else if (closure.Add(item.Owner)) queue.Enqueue(item.Owner);
            }
        }
        // If the SDK and the scan disagree in either direction, the enumeration cannot be shown to
        // be complete.
        if (!sdkReferences.SetEquals(scannedReferences))
            rejections.Add("SDK 与数据库扫描的引用集合不一致，不能证明引用已完整枚举。");

        // Collects the definition itself and every definition nested inside it, at any depth.
        var descendants = new HashSet<ObjectId>();
        reject(definition.ObjectId, []);
        // Depth-first descent through child definitions; path holds the current chain, so meeting
        // an id already on it means a cycle.
        void reject(ObjectId id, HashSet<ObjectId> path, int depth = 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (depth > MaximumGraphDepth)
            {
                rejections.Add("嵌套层级超出可验证范围。");
                return;
            }
            // HashSet.Add returns false when the id is already on the current path, i.e. a
            // definition contains itself through nesting.
            if (!path.Add(id))
            {
                rejections.Add("块依赖中存在循环，不能调整基点。");
                return;
            }
            // Each definition's children are expanded only on its first visit, so shared nested
            // blocks are not walked twice.
            if (descendants.Add(id))
            {
                foreach (ReferenceInfo child in graph.ByOwner[id])
                    reject(child.Definition, path, depth + 1);
            }
            // Removing the id on the way back lets sibling branches reuse the same definition
            // without a false cycle report.
            _ = path.Remove(id);
        }

        // Every ancestor and descendant must itself be a plain static named block with a zero
        // origin.
        foreach (ObjectId id in closure.Union(descendants))
            RejectDefinition(
                (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead),
                options,
                transaction,
                rejections);

        // Kahn's topological sort over ancestors and descendants: if some definitions never reach
        // indegree zero, they lie on a cycle.
        HashSet<ObjectId> relevant = closure.Union(descendants).ToHashSet();
        // Indegree counts edges with multiplicity: a definition holding two references to B gives
        // B an indegree of 2, and processing that owner decrements it twice.
        Dictionary<ObjectId, int> indegree = relevant.ToDictionary(id => id, _ => 0);
        foreach (ReferenceInfo item in graph.References.Where(item => relevant.Contains(item.Owner) && relevant.Contains(item.Definition)))
            indegree[item.Definition]++;
        var drawOrder = new Queue<ObjectId>(indegree.Where(item => item.Value == 0).Select(item => item.Key));
        int sorted = 0;
        while (drawOrder.Count > 0)
        {
            ObjectId id = drawOrder.Dequeue();
            sorted++;
            // Only edges into relevant definitions are decremented, matching how indegree was
            // counted above.
            foreach (ReferenceInfo item in graph.ByOwner[id].Where(item => relevant.Contains(item.Definition)))
                if (--indegree[item.Definition] == 0) drawOrder.Enqueue(item.Definition);
        }
        // Fewer sorted definitions than relevant ones means at least one cycle among them.
        if (sorted != relevant.Count) rejections.Add("受影响的祖先或子定义存在循环依赖。");

        // Sorting by handle gives a fixed order, so the index of each snapshot matches
        // plan.References[index] used when binding compensations below.
        ReferenceInfo[] directReferences = graph.ByDefinition[definition.ObjectId]
            .OrderBy(item => item.Id.Handle.Value)
            .ToArray();
        var snapshots = new List<BlockBasePointReferenceSnapshot>();
        // Stays zero and plan stays null if the calculator rejects the input, so the rest of the
        // scan still runs and can report further reasons.
        BasePointVector localBasePoint = default;
        BlockBasePointPlan? plan = null;
        try
        {
            // Maps the picked WCS point into the block's local coordinates through the inverse of
            // the selected reference's block transform.
            localBasePoint = BlockBasePointCalculator.InverseTransformPoint(ReadTransform(reference), Vector(newBasePointWcs), options);
            foreach (ReferenceInfo directReference in directReferences)
            {
                var directRecord = (BlockReference)transaction.GetObject(directReference.Id, OpenMode.ForRead);
                snapshots.Add(new BlockBasePointReferenceSnapshot(snapshots.Count, ReadTransform(directRecord)));
            }
            plan = BlockBasePointCalculator.CreatePlan(localBasePoint, snapshots.AsReadOnly(), options);
        }
        catch (ArgumentException error)
        {
            // Calculator argument failures become rejection messages, so the preview reports them
            // instead of throwing.
            rejections.Add(error.Message);
        }

        // Translating members by the negative local base point makes the chosen point the new
        // origin: a local base point of (10,5,0) moves a member at (10,5,0) to (0,0,0).
        var shift = Matrix3d.Displacement(new Vector3d(-localBasePoint.X, -localBasePoint.Y, -localBasePoint.Z));
        ObjectId[] definitionMembers = definition.Cast<ObjectId>().ToArray();
        int attributeCount = 0;
        // Definition members are the objects that get written: each is bound with translate set
        // and requires an unlocked layer.
        foreach (ObjectId id in definitionMembers)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                rejections.Add($"定义成员 {id.Handle} 不是可验证实体。");
                continue;
            }
            // Nested block references inside the definition move too, and their attributes are
            // translated with them.
            Snapshot(entity, true);
            if (entity is BlockReference nested)
                foreach (ObjectId attributeId in nested.AttributeCollection)
                    Snapshot((Entity)transaction.GetObject(attributeId, OpenMode.ForRead), true);
        }

        // Descendant members are only read and checked: no translation, no compensation and no
        // write requirement, so their bindings just prove they stay unchanged.
        foreach (ObjectId id in descendants.Where(id => id != definition.ObjectId))
        {
            var nestedDefinition = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            foreach (ObjectId memberId in nestedDefinition)
            {
                if (transaction.GetObject(memberId, OpenMode.ForRead) is not Entity entity)
                {
                    rejections.Add("嵌套定义含未知对象。");
                    continue;
                }
                Snapshot(entity, false, false, default, false);
                if (entity is BlockReference nested)
                    foreach (ObjectId attributeId in nested.AttributeCollection)
                        Snapshot((Entity)transaction.GetObject(attributeId, OpenMode.ForRead), false, false, default, false);
            }
        }

        // Each direct reference is compensated so that its geometry stays where it was in the
        // drawing.
        for (int index = 0; index < directReferences.Length; index++)
        {
            var directReference = (BlockReference)transaction.GetObject(directReferences[index].Id, OpenMode.ForRead);
            // Without a plan, the current position is used, which keeps the binding consistent
            // even though this preview cannot be applied.
            var newPosition = plan is null ? Vector(directReference.Position) : plan.References[index].NewPosition;
            // Compensated references are written, so they keep the default write requirement and
            // the locked-layer check.
            Snapshot(directReference, false, true, newPosition);
            // Attributes of direct references are bound read-only and counted as preserved
            // attributes in the summary.
            foreach (ObjectId attributeId in directReference.AttributeCollection)
            {
                Snapshot((Entity)transaction.GetObject(attributeId, OpenMode.ForRead), false, false, default, false);
                attributeCount++;
            }
        }

        // References to ancestor definitions are affected only indirectly; they are bound
        // read-only so Apply can prove they did not change.
        foreach (ObjectId id in scannedReferences.Except(directReferences.Select(item => item.Id)))
        {
            var owningReference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
            Snapshot(owningReference, false, false, default, false);
            foreach (ObjectId attributeId in owningReference.AttributeCollection)
                Snapshot((Entity)transaction.GetObject(attributeId, OpenMode.ForRead), false, false, default, false);
        }

        // The indirect count is every scanned reference minus the direct ones; repeated rejection
        // messages are removed.
        var summary = new BlockBasePointSummary(definition.Name, localBasePoint, definitionMembers.Length,
            directReferences.Length, scannedReferences.Count - directReferences.Length, attributeCount,
            layouts.ToList().AsReadOnly(), rejections.Distinct().ToList().AsReadOnly(), plan?.IsNoOp ?? false);
        // Projects where each moved reference will end up, so the expected post-apply graph string
        // can be built without changing anything.
        var finalPositions = new Dictionary<ObjectId, Point3d>();
        foreach (BasePointEntityBinding binding in bindings.Values)
        {
            // Only block references carry a position in the graph string, so other bindings are
            // skipped here.
            if (transaction.GetObject(binding.Id, OpenMode.ForRead) is not BlockReference movedReference) continue;
            // The same displacement Apply uses for translated references is applied to their
            // current position.
            if (binding.Translate) finalPositions.Add(binding.Id, movedReference.Position.TransformBy(shift));
            else if (binding.Compensate) finalPositions.Add(binding.Id, Point(binding.NewPosition));
        }
        // Rereads the graph with the projected positions substituted; Apply must reproduce exactly
        // this string after its writes.
        string graphAfterState = ReadGraph(database, transaction, cancellationToken, finalPositions).State;
        Trace($"analyze definition={definition.Handle} direct={directReferences.Length} indirect={summary.IndirectReferences} local={localBasePoint} rejected={summary.Rejections.Count}");
        // The preview carries the database and current space, so Apply can refuse to run against a
        // different drawing or space.
        return new BlockBasePointPreview(database, database.CurrentSpaceId, referenceId, definition.ObjectId,
            options, summary, plan, bindings.Values.ToList().AsReadOnly(), graph.State, graphAfterState);

        // Checks one entity and records its binding: the before state, the state expected after
        // the planned translate or compensate, and the reference's original position.
        void Snapshot(Entity entity, bool translate = false, bool compensate = false,
            BasePointVector newPosition = default, bool requiresWrite = true)
        {
            // Checked per entity, so a long scan can stop promptly.
            cancellationToken.ThrowIfCancellationRequested();
            // Rejection checks run even for an entity already bound, so a stricter write
            // requirement on a later visit is still enforced.
            RejectEntity(entity, requiresWrite, transaction, rejections);
            // The first binding of an object wins; a later call does not replace its before and
            // after states.
            if (bindings.ContainsKey(entity.ObjectId)) return;
            try
            {
                // Old-style 2D and 3D polylines own their vertex objects, so each owned object is
                // checked too.
                if (entity is Polyline2d or Polyline3d)
                    foreach (ObjectId owned in BasePointOwnedState.Owned(database, entity.ObjectId, transaction))
                    {
                        DBObject ownedObject = transaction.GetObject(owned, OpenMode.ForRead);
                        if (ownedObject is Entity ownedEntity)
                            RejectEntity(ownedEntity, requiresWrite, transaction, rejections);
                        else
                            RejectObject(ownedObject, transaction, rejections);
                    }
                // The before capture comes from the untouched entity; the after capture works on a
                // clone, so the database entity is never changed here.
                string before = Capture(entity, transaction);
                string after = Capture(entity, transaction,
                    translate ? shift : null,
                    compensate ? Point(newPosition) : null);
                // Capturing the same entity a second time must give an identical string; otherwise
                // comparing against it in Apply would prove nothing.
                if (!string.Equals(before, Capture(entity, transaction), StringComparison.Ordinal))
                    rejections.Add($"对象 {entity.Handle} 的原生状态读取不稳定，无法生成可验证预览。");
                // The original position is stored only for compensated references, because Apply
                // checks it again just before writing the new one.
                bindings.Add(entity.ObjectId, new BasePointEntityBinding(
                    entity.ObjectId, entity.OwnerId, before, after, translate, compensate,
                    compensate ? Vector(((BlockReference)entity).Position) : default, newPosition));
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Any capture failure except cancellation becomes a rejection, so an unsupported
                // object blocks Apply instead of stopping the preview.
                rejections.Add($"对象 {entity.Handle} 无法证明状态保持：{error.Message}");
                Trace($"snapshot rejected object={entity.Handle}: {error}");
            }
        }
    }

    /// <summary>
    /// Revalidates and applies a fresh preview. Any checked graph or object changes before commit.
    /// </summary>
    public BlockBasePointResult Apply(Database database, BlockBasePointPreview preview, CancellationToken cancellationToken = default)
    {
        // Requiring no active transaction makes this service's transaction the outermost, so
        // aborting it really discards every change.
        ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Database wrappers are compared by their native pointer, so two managed objects for the
        // same drawing count as the same.
        if (!Same(database, preview.Database)) throw new ArgumentException("预览属于其他数据库。", nameof(preview));
        // The preview must allow applying and carry a plan; otherwise the recorded rejection
        // reasons are joined into the exception message.
        if (!preview.Summary.CanApply || preview.Plan is null)
            throw new InvalidOperationException("基点预检未通过：" + string.Join("；", preview.Summary.Rejections));
        cancellationToken.ThrowIfCancellationRequested();
        // A real change is refused when undo recording is off; a no-op plan may pass because
        // nothing will be written.
        if (!database.UndoRecording && !preview.Plan.IsNoOp)
            throw new InvalidOperationException("当前数据库未启用撤销记录；无法保证回滚，本次不修改。请启用撤销后重试。");

        // Every write below belongs to this one transaction; any exception before Commit disposes
        // it without committing, which rolls back the whole batch.
        using var transaction = database.TransactionManager.StartTransaction();
        // A different current space, a dead reference, or any change in the graph string since the
        // preview means the preview is stale.
        if (database.CurrentSpaceId != preview.CurrentSpace || !Live(database, preview.ReferenceId) ||
            !string.Equals(ReadGraph(database, transaction, cancellationToken).State, preview.GraphState, StringComparison.Ordinal))
            throw Stale();
        // Each bound object must still exist, be an entity, have the same owner and serialize
        // exactly as it did in the preview.
        foreach (BasePointEntityBinding binding in preview.Entities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool changed = !Live(database, binding.Id) ||
                transaction.GetObject(binding.Id, OpenMode.ForRead) is not Entity entity ||
                entity.OwnerId != binding.OwnerId ||
                !string.Equals(Capture(entity, transaction), binding.Before, StringComparison.Ordinal);
            if (changed) throw Stale();
        }
        // A no-op plan returns without committing; the stale checks above have already run.
        if (preview.Plan.IsNoOp)
            return new BlockBasePointResult(0, 0, preview.Summary.PreservedAttributes);

        // Rebuilds the same displacement that Analyze used to compute the expected after states.
        Vector3d shift = new(-preview.Plan.LocalBasePoint.X, -preview.Plan.LocalBasePoint.Y, -preview.Plan.LocalBasePoint.Z);
        var matrix = Matrix3d.Displacement(shift);
        // Members are translated before references are compensated; each group is read from the
        // preview's bindings.
        foreach (BasePointEntityBinding binding in preview.Entities.Where(item => item.Translate))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entity = (Entity)transaction.GetObject(binding.Id, OpenMode.ForWrite);
            // Block references are moved by setting Position and transforming XData, the same
            // steps Capture applied to its clone, so the result matches the recorded after state.
            if (entity is BlockReference reference)
            {
                reference.Position += shift;
                reference.XDataTransformBy(matrix);
            }
            else entity.TransformBy(matrix);
            Trace($"translate object={entity.Handle}");
        }
        // Compensation writes the planned position computed from each direct reference's
        // transform.
        foreach (BasePointEntityBinding binding in preview.Entities.Where(item => item.Compensate))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var reference = (BlockReference)transaction.GetObject(binding.Id, OpenMode.ForWrite);
            // Rechecked right before writing: a reference whose owner or position changed since
            // the preview is treated as stale.
            if (reference.OwnerId != binding.OwnerId || Vector(reference.Position) != binding.OriginalPosition) throw Stale();
            cancellationToken.ThrowIfCancellationRequested();
            reference.Position = Point(binding.NewPosition);
            Trace($"compensate reference={reference.Handle} position={binding.NewPosition}");
        }
        // Every bound object, including read-only ones, must now serialize exactly to its expected
        // after state.
        foreach (BasePointEntityBinding binding in preview.Entities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entity = (Entity)transaction.GetObject(binding.Id, OpenMode.ForRead);
            if (entity.OwnerId != binding.OwnerId || !string.Equals(Capture(entity, transaction), binding.After, StringComparison.Ordinal))
                throw new InvalidOperationException($"对象 {entity.Handle} 未通过几何或非授权属性复核，整批回滚。");
        }
        // The whole graph, including layer locks, must equal the projected after-state string from
        // Analyze.
        if (!string.Equals(ReadGraph(database, transaction, cancellationToken).State, preview.GraphAfterState, StringComparison.Ordinal))
            throw new InvalidOperationException("引用、定义成员或非授权数据库状态发生变化，整批回滚。");
        cancellationToken.ThrowIfCancellationRequested();
        // Commit is the only point where changes persist; every check above must pass first.
        transaction.Commit();
        Trace($"committed definition={preview.DefinitionId.Handle} members={preview.Summary.DefinitionEntities} references={preview.Summary.DirectReferences}");
        return new BlockBasePointResult(preview.Summary.DefinitionEntities, preview.Summary.DirectReferences, preview.Summary.PreservedAttributes);
    }

    /// <summary>
    /// Walks every block table record and its members in handle order and returns the lookups plus
    /// one deterministic state string; referencePositions, when given, replaces the real positions
    /// of those references in the string.
    /// </summary>
    private static Graph ReadGraph(Database database, Transaction transaction, CancellationToken token,
        IReadOnlyDictionary<ObjectId, Point3d>? referencePositions = null)
    {
        var definitions = new Dictionary<ObjectId, DefinitionInfo>();
        var references = new List<ReferenceInfo>();
        var state = new StringBuilder();
        // Handle order makes the state string independent of enumeration order, so two reads of an
        // unchanged database give identical strings.
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in table.Cast<ObjectId>().OrderBy(item => item.Handle.Value))
        {
            token.ThrowIfCancellationRequested();
            var definition = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            // Layouts are reported by their layout name when they have one; other records use the
            // record name.
            string layoutName = !definition.IsLayout || definition.LayoutId.IsNull
                ? definition.Name
                : ((Layout)transaction.GetObject(definition.LayoutId, OpenMode.ForRead)).LayoutName;
            definitions.Add(id, new DefinitionInfo(definition.IsLayout, layoutName));
            // Definition properties, the origin written with the round-trip "R" format, and
            // metadata all go into the string, so any change to them makes a preview stale.
            state.Append(id.Handle).Append('|').Append(definition.Name).Append('|')
                .Append(definition.IsDynamicBlock).Append('|').Append(definition.IsAnonymous).Append('|')
                .Append(definition.IsFromExternalReference).Append('|').Append(definition.IsDependent).Append('|')
                .Append(definition.Annotative).Append('|').Append(definition.Units).Append('|')
                .Append(definition.Explodable).Append('|').Append(definition.BlockScaling).Append('|')
                .Append(definition.Comments).Append('|')
                .Append(definition.Origin.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(definition.Origin.Y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(definition.Origin.Z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(Metadata(definition, transaction)).Append(':');
            // Each member's handle is recorded even when it is not a block reference, so added or
            // removed members change the string.
            foreach (ObjectId referenceId in definition)
            {
                state.Append(referenceId.Handle).Append(',');
                // Only block references become graph edges; other members appear only as handles.
                if (transaction.GetObject(referenceId, OpenMode.ForRead) is not BlockReference reference) continue;
                references.Add(new ReferenceInfo(referenceId, id, reference.BlockTableRecord));
                // A projected position, when present, stands in for the stored one; Analyze uses
                // this to build the expected after state.
                Point3d observedPosition = referencePositions is not null &&
                    referencePositions.TryGetValue(referenceId, out Point3d projectedPosition)
                        ? projectedPosition
                        : reference.Position;
                // Each edge records the inserted definition, position, scale, rotation, normal and
                // layer, so changes to any of them are caught.
                state.Append('[').Append(reference.BlockTableRecord.Handle).Append('|')
                    .Append(observedPosition.ToString()).Append('|').Append(reference.ScaleFactors.ToString()).Append('|')
                    .Append(reference.Rotation.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(reference.Normal.ToString()).Append('|')
                    .Append(reference.LayerId.Handle).Append(']');
                // Attribute handles are listed, so attributes added to or removed from a reference
                // make the preview stale.
                foreach (ObjectId attributeId in reference.AttributeCollection)
                    state.Append('@').Append(attributeId.Handle);
            }
            state.Append(';');
        }
        // Layer lock states are part of the string, so locking or unlocking any layer between
        // preview and apply counts as a change.
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in layers.Cast<ObjectId>().OrderBy(item => item.Handle.Value))
        {
            var layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            state.Append("layer:").Append(id.Handle).Append(':').Append(layer.IsLocked).Append(';');
        }
        // ByDefinition groups references by the definition they insert, and ByOwner by the record
        // that contains them.
        return new Graph(definitions, references, references.ToLookup(item => item.Definition),
            references.ToLookup(item => item.Owner), state.ToString());
    }

    /// <summary>
    /// Adds a reason when a definition is not a plain static named block or has a non-zero origin,
    /// then runs the generic object checks.
    /// </summary>
    private static void RejectDefinition(BlockTableRecord definition, BlockBasePointOptions options, Transaction transaction, List<string> reasons)
    {
        if (definition.IsLayout || definition.IsDynamicBlock || definition.IsAnonymous ||
            definition.IsFromExternalReference || definition.IsFromOverlayReference || definition.IsDependent)
            reasons.Add("定义 " + definition.Name + " 不是独立的普通静态命名块。");
        // Exact comparison with zero: any non-zero origin coordinate is rejected rather than
        // normalized.
        if (definition.Origin.X != 0 || definition.Origin.Y != 0 || definition.Origin.Z != 0)
            reasons.Add("定义 " + definition.Name + " 使用遗留非零 Origin，首版不自动规范化。");
        RejectObject(definition, transaction, reasons);
    }

    /// <summary>
    /// Rejects proxy, custom and minsert entities, dynamic block references and associative
    /// hatches, and entities that must be written but lie on a locked layer.
    /// </summary>
    private static void RejectEntity(Entity entity, bool requiresWrite, Transaction transaction, List<string> reasons)
    {
        // The entity must be a concrete type from the same assembly as Entity, and its runtime
        // class name must match the class registered for that managed type.
        if (entity is ProxyEntity || entity.GetType() == typeof(Entity) ||
            entity.GetType().Assembly != typeof(Entity).Assembly ||
            !string.Equals(entity.GetRXClass().Name, RXObject.GetClass(entity.GetType())?.Name, StringComparison.Ordinal) ||
            entity.GetType().Name == "MInsertBlock")
            reasons.Add($"对象 {entity.Handle} 为代理、自定义或不支持的插入类型。");
        if (entity is BlockReference dynamic && dynamic.IsDynamicBlock) reasons.Add($"引用 {entity.Handle} 为动态块。");
        if (entity is Hatch hatch && hatch.Associative) reasons.Add($"填充 {entity.Handle} 存在关联边界，首版不能证明关联保持。");
        // The lock check applies only to objects that Apply will write.
        if (requiresWrite && ((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked)
            reasons.Add($"必要写入对象 {entity.Handle} 位于锁定图层。");
        RejectObject(entity, transaction, reasons);
    }

    /// <summary>
    /// Rejects annotative objects, objects with fields or persistent reactors, and extension
    /// dictionary entries that are not plain Xrecords without object references.
    /// </summary>
    private static void RejectObject(DBObject value, Transaction transaction, List<string> reasons)
    {
        if (value.Annotative == AnnotativeStates.True) reasons.Add($"对象 {value.Handle} 为注释性对象。");
        if (value.HasFields) reasons.Add($"对象 {value.Handle} 包含字段，不能证明关联显示保持。");
        if (value.GetPersistentReactorIds().Cast<ObjectId>().Any(id => !(value is Xrecord && id == value.OwnerId) ||
            transaction.GetObject(id, OpenMode.ForRead) is not DBDictionary))
            reasons.Add($"对象 {value.Handle} 含持久反应器或约束关联。");
        // With no extension dictionary, only the checks above apply.
        if (value.ExtensionDictionary.IsNull) return;
        var dictionary = (DBDictionary)transaction.GetObject(value.ExtensionDictionary, OpenMode.ForRead);
        foreach (DBDictionaryEntry item in dictionary)
        {
            DBObject extension = transaction.GetObject(item.Value, OpenMode.ForRead);
            // A draw order table is allowed only in a block table record's extension dictionary.
            if (extension is DrawOrderTable && value is BlockTableRecord) continue;
            if (extension is not Xrecord record)
            {
                reasons.Add($"对象 {value.Handle} 含未支持扩展依赖 {item.Key}（裁剪/关联等）。");
                continue;
            }
            // The result buffer is disposed after checking; any ObjectId value in it counts as an
            // association.
            using var data = record.Data;
            if (data is not null && data.AsArray().Any(itemValue => itemValue.Value is ObjectId))
                reasons.Add($"对象 {value.Handle} 的扩展记录 {item.Key} 含对象引用，不能证明关联保持。");
        }
    }

    /// <summary>
    /// Serializes an entity's native state, optionally as if shifted or repositioned, and appends
    /// its position and metadata; the string is compared exactly in Apply.
    /// </summary>
    private static string Capture(Entity entity, Transaction transaction,
        Matrix3d? shift = null, Point3d? position = null)
    {
        // Old-style polylines are captured by a helper that also covers their owned vertices; the
        // position override is not used for them.
        if (entity is Polyline2d or Polyline3d)
            return BasePointOwnedState.Capture(entity, shift);
        using Entity snapshot = (Entity)entity.Clone();
        // The shift is applied to the clone the same way Apply changes the real entity: Position
        // and XData for references, TransformBy otherwise.
        if (shift.HasValue)
        {
            var matrix = shift.Value;
            if (snapshot is BlockReference shifted)
            {
                shifted.Position = shifted.Position.TransformBy(matrix);
                shifted.XDataTransformBy(matrix);
            }
            else snapshot.TransformBy(matrix);
        }
        // The compensated position overrides the clone's position; this is only valid for block
        // references.
        if (position.HasValue) ((BlockReference)snapshot).Position = position.Value;
        // The filer receives both the original's and the clone's owner, object and extension
        // dictionary ids.
        using var filer = new BasePointStateFiler([
            entity.OwnerId,
            snapshot.OwnerId,
            entity.ObjectId,
            snapshot.ObjectId,
            entity.ExtensionDictionary,
            snapshot.ExtensionDictionary]);
        // For block references the original entity is written, with its position normalized; the
        // real position, or the shifted or overridden one, is appended to the string afterwards.
        if (entity is BlockReference)
        {
            filer.NormalizeReferencePosition = true;
            // Registered application names from XData group code 1001 are looked up in the RegApp
            // table, and their ids are given to the filer.
            filer.ExtendedDataApplications = [];
            using (var data = entity.XData)
                if (data is not null)
                {
                    var applications = (RegAppTable)transaction.GetObject(entity.Database.RegAppTableId, OpenMode.ForRead);
                    foreach (TypedValue item in data.AsArray().Where(item => item.TypeCode == 1001))
                        _ = filer.ExtendedDataApplications.Add(applications[(string)item.Value]);
                }
            entity.DwgOut(filer);
        }
        // Checks that the native data holds the insertion point in only one or two point writes,
        // and that each recorded position matches either its WCS or its ECS form.
        if (entity is BlockReference source)
        {
            var ecsPosition = source.Position.TransformBy(Matrix3d.WorldToPlane(source.Normal));
            // The magnitude is at least 1, so small coordinates get the bare equal-point
            // tolerance.
            double magnitude = Math.Max(
                1,
                Math.Max(
                    Math.Abs(source.Position.X),
                    Math.Max(Math.Abs(source.Position.Y), Math.Abs(source.Position.Z))));
            // At a position of (1e6, 0, 0), the added term is 1.42e-14 × 1e6, about 1.42e-8, on
            // top of the global equal-point tolerance.
            double tolerance = Tolerance.Global.EqualPoint + CoordinateRoundoffFactor * magnitude;
            int variableCount = filer.Point3dWrites;
            // A point write count other than 1 or 2, or a position matching neither form, throws;
            // Snapshot turns the exception into a rejection.
            if (variableCount is not (1 or 2) ||
                filer.ReferencePositions.Any(value =>
                    value.DistanceTo(source.Position) > tolerance &&
                    value.DistanceTo(ecsPosition) > tolerance))
                throw new NotSupportedException("块引用的原生位置或缓存位置字段不能与插入坐标对应。");
        }
        else snapshot.DwgOut(filer);
        // A failed write is raised as an exception, so an unreadable object cannot produce a
        // matching state string.
        if (filer.FilerStatus != ErrorStatus.OK)
            throw new InvalidOperationException("原生状态写出失败：" + filer.FilerStatus);
        // Non-references get the origin, which keeps the string format the same for every entity
        // type.
        var location = snapshot is BlockReference reference ? reference.Position : Point3d.Origin;
        // Metadata reads XData from the clone, so the shifted XData shows up in the expected after
        // state.
        return filer.Data + "|position:" +
            location.X.ToString("R", CultureInfo.InvariantCulture) + "," +
            location.Y.ToString("R", CultureInfo.InvariantCulture) + "," +
            location.Z.ToString("R", CultureInfo.InvariantCulture) + "|" +
            Metadata(entity, transaction, snapshot);
    }

    /// <summary>
    /// Passes through to the shared metadata capture; xdataSource lets the XData come from a clone
    /// rather than the stored object.
    /// </summary>
    private static string Metadata(DBObject value, Transaction transaction, DBObject? xdataSource = null)
    {
        return BlockMetadataState.Capture(value, transaction, xdataSource);
    }

    /// <summary>
    /// Captures a reference's block transform as the image of the origin and the images of the
    /// three axis vectors.
    /// </summary>
    private static BasePointTransform ReadTransform(BlockReference reference)
    {
        Matrix3d matrix = reference.BlockTransform;
        return new BasePointTransform(
            Vector(Point3d.Origin.TransformBy(matrix)),
            Vector(Vector3d.XAxis.TransformBy(matrix)),
            Vector(Vector3d.YAxis.TransformBy(matrix)),
            Vector(Vector3d.ZAxis.TransformBy(matrix)));
    }

    private static BasePointVector Vector(Point3d point) => new(point.X, point.Y, point.Z);
    private static BasePointVector Vector(Vector3d vector) => new(vector.X, vector.Y, vector.Z);
    private static Point3d Point(BasePointVector point) => new(point.X, point.Y, point.Z);
    /// <summary>
    /// Two wrappers are the same database when they share the same native object.
    /// </summary>
    private static bool Same(Database a, Database b) => a.UnmanagedObject == b.UnmanagedObject;
    /// <summary>
    /// An id is usable only if it is non-null, valid, not erased and belongs to the given database.
    /// </summary>
    private static bool Live(Database database, ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && Same(database, id.Database);

    /// <summary>
    /// Throws on a null database or when any transaction is already active.
    /// </summary>
    private static void ValidateDatabase(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("请结束外层事务后调用基点服务。");
    }

    /// <summary>
    /// A new exception each time, raised whenever the drawing has changed since the preview.
    /// </summary>
    private static InvalidOperationException Stale() =>
        new("图纸对象、引用关系或锁层状态已变化，请重新预览；本次未提交修改。");

    /// <summary>
    /// Conditional("DEBUG") removes the calls, including their interpolated arguments, from builds
    /// without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string text) => Debug.WriteLine("[Alrato.CAD.Kit][BlockBasePoint] " + text);

    // These immutable exact-state records have positional construction, equality,
    // and deconstruction.
    private sealed record DefinitionInfo(bool IsLayout, string SpaceName);
    /// <summary>
    /// Id is the block reference, Owner is the record that contains it, and Definition is the block
    /// it inserts.
    /// </summary>
    private sealed record ReferenceInfo(ObjectId Id, ObjectId Owner, ObjectId Definition);
    /// <summary>
    /// State is the deterministic string that Apply compares with the preview.
    /// </summary>
    private sealed record Graph(
        Dictionary<ObjectId, DefinitionInfo> Definitions,
        List<ReferenceInfo> References,
        ILookup<ObjectId, ReferenceInfo> ByDefinition,
        ILookup<ObjectId, ReferenceInfo> ByOwner,
        string State);
}
