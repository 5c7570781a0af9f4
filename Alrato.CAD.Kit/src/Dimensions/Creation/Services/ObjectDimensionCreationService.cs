/*
 * Creates linear and radius dimensions for selected objects in two phases. Analyze reads the
 * creation environment and each distinct source inside a transaction that is never committed,
 * sorts the sources by key and builds a plan. Apply later writes that plan as one all-or-nothing
 * batch. Apply re-reads the environment and sources before, during and after writing, and throws
 * on any difference, so the transaction is disposed uncommitted. Both methods refuse to run while
 * any other transaction is active, because they open and own their own transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

public sealed class ObjectDimensionCreationService
{
    /// <summary>
    /// Passed as the leader length to every RadialDimension that CreateRadius builds.
    /// </summary>
    private const double NativeLeaderLength = 0;

    /// <summary>
    /// Produces a preview even when something is refused. An options refusal or an environment read
    /// failure is stored as the refusal text. A source that fails to read becomes an issue, and the
    /// remaining sources are still read.
    /// </summary>
    public ObjectDimensionCreationPreview Analyze(
        Database database,
        IEnumerable<ObjectId> selectedIds,
        ObjectDimensionCreationOptions options,
        CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (selectedIds == null) throw new ArgumentNullException(nameof(selectedIds));
        if (options == null) throw new ArgumentNullException(nameof(options));
        DimensionCreationService.Cancel(cancellationToken);
        var states = new List<ObjectCreationSourceState>();
        var issues = new List<ObjectDimensionSourceIssue>();
        // Stays null when the options are refused or the environment cannot be read. The plan then
        // uses a measurement factor of 1.
        CreationEnvironment environment = null;
        var refusal = DimensionCreationPlanner.ValidateOptions(options.Common);
        if (refusal == null)
        {
            try
            {
                // No Commit is ever called on this transaction, so disposing it at the end of the
                // try block discards everything it opened.
                using var t = database.TransactionManager.StartTransaction();
                environment = CreationEnvironment.Read(database, t, options.Common);
                // Distinct makes a duplicated id produce a single state or issue.
                foreach (var id in selectedIds.Distinct())
                {
                    DimensionCreationService.Cancel(cancellationToken);
                    // Set before the inner try so that an issue still has a label if reading the
                    // handle throws.
                    var identity = id.ToString();
                    try
                    {
                        // A null id is labelled with a fixed placeholder instead of a handle.
                        identity = id.IsNull ? "(空标识)" : id.Handle.ToString();
                        states.Add(ObjectCreationSourceState.Read(database, t, id, options, cancellationToken));
                    }
                    catch (System.Exception exception) when (Readable(exception))
                    {
                        issues.Add(new(identity, exception.Message));
                        DimensionCreationService.Trace($"objects source refusal {identity}: {exception}");
                    }
                }
            }
            catch (System.Exception exception) when (Readable(exception))
            {
                refusal = exception.Message;
                DimensionCreationService.Trace($"objects environment refusal: {exception}");
            }
        }

        // The ordinal sort makes the plan order follow source keys, not selection order or
        // culture.
        var ordered = states.OrderBy(source => source.Data.Key, StringComparer.Ordinal).ToArray();
        var plan = ObjectDimensionCreationPlanner.Build(
            ordered.Select(source => source.Data).ToArray(), options,
            environment?.MeasurementFactor ?? 1);
        DimensionCreationService.Cancel(cancellationToken);
        DimensionCreationService.Trace($"objects analyze sources={states.Count} issues={issues.Count} outputs={plan.CreatedCount} reference={options.ReferencePoint} reason={refusal ?? plan.Reason ?? "none"}; readonly");
        // Stores the database and its current space so Apply can reject a preview whose context
        // has changed.
        return new(
            database, database.CurrentSpaceId, options, ordered, issues, plan,
            environment, refusal);
    }

    public ObjectDimensionCreationResult Apply(
        Database database,
        ObjectDimensionCreationPreview preview,
        CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (preview == null) throw new ArgumentNullException(nameof(preview));
        // A preview with refusals, or without an environment, is never partly applied.
        if (!preview.CanApply || preview.Environment == null)
            throw new InvalidOperationException("对象批次含拒绝项或不完整，不能部分创建。");
        // Compares the underlying native databases, so another managed wrapper of the same drawing
        // still passes.
        if (database.UnmanagedObject != preview.Database.UnmanagedObject
            || database.CurrentSpaceId != preview.Space)
            throw new InvalidOperationException("数据库或当前空间变化，请重新预览。");

        DimensionBlockRecompute.RequireWorkingDatabase(database);
        if (!database.UndoRecording)
            throw new InvalidOperationException("撤销记录未启用，不能创建本次批次。");
        DimensionCreationService.Cancel(cancellationToken);
        // This transaction is not in a using block. The finally block disposes it, and any throw
        // before Commit discards every appended dimension.
        var transaction = database.TransactionManager.StartTransaction();
        try
        {
            VerifyContext(database, transaction, preview, preview.Environment, cancellationToken);
            var space = (BlockTableRecord)transaction.GetObject(preview.Space, OpenMode.ForRead);
            // Snapshot of the space members before writing. It is used for the membership check at
            // the end.
            var original = space.Cast<ObjectId>().ToHashSet();
            // The write scope receives the original members plus every source's dependency ids.
            var expected = original.Concat(preview.States.SelectMany(
                source => source.Dependencies.Keys)).ToHashSet();
            using var scope = new CreationWriteScope(database, expected, true);
            var style = (DimStyleTableRecord)transaction.GetObject(
                preview.Environment.StyleId, OpenMode.ForRead);
            using var creationStyle = CreationEnvironment.ReadStyle(database, style, preview.Options.Common);
            // Only the style copy used for creation gets the environment's output scale as its
            // Dimscale.
            creationStyle.Dimscale = preview.Environment.OutputScale;
            // Linear items are flattened in chain order. They are created first, so created and
            // positions hold all linear entries before the radius entries.
            var items = preview.Plan.Chains.SelectMany(chain => chain.Items).ToArray();
            var created = new List<ObjectId>();
            var positions = new List<CreationPoint>();

            foreach (var item in items)
            {
                DimensionCreationService.Cancel(cancellationToken);
                // The environment is re-checked before each item, so a change caused by an earlier
                // write stops the batch.
                VerifyEnvironment(database, transaction, preview, preview.Environment);
                using var dimension = DimensionCreationService.CreateLinear(
                    database, preview.Options.Common, item, preview.Environment, creationStyle);
                AppendVerifyAndRecompute(database, transaction, scope, space, dimension,
                    $"linear:{item.Index}", created, cancellationToken);
                DimensionCreationService.VerifyLinear(
                    dimension, item, preview.Options.Common, preview.Environment);
                VerifyAndRecordAnnotation(
                    dimension, preview.Options, positions);
            }

            foreach (var item in preview.Plan.Radii)
            {
                DimensionCreationService.Cancel(cancellationToken);
                VerifyEnvironment(database, transaction, preview, preview.Environment);
                using var dimension = CreateRadius(database, item, preview.Options, preview.Environment,
                    creationStyle);
                AppendVerifyAndRecompute(database, transaction, scope, space, dimension,
                    $"radius:{item.SourceKey}/{item.FeatureKey}", created, cancellationToken);
                VerifyRadius(dimension, item, preview.Options, preview.Environment);
                VerifyAndRecordAnnotation(
                    dimension, preview.Options, positions);
            }

            // Runs after all writes, to confirm that creating the dimensions did not alter any
            // source or the environment.
            VerifyContext(database, transaction, preview, preview.Environment, cancellationToken);
            // Reads back every created dimension. Index i maps to items[i] while i is below the
            // linear count, and otherwise to Radii[i - items.Length]. With 3 linear items and 2
            // radii, index 4 maps to Radii[1]. Each text position must still be within
            // LengthTolerance of the position recorded right after its own recompute.
            for (var index = 0; index < created.Count; index++)
            {
                DimensionCreationService.Cancel(cancellationToken);
                var stored = (Dimension)transaction.GetObject(created[index], OpenMode.ForRead);
                if (index < items.Length) DimensionCreationService.VerifyLinear(
                    stored, items[index], preview.Options.Common, preview.Environment);
                else VerifyRadius(stored, preview.Plan.Radii[index - items.Length], preview.Options,
                    preview.Environment);
                var text = Plain(stored.TextPosition);
                if (!text.IsFinite || text.DistanceTo(positions[index]) > preview.Options.LengthTolerance)
                    throw new InvalidOperationException("较早创建的标注文字位置在批次中发生变化，整批未提交。");
            }
            VerifyContext(database, transaction, preview, preview.Environment, cancellationToken);
            // After this union, the space's non-erased members must equal exactly the original
            // members plus the new ids. Any other added or erased entity aborts the batch.
            original.UnionWith(created);
            if (!original.SetEquals(space.Cast<ObjectId>().Where(id => !id.IsErased)))
                throw new InvalidOperationException("空间成员变化超出本次新建授权，整批未提交。");
            DimensionCreationService.Cancel(cancellationToken);
            scope.Verify();
            // The result carries all created ids, the linear count, and the text positions of the
            // radius dimensions only.
            var result = new ObjectDimensionCreationResult(
                Array.AsReadOnly(created.ToArray()), items.Length,
                Array.AsReadOnly(positions.Skip(items.Length).ToArray()), true);
            DimensionCreationService.Trace($"objects commit new={created.Count} linear={items.Length} radii={preview.Plan.Radii.Count}; source edits=0 deletions=0");
            transaction.Commit();
            return result;
        }
        finally
        {
            if (transaction != null) transaction.Dispose();
        }
    }

    /// <summary>
    /// The environment is checked first. Then each source is re-read with the preview's options and
    /// compared with its stored state, and the first mismatch throws with that source's key.
    /// </summary>
    private static void VerifyContext(
        Database database, Transaction transaction, ObjectDimensionCreationPreview preview,
        CreationEnvironment environment, CancellationToken token)
    {
        VerifyEnvironment(database, transaction, preview, environment);
        foreach (var source in preview.States)
            if (!source.Matches(ObjectCreationSourceState.Read(
                database, transaction, source.Id, preview.Options, token)))
                throw new InvalidOperationException($"来源、块定义依赖或布局范围发生变化，请重新预览：{source.Data.Key}");
    }

    /// <summary>
    /// Also fails when the current space differs from the one stored in the preview.
    /// </summary>
    private static void VerifyEnvironment(
        Database database, Transaction transaction,
        ObjectDimensionCreationPreview preview, CreationEnvironment environment)
    {
        if (database.CurrentSpaceId != preview.Space
            || !environment.Matches(CreationEnvironment.Read(
                database, transaction, preview.Options.Common)))
            throw new InvalidOperationException("样式、依赖、输出层或当前空间变化，请重新预览。");
    }

    /// <summary>
    /// Both points are mapped into the frame's local coordinates before construction. If Configure
    /// fails, the unappended dimension is disposed before rethrowing. On success the caller owns
    /// and disposes it.
    /// </summary>
    private static RadialDimension CreateRadius(Database database, ObjectDimensionRadiusItem item,
        ObjectDimensionCreationOptions options, CreationEnvironment environment, DimStyleTableRecord style)
    {
        var dimension = new RadialDimension(Native(options.Frame.ToLocal(item.Center)),
            Native(options.Frame.ToLocal(item.ChordPoint)), NativeLeaderLength, string.Empty,
            environment.StyleId);
        try
        {
            DimensionCreationService.Configure(dimension, database, options.Common, environment,
                style);
            return dimension;
        }
        catch
        {
            dimension.Dispose();
            throw;
        }
    }

    /// <summary>
    /// First checks the shared properties against the expected native measurement. Then it requires
    /// a RadialDimension whose center and chord point lie within LengthTolerance of the item's
    /// points.
    /// </summary>
    private static void VerifyRadius(Dimension dimension, ObjectDimensionRadiusItem item,
        ObjectDimensionCreationOptions options, CreationEnvironment environment)
    {
        DimensionCreationService.VerifyCommon(dimension, options.Common, environment,
            item.ExpectedNativeMeasurement, false);
        if (dimension is not RadialDimension radial
            || radial.Center.DistanceTo(Native(item.Center)) > options.LengthTolerance
            || radial.ChordPoint.DistanceTo(Native(item.ChordPoint)) > options.LengthTolerance)
            throw new InvalidOperationException("半径类型或圆周锚点读回不符，整批未提交。");
    }

    /// <summary>
    /// Converts the kit's point type to an AutoCAD point, component by component.
    /// </summary>
    private static Point3d Native(CreationPoint point)
        => new(point.X, point.Y, point.Z);
    private static CreationPoint Plain(Point3d point) => new(point.X, point.Y, point.Z);

    private static void Validate(Database database)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        // Any active outer transaction is refused, whatever its origin.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("服务拥有自己的事务，不接受外层事务。");
    }
    /// <summary>
    /// Decides which exceptions Analyze turns into issues or refusals: AutoCAD errors other than
    /// UserBreak, plus argument, invalid-operation and not-supported exceptions. All other
    /// exceptions propagate out of Analyze.
    /// </summary>
    private static bool Readable(System.Exception exception)
        => exception is Autodesk.AutoCAD.Runtime.Exception runtime
           ? runtime.ErrorStatus != ErrorStatus.UserBreak
           : exception is ArgumentException or InvalidOperationException or NotSupportedException;

    /// <summary>
    /// Appends the dimension, registers it with the transaction and records its id. The write scope
    /// is verified on both sides of the block recompute, with cancellation checks between the
    /// steps.
    /// </summary>
    private static void AppendVerifyAndRecompute(Database database, Transaction transaction,
        CreationWriteScope scope, BlockTableRecord space, Dimension dimension, string description,
        List<ObjectId> created, CancellationToken token)
    {
        // The space is upgraded to write only on the first append; later calls find it already
        // open for write.
        if (!space.IsWriteEnabled) space.UpgradeOpen();
        DimensionCreationService.Cancel(token);
        var id = space.AppendEntity(dimension);
        transaction.AddNewlyCreatedDBObject(dimension, true);
        created.Add(id);
        DimensionCreationService.Trace($"objects resident {id.Handle} {description} before recompute");
        DimensionCreationService.Cancel(token);
        scope.Verify();
        DimensionBlockRecompute.Run(database, dimension);
        DimensionCreationService.Cancel(token);
        scope.Verify();
    }

    /// <summary>
    /// The text position must be finite, and its local Z in the frame must be within
    /// LengthTolerance of zero. It is recorded so the final pass can detect a later move.
    /// </summary>
    private static void VerifyAndRecordAnnotation(
        Dimension dimension, ObjectDimensionCreationOptions options, List<CreationPoint> positions)
    {
        var point = Plain(dimension.TextPosition);
        if (!point.IsFinite || Math.Abs(options.Frame.ToLocal(point).Z) > options.LengthTolerance)
            throw new InvalidOperationException("新标注文字未保持在工作平面，整批未提交。");
        positions.Add(point);
    }
}
