/*
 * Creates a batch of linear dimensions inside one transaction and commits only when every check
 * passes. It first checks that the database, the current space and undo recording are as expected.
 * After that, the local Current function re-reads the style and layer environment at several
 * points and compares it with the previewed one. A CreationWriteScope watches for any existing
 * space member or dependency being opened for write. Each dimension is appended, recomputed and
 * verified, and its text position is recorded. A second pass re-reads every dimension to confirm
 * that earlier text positions did not move, and any throw ends the transaction uncommitted.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

internal static class CreationLinearBatchWriter
{
    internal static DimensionCreationResult Apply(
        Database database,
        Database expectedDatabase,
        ObjectId expectedSpace,
        DimensionCreationOptions options,
        IReadOnlyList<DimensionCreationItem> items,
        CreationEnvironment environment,
        IEnumerable<ObjectId> dependencies,
        Action<Transaction> verifySources,
        CancellationToken token)
    {
        // Comparing unmanaged pointers lets another managed wrapper of the same drawing pass,
        // while a different drawing or a space switch since the preview is rejected.
        if (database.UnmanagedObject != expectedDatabase.UnmanagedObject ||
            database.CurrentSpaceId != expectedSpace)
        {
            throw new InvalidOperationException("数据库或空间已变化，请重新预览。");
        }
        DimensionBlockRecompute.RequireWorkingDatabase(database);
        if (!database.UndoRecording)
        {
            throw new InvalidOperationException("撤销记录未启用，不能创建本次批次。");
        }
        DimensionCreationService.Cancel(token);
        using var transaction = database.TransactionManager.StartTransaction();
        Current();
        verifySources(transaction);
        var space = (BlockTableRecord)transaction.GetObject(expectedSpace, OpenMode.ForRead);
        // This snapshot of non-erased members is taken before any write, and it serves both as the
        // write guard set and as the base for the final membership check.
        var original = space.Cast<ObjectId>().Where(id => !id.IsErased).ToHashSet();
        // Passing true makes the scope throw as soon as an original member or dependency is opened
        // for modify, instead of waiting for Verify.
        using var scope = new CreationWriteScope(
            database,
            original.Concat(dependencies).ToHashSet(),
            true);
        var style = (DimStyleTableRecord)transaction.GetObject(environment.StyleId, OpenMode.ForRead);
        // The prepared style is disposable, and its Dimscale is replaced by the environment's
        // OutputScale, so every dimension uses the previewed scale.
        using var prepared = CreationEnvironment.ReadStyle(database, style, options);
        prepared.Dimscale = environment.OutputScale;
        var ids = new List<ObjectId>();
        var expected = new List<CreationPoint>();
        foreach (var spec in items)
        {
            DimensionCreationService.Cancel(token);
            Current();
            using var dimension = DimensionCreationService.CreateLinear(database, options, spec, environment, prepared);
            // The space stays open for read until the first append, which upgrades it once for the
            // rest of the loop.
            if (!space.IsWriteEnabled) space.UpgradeOpen();
            var id = space.AppendEntity(dimension);
            transaction.AddNewlyCreatedDBObject(dimension, true);
            ids.Add(id);
            DimensionCreationService.Trace(
                "linear batch resident " + id.Handle + " item=" + spec.Index + " before recompute");
            DimensionCreationService.Cancel(token);
            scope.Verify();
            // Recompute runs only after the dimension is resident in the database. The scope is
            // checked on both sides of it, so that a write to an existing object is caught at
            // once.
            DimensionBlockRecompute.Run(database, dimension);
            DimensionCreationService.Cancel(token);
            scope.Verify();
            DimensionCreationService.VerifyLinear(dimension, spec, options, environment);
            var actual = Plain(dimension);
            // A text position that is not finite, or whose local Z exceeds LengthTolerance, lies
            // off the working plane. For example, with a tolerance of 0.001, a local Z of 0.01
            // aborts the whole batch.
            if (!actual.IsFinite || Math.Abs(options.Frame.ToLocal(actual).Z) > options.LengthTolerance)
            {
                throw new InvalidOperationException("新标注文字位置不在工作平面，整批未提交。");
            }
            expected.Add(actual);
        }
        verifySources(transaction);
        Current();
        // Recomputing a later dimension could shift an earlier one, so each position must stay
        // within LengthTolerance of the value recorded in the loop. Each item appended exactly one
        // id, so ids[i] matches items[i].
        for (var i = 0; i < ids.Count; i++)
        {
            DimensionCreationService.Cancel(token);
            var dimension = (Dimension)transaction.GetObject(ids[i], OpenMode.ForRead);
            DimensionCreationService.VerifyLinear(dimension, items[i], options, environment);
            var stable = Plain(dimension);
            if (!stable.IsFinite || stable.DistanceTo(expected[i]) > options.LengthTolerance)
            {
                throw new InvalidOperationException("较早创建的文字位置在批次中变化，整批未提交。");
            }
        }
        // SetEquals fails if anything other than the new ids was added, or if an original member
        // was erased during the batch.
        original.UnionWith(ids);
        if (!original.SetEquals(space.Cast<ObjectId>().Where(id => !id.IsErased)))
        {
            throw new InvalidOperationException("空间成员变化超出本次新建授权，整批未提交。");
        }
        DimensionCreationService.Cancel(token);
        scope.Verify();
        // The result is built before Commit, so a failing Commit returns nothing.
        var result = new DimensionCreationResult(Array.AsReadOnly(ids.ToArray()), true);
        transaction.Commit();
        return result;
        CreationPoint Plain(Dimension value)
        {
            var point = value.TextPosition;
            return new(point.X, point.Y, point.Z);
        }
        // The environment is re-read through the same transaction and compared with the previewed
        // one. This runs before the loop, before each item and after the loop.
        void Current()
        {
            if (database.CurrentSpaceId != expectedSpace || !environment.Matches(CreationEnvironment.Read(database, transaction, options)))
                throw new InvalidOperationException("样式、依赖、输出层或空间变化，请重新预览；本次未提交。");
        }
    }
}
