/*
 * Plans and applies changes to top-level hatches in the current space in two phases. A Prepare
 * method validates input inside a transaction that is never committed, records serialized
 * snapshots of every object involved, and returns a preview. The matching Apply method checks the
 * database, current space and snapshots again, marks the preview used, and writes in its own
 * transaction. It then re-verifies the result against the plan and commits only when every check
 * passes. Dig, fill and separate share MutateBoundaries; creation, pattern edits, boundary
 * extraction and PAT export each have their own prepare, apply and verify helpers.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using System.Diagnostics;
using AcadRuntime = Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>
/// Holds no instance state: everything an Apply call needs travels in the preview object built by
/// the matching Prepare call, and every public method first calls Validate, so none of them can run
/// inside an outer transaction.
/// </summary>
public sealed class HatchToolsService {
    /// <summary>
    /// Default positionTolerance for the public methods; PAT export and boundary extraction pass it
    /// only to Validate.
    /// </summary>
    public const double DefaultPositionTolerance = 1e-8;

    /// <summary>
    /// Rebuilds each changed hatch of the preview into one or more hatches, one per planned part,
    /// and checks each rebuilt part before returning. ApplyBoundary calls it twice: first with the
    /// association stage's database and its Translate id mapping, then on the real database with
    /// the identity mapping. Both passes append to NewHatches and GeneratedBoundaries in the same
    /// order, because ApplyBoundary pairs the two passes' ids by list index.
    /// </summary>
    static BoundaryRun MutateBoundaries(Database database, Transaction transaction, HatchBoundaryPreview preview,
        Func<ObjectId, ObjectId> resolve, CancellationToken token) {
        var result = new BoundaryRun();
        // Opened for write because associative parts may need new boundary polylines appended to
        // the current space.
        var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        // Unchanged items add nothing to the result, so Modified, NewHatches and Parts only cover
        // hatches whose loops are rebuilt.
        foreach(var item in preview.Items.Where(i => i.Changed)) {
            token.ThrowIfCancellationRequested();
            // The prepare-time snapshot, not the live hatch, supplies associativity, normal and
            // elevation, because the live hatch is made non-associative a few lines below.
            var originalState = item.Original.State;
            var target = resolve(originalState.Id);
            var hatch = (Hatch)transaction.GetObject(target, OpenMode.ForWrite);
            // Captured while the hatch still has its original Associative flag; each rebuilt part
            // gets that flag back before its header is compared.
            var header = BoundaryHeader(hatch);
            using var oldData = hatch.XData;
            // A missing XData buffer becomes an empty array so a hatch without XData compares
            // equal to a part without XData.
            var oldValues = oldData?.AsArray()??[];
            // Associations are dropped and associativity switched off before cloning or removing
            // loops. The clones below therefore start from a detached hatch, and removing loops
            // does not act on the user's boundary objects.
            if (hatch.Associative) hatch.RemoveAssociatedObjectIds();
            hatch.Associative = false;
            // Part 0 reuses the original hatch; only parts beyond the first need new hatch
            // objects.
            var parts = new List<ObjectId> { target };
            // One deep clone per extra part. For example, an item split into three parts produces
            // two clones, and both are recorded as new hatches.
            for(var p = 1; p < item.Parts.Count; ++p) {
                token.ThrowIfCancellationRequested();
                using var map = new IdMapping();
                // Each clone gets its own IdMapping, and map[target] gives the clone's id in the
                // current space.
                database.DeepCloneObjects(new ObjectIdCollection([target]), database.CurrentSpaceId, map, false);
                var clone = map[target].Value;
                parts.Add(clone);
                result.NewHatches.Add(clone);
            }
            // Maps the original hatch id to its clones only; ApplyBoundary passes this map to the
            // draw-order step.
            result.Parts.Add(target, parts.Skip(1).ToArray());
            for(var p = 0; p < parts.Count; ++p) {
                token.ThrowIfCancellationRequested();
                var part = (Hatch)transaction.GetObject(parts[p], OpenMode.ForWrite);
                while(part.NumberOfLoops != 0) part.RemoveLoopAt(part.NumberOfLoops - 1);
                // Associativity is restored before any loop is appended, because the branch below
                // appends object-id loops only when the part is associative.
                part.Associative = originalState.Associative;
                // Indices[p] lists positions in AllRings for part p, and the same positions index
                // item.Sources.
                var loopIndices = item.Indices[p];
                var targetRings = loopIndices.Select(i => item.AllRings[i]).ToArray();
                // Topology is recomputed on this part's rings alone, so Parent and Depth refer to
                // positions in targetRings rather than in AllRings.
                var targetTopology = HatchBoundaryAccess.Topology(targetRings, preview.Tolerance);
                var generated = new List<ObjectId>();
                // Loops go in by nesting depth, then by position. For example, depths [1, 0, 1]
                // give the order 1, 0, 2, so an outer ring is appended before the rings nested in
                // it.
                foreach(var i in Enumerable.Range(0, targetRings.Length).OrderBy(targetTopology.Depth).ThenBy(i => i)) {
                    token.ThrowIfCancellationRequested();
                    var ring = targetRings[i];
                    // source is the ring's position in AllRings, which selects its original
                    // boundary objects; resolve maps them into the database this pass writes to.
                    var source = loopIndices[i]; var ids = item.Sources[source].Select(resolve).ToArray();
                    if(part.Associative) {
                        // A ring with no boundary object, such as a dig hole given as raw
                        // vertices, gets a new polyline in the hatch's plane. The polyline takes
                        // the original hatch's properties, visibility and layer, so the
                        // associative loop has an object to point at.
                        if(ids.Length == 0) {
                            using var boundary = HatchBoundaryAccess.Polyline(ring, Normal(originalState), originalState.Elevation);
                            boundary.SetDatabaseDefaults(database);
                            boundary.SetPropertiesFrom(hatch);
                            boundary.Visible = hatch.Visible;
                            boundary.LayerId = hatch.LayerId;
                            var generatedId = space.AppendEntity(boundary);
                            transaction.AddNewlyCreatedDBObject(boundary, true);
                            ids = [generatedId];
                            // Generated ids are recorded in append order; ApplyBoundary pairs them
                            // between the two passes by this order.
                            result.GeneratedBoundaries.Add(generatedId);
                        }
                        generated.AddRange(ids);
                        // A ring with no parent inside this part is flagged Outermost; nested
                        // rings get Default. Both kinds are External.
                        part.AppendLoop(HatchLoopTypes.External |
                            (targetTopology.Parent(i) == -1 ? HatchLoopTypes.Outermost : HatchLoopTypes.Default),
                            new ObjectIdCollection(ids));
                    } else AppendGeometry(part, ring, targetTopology.Parent(i) == -1);
                }
                part.EvaluateHatch(true);
                token.ThrowIfCancellationRequested();
                // The pattern, plane, style, annotative and appearance fingerprint must survive
                // the rebuild unchanged.
                if(BoundaryHeader(part) != header) throw new InvalidOperationException("拓扑操作改变了未授权图案、平面或显示属性。");
                using var partData = part.XData;
                if(!(partData?.AsArray()??[]).SequenceEqual(oldValues)) throw new InvalidOperationException("拓扑操作改变了原附加数据。");
                // Each planned ring consumes one distinct matching loop within tolerance. For
                // example, two planned rings against three actual loops leave one unmatched loop,
                // which fails the extra-boundary check.
                var actual = Enumerable.Range(0, part.NumberOfLoops)
                    .Select(i => HatchBoundaryAccess.Read(part.GetLoopAt(i), preview.Tolerance)).ToList();
                foreach(var ring in targetRings) {
                    var match = actual.FindIndex(r => HatchBoundaryAccess.Equivalent(ring, r, preview.Tolerance));
                    if(match < 0) throw new InvalidOperationException("实际填充边界与拓扑计划不符。");
                    actual.RemoveAt(match);
                }
                if(actual.Count != 0) throw new InvalidOperationException("实际填充包含额外边界。");
                // Associativity is checked both ways: the part's associated ids must equal the set
                // of boundary ids appended, and each of those boundaries must list the part among
                // its persistent reactors.
                if(originalState.Associative) {
                    var expected=new HashSet<ObjectId>(generated);
                    if(!expected.SetEquals(part.GetAssociatedObjectIds().Cast<ObjectId>()))
                        throw new InvalidOperationException("结果填充关联对象不符。");
                    foreach(var arc in expected) {
                        var entity=(Entity)transaction.GetObject(arc, OpenMode.ForRead);
                        if(!entity.GetPersistentReactorIds().Cast<ObjectId>().Contains(part.ObjectId))
                            throw new InvalidOperationException("结果边界未建立双向关联。");
                    }
                }
            }
            // Records the original hatch id only; clones are reported through NewHatches.
            result.Modified.Add(target);
        }
        return result;
    }

    /// <summary>
    /// Builds a text fingerprint of everything a topology change must leave alone: pattern name and
    /// definition lines, scale, angle, origin, normal, elevation, style, annotative, associative
    /// and appearance. Numbers use round-trip "R" format with the invariant culture, so equal
    /// doubles always yield equal text whatever the current locale.
    /// </summary>
    static string BoundaryHeader(Hatch hatch) => string.Join("|",
        hatch.PatternName, CreationPatternState(hatch), hatch.PatternScale.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.PatternAngle.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.Origin.X.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.Origin.Y.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.Normal.X.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.Normal.Y.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.Normal.Z.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.Elevation.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
        hatch.HatchStyle,
        hatch.Annotative,
        hatch.Associative,
        Appearance(hatch));

    /// <summary>
    /// Plans cutting holes given as raw rings. Each hole is rebuilt through the HatchRing
    /// constructor and given an empty source list, so an associative hatch gets generated polylines
    /// for the holes when the plan is applied. An empty hole list is rejected.
    /// </summary>
    public HatchBoundaryPreview PrepareDig(Database database, ObjectId hatchId,
        IEnumerable<HatchRing> holes, double positionTolerance = DefaultPositionTolerance,
        CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        if(holes == null) throw new ArgumentNullException(nameof(holes));
        // The transaction is only read through and is disposed without Commit, which aborts it;
        // the same holds for the other Prepare methods and for Inspect.
        using var transaction = database.TransactionManager.StartTransaction();
        var state=Read(database,transaction,hatchId,positionTolerance, cancellationToken);
        var rings=holes.Select(r=>new HatchRing(r.Vertices)).ToArray();
        if(rings.Length==0) throw new ArgumentException("至少指定一个开洞闭合环。", nameof(holes));
        return DigPreview(database,transaction,state,rings,
            rings.Select(_ => Array.Empty<ObjectId>()).ToArray(),positionTolerance,cancellationToken);
    }

    /// <summary>
    /// Plans cutting holes bounded by existing curves. Each distinct id must be live, belong to
    /// this database, be a supported primitive, and be owned by the current space. The curves are
    /// then turned into rings in the hatch's own plane, with a parallel array of source ids per
    /// ring.
    /// </summary>
    public HatchBoundaryPreview PrepareDig(Database database, ObjectId hatchId,
        IEnumerable<ObjectId> boundaryIds, double positionTolerance = DefaultPositionTolerance,
        CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        if(boundaryIds == null) throw new ArgumentNullException(nameof(boundaryIds));
        using var transaction = database.TransactionManager.StartTransaction();
        var state = Read(database, transaction, hatchId, positionTolerance, cancellationToken);
        var curves = new List<Curve>();
        foreach(var id in boundaryIds.Distinct()) {
            cancellationToken.ThrowIfCancellationRequested();
            if(id.IsNull || !id.IsValid || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject)
                throw new ArgumentException("开洞边界无效或不属于指定数据库。");
            var entity=transaction.GetObject(id,OpenMode.ForRead);
            if(!HatchCreationInput.Primitive(entity)||entity.OwnerId!=database.CurrentSpaceId)
                throw new NotSupportedException("开洞仅支持当前空间普通 Polyline、Circle、Line/Arc 闭合环。");
            // Only associative hatches need the hole boundary's layer unlocked, because
            // associating the boundary adds a reactor to it.
            if(state.Associative&&((LayerTableRecord)transaction.GetObject(((Entity)entity).LayerId,OpenMode.ForRead)).IsLocked)
                throw new NotSupportedException("关联开洞不能修改锁层边界的反应器。");
            curves.Add((Curve)entity);
        }
        if(curves.Count==0) throw new ArgumentException("至少选择一个闭合边界。");
        var rings = new List<HatchRing>();
        var loopSources = new List<ObjectId[]>();
        // Fills rings and loopSources in step, so loopSources[k] holds the objects that form
        // rings[k].
        HatchCreationInput.Read(curves,new HatchPlaneDefinition(state.Normal,state.Elevation),positionTolerance,rings,loopSources);
        return DigPreview(database,transaction,state,rings,loopSources.ToArray(),positionTolerance,cancellationToken);
    }

    /// <summary>
    /// Plans filling a hole that contains a given world point. The point is projected onto the
    /// hatch plane, the deepest ring that strictly contains it is picked, and the topology reports
    /// which loops remain once that hole is filled.
    /// </summary>
    public HatchBoundaryPreview PrepareFill(Database database, ObjectId hatchId,
        HatchWorldPoint point, double positionTolerance = DefaultPositionTolerance,
        CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        if(!Finite(point.X)||!Finite(point.Y)||!Finite(point.Z))
            throw new ArgumentException("补洞点必须是有限世界坐标。", nameof(point));
        using var transaction = database.TransactionManager.StartTransaction();
        var state = Read(database, transaction, hatchId, positionTolerance, cancellationToken);
        // A patch whose origin is the picked point lets CheckOrigin project it into plane
        // coordinates; a point off the hatch plane throws there.
        var origin = CheckOrigin(state,new HatchEditPatch(null,false,null,null,point,null), positionTolerance);
        // Starts at -1, meaning no ring contains the point yet.
        var retained = -1;
        for(var i = 0; i < state.Rings.Count; ++i) {
            var location = HatchRingGeometry.Locate(state.Rings[i], new(origin.X, origin.Y), positionTolerance);
            if(location == HatchPointLocation.Boundary)
                throw new NotSupportedException("补洞点位于边界上，请选择空白洞内一点。");
            // A strictly greater depth replaces the current choice. A point inside an outer ring
            // (depth 0) and inside one of its holes (depth 1) therefore selects the hole, and
            // among rings of equal depth the lowest index wins.
            if(location == HatchPointLocation.Inside&&(retained==-1||state.Topology.Depth(i)>state.Topology.Depth(retained)))
                retained=i;
        }
        if(retained==-1) throw new NotSupportedException("补洞点不在已有填充的空白洞内。");
        // The fill plan has exactly one part: the loops RetainedAfterFill keeps for the chosen
        // ring under the hatch's island style.
        var item = BoundaryItem(database,transaction,state,state.Rings,LoopSources(transaction,state),
            [state.Topology.RetainedAfterFill(retained,state.Style)],positionTolerance);
        return BoundaryPreview(database,transaction,HatchBoundaryAction.Fill,[item],positionTolerance,cancellationToken);
    }

    /// <summary>
    /// Plans splitting each distinct hatch into separate hatches, with one item per hatch and parts
    /// from SeparationLoops. The empty check runs after the loop, so an empty sequence is rejected
    /// only once every hatch has been read.
    /// </summary>
    public HatchBoundaryPreview PrepareSeparate(Database database, IEnumerable<ObjectId> hatchIds,
        double positionTolerance = DefaultPositionTolerance, CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        if(hatchIds == null) throw new ArgumentNullException(nameof(hatchIds));
        using var transaction = database.TransactionManager.StartTransaction();
        var items=new List<HatchBoundaryItem>();
        foreach(var id in hatchIds.Distinct()) {
            var state=Read(database,transaction,id,positionTolerance,cancellationToken);
            items.Add(BoundaryItem(database,transaction,state,state.Rings,LoopSources(transaction,state),
                state.Topology.SeparationLoops(state.Style),positionTolerance));
        }
        if(items.Count==0) throw new ArgumentException("至少选择一个填充。");
        return BoundaryPreview(database,transaction,HatchBoundaryAction.Separate,items,
            positionTolerance,cancellationToken);
    }

    /// <summary>
    /// Existing rings come first and hole rings after them, so indices below state.Rings.Count are
    /// the hatch's own loops; RetainedAfterDig is given that count to tell them apart. Source
    /// arrays are concatenated in the same order to stay aligned with the rings.
    /// </summary>
    static HatchBoundaryPreview DigPreview(Database database,Transaction transaction,HatchState state,
        IReadOnlyList<HatchRing> holes,ObjectId[][] holeSources,double tolerance,CancellationToken token) {
        var rings=state.Rings.Concat(holes).ToArray();
        var topology=HatchBoundaryAccess.Topology(rings,tolerance);
        var parts=topology.RetainedAfterDig(state.Rings.Count,state.Style);
        var item=BoundaryItem(database,transaction,state,rings,
            LoopSources(transaction,state).Concat(holeSources).ToArray(),[parts],tolerance);
        // A hole lying wholly outside the filled area leaves the area unchanged and is rejected
        // here rather than producing a no-op edit.
        if(item.AfterArea>= item.Original.Area) throw new NotSupportedException("开洞没有减少当前填充面积。");
        return BoundaryPreview(database,transaction,HatchBoundaryAction.Dig,[item],tolerance,token);
    }

    /// <summary>
    /// The planned area is the sum, over the parts, of each part's area, each computed on that
    /// part's own topology with the original island style. The header is taken from the hatch as it
    /// is now, so MutateBoundaries and ApplyBoundary can compare against it.
    /// </summary>
    static HatchBoundaryItem BoundaryItem(Database database,Transaction transaction,HatchState state,
        IReadOnlyList<HatchRing> rings,ObjectId[][] sources,IReadOnlyList<IReadOnlyList<int>> parts,double tolerance) {
        var area=parts.Sum(part => HatchBoundaryAccess.Topology(
            part.Select(i=>rings[i]).ToArray(),tolerance).Area(state.Style));
        var hatch=(Hatch)transaction.GetObject(state.Id,OpenMode.ForRead);
        return new(new(database,database.CurrentSpaceId,state),rings,sources,parts,area,BoundaryHeader(hatch));
    }

    /// <summary>
    /// Returns one array of boundary ids per loop, in loop order, matching state.Rings since Read
    /// reads loops by index. A non-associative hatch gets an empty array for every loop.
    /// </summary>
    static ObjectId[][] LoopSources(Transaction transaction, HatchState state) {
        var hatch=(Hatch)transaction.GetObject(state.Id,OpenMode.ForRead);
        return Enumerable.Range(0,state.Rings.Count).Select(i=>state.Associative
            ?hatch.GetAssociatedObjectIdsAt(i).Cast<ObjectId>().ToArray():[]).ToArray();
    }

    /// <summary>
    /// Records, for every hatch and every source object, the graph of related objects together with
    /// their serialized state, and captures the draw order of the hatches, so that apply can detect
    /// any change made in between.
    /// </summary>
    static HatchBoundaryPreview BoundaryPreview(Database database,Transaction transaction,HatchBoundaryAction action,
        List<HatchBoundaryItem> items,double tolerance,CancellationToken token) {
        var before = new Dictionary<ObjectId, string>();
        var graph = HatchAssociationStage.CaptureGraph(database,transaction,items.Select(i=>i.Original.State.Id)
            .Concat(items.SelectMany(i=>i.Sources.SelectMany(ids=>ids))),before,token);
        var order = new HatchBoundaryOrder(database,transaction,
            items.Select(i=>i.Original.State.Id),token);
        Trace($"prepare {action} count={items.Count} changed={items.Count(i=>i.Changed)} before={items.Sum(i=>i.Original.Area):R} after={items.Sum(i=>i.AfterArea):R}");
        return new(database,action,items,before,graph,tolerance,order);
    }

    /// <summary>
    /// Applies a dig, fill or separate preview. The preview is consumed before the transaction
    /// starts, so it cannot be applied again even if this attempt fails.
    /// </summary>
    public HatchBoundaryResult ApplyBoundary(Database database, HatchBoundaryPreview preview,
        CancellationToken cancellationToken = default) {
        if(preview == null) throw new ArgumentNullException(nameof(preview));
        Validate(database, preview.Tolerance);
        VerifyContext(database, preview.Source, preview.Space);
        if(preview.Used) throw new InvalidOperationException("拓扑计划已经使用，请重新分析。");
        // Undo recording is required only when something will actually change; an all-unchanged
        // preview may still be applied.
        if(preview.ChangedCount != 0 && !database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，拒绝拓扑修改。");
        cancellationToken.ThrowIfCancellationRequested();
        preview.Used=true;
        using var transaction = database.TransactionManager.StartTransaction();
        try {
            VerifyBindings(transaction, preview.Bindings, cancellationToken);
            preview.Order.VerifyBefore(transaction,cancellationToken);
            // When nothing changed, an empty result is returned and the transaction is disposed
            // without Commit.
            if(preview.ChangedCount==0) return new(Array.Empty<ObjectId>(),Array.Empty<ObjectId>(),
                Array.Empty<ObjectId>());
            // Current-space contents before writing; at the end the space must hold exactly these
            // ids plus the new hatches and generated boundaries.
            var before=((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId,OpenMode.ForRead))
                .Cast<ObjectId>().ToArray();
            // Bare geometry and property state of every supported primitive in the captured graph.
            // After both passes these objects must be unchanged, apart from the reactor and
            // association data that the graph check covers.
            var graph=preview.Graph.Where(id=>HatchCreationInput.Primitive(transaction.GetObject(id,OpenMode.ForRead)))
                .ToDictionary(id=>id,id=>HatchCreationInput.BareState(
                    (Entity)transaction.GetObject(id,OpenMode.ForRead)));
            using var association = new HatchAssociationStage(database,transaction,
                preview.Items.Select(i=>i.Original.State.LayerId),preview.Graph,cancellationToken);
            // First pass, run against the stage's database and transaction with ids passed through
            // association.Translate; its new ids are used below to bind the graph expected for the
            // real objects.
            var part = MutateBoundaries(association.Database,association.Transaction,
                preview,association.Translate,cancellationToken);
            // Snapshots and draw order are checked again after the first pass, before the real
            // objects are touched.
            VerifyBindings(transaction,preview.Bindings,cancellationToken);
            preview.Order.VerifyBefore(transaction,cancellationToken);
            preview.Order.Arm();
            // Second pass on the real database with ids used as given.
            var result=MutateBoundaries(database,transaction,preview,id=>id,cancellationToken);
            var newMap = new Dictionary<ObjectId, string>();
            // Pairs the i-th new hatch of the stage pass with the i-th of the real pass, which
            // holds only because both passes create objects in the same order; newMap collects
            // labels for the new ids.
            for(var i = 0; i < result.NewHatches.Count; ++i)
                association.BindNewGraph(part.NewHatches[i],result.NewHatches[i],transaction,
                    "new-hatch-" + i,newMap);
            for(var i = 0; i < result.GeneratedBoundaries.Count; ++i)
                association.BindNewGraph(part.GeneratedBoundaries[i],result.GeneratedBoundaries[i],transaction,
                    "new-boundary-" + i,newMap);
            // Expected canonical state for every pre-existing graph object, plus the newly bound
            // objects.
            var expectedGraph=association.ExpectedGraph(preview.Graph)
                .Concat(association.ExpectedNewGraph());
            preview.Order.Apply(transaction,result.Parts,result.GeneratedBoundaries,cancellationToken);
            // Each object's canonical state, with new ids rendered through newMap, must equal what
            // the stage predicted.
            foreach(var pair in expectedGraph) {
                cancellationToken.ThrowIfCancellationRequested();
                if(StoredStateFiler.Canonical(transaction.GetObject(pair.Key,OpenMode.ForRead),newMap,true)
                    != pair.Value) throw new InvalidOperationException(
                    "拓扑操作的对象/关联/附加数据与原生计划不符："+pair.Key.Handle.ToString());
            }
            foreach(var pair in graph) if(HatchCreationInput.BareState(
                (Entity)transaction.GetObject(pair.Key,OpenMode.ForRead))!=pair.Value)
                throw new InvalidOperationException("拓扑操作改变了用户既有边界几何或属性。");
            foreach(var item in preview.Items) if(BoundaryHeader((Hatch)transaction.GetObject(
                item.Original.State.Id,OpenMode.ForRead))!=item.Header)
                throw new InvalidOperationException("最终结果改变了原填充未授权参数。");
            // Bindings inside the graph were already checked above against their expected new
            // state, so only the remaining bindings must still match their prepare-time snapshots.
            VerifyBindings(transaction,preview.Bindings.Where(p=>!preview.Graph.Contains(p.Key))
                .ToDictionary(p=>p.Key,p=>p.Value),cancellationToken);
            // Any entity added to or removed from the current space beyond the planned new hatches
            // and boundaries fails the whole operation.
            if(!new HashSet<ObjectId>(before.Concat(result.NewHatches).Concat(result.GeneratedBoundaries))
                .SetEquals(((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId,OpenMode.ForRead))
                .Cast<ObjectId>())) throw new InvalidOperationException("拓扑操作出现非计划实体增删。");
            preview.Order.VerifyAfter(transaction);
            cancellationToken.ThrowIfCancellationRequested();
            transaction.Commit();
            Trace($"{preview.Action} committed changed={result.Modified.Count} new={result.NewHatches.Count} boundaries={result.GeneratedBoundaries.Count}");
            return new(result.Modified.AsReadOnly(),result.NewHatches.AsReadOnly(),result.GeneratedBoundaries.AsReadOnly());
        } catch(Exception ex) {
            try {
                try {
                    preview.Order.Restore(transaction);
                } catch(Exception orderFailure) {
                    // A failure of the in-transaction restore is only traced, because the restore
                    // after the abort runs anyway.
                    Trace("topology pre-abort order repair: "+orderFailure);
                }
                transaction.Abort();
                using var restore=database.TransactionManager.StartTransaction();
                preview.Order.Restore(restore);
                restore.Commit();
            } catch(Exception restoreFailure) {
                throw new AggregateException("拓扑失败后的绘制次序恢复失败。",ex,restoreFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// Plans a new hatch from existing boundary curves. The checks match the id-based PrepareDig,
    /// except that a locked boundary layer matters only when the new hatch will be associative. The
    /// hatch plane comes from the curves together with options.Plane.
    /// </summary>
    public HatchCreatePreview PrepareCreate(Database database, IEnumerable<ObjectId> boundaryIds,
        HatchCreateOptions options, double positionTolerance = DefaultPositionTolerance,
        CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        ValidateCreationOptions(options);
        if(boundaryIds == null) throw new ArgumentNullException(nameof(boundaryIds));
        using var transaction = database.TransactionManager.StartTransaction();
        var curves = new List<Curve>();
        foreach(var id in boundaryIds.Distinct()) {
            cancellationToken.ThrowIfCancellationRequested();
            if(id.IsNull || !id.IsValid || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject)
                throw new ArgumentException("创建边界无效或不属于指定数据库。");
            var entity = transaction.GetObject(id, OpenMode.ForRead);
            if(!HatchCreationInput.Primitive(entity) || entity.OwnerId != database.CurrentSpaceId)
                throw new NotSupportedException("仅支持当前空间普通 Polyline、Circle、Line、Arc 边界。");
            if(options.Associative && ((LayerTableRecord)transaction.GetObject(((Entity)entity).LayerId, OpenMode.ForRead)).IsLocked)
                throw new NotSupportedException("关联创建不能修改锁层上的边界反应器。");
            curves.Add((Curve)entity);
        }
        if(curves.Count == 0) throw new ArgumentException("至少选择一个闭合边界。");
        var plane = HatchCreationInput.Plane(curves, options.Plane);
        var rings = new List<HatchRing>();
        var sources = new List<ObjectId[]>();
        HatchCreationInput.Read(curves, plane, positionTolerance, rings, sources);
        return PrepareCreation(database, transaction, options, plane, rings, sources, positionTolerance, cancellationToken);
    }

    /// <summary>
    /// Plans a new hatch from raw rings. The plane is resolved with an empty curve list, and every
    /// ring gets an empty source array, so it becomes a geometry loop or a generated polyline.
    /// </summary>
    public HatchCreatePreview PrepareCreate(Database database, IEnumerable<HatchRing> rings,
        HatchPlaneDefinition plane, HatchCreateOptions options,
        double positionTolerance = DefaultPositionTolerance, CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        ValidateCreationOptions(options);
        if(rings == null) throw new ArgumentNullException(nameof(rings));
        var normal = HatchCreationInput.Plane(Array.Empty<Curve>(), plane);
        using var transaction = database.TransactionManager.StartTransaction();
        var copied = rings.Select(r => new HatchRing(r.Vertices)).ToList();
        if(copied.Count == 0) throw new ArgumentException("至少提供一个闭合边界。");
        return PrepareCreation(database, transaction, options, normal, copied,
            copied.Select(_ => Array.Empty<ObjectId>()).ToList(), positionTolerance, cancellationToken);
    }

    /// <summary>
    /// Plans a new hatch from curves that are not in the database. The curves are read before the
    /// transaction opens, and ReadTransient returns the plane, rings and sources together.
    /// </summary>
    public HatchCreatePreview PrepareCreateFromTransient(Database database,
        IEnumerable<Curve> transientCurves, HatchPlaneDefinition plane, HatchCreateOptions options,
        double positionTolerance = DefaultPositionTolerance, CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        ValidateCreationOptions(options);
        if(transientCurves == null) throw new ArgumentNullException(nameof(transientCurves));
        var (normal, rings, sources) = HatchCreationInput.ReadTransient(
            transientCurves.ToArray(), plane, positionTolerance);
        using var transaction = database.TransactionManager.StartTransaction();
        return PrepareCreation(database, transaction, options, normal, rings, sources, positionTolerance, cancellationToken);
    }

    /// <summary>
    /// Builds an in-memory hatch from the creation plan and returns it for display. Its canonical
    /// state must equal the one recorded at prepare time, so a changed pattern file or changed
    /// drawing defaults force a new preview. The returned wrapper owns the hatch; on any failure
    /// here the hatch is disposed before rethrowing.
    /// </summary>
    public HatchGraphicPreview CreateGraphicPreview(Database database, HatchCreatePreview preview,
        CancellationToken cancellationToken = default) {
        if(preview == null) throw new ArgumentNullException(nameof(preview));
        Validate(database, preview.Tolerance);
        VerifyContext(database, preview.Source, preview.Space);
        if(preview.Used) throw new InvalidOperationException("创建计划已经使用，请重新分析。");
        cancellationToken.ThrowIfCancellationRequested();
        VerifyPatternFile(preview);
        // A short transaction used only to confirm that the snapshots still match.
        using(var transaction = database.TransactionManager.StartTransaction())
            VerifyBindings(transaction, preview.Bindings, cancellationToken);
        var hatch = BuildGraphic(database, preview);
        try {
            if(GraphicState(hatch) != preview.GraphicState)
                throw new InvalidOperationException("图案资源或绘图默认值已变化，请重新预览。");
            cancellationToken.ThrowIfCancellationRequested();
            return new(hatch);
        } catch { hatch.Dispose(); throw; }
    }

    /// <summary>
    /// Creates the planned hatch. It repeats the graphic preview, builds the hatch first through
    /// the association stage and then in the real database, and checks the result against the plan.
    /// Every check failure throws before Commit, so the transaction is disposed uncommitted and
    /// nothing is kept.
    /// </summary>
    public HatchCreateResult ApplyCreate(Database database, HatchCreatePreview preview,
        CancellationToken cancellationToken = default) {
        if(preview == null) throw new ArgumentNullException(nameof(preview));
        Validate(database, preview.Tolerance);
        VerifyContext(database, preview.Source, preview.Space);
        if(preview.Used) throw new InvalidOperationException("创建计划已经使用，请重新分析。");
        if(!database.UndoRecording) throw new InvalidOperationException("数据库未启用撤销记录，拒绝创建填充。");
        cancellationToken.ThrowIfCancellationRequested();
        // The graphic preview runs before the preview is marked used, so a stale pattern or stale
        // defaults fail without consuming the plan; its appearance becomes the reference for the
        // real hatch below.
        using var graphic = CreateGraphicPreview(database, preview, cancellationToken);
        preview.Used = true;
        using var transaction = database.TransactionManager.StartTransaction();
        VerifyBindings(transaction, preview.Bindings, cancellationToken);
        var currentSpace=(BlockTableRecord)transaction.GetObject(database.CurrentSpaceId,OpenMode.ForRead);
        var before=currentSpace.Cast<ObjectId>().ToArray();
        // Bare state of every supported primitive in the captured graph, used to prove the
        // existing boundaries keep their geometry and properties.
        var beforeGraph=preview.GraphIds.Where(id=>HatchCreationInput.Primitive(transaction.GetObject(id,OpenMode.ForRead)))
            .ToDictionary(id=>id,id=>HatchCreationInput.BareState((Entity)transaction.GetObject(id,OpenMode.ForRead)));
        using var association=new HatchAssociationStage(database,transaction,preview,cancellationToken);
        // Source ids are translated loop by loop, keeping the index alignment with preview.Rings.
        var sourceLoops=preview.LoopSources.Select(association.Translate).ToArray();
        // The stage pass is verified with the translated sources before anything is written to the
        // real database.
        var create=CreateInDatabase(association.Database,association.Transaction,preview,association.LayerId,
            sourceLoops,cancellationToken);
        VerifyCreated(association.Database,association.Transaction,create,preview,sourceLoops,cancellationToken);
        VerifyBindings(transaction,preview.Bindings,cancellationToken);
        var result = CreateInDatabase(
            database, transaction, preview, preview.LayerId, preview.LoopSources, cancellationToken);
        // Maps the stage hatch to the real one and returns the expected canonical state of the
        // graph objects; newObjects labels new ids for the comparison below.
        var expectedGraph=association.ExpectedAfter(create.HatchId,result.HatchId,preview.GraphIds,
            out var newObjects);
        VerifyCreated(database, transaction, result, preview, preview.LoopSources, cancellationToken);
        var expectedAppearance = Appearance(graphic.Hatch);
        if(Appearance((Hatch)transaction.GetObject(result.HatchId, OpenMode.ForRead)) != expectedAppearance)
            throw new InvalidOperationException("新填充的显示属性与预览不符，整批回滚。");
        foreach(var pair in expectedGraph) {
            cancellationToken.ThrowIfCancellationRequested();
            if(StoredStateFiler.Canonical(transaction.GetObject(pair.Key,OpenMode.ForRead),newObjects,true)
                != pair.Value) throw new InvalidOperationException(
                "关联对象状态与原生计划不符，整批回滚："+pair.Key.Handle.ToString());
        }
        foreach(var pair in beforeGraph) if(HatchCreationInput.BareState(
            (Entity)transaction.GetObject(pair.Key,OpenMode.ForRead))!=pair.Value)
            throw new InvalidOperationException("创建过程改变了既有边界几何或属性，整批回滚。");
        VerifyBindings(transaction,preview.Bindings.Where(p=>!preview.GraphIds.Contains(p.Key))
            .ToDictionary(p=>p.Key,p=>p.Value),cancellationToken);
        var after=((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId,OpenMode.ForRead))
            .Cast<ObjectId>().ToHashSet();
        // The space must now hold exactly its earlier entities, the new hatch and any generated
        // boundaries.
        var expectedAfter=new HashSet<ObjectId>(before.Concat(new[] { result.HatchId })
            .Concat(result.GeneratedBoundaryIds));
        if(!expectedAfter.SetEquals(after)) throw new InvalidOperationException("创建过程出现非计划对象增删，整批回滚。");
        // The pattern file is checked again just before Commit, in case it changed while the hatch
        // was being built.
        VerifyPatternFile(preview);
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        Trace($"create committed hatch={result.HatchId.Handle} boundaries={result.GeneratedBoundaryIds.Count} associative={preview.Options.Associative}");
        return result;
    }

    /// <summary>
    /// Shared tail of the three PrepareCreate variants. It resolves the target layer (the current
    /// layer when none is named), which must be neither locked nor dependent. It snapshots the
    /// source boundaries and the layer's owned objects, optionally loads a PAT file pattern, then
    /// builds a throwaway hatch to record its graphic state, pattern fingerprint and XData for
    /// later comparison.
    /// </summary>
    static HatchCreatePreview PrepareCreation(Database database, Transaction transaction,
        HatchCreateOptions options, HatchPlaneDefinition plane, List<HatchRing> rings, List<ObjectId[]> sources,
        double tolerance, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var topology = HatchBoundaryAccess.Topology(rings, tolerance);
        var layer = options.LayerName == null
            ? database.Clayer : ResolveLayer(database, transaction, options.LayerName);
        var layerRecord = (LayerTableRecord)transaction.GetObject(layer, OpenMode.ForRead);
        if(layerRecord.IsLocked || layerRecord.IsDependent) throw new NotSupportedException("目标图层已锁定或属于外参。");
        var captured = new Dictionary<ObjectId, string>();
        var expectedGraph=HatchAssociationStage.CaptureGraph(database,transaction,sources.SelectMany(ids=>ids),
            captured,token);
        HatchAssociationStage.CaptureOwned(transaction,layer,captured,token);
        var preview = new HatchCreatePreview(database, options, plane, rings, sources, topology,
            layer, layerRecord.Name, captured, expectedGraph, tolerance);
        // With a pattern file, the pattern is looked up by name, given its embedded name, and
        // turned into DXF template data; BuildGraphic and CreateInDatabase then start from that
        // template instead of a plain hatch.
        if(options.PatternFile != null) {
            HatchPatFiles.VerifyUnchanged(options.PatternFile);
            var source = options.PatternFile.Find(options.PatternName);
            preview.ResolvedPatternName = HatchPatFiles.EmbeddedName(options.PatternFile, source);
            preview.PatternDxf = HatchPatTemplate.Prepare(
                new(preview.ResolvedPatternName, source.Description, source.Lines), options);
            token.ThrowIfCancellationRequested();
        }
        var hatch = BuildGraphic(database, preview);
        try {
            token.ThrowIfCancellationRequested();
            preview.GraphicState = GraphicState(hatch);
            preview.PatternState = CreationPatternState(hatch);
            using(var data=hatch.XData)
                preview.ExpectedXData=data?.AsArray()??[];
            // Only loops without a source object get a generated polyline. Its expected bare state
            // is recorded under the ring index, in ordered-loop order, so VerifyCreated can match
            // the generated ids one by one.
            if(options.RetainGeneratedBoundaries || options.Associative)
                foreach(var index in OrderedLoops(preview).Where(i => sources[i].Length == 0)) {
                    using var boundary = HatchBoundaryAccess.Polyline(rings[index], HatchCreationInput.Vector(plane.Normal),
                        plane.Elevation);
                    boundary.SetDatabaseDefaults(database);
                    boundary.LayerId = layer;
                    preview.GeneratedBoundaryStates.Add(index, HatchCreationInput.BareState(boundary));
                }
            Trace($"prepare create loops={rings.Count} area={preview.Area:R} generated={preview.GeneratedBoundaryCount} associative={options.Associative}");
            return preview;
        } finally { hatch.Dispose(); }
    }

    /// <summary>
    /// Builds a hatch that is never added to the database, configured like CreateInDatabase but
    /// always using geometry loops. The caller owns and must dispose the result; on failure it is
    /// disposed here.
    /// </summary>
    static Hatch BuildGraphic(Database database, HatchCreatePreview preview) {
        var hatch = preview.PatternDxf == null
            ? new Hatch() : HatchPatTemplate.Create(preview.PatternDxf, database);
        try {
            hatch.SetDatabaseDefaults(database);
            hatch.LayerId = preview.LayerId;
            Configure(hatch, preview);
            foreach(var index in OrderedLoops(preview)) AppendGeometry(hatch,
                preview.Rings[index], preview.Topology.Parent(index) == -1);
            hatch.EvaluateHatch(true);
            return hatch;
        } catch { hatch.Dispose(); throw; }
    }

    /// <summary>
    /// Appends the new hatch to the current space and adds loops in depth order. For associative
    /// hatches, or when generated boundaries are kept, a polyline is appended for each source-less
    /// ring; those ids are returned in loop order, which VerifyCreated depends on.
    /// </summary>
    static HatchCreateResult CreateInDatabase(Database database, Transaction transaction,
        HatchCreatePreview preview, ObjectId layer, IReadOnlyList<ObjectId[]> sourceLoops,
        CancellationToken token) {
        var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        var boundaryIds = new List<ObjectId>();
        using var hatch = preview.PatternDxf == null
            ? new Hatch() : HatchPatTemplate.Create(preview.PatternDxf, database);
        hatch.SetDatabaseDefaults(database);
        hatch.LayerId = layer;
        Configure(hatch, preview);
        var hatchId = space.AppendEntity(hatch);
        transaction.AddNewlyCreatedDBObject(hatch, true);
        // Associativity is set after the hatch is in the database and before any loop is appended,
        // because the loop type chosen below depends on it.
        hatch.Associative = preview.Options.Associative;
        foreach(var index in OrderedLoops(preview)) {
            token.ThrowIfCancellationRequested();
            var ids = sourceLoops[index];
            // A source-less ring stays a geometry loop unless boundaries are retained or the hatch
            // is associative.
            if(ids.Length == 0 && (preview.Options.RetainGeneratedBoundaries || preview.Options.Associative)) {
                using var boundary = HatchBoundaryAccess.Polyline(preview.Rings[index],
                    HatchCreationInput.Vector(preview.Plane.Normal), preview.Plane.Elevation);
                boundary.SetDatabaseDefaults(database);
                boundary.LayerId = layer;
                var id = space.AppendEntity(boundary);
                transaction.AddNewlyCreatedDBObject(boundary, true);
                boundaryIds.Add(id);
                ids = [id];
            }
            var outer = preview.Topology.Parent(index) == -1;
            if(hatch.Associative)
                hatch.AppendLoop(HatchLoopTypes.External | (outer ? HatchLoopTypes.Outermost : HatchLoopTypes.Default),
                    new ObjectIdCollection(ids));
            else AppendGeometry(hatch, preview.Rings[index], outer);
        }
        token.ThrowIfCancellationRequested();
        hatch.EvaluateHatch(true);
        token.ThrowIfCancellationRequested();
        return new(hatchId, Array.AsReadOnly(boundaryIds.ToArray()));
    }

    /// <summary>
    /// Applies the plan's plane, origin, pattern and island style to a hatch. The hatch is always
    /// annotative, and the origin defaults to (0, 0). Pattern type, name, scale and angle are set
    /// only without a DXF template, since a template hatch already carries its pattern.
    /// </summary>
    static void Configure(Hatch hatch, HatchCreatePreview preview) {
        hatch.Normal = HatchCreationInput.Vector(preview.Plane.Normal);
        hatch.Elevation = preview.Plane.Elevation;
        hatch.Annotative = AnnotativeStates.True;
        var origin = preview.Options.Origin ?? new HatchPoint(0d, 0d);
        hatch.Origin = new(origin.X, origin.Y);
        if(preview.PatternDxf == null) {
            hatch.SetHatchPattern(preview.Options.CustomPattern
                ? HatchPatternType.CustomDefined : HatchPatternType.PreDefined,
                preview.Options.PatternName);
            hatch.PatternScale = preview.Options.Scale;
            hatch.PatternAngle = NormalizeAngle(preview.Options.AngleRadians);
        }
        hatch.HatchStyle = (HatchStyle)preview.Options.IslandStyle;
    }

    /// <summary>
    /// Ring indices sorted by nesting depth, then index. BuildGraphic, CreateInDatabase,
    /// PrepareCreation and VerifyCreated all use this same order.
    /// </summary>
    static IEnumerable<int> OrderedLoops(HatchCreatePreview preview) =>
        Enumerable.Range(0, preview.Rings.Count).OrderBy(preview.Topology.Depth).ThenBy(i => i);

    static void VerifyPatternFile(HatchCreatePreview preview) {
        if(preview.Options.PatternFile != null)
            HatchPatFiles.VerifyUnchanged(preview.Options.PatternFile);
    }

    /// <summary>
    /// The loop's vertex array and bulge array are built from the same vertex list, so bulge k
    /// belongs to the segment starting at vertex k.
    /// </summary>
    static void AppendGeometry(Hatch hatch, HatchRing ring, bool outer) =>
        hatch.AppendLoop(HatchLoopTypes.External | (outer ? HatchLoopTypes.Outermost : HatchLoopTypes.Default),
            new(ring.Vertices.Select(v => new Point2d(v.X, v.Y)).ToArray()),
            new(ring.Vertices.Select(v => v.Bulge).ToArray()));

    /// <summary>
    /// Canonical serialized state of the whole hatch with no id relabelling.
    /// </summary>
    static string GraphicState(Hatch hatch) => StoredStateFiler.Canonical(hatch, new Dictionary<ObjectId, string>(), false);

    /// <summary>
    /// Text fingerprint of the pattern definition: type, double flag, spacing, line count, then for
    /// each line its angle, base point, offset, dash count and dashes. For example, one undashed
    /// line at angle 0 with offset (0, 0.125), spacing 1 and no doubling gives
    /// "PreDefined:False:1:1:0:0:0:0:0.125:0".
    /// </summary>
    static string CreationPatternState(Hatch hatch) {
        var text = new System.Text.StringBuilder().Append(hatch.PatternType).Append(':').Append(hatch.PatternDouble);
        void Num(double value) => text.Append(':').Append(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        Num(hatch.PatternSpace);
        text.Append(':').Append(hatch.NumberOfPatternDefinitions);
        for(var i = 0; i < hatch.NumberOfPatternDefinitions; ++i) {
            var definition = hatch.GetPatternDefinitionAt(i);
            Num(definition.Angle);
            Num(definition.BaseX);
            Num(definition.BaseY);
            Num(definition.OffsetX);
            Num(definition.OffsetY);
            var dashes = definition.GetDashes();
            text.Append(':').Append(dashes.Count);
            foreach(double dash in dashes) Num(dash);
        }
        return text.ToString();
    }

    /// <summary>
    /// Copies the entity's general properties and visibility onto a temporary line and serializes
    /// that line. Two entities yield the same text exactly when those properties match, whatever
    /// their geometry.
    /// </summary>
    static string Appearance(Entity entity) {
        using var marker = new Line(Point3d.Origin, new Point3d(1, 0, 0));
        marker.SetPropertiesFrom(entity);
        marker.Visible = entity.Visible;
        return StoredStateFiler.Canonical(marker, new Dictionary<ObjectId, string>(), false);
    }

    /// <summary>
    /// Compares a newly created hatch with the creation plan: pattern fingerprint and name, type,
    /// scale, angle, associativity, annotative flag, plane, style, loop count, generated-boundary
    /// count, absence of an extension dictionary, XData, origin, loop geometry, area, and two-way
    /// associations. Any mismatch throws.
    /// </summary>
    static void VerifyCreated(Database database, Transaction transaction, HatchCreateResult result,
        HatchCreatePreview preview, IReadOnlyList<ObjectId[]> sourceLoops, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var created = (Hatch)transaction.GetObject(result.HatchId, OpenMode.ForRead);
        if(CreationPatternState(created) != preview.PatternState)
            throw new InvalidOperationException("新填充图案定义与预览不符，整批回滚。");
        // The expected type is CustomDefined whenever a pattern file is used or CustomPattern is
        // set; otherwise PreDefined.
        if(!SameName(created.PatternName, preview.ResolvedPatternName) ||
            created.PatternType != (preview.Options.PatternFile == null && !preview.Options.CustomPattern
                ? HatchPatternType.PreDefined : HatchPatternType.CustomDefined) ||
            created.PatternScale != preview.Options.Scale || Math.Abs(created.PatternAngle -
                NormalizeAngle(preview.Options.AngleRadians)) > 1e-10 || created.Associative != preview.Options.Associative ||
            created.Annotative != AnnotativeStates.True || created.Elevation != preview.Plane.Elevation ||
            (created.Normal - HatchCreationInput.Vector(preview.Plane.Normal)).Length > 1e-10 ||
            created.HatchStyle != (HatchStyle)preview.Options.IslandStyle || created.NumberOfLoops != preview.Rings.Count ||
            result.GeneratedBoundaryIds.Count != preview.GeneratedBoundaryCount ||
            !created.ExtensionDictionary.IsNull) {
            Trace($"create mismatch name={created.PatternName}/{preview.ResolvedPatternName} type={created.PatternType} file={preview.Options.PatternFile != null} scale={created.PatternScale:R}/{preview.Options.Scale:R} angle={created.PatternAngle:R}/{NormalizeAngle(preview.Options.AngleRadians):R} associative={created.Associative}/{preview.Options.Associative} annotative={created.Annotative} elevation={created.Elevation:R}/{preview.Plane.Elevation:R} loops={created.NumberOfLoops}/{preview.Rings.Count} generated={result.GeneratedBoundaryIds.Count}/{preview.GeneratedBoundaryCount} dictionary={created.ExtensionDictionary}");
            throw new InvalidOperationException("新填充参数或对象数量与创建计划不符，整批回滚。");
        }
        using var data=created.XData;
        if(!(data?.AsArray()??[]).SequenceEqual(preview.ExpectedXData))
            throw new InvalidOperationException("新填充附加数据与原生预览不符，整批回滚。");
        var origin = preview.Options.Origin ?? new HatchPoint(0, 0);
        if(created.Origin.GetDistanceTo(new(origin.X,origin.Y)) > preview.Tolerance)
            throw new InvalidOperationException("新填充原点与计划不符。");
        // Each planned ring claims one distinct actual loop within tolerance. With the loop count
        // already proven equal, this makes the two sets correspond one to one.
        var actual = Enumerable.Range(0, created.NumberOfLoops).Select(i =>
            HatchBoundaryAccess.Read(created.GetLoopAt(i), preview.Tolerance)).ToArray();
        var unused = Enumerable.Range(0, actual.Length).ToList();
        foreach(var ring in preview.Rings) {
            token.ThrowIfCancellationRequested();
            var match = unused.FindIndex(i => HatchBoundaryAccess.Equivalent(ring, actual[i], preview.Tolerance));
            if(match < 0) throw new InvalidOperationException("新填充边界与输入不符，整批回滚。");
            unused.RemoveAt(match);
        }
        // The allowed area error is the sum of each ring's own area tolerance.
        if(Math.Abs(HatchBoundaryAccess.Topology(actual, preview.Tolerance).Area(preview.Options.IslandStyle)
            - preview.Area) > preview.Rings.Sum(r => HatchBoundaryAccess.AreaTolerance(r, preview.Tolerance)))
            throw new InvalidOperationException("新填充面积与计划不符。");
        if(created.Associative) {
            var expected = new HashSet<ObjectId>(sourceLoops.SelectMany(ids => ids).Concat(result.GeneratedBoundaryIds));
            if(!expected.SetEquals(created.GetAssociatedObjectIds().Cast<ObjectId>()))
                throw new InvalidOperationException("新填充关联对象与计划不符。");
            foreach(var id in expected)
                if(!((Entity)transaction.GetObject(id, OpenMode.ForRead)).GetPersistentReactorIds()
                    .Cast<ObjectId>().Contains(created.ObjectId))
                    throw new InvalidOperationException("边界未保留到新填充的双向关联。");
        }
        // Runs only when the given database is the preview's source, since the recorded boundary
        // states and result ids belong to it.
        if(database.UnmanagedObject == preview.Source.UnmanagedObject) {
            var ownedIndex=0;
            // ownedIndex walks GeneratedBoundaryIds in the same ordered-loop sequence
            // CreateInDatabase used. For example, with loop order [2, 0, 1] and sources only on
            // ring 0, ids[0] is ring 2 and ids[1] is ring 1.
            foreach(var loopIndex in OrderedLoops(preview).Where(preview.GeneratedBoundaryStates.ContainsKey)) {
                var boundary = (Entity)transaction.GetObject(result.GeneratedBoundaryIds[ownedIndex++], OpenMode.ForRead);
                if(!HatchCreationInput.Primitive(boundary)||
                    HatchCreationInput.BareState(boundary)!=preview.GeneratedBoundaryStates[loopIndex])
                    throw new InvalidOperationException("生成边界的几何、显示属性或附加数据与计划不符，整批回滚。");
                var reactors=boundary.GetPersistentReactorIds().Cast<ObjectId>().ToArray();
                // A generated boundary of an associative hatch must have exactly one reactor, the
                // new hatch; otherwise it must have none.
                if(created.Associative?reactors.Length!=1||reactors[0]!=result.HatchId:reactors.Length!=0)
                    throw new InvalidOperationException("生成边界出现非计划关联，整批回滚。");
            }
        }
    }

    /// <summary>
    /// Reuses ValidatePatch for pattern name, scale, angle and layer by building a patch without
    /// origin or draw order, then checks island style and origin separately.
    /// </summary>
    static void ValidateCreationOptions(HatchCreateOptions options) {
        if(options == null) throw new ArgumentNullException(nameof(options));
        ValidatePatch(new(options.PatternName, options.CustomPattern, options.Scale, options.AngleRadians, null, options.LayerName));
        if(!Enum.IsDefined(typeof(HatchIslandStyle), options.IslandStyle))
            throw new ArgumentException("未知孤岛样式。");
        if(options.Origin.HasValue && (!Finite(options.Origin.Value.X) || !Finite(options.Origin.Value.Y)))
            throw new ArgumentException("图案原点必须有限。");
    }

    /// <summary>
    /// Plans writing a hatch's pattern as a new PAT file. The destination must not exist and its
    /// directory must. Solid, gradient, pattern-less and double-direction hatches are refused. Each
    /// definition line is converted using the hatch's scale, angle and origin, and the hatch is
    /// serialized before and after reading so a concurrent change is caught.
    /// </summary>
    public HatchPatExportPreview PrepareExportPat(Database database, ObjectId hatchId, string path,
        CancellationToken cancellationToken = default) {
        Validate(database, DefaultPositionTolerance);
        cancellationToken.ThrowIfCancellationRequested();
        var destination = HatchPatFiles.ValidatePath(path);
        if(File.Exists(destination)) throw new IOException("不覆盖已有 PAT 文件，请另选新文件名："+destination);
        if(!Directory.Exists(Path.GetDirectoryName(destination)))
            throw new DirectoryNotFoundException("PAT 目标目录不存在。");
        using var transaction = database.TransactionManager.StartTransaction();
        var source = ExportSource(database, transaction, hatchId);
        // Snapshot taken before any definition is read; ExportPat compares against it again.
        var state=StoredStateFiler.Read(source);
        if(source.IsGradient||source.IsSolidFill||source.NumberOfPatternDefinitions==0) throw new NotSupportedException(
            "实心或渐变填充没有可导出的普通 PAT 线族。");
        if(source.PatternDouble) throw new NotSupportedException(
            "双向用户图案的隐式第二组线族尚未支持导出，不会只导出一半。");
        if(!Finite(source.PatternScale) || source.PatternScale <= 0d || !Finite(source.PatternAngle) ||
            !Finite(source.Origin.X) || !Finite(source.Origin.Y))
            throw new NotSupportedException("来源填充的图案比例、角度或原点无效。");
        var origin = new HatchPoint(source.Origin.X, source.Origin.Y);
        var lines = Enumerable.Range(0, source.NumberOfPatternDefinitions).Select(i => {
            cancellationToken.ThrowIfCancellationRequested();
            var def = source.GetPatternDefinitionAt(i);
            return HatchPatWriter.FromDefinition(def.Angle, def.BaseX, def.BaseY, def.OffsetX, def.OffsetY,
            def.GetDashes().Cast<double>(), source.PatternScale, source.PatternAngle, origin);
        }).ToArray();
        // The pattern takes its name from the destination file name without extension.
        var pattern=new HatchPatPattern(Path.GetFileNameWithoutExtension(destination),
            "Alrato.CAD.Kit exported pattern", lines);
        HatchPatWriter.Write(pattern);
        if(StoredStateFiler.Read(source)!=state)
            throw new InvalidOperationException("读取期间来源填充已变化，请重新导出。");
        Trace($"prepare PAT export hatch={source.Handle} name={pattern.Name} lines={lines.Length} path={destination}");
        return new(database,hatchId,state,destination,pattern,source.PatternName,
            source.PatternScale,source.PatternAngle,origin);
    }

    /// <summary>
    /// Writes the planned PAT file after checking that the source hatch still matches its snapshot.
    /// The preview is marked used before saving, so a failed save still consumes it.
    /// </summary>
    public HatchPatFile ExportPat(Database database, HatchPatExportPreview preview,
        CancellationToken cancellationToken = default) {
        if(preview==null) throw new ArgumentNullException(nameof(preview));
        Validate(database, DefaultPositionTolerance);
        VerifyContext(database,preview.Source,preview.Space);
        if(preview.Used) throw new InvalidOperationException("PAT 导出计划已经使用，请重新分析。");
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = database.TransactionManager.StartTransaction();
        if(StoredStateFiler.Read(ExportSource(database,transaction,preview.Id))!=preview.State)
            throw new InvalidOperationException("来源填充已变化，请重新分析后导出。");
        preview.Used=true;
        return HatchPatFiles.SaveNew(preview.Path,preview.Pattern,cancellationToken);
    }

    /// <summary>
    /// Requires the exact Hatch type, so subclasses and proxies are rejected, and the hatch must be
    /// owned directly by the current space.
    /// </summary>
    static Hatch ExportSource(Database database,Transaction transaction,ObjectId id) {
        if(id.IsNull||!id.IsValid||id.IsErased||id.Database.UnmanagedObject!=database.UnmanagedObject)
            throw new ArgumentException("导出来源无效或不属于指定数据库。");
        var entity=transaction.GetObject(id,OpenMode.ForRead);
        if(entity.GetType()!=typeof(Hatch)||entity.OwnerId!=database.CurrentSpaceId)
            throw new NotSupportedException("PAT 导出支持当前空间顶层普通 Hatch，不读取块内或代理对象。");
        return (Hatch)entity;
    }

    /// <summary>
    /// Reads a hatch as Read does and wraps the state with the database and current space, which
    /// later calls check with VerifyContext.
    /// </summary>
    public HatchInspection Inspect(Database database, ObjectId id,
        double positionTolerance = DefaultPositionTolerance, CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction=database.TransactionManager.StartTransaction();
        return new(database,database.CurrentSpaceId,Read(database,transaction,id,positionTolerance,cancellationToken));
    }

    /// <summary>
    /// Plans a property edit for each distinct hatch. Each hatch is read, the new origin must lie
    /// on its plane, and a custom pattern is probed when a parameter change would need it rebuilt.
    /// A draw-order plan is also built. The changed count includes hatches whose properties change
    /// and hatches whose draw order changes.
    /// </summary>
    public HatchEditPreview PrepareEdit(Database database, IEnumerable<ObjectId> objectIds,
        HatchEditPatch patch, double positionTolerance = DefaultPositionTolerance, CancellationToken cancellationToken = default) {
        Validate(database, positionTolerance);
        if(objectIds == null) throw new ArgumentNullException(nameof(objectIds));
        if(patch == null) throw new ArgumentNullException(nameof(patch));
        ValidatePatch(patch);
        cancellationToken.ThrowIfCancellationRequested();
        var items = new List<HatchInspection>();
        using var transaction = database.TransactionManager.StartTransaction();
        // Yields ObjectId.Null when the patch names no layer, so no layer binding is stored.
        var layer = ResolveLayer(database, transaction, patch.LayerName);
        foreach(var id in objectIds.Distinct()) {
            cancellationToken.ThrowIfCancellationRequested();
            var state=Read(database,transaction,id,positionTolerance,cancellationToken);
            CheckOrigin(state,patch,positionTolerance);
            VerifyPatternEditResource(state,patch,positionTolerance);
            items.Add(new(database,database.CurrentSpaceId,state));
        }
        var order = new HatchOrderPlan(database, transaction,
            items.Select(item => item.State.Id), patch.DrawOrder, cancellationToken);
        var changed = items.Count(item =>
            Changes(item.State, patch, positionTolerance) || order.Changed.Contains(item.State.Id));
        Trace($"prepare edit count={items.Count} changed={changed} patch={patch}");
        HatchEditPreview preview=new(database,database.CurrentSpaceId,patch,items,changed,positionTolerance);
        preview.OrderPlan=order;
        // The target layer's snapshot lets apply detect a layer that changed after preview.
        if(!layer.IsNull) preview.TargetLayerBindings.Add(layer,StoredStateFiler.Read(transaction.GetObject(layer,OpenMode.ForRead)));
        return preview;
    }

    /// <summary>
    /// Applies an edit preview with the same recovery as ApplyBoundary, except that a failure of
    /// either draw-order restore ends in an AggregateException.
    /// </summary>
    public int ApplyEdit(Database database, HatchEditPreview preview, CancellationToken cancellationToken = default) {
        if(preview == null) throw new ArgumentNullException(nameof(preview));
        Validate(database, preview.Tolerance);
        VerifyContext(database, preview.Source, preview.Space);
        if(preview.Used) throw new InvalidOperationException("填充预览已经使用，请重新分析。");
        cancellationToken.ThrowIfCancellationRequested();
        if(preview.ChangedCount > 0 && !database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，拒绝写入；工具不会修改撤销配置。");
        preview.Used = true;
        using var transaction = database.TransactionManager.StartTransaction();
        try { return ApplyEditCore(database, preview, transaction, cancellationToken); }
        catch(Exception ex) {
            try {
                preview.OrderPlan.RestoreBeforeAbort(transaction);
                transaction.Abort();
                using var restore = database.TransactionManager.StartTransaction();
                preview.OrderPlan.RestoreBeforeAbort(restore);
                restore.Commit();
            } catch(Exception restoreFailure) {
                throw new AggregateException("恢复绘制次序失败。", ex, restoreFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// Checks the target layer, each hatch's bindings and the current draw order, then edits
    /// changed hatches and verifies each one right away. After the draw order is applied, it
    /// verifies every hatch and binding again and commits only when something changed. Returns the
    /// planned change count.
    /// </summary>
    static int ApplyEditCore(Database database,HatchEditPreview preview,Transaction transaction,
        CancellationToken cancellationToken) {
        VerifyBindings(transaction, preview.TargetLayerBindings, cancellationToken);
        foreach(var item in preview.Items) VerifyBindings(transaction, item.State.Bindings, cancellationToken);
        preview.OrderPlan.VerifyBefore(transaction, cancellationToken);
        // Compensation is armed before the first write, so the restore in ApplyEdit's catch has a
        // recorded order to return to.
        preview.OrderPlan.ArmCompensation();
        var layer = ResolveLayer(database, transaction, preview.Patch.LayerName);
        foreach(var item in preview.Items) {
            cancellationToken.ThrowIfCancellationRequested();
            // Hatches whose properties do not change are left unopened for write but are still
            // verified in the second loop.
            if(!Changes(item.State, preview.Patch, preview.Tolerance)) continue;
            var hatch = (Hatch)transaction.GetObject(item.State.Id, OpenMode.ForWrite);
            Apply(hatch, preview.Patch, layer, item.State, preview.Tolerance);
            cancellationToken.ThrowIfCancellationRequested();
            VerifyEdited(database, transaction, hatch, item.State, preview.Patch, preview.Tolerance, cancellationToken);
        }
        preview.OrderPlan.Apply(transaction, cancellationToken);
        foreach(var item in preview.Items) {
            cancellationToken.ThrowIfCancellationRequested();
            var hatch=(Hatch)transaction.GetObject(item.State.Id,OpenMode.ForRead);
            VerifyEdited(database,transaction,hatch,item.State,preview.Patch,
                preview.Tolerance,cancellationToken);
            // The hatch's own snapshot is left out because the edit changes it on purpose; its
            // layer and boundaries must still match.
            VerifyBindings(transaction,item.State.Bindings
                .Where(p=>p.Key!=item.State.Id).ToDictionary(p=>p.Key,p=>p.Value),cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        VerifyBindings(transaction, preview.TargetLayerBindings, cancellationToken);
        preview.OrderPlan.VerifyAfter(transaction, cancellationToken);
        if(preview.ChangedCount > 0) transaction.Commit();
        Trace($"edit committed changed={preview.ChangedCount}");
        return preview.ChangedCount;
    }

    /// <summary>
    /// Adds one polyline per ring of an inspected hatch to the current space, taking the hatch's
    /// properties and the chosen layer (by default the hatch's own). Every new polyline must arrive
    /// unchanged, with no XData, dictionary, fields or reactors, and the space must gain exactly
    /// these entities.
    /// </summary>
    public IReadOnlyList<ObjectId> ExtractBoundaries(Database database, HatchInspection inspection,
        string? layerName = null, CancellationToken cancellationToken = default) {
        if(inspection==null) throw new ArgumentNullException(nameof(inspection));
        Validate(database,DefaultPositionTolerance);
        VerifyContext(database,inspection.Source,inspection.Space);
        if(!database.UndoRecording) throw new InvalidOperationException("数据库未启用撤销记录，拒绝新建边界。");
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction=database.TransactionManager.StartTransaction();
        VerifyBindings(transaction,inspection.State.Bindings,cancellationToken);
        var layer=ResolveLayer(database,transaction,layerName??inspection.LayerName);
        var source=(Hatch)transaction.GetObject(inspection.State.Id,OpenMode.ForRead);
        var space=(BlockTableRecord)transaction.GetObject(inspection.Space,OpenMode.ForRead);
        // The space contents are taken before it is opened for write, so the final comparison
        // catches any other addition or removal.
        var expectedSpaceState=space.Cast<ObjectId>().ToHashSet();
        space.UpgradeOpen();
        var captured=new Dictionary<ObjectId,string>();
        foreach(var ring in inspection.Rings) {
            cancellationToken.ThrowIfCancellationRequested();
            VerifyContext(database,inspection.Source,inspection.Space);
            using var boundary=HatchBoundaryAccess.Polyline(ring,Normal(inspection.State),inspection.Elevation);
            boundary.SetPropertiesFrom(source);
            boundary.LayerId=layer;
            var before=HatchCreationInput.BareState(boundary);
            var id=space.AppendEntity(boundary);
            transaction.AddNewlyCreatedDBObject(boundary,true);
            // Any change to the polyline between construction and insertion, such as attached data
            // or reactors, aborts the whole extraction.
            using(var data=boundary.XData)
                if(boundary.OwnerId!=inspection.Space||!boundary.ExtensionDictionary.IsNull||boundary.HasFields||
                    data!=null||boundary.GetPersistentReactorIds().Count!=0||
                    HatchCreationInput.BareState(boundary)!=before)
                    throw new InvalidOperationException("新边界在写入时发生变化，已取消整批提取。");
            captured.Add(id,StoredStateFiler.Read(boundary));
        }
        VerifyBindings(transaction,inspection.State.Bindings,cancellationToken);
        VerifyBindings(transaction,captured,cancellationToken);
        expectedSpaceState.UnionWith(captured.Keys);
        if(!expectedSpaceState.SetEquals(space.Cast<ObjectId>()))
            throw new InvalidOperationException("当前空间出现计划外对象变化，已取消整批提取。");
        VerifyContext(database,inspection.Source,inspection.Space);
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        Trace($"extract committed hatch={inspection.Handle} newBoundaries={captured.Count}");
        return Array.AsReadOnly(captured.Keys.ToArray());
    }

    /// <summary>
    /// Validates a hatch and builds its state snapshot. The hatch must be an exact Hatch in the
    /// current space, not a gradient, with loops, finite pattern values, a unit normal, an unlocked
    /// layer and a known island style. Associative boundaries must be live Polyline, Line, Arc or
    /// Circle entities in the current space on unlocked layers. Every involved object is then
    /// serialized into Bindings.
    /// </summary>
    static HatchState Read(Database database, Transaction transaction, ObjectId id, double tolerance, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if(id.IsNull || !id.IsValid || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject)
            throw new ArgumentException("填充对象无效、已删除或不属于指定数据库。");
        var entity = transaction.GetObject(id, OpenMode.ForRead);
        if(entity.GetType() != typeof(Hatch) || entity.OwnerId != database.CurrentSpaceId)
            throw new NotSupportedException("仅支持当前空间顶层的普通 Hatch，不修改块内或代理对象。");
        var hatch = (Hatch)entity;
        if(hatch.IsGradient) throw new NotSupportedException("渐变/背景组合留待后续；本操作不转换成普通填充。");
        if(hatch.NumberOfLoops == 0) throw new NotSupportedException("填充没有可读取的闭合边界。");
        if(!Finite(hatch.PatternScale) || hatch.PatternScale <= 0d || !Finite(hatch.PatternAngle) ||
            !Finite(hatch.PatternSpace)) throw new NotSupportedException("填充的图案参数无效。");
        if(!Finite(hatch.Elevation)||!Finite(hatch.Normal.X)||!Finite(hatch.Normal.Y)||!Finite(hatch.Normal.Z)||
            Math.Abs(hatch.Normal.Length-1)>1e-10)
            throw new NotSupportedException("填充平面无效。");
        var layerRecord = (LayerTableRecord)transaction.GetObject(hatch.LayerId, OpenMode.ForRead);
        if(layerRecord.IsLocked) throw new NotSupportedException("填充位于锁定图层，不会自动解锁。");
        var style = (HatchIslandStyle)hatch.HatchStyle;
        if(!Enum.IsDefined(typeof(HatchIslandStyle), style)) throw new NotSupportedException("未知孤岛样式。");
        var rings = new List<HatchRing>();
        // The hatch, its layer, and later each associated boundary and its layer seed the snapshot
        // walk.
        var sources = new List<ObjectId>() { id, hatch.LayerId };
        for(var i = 0; i < hatch.NumberOfLoops; ++i) {
            token.ThrowIfCancellationRequested();
            var loop = hatch.GetLoopAt(i);
            // Loops flagged as not closed, self-intersecting or duplicate are refused.
            if(((HatchLoopTypes.NotClosed | HatchLoopTypes.SelfIntersecting | HatchLoopTypes.Duplicate) & loop.LoopType) != 0)
                throw new NotSupportedException("填充含开放、自交或重复边界标志。");
            rings.Add(HatchBoundaryAccess.Read(loop, tolerance));
            if(hatch.Associative) {
                var associated = hatch.GetAssociatedObjectIdsAt(i);
                if(associated.Count == 0) throw new NotSupportedException("关联填充缺失边界对象。");
                foreach(ObjectId source in associated) {
                    if(source.IsNull || !source.IsValid || source.IsErased || source.Database.UnmanagedObject != database.UnmanagedObject)
                        throw new NotSupportedException("关联边界失效。");
                    if (transaction.GetObject(source, OpenMode.ForRead) is not Entity ring || ring.OwnerId != database.CurrentSpaceId)
                        throw new NotSupportedException("关联边界不在当前空间，拒绝隐式改变关联。");
                    if(ring.GetType() != typeof(Polyline) && ring.GetType() != typeof(Line) &&
                        ring.GetType() != typeof(Arc) && ring.GetType() != typeof(Circle))
                        throw new NotSupportedException("当前关联边界支持普通 Polyline、Line、Arc、Circle；其他对象尚未验证。");
                    sources.Add(source); sources.Add(ring.LayerId);
                    if(((LayerTableRecord)transaction.GetObject(ring.LayerId, OpenMode.ForRead)).IsLocked)
                        throw new NotSupportedException("关联边界位于锁定图层。");
                }
            }
        }
        var topology = HatchBoundaryAccess.Topology(rings, tolerance);
        var bindings=new Dictionary<ObjectId,string>();
        // Breadth-first walk from the seeds through owned objects; each id is serialized only
        // once, so a layer shared by several boundaries appears once in Bindings.
        var queue=new Queue<ObjectId>(sources);
        while(queue.Count!=0) {
            token.ThrowIfCancellationRequested();
            var objectId=queue.Dequeue();
            if(bindings.ContainsKey(objectId)) continue;
            var bound=transaction.GetObject(objectId,OpenMode.ForRead);
            bindings.Add(objectId,StoredStateFiler.Read(bound));
            foreach(var owned in StoredStateFiler.ReadOwned(bound)) queue.Enqueue(owned);
        }
        Trace($"read hatch={hatch.Handle} loops={rings.Count} style={style} area={topology.Area(style):R} associative={hatch.Associative}");
        return new() { Id = id, PatternName = hatch.PatternName, PatternType = hatch.PatternType,
            Scale = hatch.PatternScale, Angle = hatch.PatternAngle, Spacing = hatch.PatternSpace,
            Origin = new(hatch.Origin.X, hatch.Origin.Y), Normal = new(hatch.Normal.X, hatch.Normal.Y, hatch.Normal.Z),
            Elevation = hatch.Elevation, LayerName = hatch.Layer, LayerId = hatch.LayerId, Style = style,
            Double = hatch.PatternDouble, Associative = hatch.Associative,
            Rings = rings.AsReadOnly(), Topology = topology, Bindings = bindings,
            Invariant = Invariant(database, hatch, rings), Background = hatch.BackgroundColor.ToString() };
    }

    /// <summary>
    /// Serializes a clone of the hatch after forcing every pattern parameter and the layer to fixed
    /// values. The result reflects only the remaining properties, and VerifyEdited requires it to
    /// stay unchanged. The spacing is the larger of 1 and the biggest ring size; for example, ring
    /// sizes 0.5 and 40 give 40, and sizes 0.2 and 0.3 give 1.
    /// </summary>
    static string Invariant(Database database, Hatch hatch, IReadOnlyList<HatchRing> rings) {
        using var clone = (Hatch)hatch.Clone();
        // A custom pattern is swapped for a predefined one before the user-defined pattern is set
        // below.
        if(clone.PatternType == HatchPatternType.CustomDefined) clone.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
        clone.PatternScale = 1;
        clone.PatternAngle = 0;
        clone.PatternSpace = Math.Max(1, rings.Max(HatchRingGeometry.Size));
        clone.PatternDouble = false;
        clone.Origin = Point2d.Origin;
        clone.LayerId = database.LayerZero;
        clone.SetHatchPattern(HatchPatternType.UserDefined, "_USER");
        clone.EvaluateHatch(true);
        return StoredStateFiler.Canonical(clone, new Dictionary<ObjectId, string>(), false);
    }

    /// <summary>
    /// Writes the patch onto the hatch, touching only the values that differ. When scale, angle or
    /// origin changed, the current pattern type and name are set again after all values are in
    /// place, and the hatch is re-evaluated.
    /// </summary>
    static void Apply(Hatch hatch, HatchEditPatch patch, ObjectId layer, HatchState original, double tolerance) {
        var original2d = false;
        if(patch.PatternName != null && (!SameName(hatch.PatternName,patch.PatternName) ||
            hatch.PatternType != (patch.CustomPattern?HatchPatternType.CustomDefined:
                HatchPatternType.PreDefined)))
            hatch.SetHatchPattern(patch.CustomPattern ? HatchPatternType.CustomDefined : HatchPatternType.PreDefined,
                patch.PatternName);
        // Scale is compared exactly, while angle uses a 1e-10 tolerance on the normalized value
        // and origin uses the position tolerance.
        if(patch.Scale.HasValue && hatch.PatternScale != patch.Scale.Value) { hatch.PatternScale = patch.Scale.Value; original2d = true; }
        if(patch.AngleRadians.HasValue && Math.Abs(hatch.PatternAngle-NormalizeAngle(patch.AngleRadians.Value)) > 1e-10) {
            hatch.PatternAngle = NormalizeAngle(patch.AngleRadians.Value); original2d = true; }
        if(patch.Origin.HasValue) {
            var next = CheckOrigin(original, patch, tolerance);
            if(hatch.Origin.GetDistanceTo(next) > tolerance) { hatch.Origin = next; original2d = true; }
        }
        if(patch.LayerName != null && hatch.LayerId != layer) hatch.LayerId = layer;
        if(original2d) hatch.SetHatchPattern(hatch.PatternType, hatch.PatternName);
        hatch.EvaluateHatch(true);
    }

    /// <summary>
    /// Returns early unless the hatch has a custom pattern that keeps its name while the patch
    /// really changes its scale, angle or origin. In that case an in-memory hatch tries to set the
    /// same custom pattern name, and an invalid-input error becomes a NotSupportedException before
    /// anything is written.
    /// </summary>
    static void VerifyPatternEditResource(HatchState state, HatchEditPatch patch, double tolerance) {
        if(state.PatternType != HatchPatternType.CustomDefined || !Changes(state,patch,tolerance) ||
            (patch.PatternName!=null&&(!SameName(patch.PatternName,state.PatternName)||!patch.CustomPattern)) ||
            ((!patch.Scale.HasValue || patch.Scale.Value==state.Scale) &&
            (!patch.AngleRadians.HasValue || Math.Abs(NormalizeAngle(patch.AngleRadians.Value)-state.Angle)<=1e-10) &&
            (!patch.Origin.HasValue || CheckOrigin(state,patch,tolerance).GetDistanceTo(
                new(state.Origin.X,state.Origin.Y))<=tolerance))) return;
        // Changing an existing hatch's table/scale/angle/layout makes the host rebuild its effective
        // definition.  Probe in memory to validate feasibility, before mutating only this hatch.
        using var probe = new Hatch();
        try { probe.SetHatchPattern(HatchPatternType.CustomDefined,state.PatternName); }
        catch(AcadRuntime.Exception ex) when(ex.ErrorStatus==AcadRuntime.ErrorStatus.InvalidInput) {
            throw new NotSupportedException(
                "此嵌入图案未安装，宿主不能可靠重建参数。请从原 PAT 文件设置比例、角度和原点后重新创建；当前可检查、提取边界及修改图层/绘制次序。",
                ex);
        }
    }

    /// <summary>
    /// Computes the values the edited hatch must hold and throws, after tracing the first
    /// difference, if any of them is off. Spacing scales in proportion to scale: spacing 2 at scale
    /// 1, patched to scale 3, must become 6.
    /// </summary>
    static void VerifyEdited(Database database, Transaction transaction, Hatch hatch, HatchState original,
        HatchEditPatch patch, double tolerance, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var origin = patch.Origin.HasValue
            ? CheckOrigin(original, patch, tolerance)
            : new Point2d(original.Origin.X, original.Origin.Y);
        var angle = patch.AngleRadians.HasValue
            ? NormalizeAngle(patch.AngleRadians.Value)
            : original.Angle;
        var spacing = patch.Scale.HasValue
            ? original.Spacing * patch.Scale.Value / original.Scale
            : original.Spacing;
        var invariant = Invariant(database, hatch, original.Rings);
        // Besides the patched fields, the double flag, background color and the Invariant
        // fingerprint must equal the prepare-time values.
        if(!SameName(hatch.PatternName, patch.PatternName ?? original.PatternName) ||
            hatch.PatternType != (patch.PatternName == null ? original.PatternType :
                (patch.CustomPattern ? HatchPatternType.CustomDefined : HatchPatternType.PreDefined)) ||
            hatch.PatternScale != (patch.Scale ?? original.Scale) ||
            Math.Abs(hatch.PatternAngle - angle) > 1e-10 || hatch.Origin.GetDistanceTo(origin) > tolerance ||
            hatch.LayerId != ResolveLayer(database, transaction, patch.LayerName ?? original.LayerName) ||
            Math.Abs(hatch.PatternSpace - spacing) > tolerance || hatch.PatternDouble != original.Double ||
            hatch.BackgroundColor.ToString() != original.Background || invariant != original.Invariant) {
            Trace($"verification rejected hatch={hatch.Handle} pattern={hatch.PatternName}/{original.PatternName};scale={hatch.PatternScale}/{patch.Scale ?? original.Scale};angle={hatch.PatternAngle}/{angle};origin={hatch.Origin}/{origin};spacing={hatch.PatternSpace}/{spacing};double={hatch.PatternDouble}/{original.Double};invariant={Difference(original.Invariant,invariant)}");
            throw new InvalidOperationException(
                $"填充 {hatch.Handle} 的写后状态与授权计划不符，本次整批回滚。");
        }
    }

    /// <summary>
    /// True when the patch changes pattern name or type, scale, normalized angle, projected origin
    /// or layer name. Names compare case-insensitively; draw order is left to the order plan.
    /// </summary>
    static bool Changes(HatchState state, HatchEditPatch patch, double tolerance) {
        if(patch.PatternName != null && (!SameName(state.PatternName,patch.PatternName) ||
            state.PatternType != (patch.CustomPattern?HatchPatternType.CustomDefined:
                HatchPatternType.PreDefined)))
            return true;
        if(patch.Scale.HasValue && patch.Scale.Value != state.Scale) return true;
        if(patch.AngleRadians.HasValue && Math.Abs(NormalizeAngle(patch.AngleRadians.Value)-state.Angle) > 1e-10) return true;
        if(patch.Origin.HasValue) {
            var origin = CheckOrigin(state, patch, tolerance);
            if(origin.GetDistanceTo(new Point2d(state.Origin.X, state.Origin.Y)) > tolerance) return true;
        }
        return patch.LayerName != null && !string.Equals(patch.LayerName, state.LayerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a world point into the hatch plane's coordinates. The result's Z must equal the
    /// elevation within tolerance, otherwise the call throws. For example, with normal (0, 0, 1)
    /// and elevation 5, (3, 4, 5) gives (3, 4), and (3, 4, 6) throws.
    /// </summary>
    static Point2d CheckOrigin(HatchState state, HatchEditPatch patch, double tolerance) {
        if(!patch.Origin.HasValue) return new(state.Origin.X, state.Origin.Y);
        var origin=patch.Origin.Value;
        var point = new Point3d(origin.X,origin.Y,origin.Z)
            .TransformBy(Matrix3d.WorldToPlane(Normal(state)));
        if(Math.Abs(point.Z - state.Elevation) > tolerance)
            throw new ArgumentException("指定原点不在 Hatch 平面上，不会投影到世界 XY 或目标平面。");
        return new(point.X, point.Y);
    }

    /// <summary>
    /// A null name means no layer change and returns ObjectId.Null; a missing layer or a locked
    /// layer throws.
    /// </summary>
    static ObjectId ResolveLayer(Database database, Transaction transaction, string? name) {
        if(name == null) return ObjectId.Null;
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if(!table.Has(name)) throw new ArgumentException("目标图层不存在：" + name);
        var layer = table[name];
        if(((LayerTableRecord)transaction.GetObject(layer, OpenMode.ForRead)).IsLocked)
            throw new NotSupportedException("目标图层已锁定：" + name);
        return layer;
    }

    /// <summary>
    /// Every recorded object must still be valid, not erased, and serialize to exactly the recorded
    /// text.
    /// </summary>
    static void VerifyBindings(Transaction transaction, IReadOnlyDictionary<ObjectId,string> bindings,
        CancellationToken token) {
        foreach(var binding in bindings) {
            token.ThrowIfCancellationRequested();
            if(!binding.Key.IsValid || binding.Key.IsErased ||
                StoredStateFiler.Read(transaction.GetObject(binding.Key,OpenMode.ForRead))!=binding.Value)
                throw new InvalidOperationException("填充、关联边界、图层或附加数据已变化，请重新分析。未提交修改。");
        }
    }

    /// <summary>
    /// The preview must belong to the same database object and the same current space it was
    /// prepared in.
    /// </summary>
    static void VerifyContext(Database database, Database source, ObjectId space) {
        if(database.UnmanagedObject != source.UnmanagedObject || database.CurrentSpaceId != space)
            throw new InvalidOperationException("预览所属数据库或当前空间已经变化，请重新分析。");
    }

    /// <summary>
    /// A zero tolerance passes; a negative, NaN or infinite tolerance throws.
    /// </summary>
    static void Validate(Database database, double tolerance) {
        if(database == null) throw new ArgumentNullException(nameof(database));
        if(database.TransactionManager.TopTransaction != null)
            throw new InvalidOperationException("填充服务拥有事务，不能嵌入外层事务。");
        if(!Finite(tolerance) || tolerance < 0d) throw new ArgumentOutOfRangeException(nameof(tolerance));
    }

    /// <summary>
    /// Rejects unknown draw orders, non-finite or non-positive scales, non-finite angles or
    /// origins, blank layer names, and pattern names that are blank or contain '/', '\\' or ':'.
    /// </summary>
    static void ValidatePatch(HatchEditPatch patch) {
        if(patch.DrawOrder.HasValue && !Enum.IsDefined(typeof(HatchDrawOrder), patch.DrawOrder.Value))
            throw new ArgumentException("未知绘制次序。");
        if(patch.Scale.HasValue && (!Finite(patch.Scale.Value) || patch.Scale.Value <= 0d))
            throw new ArgumentException("图案比例必须有限且大于零。");
        if(patch.AngleRadians.HasValue && !Finite(patch.AngleRadians.Value))
            throw new ArgumentException("图案角度必须有限。");
        if(patch.Origin.HasValue && (!Finite(patch.Origin.Value.X)||!Finite(patch.Origin.Value.Y)||!Finite(patch.Origin.Value.Z)))
            throw new ArgumentException("原点坐标必须有限。");
        if(patch.PatternName != null && (string.IsNullOrWhiteSpace(patch.PatternName)
            || patch.PatternName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0))
            throw new ArgumentException("图案参数需要可解析的本机图案名；任意路径 PAT 尚未作为图案名支持。");
        if(patch.LayerName != null && string.IsNullOrWhiteSpace(patch.LayerName)) throw new ArgumentException("图层名称不能为空。");
    }

    static Vector3d Normal(HatchState state)=>new(state.Normal.X,state.Normal.Y,state.Normal.Z);

    static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
    static bool SameName(string? first,string? second)=>string.Equals(first,second,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Maps any finite angle into [0, 2π). For example, -π/2 becomes 3π/2 and 5π becomes π.
    /// </summary>
    static double NormalizeAngle(double angle) => (angle % (Math.PI*2) + Math.PI*2) % (Math.PI*2);
    /// <summary>
    /// Reports the common-prefix length and up to 100 characters of each string, starting 20
    /// characters before the first difference. For example, "abcX" against "abcY" gives "3:abcX
    /// =&gt; abcY".
    /// </summary>
    static string Difference(string expected,string actual) {
        var i=0; while(i<expected.Length&&i<actual.Length&&expected[i]==actual[i]) ++i;
        return i==expected.Length&&i==actual.Length?"same":$"{i}:{expected.Substring(Math.Max(0,i-20),Math.Min(100,expected.Length-Math.Max(0,i-20)))} => {actual.Substring(Math.Max(0,i-20),Math.Min(100,actual.Length-Math.Max(0,i-20)))}";
    }
    /// <summary>
    /// Calls, and the building of their message strings, are left out of builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")] static void Trace(string message) => Debug.WriteLine("[FsCadHatch] " + message);

    /// <summary>
    /// Collects the ids one MutateBoundaries pass touched or created, in creation order, along with
    /// each original hatch's clones.
    /// </summary>
    sealed class BoundaryRun { internal List<ObjectId> Modified { get; } =new(); internal List<ObjectId> NewHatches { get; } =new();
        internal List<ObjectId> GeneratedBoundaries { get; } =new();
        internal Dictionary<ObjectId,ObjectId[]> Parts { get; } =new(); }
}
