/*
 * Deep-clones a batch of entities into the current space, checks that every cloned object kept the
 * stored state of its source, then applies one transform and an optional layer to the top-level
 * clones and checks each result against an in-memory preview. Comparisons go through canonical
 * state strings in which each source id and its clone id share one alias, so references to them
 * compare equal. Undo recording, the caller's validate callback and the cancellation token are
 * re-checked between stages, and any mismatch throws. Finally the stored state of every clone and
 * its owned objects is recorded in guards.
 */
namespace Alrato.CAD.Kit.Runtime.Entities;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

internal static class EntityCloneBatch
{
    /// <summary>
    /// Relative rounding tolerance used by SameBlockTransform, scaled by the magnitude of the
    /// entries being compared.
    /// </summary>
    const double Roundoff = 2.842170943040401E-14;
    internal static IReadOnlyDictionary<ObjectId, ObjectId> Copy(Database database, Transaction tr, ObjectId[] sources, Matrix3d transform, ObjectId layer, HashSet<ObjectId> references, Dictionary<ObjectId, string> guards, Action validate, CancellationToken cancellationToken)
    {
        // Runs before anything is cloned, so a disabled undo recording, a failed validation or a
        // cancellation leaves the database untouched.
        EnsureUndo(database); validate(); cancellationToken.ThrowIfCancellationRequested();
        Dictionary<ObjectId, ObjectId> clones = new();
        IdPair[] pairs; Dictionary<ObjectId, ObjectId> aliases; Dictionary<ObjectId, string> signatureAliases;
        // deferTranslation is false, so clone-side references are translated immediately; only
        // pairs with IsCloned set are kept. The mapping stays open until the end because the
        // per-source loop and TransformAttributes still read it.
        using (IdMapping mapping = new()) { database.DeepCloneObjects(new ObjectIdCollection(sources), database.CurrentSpaceId, mapping, false); pairs = mapping.Cast<IdPair>().Where(p => p.IsCloned).ToArray();
        foreach (IdPair pair in pairs) if (tr.GetObject(pair.Value, OpenMode.ForRead) is BlockReference) references.Add(pair.Value);
        // Source id and clone id at index i both map to "clone" plus i, so a clone's state string,
        // which points at clone ids, matches its source's, which points at source ids.
        aliases = pairs.ToDictionary(p => p.Key, p => p.Value); signatureAliases = new(); for (int i = 0; i < pairs.Length; i++) { signatureAliases[pairs[i].Key] = "clone" + i; signatureAliases[pairs[i].Value] = "clone" + i; }
        // Metadata is captured from the unmodified sources once, before any clone is changed.
        Dictionary<ObjectId, EntityMetadata> extension = pairs.Select(p => tr.GetObject(p.Key, OpenMode.ForRead)).OfType<Entity>()
            .ToDictionary(e => e.ObjectId, e => EntityMetadata.Capture(e, tr, cancellationToken));
        foreach (IdPair pair in pairs)
        {
            DBObject source = tr.GetObject(pair.Key, OpenMode.ForRead);
            DBObject target = tr.GetObject(pair.Value, OpenMode.ForRead);
            // A clone must have its source's exact type and be owned by the clone of the source's
            // owner, or by the same owner when that owner was not cloned.
            if (source.GetType() != target.GetType() || target.OwnerId != (aliases.TryGetValue(source.OwnerId, out ObjectId owner) ? owner : source.OwnerId))
                throw new NotSupportedException("克隆对象类型或所有权不符；整批回滚。");
            if (source is DBDictionary or Xrecord)
            {
                // Dictionaries and xrecords get no state comparison here; each one is accepted
                // only if some captured entity metadata reports covering it.
                if (!extension.Values.Any(m => m.Covers(pair.Key))) throw new NotSupportedException("副本有不属于已核验实体的数据，不能证明复制完整性。");
                continue;
            }
            if (source is SequenceEnd se && target is SequenceEnd te)
            {
                if (!SameDisplay(se, te)) throw EntityInputState.Stale();
            }
            else if (source is BlockReference sourceReference && target is BlockReference targetReference)
            {
                // Compared with the identity matrix because no transform has been applied yet; the
                // definition must be the cloned block record when one exists.
                if (!SameDisplay(sourceReference, targetReference) || !SameBlockTransform(sourceReference, targetReference, Matrix3d.Identity) || sourceReference.Position != targetReference.Position || sourceReference.Normal != targetReference.Normal || sourceReference.Rotation != targetReference.Rotation || sourceReference.ScaleFactors != targetReference.ScaleFactors || sourceReference.IsDynamicBlock != targetReference.IsDynamicBlock || targetReference.BlockTableRecord != (aliases.TryGetValue(sourceReference.BlockTableRecord, out ObjectId rid) ? rid : sourceReference.BlockTableRecord)) throw new NotSupportedException("图块副本参数/变换/定义与来源不符。");
            }
            else
            {
                string expectedState = source is Entity sourceEntity ? Signature(sourceEntity, signatureAliases) : StoredStateFiler.Canonical(source, signatureAliases, true);
                string actualState = target is Entity targetEntity ? Signature(targetEntity, signatureAliases) : StoredStateFiler.Canonical(target, signatureAliases, true);
                // first falls back to 0 when one string is a prefix of the other; the trace shows
                // up to 300 characters starting 30 before that index.
                if (expectedState != actualState) { int first = Enumerable.Range(0, Math.Min(expectedState.Length, actualState.Length)).FirstOrDefault(i => expectedState[i] != actualState[i]); System.Diagnostics.Trace.WriteLine($"[FsCadCurvePath] Stage=NativeCloneMismatch; Type={source.GetType().Name}; Source={pair.Key.Handle}; Target={pair.Value.Handle}; Index={first}; Expected={expectedState.Substring(Math.Max(0, first - 30), Math.Min(300, expectedState.Length - Math.Max(0, first - 30)))}; Actual={actualState.Substring(Math.Max(0, first - 30), Math.Min(300, actualState.Length - Math.Max(0, first - 30)))}"); throw new NotSupportedException("原生克隆没有保持全部已存储属性/所有权数据；整批回滚。"); }
            }
        }
        foreach (var item in extension) item.Value.ValidateClone((Entity)tr.GetObject(aliases[item.Key], OpenMode.ForRead), tr, aliases, cancellationToken);
        foreach (ObjectId source in sources)
        {
            // Repeated for every source because each earlier iteration has already written to
            // clones.
            cancellationToken.ThrowIfCancellationRequested(); EnsureUndo(database); validate();
            Entity original = (Entity)tr.GetObject(source, OpenMode.ForRead); ObjectId cloneId = mapping[source].Value; Entity clone = (Entity)tr.GetObject(cloneId, OpenMode.ForWrite);
            EntityMetadata.Capture(original, tr, cancellationToken).ValidateClone(clone, tr, aliases, cancellationToken);
            using Entity sampled = (Entity)original.Clone(); sampled.TransformBy(transform); if (!layer.IsNull) sampled.LayerId = layer;
            Transform(clone, transform); if (!layer.IsNull) clone.LayerId = layer;
            if (original is BlockReference block && clone is BlockReference cloneBlock)
            {
                // Block references are checked by matrix with tolerance and by display properties,
                // not by full signature; their attributes are handled separately.
                if (!SameBlockTransform(block, cloneBlock, transform) || !SameDisplay(block, cloneBlock, layer) || cloneBlock.BlockTableRecord != (aliases.TryGetValue(block.BlockTableRecord, out ObjectId definition) ? definition : block.BlockTableRecord)) throw new InvalidOperationException("图块副本变换/定义/显示属性与计划不符；整批回滚。");
                TransformAttributes(block, cloneBlock, tr, mapping, signatureAliases, transform, cancellationToken);
            }
            else if (Signature(sampled, signatureAliases) != Signature(clone, signatureAliases)) throw new InvalidOperationException("副本变换/显示属性与计划不符；整批回滚。");
            extension[source].ValidateTransformed(sampled, clone, tr, aliases, cancellationToken);
            clones.Add(source, cloneId);
        }
        // guards is shared with Capture, so ids already recorded, whether by the caller or earlier
        // in this loop, are not overwritten.
        foreach (IdPair pair in pairs) Capture(tr.GetObject(pair.Value, OpenMode.ForRead), tr, guards, cancellationToken);
        EnsureUndo(database); validate(); return new ReadOnlyDictionary<ObjectId, ObjectId>(clones);
        }
    }

