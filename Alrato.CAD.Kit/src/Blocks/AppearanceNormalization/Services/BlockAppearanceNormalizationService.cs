/*
 * Splits block normalization into an analysis pass and a write pass that exchange a
 * BlockAppearancePreview. Analyze reads the drawing in a transaction it never commits, filters the
 * selected references and their definitions, snapshots each accepted definition's member entities,
 * and asks BlockAppearancePlanner for the change plan. Apply checks that the database, current
 * space, references and definition members are unchanged, then writes only layer and color. Before
 * committing, it checks the targets again and compares protected state captured before and after
 * the writes. Any failed check throws inside the transaction, so nothing is committed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Calculation;
using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Services;

/// <summary>把块化对象整理为跟随图层的图块；预览与应用共用同一选择、定义校验和修改计划，不绑定 UI 或插件主程序。</summary>
public sealed partial class BlockAppearanceNormalizationService
{
    /// <summary>
    /// ACI index 256 means ByLayer, so assigning it makes the entity's ColorMethod ByLayer, which
    /// is what Apply's final target check tests.
    /// </summary>
    private const short ByLayerColorIndex = 256;

    /// <summary>只原地分析和规划，不修改 AutoCAD，也不创建撤销记录；调用时不得存在活动事务。</summary>
    public BlockAppearancePreview Analyze(
        AcDb.Database database,
        IEnumerable<AcDb.ObjectId> selectedIds,
        BlockAppearanceOptions options,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (selectedIds is null) throw new ArgumentNullException(nameof(selectedIds));
        if (options is null) throw new ArgumentNullException(nameof(options));

        // Duplicate ids count once, so the selected count in the summary is the count after
        // de-duplication.
        var selected = selectedIds.Distinct().ToArray();
        // Despite its name, this caches the snapshot of every definition analyzed so far, keyed by
        // definition id. A definition shared by several references is walked only once, and its
        // Count supplies the next definition key.
        var rejectedDefinitions = new Dictionary<AcDb.ObjectId, BlockAppearanceDefinitionSnapshot>();
        var definitionSnapshots = new List<BlockAppearanceDefinitionSnapshot>();
        var references = new List<BlockAppearanceReferenceBinding>();
        var definitionBindings = new List<BlockAppearanceDefinitionBinding>();
        // Keyed by the integer entity key; entities rejected below get a key but no binding.
        var entityBindings = new Dictionary<int, BlockAppearanceEntityBinding>();
        var skipped = new Dictionary<BlockAppearanceSkipReason, int>();
        // Captured once, before the loop. References owned by any other space are skipped, and
        // Apply refuses to run if the current space differs from this id.
        var currentSpaceId = database.CurrentSpaceId;
        var nextEntityKey = 0;

        // The transaction is only read through and is disposed without Commit.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            foreach (var id in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsLiveId(database, id))
                {
                    Increment(skipped, BlockAppearanceSkipReason.InvalidSelection);
                    continue;
                }

                // Anything that is not a block reference, or a block reference owned by another
                // space, is counted under the same skip reason.
                if (transaction.GetObject(id, AcDb.OpenMode.ForRead) is not AcDb.BlockReference reference ||
                    reference.OwnerId != currentSpaceId)
                {
                    Increment(skipped, BlockAppearanceSkipReason.NotCurrentSpaceBlockReference);
                    continue;
                }

                var definition = (AcDb.BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, AcDb.OpenMode.ForRead);
                // A rejected definition drops the whole reference: it is neither bound nor
                // snapshotted.
                if (GetDefinitionRejection(reference, definition) is { } definitionReason)
                {
                    Increment(skipped, definitionReason);
                    continue;
                }

                references.Add(new BlockAppearanceReferenceBinding(id, definition.ObjectId));
                // Only the first reference to a definition builds its snapshot. Later references
                // reuse it, so three accepted references to one block add the same snapshot to
                // definitionSnapshots three times.
                if (!rejectedDefinitions.TryGetValue(definition.ObjectId, out var candidate))
                {
                    var entities = new List<BlockAppearanceEntitySnapshot>();
                    // The member ids are materialized in enumeration order because
                    // ValidateStructure later compares them with SequenceEqual; a reordered, added
                    // or removed member makes the preview stale.
                    var children = definition.Cast<AcDb.ObjectId>().ToArray();
                    foreach (var childId in children)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entity = transaction.GetObject(childId, AcDb.OpenMode.ForRead) as AcDb.Entity;
                        // The key is assigned before the rejection check, so keys start at 1 and
                        // stay unique across all definitions, including for rejected entities.
                        var key = ++nextEntityKey;
                        if (GetEntityRejection(entity, transaction) is { } entityReason)
                        {
                            // Rejected entities stay in the snapshot with both flags false and
                            // their reason, so the planner sees them.
                            entities.Add(new BlockAppearanceEntitySnapshot(key, false, false, entityReason));
                            Trace($"skip entity={childId} reason={entityReason}");
                            continue;
                        }

                        // Non-null here because GetEntityRejection returns ProxyOrCustomEntity for
                        // a null entity.
                        var current = entity!;
                        using var originalColor = current.Color;
                        entities.Add(new BlockAppearanceEntitySnapshot(
                            key,
                            current.LayerId == database.LayerZero,
                            originalColor.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByLayer,
                            null));
                        // The binding records the id, the owning definition, and the layer and
                        // color read here.
                        entityBindings.Add(key, new BlockAppearanceEntityBinding(childId, definition.ObjectId, current.LayerId, ReadColor(originalColor)));
                    }

                    // The definition key is the cache count before insertion, so definitions are
                    // numbered 0, 1, 2 in the order first encountered.
                    candidate = new BlockAppearanceDefinitionSnapshot(rejectedDefinitions.Count, definition.Name, entities.AsReadOnly());
                    rejectedDefinitions.Add(definition.ObjectId, candidate);
                    definitionBindings.Add(new BlockAppearanceDefinitionBinding(definition.ObjectId, definition.Name, children));
                }

                definitionSnapshots.Add(candidate);
            }
        }

        // The planner's own skip counts are added to the selection and definition counts gathered
        // above.
        var plan = BlockAppearancePlanner.CreatePlan(definitionSnapshots, options);
        foreach (var item in plan.Skipped) Increment(skipped, item.Key, item.Value);
        var summary = new BlockAppearanceSummary(
            selected.Length,
            references.Count,
            options,
            plan.Definitions,
            new ReadOnlyDictionary<BlockAppearanceSkipReason, int>(skipped));
        Trace($"analyzed selected={selected.Length} definitions={plan.Definitions.Count} changes={plan.Changes.Count}");
        return new BlockAppearancePreview(
            database,
            currentSpaceId,
            summary,
            plan,
            references.AsReadOnly(),
            definitionBindings.AsReadOnly(),
            new ReadOnlyDictionary<int, BlockAppearanceEntityBinding>(entityBindings));
    }

    /// <summary>应用前重新校验块定义选择；预览已授权则事务内只改图层与继承颜色，其余修改均失败并由 AutoCAD 撤销整批。</summary>
    public BlockAppearanceResult Apply(
        AcDb.Database database,
        BlockAppearancePreview preview,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        if (!IsSameDatabase(database, preview.SourceDatabase))
            throw new ArgumentException("预览属于其他数据库，请重新生成预览。", nameof(preview));
        cancellationToken.ThrowIfCancellationRequested();
        // An empty plan returns all zeros before the undo and space checks, and no transaction is
        // started.
        if (preview.Plan.Changes.Count == 0) return new BlockAppearanceResult(0, 0, 0, 0);

        // Undo recording must be on; otherwise Apply throws before starting a transaction.
        if (!database.UndoRecording)
            throw new InvalidOperationException("当前数据库未启用撤销记录，无法保证失败回滚。请启用撤销后重新执行；本次未修改图纸。");
        if (database.CurrentSpaceId != preview.CurrentSpace)
            throw new InvalidOperationException("当前空间已变化，请重新预览。未执行修改。");

        using var transaction = database.TransactionManager.StartTransaction();
        ValidateStructure(database, transaction, preview, cancellationToken);
        // Every planned target is opened read-only through OpenVerifiedEntity before anything is
        // written, so if that call throws for any target, the drawing is still unmodified.
        foreach (var change in preview.Plan.Changes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            OpenVerifiedEntity(
                database,
                transaction,
                preview.Entities[change.EntityKey],
                AcDb.OpenMode.ForRead);
        }

        // Covers every bound entity of the accepted definitions, not just the ones the plan
        // changes.
        var protectedIds = preview.Entities.Values.Select(binding => binding.Id).Distinct().ToArray();
        var beforeWrite = BlockAppearanceProtectedState.Capture(
            database,
            transaction,
            protectedIds,
            preview.Summary.Options,
            cancellationToken);

        foreach (var change in preview.Plan.Changes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var binding = preview.Entities[change.EntityKey];
            var entity = OpenVerifiedEntity(database, transaction, binding, AcDb.OpenMode.ForWrite);
            cancellationToken.ThrowIfCancellationRequested();
            // Layer and color are the only properties assigned; every other difference is caught
            // by the after-write comparison.
            if (change.SetLayerToZero) entity.LayerId = database.LayerZero;
            if (change.SetColorByLayer) entity.ColorIndex = ByLayerColorIndex;
            Trace($"apply entity={binding.Id} layer={change.SetLayerToZero} color={change.SetColorByLayer}");
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Counts: distinct definitions touched, total changes, layer changes and color changes.
        // For two changes in definition 0, one setting both and one setting only color, the result
        // is (1, 2, 1, 2).
        var result = new BlockAppearanceResult(
            preview.Plan.Changes.Select(change => change.DefinitionKey).Distinct().Count(),
            preview.Plan.Changes.Count,
            preview.Plan.Changes.Count(change => change.SetLayerToZero),
            preview.Plan.Changes.Count(change => change.SetColorByLayer));
        Trace($"committing changes={preview.Plan.Changes.Count}");

        // Checks every bound entity against the options, not just the changed ones. With
        // SetLayerToZero on, any bound entity still off layer 0 throws, and likewise for color
        // with SetColorByLayer.
        foreach (var binding in preview.Entities.Values)
        {
            var entity = (AcDb.Entity)transaction.GetObject(binding.Id, AcDb.OpenMode.ForRead);
            using var written = entity.Color;
            if ((preview.Summary.Options.SetLayerToZero && entity.LayerId != database.LayerZero) ||
                (preview.Summary.Options.SetColorByLayer && written.ColorMethod != Autodesk.AutoCAD.Colors.ColorMethod.ByLayer))
                throw new InvalidOperationException("图块外观未达到已确认的图层/颜色目标，整批回滚。");
        }

        var afterWrite = BlockAppearanceProtectedState.Capture(
            database,
            transaction,
            protectedIds,
            preview.Summary.Options,
            cancellationToken);
        // Any inequality between the two captures throws before Commit, so the transaction ends
        // uncommitted.
        if (beforeWrite != afterWrite)
        {
            Trace("protected entity/owned graph differs from the authorized appearance plan");
            throw new InvalidOperationException("图块几何、拥有对象或未授权属性发生变化，整批回滚。");
        }

        // Structure is checked again after the writes so that Commit only follows a fully
        // revalidated state.
        ValidateStructure(database, transaction, preview, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// The current space must match. Each bound reference must still be live, owned by that space,
    /// point at the same definition and pass the definition checks. Each bound definition must keep
    /// its name and exactly the same member ids in the same order. Any mismatch throws
    /// StalePreview.
    /// </summary>
    private static void ValidateStructure(AcDb.Database database, AcDb.Transaction transaction, BlockAppearancePreview preview, CancellationToken cancellationToken)
    {
        if (database.CurrentSpaceId != preview.CurrentSpace) throw StalePreview();
        foreach (var reference in preview.References)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsLiveId(database, reference.Id) ||
                transaction.GetObject(reference.Id, AcDb.OpenMode.ForRead) is not AcDb.BlockReference current ||
                current.OwnerId != preview.CurrentSpace ||
                current.BlockTableRecord != reference.DefinitionId)
                throw StalePreview();

            var definition = (AcDb.BlockTableRecord)transaction.GetObject(reference.DefinitionId, AcDb.OpenMode.ForRead);
            if (GetDefinitionRejection(current, definition) is not null) throw StalePreview();
        }
        foreach (var binding in preview.Definitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsLiveId(database, binding.Id)) throw StalePreview();
            var definition = (AcDb.BlockTableRecord)transaction.GetObject(binding.Id, AcDb.OpenMode.ForRead);
            if (definition.Name != binding.Name || !definition.Cast<AcDb.ObjectId>().SequenceEqual(binding.Members)) throw StalePreview();
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins; for example, a dynamic block that is also
    /// an external reference reports ExternalReference.
    /// </summary>
    private static BlockAppearanceSkipReason? GetDefinitionRejection(AcDb.BlockReference reference, AcDb.BlockTableRecord definition) =>
        !IsKnownSdkEntity(reference) ? BlockAppearanceSkipReason.ProxyOrCustomEntity :
        definition.IsFromExternalReference || definition.IsFromOverlayReference || definition.IsDependent ? BlockAppearanceSkipReason.ExternalReference :
        reference.IsDynamicBlock || definition.IsDynamicBlock || definition.IsAnonymous ? BlockAppearanceSkipReason.DynamicOrAnonymousBlock :
        definition.IsLayout ? BlockAppearanceSkipReason.UnsupportedDefinition : null;

    /// <summary>
    /// Nested references and attributes are classified before the null and type checks; a locked
    /// layer is tested last and only for entities that passed the others.
    /// </summary>
    private static BlockAppearanceSkipReason? GetEntityRejection(AcDb.Entity? entity, AcDb.Transaction transaction)
    {
        if (entity is AcDb.BlockReference) return BlockAppearanceSkipReason.NestedBlockReference;
        if (entity is AcDb.AttributeDefinition or AcDb.AttributeReference) return BlockAppearanceSkipReason.Attribute;
        if (entity is null || !IsKnownSdkEntity(entity)) return BlockAppearanceSkipReason.ProxyOrCustomEntity;
        var layer = (AcDb.LayerTableRecord)transaction.GetObject(entity.LayerId, AcDb.OpenMode.ForRead);
        return layer.IsLocked ? BlockAppearanceSkipReason.LockedLayer : null;
    }

    /// <summary>
    /// Rejects proxies, the bare Entity wrapper and types from other assemblies. It also rejects an
    /// entity whose runtime RX class name differs from the RX class registered for its managed
    /// type, such as a custom class exposed through a base managed wrapper.
    /// </summary>
    private static bool IsKnownSdkEntity(AcDb.Entity entity)
    {
        var runtimeType = entity.GetType();
        if (entity is AcDb.ProxyEntity || runtimeType == typeof(AcDb.Entity) ||
            runtimeType.Assembly != typeof(AcDb.Entity).Assembly) return false;
        return string.Equals(
            entity.GetRXClass().Name,
            Autodesk.AutoCAD.Runtime.RXObject.GetClass(runtimeType)?.Name,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps the true color along with the color and book names, not just the method.
    /// </summary>
    private static BlockAppearanceColorState ReadColor(Autodesk.AutoCAD.Colors.Color color) =>
        new(color.EntityColor, color.ColorName, color.BookName);

    private static void ValidateDatabase(AcDb.Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // Both public entry points require no transaction to be open on the database.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("请在外层事务结束后调用图块整理服务。");
    }

    /// <summary>
    /// An id passes only if it is non-null, valid, not erased and belongs to the given database.
    /// </summary>
    private static bool IsLiveId(AcDb.Database database, AcDb.ObjectId id) =>
        !id.IsNull && id.IsValid && !id.IsErased && IsSameDatabase(id.Database, database);

    /// <summary>
    /// Compares unmanaged pointers, so two managed wrappers of the same database count as equal.
    /// </summary>
    private static bool IsSameDatabase(AcDb.Database first, AcDb.Database second) => first.UnmanagedObject == second.UnmanagedObject;
    private static InvalidOperationException StalePreview() => new("块定义、选择对象或待修改属性已变化，请重新预览。未提交任何修改。");
    /// <summary>
    /// A missing reason starts at zero; amount defaults to 1 for single skips.
    /// </summary>
    private static void Increment(Dictionary<BlockAppearanceSkipReason, int> counts, BlockAppearanceSkipReason reason, int amount = 1)
    {
        counts.TryGetValue(reason, out var current);
        counts[reason] = current + amount;
    }

    /// <summary>
    /// Under Conditional("DEBUG"), calls and their interpolated arguments are dropped from
    /// non-DEBUG builds.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void Trace(string message) => System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][BlockNormalize] {message}");
}
