/*
 * Copies a set of entities along a list of displacement vectors in two phases. PrepareArray and
 * PrepareDivide wrap a calculator call in a function of the distinct source count and hand it to
 * Prepare. Prepare reads and freezes each source in an uncommitted transaction and returns an
 * ObjectCopyPreview. Apply takes that preview and re-checks the frozen state through a Guard
 * closure before, during and after cloning. It clones every source once per displacement and
 * commits only when the clone count matches the preview.
 */
using System.Collections.ObjectModel;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit.Objects.Arrangement.Calculation;
using Alrato.CAD.Kit.Objects.Arrangement.Models;
using Alrato.CAD.Kit.Runtime.Entities;

namespace Alrato.CAD.Kit.Objects.Arrangement.Services;

public sealed class ObjectCopyService {
    /// <summary>
    /// The calculator call is deferred in a lambda because the count it needs, the number of
    /// distinct sources, is only known inside Prepare.
    /// </summary>
    public ObjectCopyPreview PrepareArray(
        Database database,
        IEnumerable<ObjectId> sourceIds,
        Vector3d step,
        int additionalCopies,
        CancellationToken cancellationToken = default)
        => Prepare(
            database,
            sourceIds,
            count => ObjectArrangementCalculator.Array(
                new ArrangementVector(step.X, step.Y, step.Z),
                additionalCopies,
                count),
            $"线性阵列：新增 {additionalCopies} 份，另保留原组",
            cancellationToken);

    /// <summary>
    /// The calculator gets the whole base-to-end vector and totalCount, which by the description
    /// includes the original group.
    /// </summary>
    public ObjectCopyPreview PrepareDivide(
        Database database,
        IEnumerable<ObjectId> sourceIds,
        Point3d basePoint,
        Point3d endPoint,
        int totalCount,
        CancellationToken cancellationToken = default) {
        // Both points go to ArrangementCad.Point before the vector is formed and before any
        // transaction opens.
        ArrangementCad.Point(basePoint);
        ArrangementCad.Point(endPoint);
        var vector = endPoint - basePoint;

        return Prepare(
            database,
            sourceIds,
            count => ObjectArrangementCalculator.Divide(
                new ArrangementVector(vector.X, vector.Y, vector.Z),
                totalCount,
                count),
            $"定分复制：含原组共 {totalCount} 份，最后一份到终点",
            cancellationToken);
    }

    public ObjectCopyResult Apply(
        Database database,
        ObjectCopyPreview preview,
        CancellationToken cancellationToken = default) {
        ArrangementCad.Validate(database);
        if (preview is null) {
            throw new ArgumentNullException(nameof(preview));
        }

        cancellationToken.ThrowIfCancellationRequested();
        EntityCloneBatch.EnsureUndo(database);
        // Disposal in finally without Commit aborts the transaction, so any throw below discards
        // every clone made so far.
        var tr = database.TransactionManager.StartTransaction();
        try {
            var sources = preview.Sources.ToArray();
            var outputs = new List<IReadOnlyDictionary<ObjectId, ObjectId>>();
            var references = new HashSet<ObjectId>();
            var guards = new Dictionary<ObjectId, string>();
            var created = new List<ObjectId>();
            // Guard is run once before cloning, handed to each Copy call, and run again after the
            // loop, so cancellation or a failed check at any point aborts the whole batch.
            var Guard = () => {
                ArrangementCad.VerifyContext(database);
                cancellationToken.ThrowIfCancellationRequested();
                EntityCloneBatch.EnsureUndo(database);
                preview.State.Validate(database, tr, cancellationToken, addedBlockReferences: references);
                ArrangementCad.VerifyGuards(tr, guards, cancellationToken);
            };
            Guard();
            // Each displacement becomes a pure translation applied to all sources; two sources and
            // three displacements give three maps and six created ids.
            foreach (var displacement in preview.Displacements) {
                cancellationToken.ThrowIfCancellationRequested();
                ArrangementCad.VerifyMembers(database, tr, preview.Members, created);
                var copy = EntityCloneBatch.Copy(
                    database,
                    tr,
                    sources,
                    Matrix3d.Displacement(
                        new Vector3d(displacement.X, displacement.Y, displacement.Z)),
                    ObjectId.Null,
                    references,
                    guards,
                    Guard,
                    cancellationToken);
                outputs.Add(copy);
                created.AddRange(sources.Select(id => copy[id]));
            }
            Guard();
            ArrangementCad.VerifyMembers(database, tr, preview.Members, created);
            // A count other than the preview's CreatedCount is reported as stale input and the
            // transaction is left uncommitted.
            if (created.Count != preview.CreatedCount) {
                throw EntityInputState.Stale();
            }
            cancellationToken.ThrowIfCancellationRequested();
            tr.Commit();
            ArrangementCad.Trace(
                $"Stage=Commit; Operation=Copy; Sources={preview.Sources.Count}; Created={created.Count}");
            return new ObjectCopyResult(outputs.AsReadOnly());
        } finally {
            tr?.Dispose();
        }
    }

    private static ObjectCopyPreview Prepare(
        Database db,
        IEnumerable<ObjectId> sourceIds,
        Func<int, ReadOnlyCollection<ArrangementVector>> offsets,
        string description,
        CancellationToken token) {
        ArrangementCad.Validate(db);
        if (sourceIds is null) {
            throw new ArgumentNullException(nameof(sourceIds));
        }
        // Duplicates are dropped first, so [A, B, A] becomes [A, B] and offsets is called with 2.
        var sources = sourceIds.Distinct().ToArray();
        var vectors = offsets(sources.Length);
        // This transaction is disposed without Commit, so preparing never writes to the database.
        using var tr = db.TransactionManager.StartTransaction();
        var state = new EntityInputState(db);
        var sourceSet = new HashSet<ObjectId>();
        foreach (var id in sources) {
            token.ThrowIfCancellationRequested();
            var entity = ArrangementCad.Read(db, id, tr);
            ArrangementCad.Freeze(
                entity, db, tr, state, token, sourceSet, source: true);
        }
        state.Validate(db, tr, token);
        ArrangementCad.Trace(
            $"Stage=Prepare; Operation=Copy; Sources={sources.Length}; Copies={vectors.Count}");
        // Members are captured here so Apply can compare them through VerifyMembers.
        return new ObjectCopyPreview(state,
            ArrangementCad.Members(db, tr),
            Array.AsReadOnly(sources),
            vectors,
            description);
    }
}
