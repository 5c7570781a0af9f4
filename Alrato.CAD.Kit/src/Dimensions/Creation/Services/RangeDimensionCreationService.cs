/*
 * Builds range-dimension previews from either an explicit closed polyline or an interior-point
 * capture, and applies them. Both analyze methods check the database and options, read the drawing
 * inside their own transaction, and turn expected exceptions into a refusal string instead of
 * throwing. A plan is still built, so the preview can show it. Apply hands the planned dimensions
 * to the batch writer with a callback that re-checks the source or capture inside the writer's
 * transaction, so a drawing that changed after preview is refused.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

public sealed class RangeDimensionCreationService
{
    public RangeDimensionCreationPreview AnalyzeBoundary(Database database, ObjectId boundaryId, RangeDimensionCreationOptions options, CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (options is null) throw new ArgumentNullException(nameof(options));
        DimensionCreationService.Cancel(cancellationToken);

        var contours = new List<RangeDimensionContour>();
        CreationEnvironment? environment = null;
        CreationCurveSourceState? source = null;
        // If option validation fails, all drawing reads are skipped: contours stay empty and
        // environment stays null, but a plan is still built below.
        string? failure = DimensionCreationPlanner.ValidateOptions(options.Common);
        if (failure is null)
        {
            try
            {
                // The transaction is only read from and is disposed without Commit.
                using var transaction = database.TransactionManager.StartTransaction();
                environment = CreationEnvironment.Read(database, transaction, options.Common);
                // Region is reserved for interior-point captures, so an explicit boundary accepts
                // only Inside or Outside.
                if (options.Side is not (RangeDimensionSide.Inside or RangeDimensionSide.Outside))
                    throw new ArgumentException("显式边界仅使用 Inside 或 Outside；Region 属于内部点捕获。");
                source = CreationCurveSourceState.Read(database, transaction, boundaryId, options.Common, cancellationToken);
                if (transaction.GetObject(boundaryId, OpenMode.ForRead) is not Polyline polyline)
                    throw new NotSupportedException("显式边界需要一条闭合轻量二维 Polyline。");
                // The source key becomes the contour's identity. Topology is verified over the
                // list even though it holds a single user boundary.
                contours.Add(RangeContourReader.Read(polyline, source.Key, RangeContourRole.UserBoundary, options, cancellationToken));
                RangeContourTopology.Verify(contours, options, cancellationToken);
            }
            catch (Exception exception) when (Readable(exception))
            {
                // The message becomes the preview's refusal, and the full exception goes to the
                // trace.
                failure = exception.Message; DimensionCreationService.Trace("range boundary refusal: " + exception);
            }
        }
        // With no environment, for example after a failed read, the plan is built with a
        // measurement factor of 1.
        var plan = RangeDimensionCreationPlanner.Build(contours, options, environment?.MeasurementFactor ?? 1);
        DimensionCreationService.Cancel(cancellationToken);
        return new(database, options, contours, plan, environment, source, null, failure);
    }

    public RangeDimensionCreationPreview AnalyzeCaptured(Database database, RangeBoundaryCapture capture, RangeDimensionCreationOptions options, CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (capture is null) throw new ArgumentNullException(nameof(capture));
        if (options is null) throw new ArgumentNullException(nameof(options));
        DimensionCreationService.Cancel(cancellationToken);
        string? failure = DimensionCreationPlanner.ValidateOptions(options.Common);
        CreationEnvironment? environment = null;
        if (failure is null)
        {
            try
            {
                // Binding is checked before opening the transaction, because it needs only
                // database properties and the capture.
                VerifyCaptureBinding(database, capture, options);
                using var transaction = database.TransactionManager.StartTransaction();
                // No new outputs are allowed here, because nothing has been created during
                // analysis.
                capture.Context.Verify(database, transaction, allowNewOutputs: false, cancellationToken);
                environment = CreationEnvironment.Read(database, transaction, options.Common);
                RangeContourTopology.Verify(capture.Contours, options, cancellationToken);
            }
            catch (Exception exception) when (Readable(exception))
            {
                failure = exception.Message; DimensionCreationService.Trace("range captured refusal: " + exception);
            }
        }
        var plan = RangeDimensionCreationPlanner.Build(capture.Contours, options, environment?.MeasurementFactor ?? 1);
        DimensionCreationService.Cancel(cancellationToken);
        return new(database, options, capture.Contours, plan, environment, null, capture, failure);
    }

    public DimensionCreationResult Apply(Database database, RangeDimensionCreationPreview preview, CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Environment is tested again even though CanApply implies it, so the local variable below
        // is known to be non-null.
        if (!preview.CanApply || preview.Environment is null)
            throw new InvalidOperationException("范围预览不完整或缺少仅直边授权，不能部分创建。");
        var environment = preview.Environment;
        // The first callback run verifies with allowNewOutputs false. After that the flag is
        // cleared, so later runs accept outputs this batch has already created.
        bool beforeCreation = true;
        // The protected ids are the source id when a boundary source exists, otherwise the capture
        // context's protected ids.
        return CreationLinearBatchWriter.Apply(
            database,
            preview.Database,
            preview.Space,
            preview.Options.Common,
            [.. preview.Plan.Items.Select(item => item.Dimension)],
            environment,
            preview.Source?.Id is { } sourceId ? [sourceId] : preview.Capture!.Context.ProtectedIds,
            transaction =>
            {
                if (preview.Source is not null)
                {
                    // Re-reads the boundary state inside the writer's transaction and compares it
                    // with the state taken at analysis.
                    if (!preview.Source.Matches(CreationCurveSourceState.Read(database, transaction, preview.Source.Id, preview.Options.Common, cancellationToken)))
                        throw new InvalidOperationException("闭合边界身份、几何或保存状态变化，请重新预览。");
                }
                else
                {
                    VerifyCaptureBinding(database, preview.Capture!, preview.Options);
                    preview.Capture!.Context.Verify(database, transaction, allowNewOutputs: !beforeCreation, cancellationToken);
                }
                beforeCreation = false;
            },
            cancellationToken);
    }

    private static void VerifyCaptureBinding(Database database, RangeBoundaryCapture capture, RangeDimensionCreationOptions options)
    {
        // Compares native pointers, so a different wrapper around the same database passes. The
        // current space must also equal the captured space.
        if (database.UnmanagedObject != capture.Database.UnmanagedObject || database.CurrentSpaceId != capture.Space)
            throw new InvalidOperationException("捕获所属数据库或空间变化，请重新指定内部点。");
        // Tolerances are compared exactly, so any changed value, however small, refuses the
        // capture. Side must be Region.
        if (options.Side != RangeDimensionSide.Region || options.Frame != capture.Frame ||
            options.LengthTolerance != capture.LengthTolerance || options.AngularTolerance != capture.AngularTolerance)
            throw new InvalidOperationException("捕获的平面/容差或区域侧不能重新解释，请重新捕获。");
    }

    private static void Validate(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // Any active transaction is refused, because each method starts and owns its transaction.
        if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("服务拥有自己的事务，不接受外层事务。");
    }

    /// <summary>
    /// A runtime exception becomes a refusal unless its status is UserBreak. Among other
    /// exceptions, only ArgumentException (including ArgumentNullException),
    /// InvalidOperationException and NotSupportedException are caught. OperationCanceledException
    /// and all other types propagate to the caller.
    /// </summary>
    private static bool Readable(Exception exception) => exception is Autodesk.AutoCAD.Runtime.Exception runtime
        ? runtime.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.UserBreak
        : exception is ArgumentException or InvalidOperationException or NotSupportedException;
}