    /// <summary>
    /// Throws without turning recording on.
    /// </summary>
    internal static void EnsureUndo(Database database) { if (!database.UndoRecording) throw new InvalidOperationException("数据库须启用 UndoRecording；本次不提交，工具不更改撤销设置。"); }
    internal static void Transform(Entity entity, Matrix3d transform)
    {
        // A pure translation of a block reference only moves Position, e.g. a translation of
        // (5,0,0) adds 5 to X. XData is then copied from a transformed preview only when
        // TransformBy would have changed it.
        if (entity is BlockReference reference && IsTranslation(transform))
        {
            using Entity preview = (Entity)entity.Clone();
            preview.TransformBy(transform);
            reference.Position += new Vector3d(transform[0, 3], transform[1, 3], transform[2, 3]);
            using ResultBuffer ownData = preview.XData;
            if (ownData != null && !EntityMetadata.ValuesEqual(EntityMetadata.ReadXData(entity), ownData.AsArray())) entity.XData = ownData;
        }
        else entity.TransformBy(transform);
    }
    /// <summary>
    /// True when the upper-left 3x3 block is the identity, the bottom row is (0,0,0,1), and the
    /// translation column holds any values.
    /// </summary>
    static bool IsTranslation(Matrix3d matrix)
    {
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
                if (j != 3 && matrix[i, j] != (i == j ? 1 : 0) || i == 3 && j == 3 && matrix[i, j] != 1) return false;
        return true;
    }
    internal static readonly IReadOnlyDictionary<ObjectId, string> NoAliases = new Dictionary<ObjectId, string>();
    /// <summary>Stored visible state only; does not read any registered application's extension/data model.</summary>
    internal static bool SameDisplay(Entity a, Entity b, ObjectId layer = default)
    {
        using Color am = a.Color, bm = b.Color;
        // When a target layer is given, b must be on that layer rather than on a's.
        return (layer.IsNull ? a.LayerId : layer) == b.LayerId
            && a.EntityColor.Equals(b.EntityColor) && am.ColorName == bm.ColorName && am.BookName == bm.BookName
            && a.LinetypeId == b.LinetypeId
            && a.LinetypeScale == b.LinetypeScale && a.LineWeight == b.LineWeight
            && a.Transparency.Equals(b.Transparency) && a.Visible == b.Visible
            && a.MaterialId == b.MaterialId && a.PlotStyleNameId.Equals(b.PlotStyleNameId);
    }
    internal static string Signature(Entity entity, IReadOnlyDictionary<ObjectId, string> aliases)
    {
        using Entity probe = (Entity)entity.Clone();
        using ResultBuffer data = probe.XData;
        // Group code 1001 is the XData application name; assigning each name alone leaves the
        // probe's state without that application's XData values.
        foreach (TypedValue value in (data?.AsArray() ?? Array.Empty<TypedValue>()).Where(v => v.TypeCode == 1001))
        {
            using ResultBuffer empty = new(new TypedValue(1001, value.Value));
            probe.XData = empty;
        }
        return StoredStateFiler.Canonical(probe, aliases, true);
    }
    internal static bool SameBlockTransform(BlockReference source, BlockReference target, Matrix3d transform)
    {
        // expected is the planned transform applied to the source placement; actual is what the
        // clone now has.
        Matrix3d expected = transform * source.BlockTransform, actual = target.BlockTransform;
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++)
            {
                double limit = Roundoff * Math.Abs(actual[r, c]);
                // The bound grows with the size of every product summed into expected[r,c]. For an
                // identity transform and a source entry of 100, the limit is 200 times Roundoff.
                for (int i = 0; i < 4; i++) limit += Roundoff * Math.Abs(transform[r, i] * source.BlockTransform[i, c]);
                if (Math.Abs(expected[r, c] - actual[r, c]) > limit) return false;
            }
        return true;
    }
    internal static void TransformAttributes(BlockReference source, BlockReference target, Transaction tr, IdMapping mapping, IReadOnlyDictionary<ObjectId, string> aliases, Matrix3d transform, CancellationToken token)
    {
        foreach (ObjectId id in source.AttributeCollection)
        {
            token.ThrowIfCancellationRequested();
            if (!mapping.Contains(id) || !mapping[id].IsCloned) throw new NotSupportedException("图块属性未由原生克隆保持。");
            AttributeReference sourceAttribute = (AttributeReference)tr.GetObject(id, OpenMode.ForRead), targetAttribute = (AttributeReference)tr.GetObject(mapping[id].Value, OpenMode.ForWrite);
            using AttributeReference existing = (AttributeReference)sourceAttribute.Clone();
            existing.TransformBy(transform); string expected = Signature(existing, aliases);
            // Skipped when the attribute already moved with its block reference.
            if (Signature(targetAttribute, aliases) == expected) continue;
            // Otherwise it must still match its untransformed source, so a change made elsewhere
            // is reported as stale rather than transformed again.
            if (Signature(targetAttribute, aliases) != Signature(sourceAttribute, aliases)) throw EntityInputState.Stale();
            targetAttribute.TransformBy(transform);
            if (Signature(targetAttribute, aliases) != expected) throw EntityInputState.Stale();
        }
        // Checked after the loop so that a clone with extra attributes is also rejected.
        if (source.AttributeCollection.Count != target.AttributeCollection.Count) throw EntityInputState.Stale();
    }
    /// <summary>
    /// Records the stored state of value and then, recursively, of each owned object; ids already
    /// present are skipped, which also ends cycles.
    /// </summary>
    internal static void Capture(DBObject value, Transaction tr, Dictionary<ObjectId, string> guards, CancellationToken token) { token.ThrowIfCancellationRequested(); if (guards.ContainsKey(value.ObjectId)) return; guards.Add(value.ObjectId, StoredStateFiler.Read(value)); foreach (ObjectId id in StoredStateFiler.ReadOwned(value)) Capture(tr.GetObject(id, OpenMode.ForRead), tr, guards, token); }
}
