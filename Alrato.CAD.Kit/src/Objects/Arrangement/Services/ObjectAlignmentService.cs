/*
 * Aligns each selected entity perpendicular to a baseline in a working plane, in two phases.
 * Prepare builds a local frame from the baseline, freezes the input state of each supported
 * entity, and measures its bounds in that frame to plan a world displacement, without committing
 * its transaction. Apply takes that frozen preview and rechecks the selection, members and guards
 * around every write. It moves each entity in place, reads the result back against the plan, and
 * commits only if every move matched.
 */
using System.Collections.ObjectModel;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Objects.Arrangement.Calculation;
using Alrato.CAD.Kit.Objects.Arrangement.Models;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Runtime.Entities;

namespace Alrato.CAD.Kit.Objects.Arrangement.Services;

/// <summary>在面内基线及其垂向上的近端/中点/远端三种中心轴统一对齐。</summary>
public sealed class ObjectAlignmentService
{
    public ObjectAlignmentPreview Prepare(Database database, IEnumerable<ObjectId> objectIds, Point3d start, Point3d end, Vector3d planeNormal, ObjectAlignmentOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArrangementCad.Validate(database);
        options ??= new ObjectAlignmentOptions(ObjectAlignmentMode.Near, 1e-8);
        ObjectArrangementCalculator.Validate(options);
        if (objectIds is null)
            throw new ArgumentNullException(nameof(objectIds));
        ArrangementCad.Point(start);
        ArrangementCad.Point(end);
        // The baseline must be longer than the position tolerance, so with the default 1e-8 a zero
        // or near-zero baseline is rejected before GetNormal runs on it.
        if (!ArrangementCad.Finite(planeNormal.Length) || planeNormal.Length == 0 || !ArrangementCad.Finite((end - start).Length) || (end - start).Length <= options.PositionTolerance)
            throw new ArgumentException("基线退化或法向无效。");
        var line = (end - start).GetNormal();
        var normal = planeNormal.GetNormal();
        if (Math.Abs(line.DotProduct(normal)) > 1e-8)
            throw new ArgumentException("基线必须在指定工作平面中。");
        // cross is the in-plane direction perpendicular to the baseline and becomes local Y; for
        // start (0,0,0), end (0,10,0) and normal +Z, line is +Y and cross is Z×Y = -X.
        var cross = normal.CrossProduct(line).GetNormal();
        // Inverting the frame that puts local X on the baseline, Y on cross and Z on the normal at
        // start gives a world-to-local transform for measuring bounds.
        var plane = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, start, line, cross, normal).Inverse();
        // This transaction is only read from and is disposed without Commit, so Prepare changes
        // nothing in the database.
        using var tr = database.TransactionManager.StartTransaction();
        var input = new EntityInputState(database);
        var changes = new List<ObjectAlignmentMove>();
        var skipped = new List<string>();
        foreach (var id in objectIds.Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            Entity entity;
            try { entity = ArrangementCad.Read(database, id, tr); }
            catch (NotSupportedException error) { skipped.Add($"{id.Handle}: {error.Message}"); ArrangementCad.Trace($"Stage=Skip; Object={id.Handle}; Reason={error.Message}"); continue; }
            // Freezing first into a throwaway state tests support, so an unsupported entity is
            // skipped before anything about it reaches the shared input state.
            var before = new EntityInputState(database);
            try { ArrangementCad.Freeze(entity, database, tr, before, cancellationToken); }
            catch (NotSupportedException error) { skipped.Add($"{id.Handle}: {error.Message}"); ArrangementCad.Trace($"Stage=Skip; Object={id.Handle}; Reason={error.Message}"); continue; }
            ArrangementCad.Freeze(entity, database, tr, input, cancellationToken);
            var bounds = ArrangementCad.Bounds(entity, database, plane, tr);
            // Each object goes to the calculator alone, so its shift depends only on its own
            // bounds and the options, not on the other selected objects.
            var change = ObjectArrangementCalculator.Align([new ObjectAlignmentInput(id.Handle.ToString(), bounds)], options)[0];
            // Only the local Y shift is used, turned back into world space along cross; in the
            // example above a DeltaY of 2 gives (-2,0,0).
            changes.Add(new ObjectAlignmentMove(id, cross * change.DeltaY, change));
        }
        input.Validate(database, tr, cancellationToken);
        ArrangementCad.Trace($"Stage=Prepare; Operation=Align; Targets={changes.Count}; Skipped={skipped.Count}; Mode={options.Mode}");
        return new ObjectAlignmentPreview(input, ArrangementCad.Members(database, tr), plane, options, changes.AsReadOnly(), skipped.AsReadOnly());
    }
    public ReadOnlyCollection<ObjectId> Apply(Database database, ObjectAlignmentPreview preview, CancellationToken cancellationToken = default)
    {
        ArrangementCad.Validate(database);
        if (preview is null)
            throw new ArgumentNullException(nameof(preview));
        // Zero-length displacements are dropped, so an object already in place is neither opened
        // for write nor returned.
        var writes = preview.Changes.Where(static item => item.Displacement.Length != 0).ToArray();
        if (writes.Length > 0)
            EntityCloneBatch.EnsureUndo(database);
        using var tr = database.TransactionManager.StartTransaction();
        var changed = new HashSet<ObjectId>();
        var guards = new Dictionary<ObjectId, string>();
        // Rechecks what the preview froze, passing ids already moved so their own edits are not
        // seen as stale, and checks guards captured after earlier moves; it runs before the loop,
        // around each open and write, and before commit.
        void ValidateSelection()
        {
            ArrangementCad.VerifyContext(database);
            cancellationToken.ThrowIfCancellationRequested();
            if (writes.Length > 0)
                EntityCloneBatch.EnsureUndo(database);
            preview.State.Validate(database, tr, cancellationToken, changed);
            ArrangementCad.VerifyMembers(database, tr, preview.Members, Array.Empty<ObjectId>());
            ArrangementCad.VerifyGuards(tr, guards, cancellationToken);
        }
        ValidateSelection();
        foreach (var item in writes)
        {
            ValidateSelection();
            var write = (Entity)tr.GetObject(item.ObjectId, OpenMode.ForWrite);
            ValidateSelection();
            var before = EntityMetadata.Capture(write, tr, cancellationToken);
            var identity = new Dictionary<ObjectId, ObjectId>();
            // Maps the object and every owned object reachable from it to itself, since an
            // in-place move keeps all ids; the xdata checks below use this map.
            Identity(write, tr, identity);
            // template keeps the pre-move state for the block comparison, while transformed is a
            // separate clone moved by the same displacement as the expected result.
            using var template = (Entity)write.Clone();
            var transform = Matrix3d.Displacement(item.Displacement);
            using var transformed = (Entity)template.Clone();
            transformed.TransformBy(transform);
            if (transformed is DBText text)
                text.AdjustAlignment(database);
            var tags = new Dictionary<ObjectId, (string Source, string Target, TypedValue[] Data, EntityMetadata Metadata)>();
            if (write is BlockReference block)
            {
                foreach (ObjectId tagId in block.AttributeCollection)
                {
                    var source = (AttributeReference)tr.GetObject(tagId, OpenMode.ForRead);
                    using var sourceTransformed = (AttributeReference)source.Clone();
                    sourceTransformed.TransformBy(transform);
                    sourceTransformed.AdjustAlignment(database);
                    tags.Add(tagId, (EntityCloneBatch.Signature(source, EntityCloneBatch.NoAliases), EntityCloneBatch.Signature(sourceTransformed, EntityCloneBatch.NoAliases), EntityMetadata.ReadXData(sourceTransformed), EntityMetadata.Capture(source, tr, cancellationToken)));
                }
            }
            ValidateSelection();
            EntityCloneBatch.Transform(write, transform);
            if (write is DBText aligned)
                aligned.AdjustAlignment(database);
            foreach (var entry in tags)
            {
                var tag = (AttributeReference)tr.GetObject(entry.Key, OpenMode.ForWrite);
                ArrangementCad.VerifyContext(database);
                cancellationToken.ThrowIfCancellationRequested();
                EntityCloneBatch.EnsureUndo(database);
                // An attribute still matching its pre-move signature is moved here; one that no
                // longer matches is not moved again, and either way it must then equal its clone
                // moved alone.
                if (EntityCloneBatch.Signature(tag, EntityCloneBatch.NoAliases) == entry.Value.Source)
                {
                    tag.TransformBy(transform);
                    tag.AdjustAlignment(database);
                }
                if (EntityCloneBatch.Signature(tag, EntityCloneBatch.NoAliases) != entry.Value.Target)
                {
                    ArrangementCad.Trace($"Stage=AttributeMismatch; Object={entry.Key.Handle}; Expected={entry.Value.Target}; Actual={EntityCloneBatch.Signature(tag, EntityCloneBatch.NoAliases)}");
                    throw new InvalidOperationException("图块属性变换读回不符；本次不提交。");
                }
                entry.Value.Metadata.ValidateTransformedXData(entry.Value.Data, tag, tr, identity, cancellationToken);
            }
            if (template is BlockReference sourceReference && write is BlockReference targetReference)
            {
                if (!EntityCloneBatch.SameDisplay(sourceReference, targetReference, default) || !EntityCloneBatch.SameBlockTransform(sourceReference, targetReference, transform) ||
                    sourceReference.BlockTableRecord != targetReference.BlockTableRecord || sourceReference.Rotation != targetReference.Rotation ||
                    sourceReference.Normal != targetReference.Normal || sourceReference.ScaleFactors != targetReference.ScaleFactors)
                {
                    ArrangementCad.Trace($"Stage=BlockMismatch; Object={write.Handle}; Before={sourceReference.BlockTransform}; After={targetReference.BlockTransform}; Expected={transform * sourceReference.BlockTransform}");
                    throw new InvalidOperationException("图块原位平移的定义/方向/比例/显示读回不符；本次不提交。");
                }
            }
            else if (EntityCloneBatch.Signature(transformed, EntityCloneBatch.NoAliases) != EntityCloneBatch.Signature(write, EntityCloneBatch.NoAliases))
                throw EntityInputState.Stale();
            before.ValidateTransformed(transformed, write, tr, identity, cancellationToken);
            var after = ArrangementCad.Bounds(write, database, preview.WorldToLocal, tr);
            var expected = item.Change.After;
            // Each of the six bound coordinates must be within tolerance of the plan; with 1e-8,
            // an expected MinY of 5 and an actual 5.00000002 differ by 2e-8 and the run throws.
            if (new[] { after.MinX - expected.MinX, after.MinY - expected.MinY, after.MinZ - expected.MinZ, after.MaxX - expected.MaxX, after.MaxY - expected.MaxY, after.MaxZ - expected.MaxZ }.Any(difference => Math.Abs(difference) > preview.Options.PositionTolerance))
            {
                ArrangementCad.Trace($"Stage=BoundsMismatch; Object={write.Handle}; Expected={expected}; Actual={after}");
                throw new InvalidOperationException("对象的实际包围框与冻结平移计划不符；本次不提交。");
            }
            changed.Add(item.ObjectId);
            EntityCloneBatch.Capture(write, tr, guards, cancellationToken);
            ArrangementCad.Trace($"Stage=Moved; Object={item.ObjectId.Handle}; Delta={item.Displacement}");
        }
        ValidateSelection();
        // Any exception above leaves the transaction uncommitted, so disposal aborts it and no
        // object moves.
        if (changed.Count > 0)
            tr.Commit();
        ArrangementCad.Trace($"Stage=Commit; Operation=Align; Moved={changed.Count}");
        return Array.AsReadOnly(writes.Select(static item => item.ObjectId).ToArray());
    }
    private static void Identity(DBObject value, Transaction tr, IDictionary<ObjectId, ObjectId> map)
    {
        // The visited check stops repeated or cyclic ownership from recursing forever or adding an
        // id twice.
        if (map.ContainsKey(value.ObjectId))
            return;
        map.Add(value.ObjectId, value.ObjectId);
        foreach (var child in StoredStateFiler.ReadOwned(value))
            Identity(tr.GetObject(child, OpenMode.ForRead), tr, map);
    }
}
