/*
 * Analyze opens one read-only transaction, builds a finite cut line from the options' Start and
 * End, and intersects it with each selected source. Each hit is attributed to the atomic parts
 * that contain it. A source that fails any check becomes an issue rather than stopping the run,
 * and the planner then turns the collected hits into stations and new dimension items. Apply
 * refuses any preview that cannot be applied and hands the plan to the batch writer. It also
 * passes a callback that re-reads every previewed source inside the write transaction and throws
 * if any snapshot no longer matches.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

/// <summary>提供只读交叉检查和显式连续交点线性样式段/桩号标注的创建能力。</summary>
public sealed class CrossingDimensionCreationService {
    /// <summary>分析来源交点并产生桩号及新建尺寸计划；不创建、删除或修改数据库。</summary>
    public CrossingDimensionCreationPreview Analyze(Database database, IEnumerable<ObjectId> selectedIds, CrossingDimensionCreationOptions options, CancellationToken cancellationToken = default) {
        // The service opens its own transactions, so it rejects a database that already has an
        // active one.
        Validate(database);
        if (selectedIds is null) throw new ArgumentNullException(nameof(selectedIds));
        if (options is null) throw new ArgumentNullException(nameof(options));
        DimensionCreationService.Cancel(cancellationToken);
        List<CreationCurveSourceState> readable = [];
        List<CrossingIntersection> hits = [];
        List<CrossingDimensionSourceIssue> issues = [];
        // A non-null cut message skips all reading, so the plan is then built from an empty hit
        // list with factor 1.
        string? environmentStop = CrossingDimensionCreationPlanner.ValidateCut(options);
        CreationEnvironment? environment = null;
        if (environmentStop is null) {
            try {
                using Transaction transaction = database.TransactionManager.StartTransaction();
                environment = CreationEnvironment.Read(database, transaction, options.Common);
                using Line cutLine = new(Native(options.Start!.Value), Native(options.End!.Value));
                foreach (ObjectId id in selectedIds.Distinct()) {
                    DimensionCreationService.Cancel(cancellationToken);
                    // The key is preset from ToString so that a failure while reading the handle
                    // still leaves a key to report the issue under.
                    string key = id.ToString();
                    try {
                        key = id.IsNull ? "(空标识)" : id.Handle.ToString();
                        CreationCurveSourceState state = CreationCurveSourceState.Read(database, transaction, id, options.Common, cancellationToken);
                        // A continuous overlap gives no discrete intersection points, so the whole
                        // source is refused instead of being silently skipped.
                        foreach (CreationCurvePart part in state.Parts)
                            if (part.Geometry.Kind is CurveCreationGeometryKind.Line && CrossingDimensionCreationPlanner.HasContinuousOverlap(part.Geometry.First, part.Geometry.Second, options)) throw new NotSupportedException($"{part.Key} 与有限截线连续重合，不能以零离散交点或猜测端点替代。");
                        using Point3dCollection nativeHits = new();
                        Entity entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
                        // OnBothOperands keeps only points that lie on both the finite cut segment
                        // and the entity.
                        cutLine.IntersectWith(entity, Intersect.OnBothOperands, nativeHits, IntPtr.Zero, IntPtr.Zero);
                        List<CrossingIntersection> rawHits = [];
                        foreach (Point3d raw in nativeHits) {
                            DimensionCreationService.Cancel(cancellationToken);
                            CreationPoint point = Plain(raw);
                            // A point contained in two parts yields one CrossingIntersection per
                            // owner, so a shared endpoint can appear under both part keys.
                            CreationCurvePart[] owners = [.. state.Parts.Where(part => CreationSegmentGeometry.Contains(part.Geometry, point, options.Frame, options.LengthTolerance, options.AngularTolerance))];
                            // A hit that no part contains refuses the whole source, rather than
                            // dropping just that point.
                            if (owners.Length == 0) throw new NotSupportedException("原生交点无法可靠归属原子段，不创建不可追溯尺寸。");
                            rawHits.AddRange(owners.Select(part => new CrossingIntersection(key, part.Key, point)));
                        }
                        // Endpoints of non-circle parts that equal the cut's Start or End are
                        // added explicitly. Distinct below removes them when the native
                        // intersection already reported the same key, part and point.
                        foreach (CreationCurvePart part in state.Parts.Where(part => part.Geometry.Kind is not CurveCreationGeometryKind.Circle))
                            foreach (CreationPoint endpoint in new[] { part.Geometry.First, part.Geometry.Second })
                                if (endpoint == options.Start!.Value || endpoint == options.End!.Value) rawHits.Add(new CrossingIntersection(key, part.Key, endpoint));
                        // State and hits are appended only after every check passes, so a refused
                        // source contributes nothing partial.
                        readable.Add(state);
                        hits.AddRange(rawHits.Distinct());
                    } catch (Exception exception) when (Readable(exception)) {
                        issues.Add(new CrossingDimensionSourceIssue(key, exception.Message));
                        DimensionCreationService.Trace("crossing source refusal " + key + ": " + exception);
                    }
                }
            } catch (Exception exception) when (Readable(exception)) {
                environmentStop = exception.Message;
                DimensionCreationService.Trace("crossing environment refusal: " + exception);
            }
        }
        CrossingDimensionCreationPlan plan = CrossingDimensionCreationPlanner.Build(hits, options, environment?.MeasurementFactor ?? 1);
        DimensionCreationService.Cancel(cancellationToken);
        DimensionCreationService.Trace($"crossing analyze sources={readable.Count} issues={issues.Count} hits={hits.Count} stations={plan.Stations.Count} new={plan.Items.Count}; readonly; reason={environmentStop ?? plan.Reason ?? "none"}");
        // States are sorted by key with ordinal comparison, so the preview order does not depend
        // on selection order.
        return new CrossingDimensionCreationPreview(database, options, [.. readable.OrderBy(state => state.Key, StringComparer.Ordinal)], hits, issues, plan, environment, environmentStop);
    }

    /// <summary>复读来源交集，并仅在全部新建计划成功后一次性写入新尺寸和高优先级分层命令。</summary>
    public DimensionCreationResult Apply(Database database, CrossingDimensionCreationPreview preview, CancellationToken cancellationToken = default) {
        Validate(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        if (!preview.CanApply || preview.Environment is null) throw new InvalidOperationException("预览含拒绝项或不完整，不能部分创建。");
        // Re-reading uses the same Common options as the preview, so Matches compares
        // like-for-like snapshots; a single mismatch throws inside the writer's transaction.
        return CreationLinearBatchWriter.Apply(database, preview.Database, preview.Space, preview.Options.Common, preview.Plan.Items, preview.Environment, preview.States.Select(state => state.Id),
            transaction => {
                foreach (CreationCurveSourceState before in preview.States)
                    if (!before.Matches(CreationCurveSourceState.Read(database, transaction, before.Id, preview.Options.Common, cancellationToken))) throw new InvalidOperationException("来源身份、几何或属性变化，请重新预览：" + before.Key);
            }, cancellationToken);
    }

    private static void Validate(Database database) {
        if (database is null) throw new ArgumentNullException(nameof(database));
        if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("服务拥有自己的事务，不接受外层事务。");
    }

    /// <summary>
    /// Only AutoCAD errors other than UserBreak, and argument, invalid-operation or not-supported
    /// exceptions, count as refusals. Cancellation and every other exception propagate to the
    /// caller.
    /// </summary>
    private static bool Readable(Exception exception) => exception is Autodesk.AutoCAD.Runtime.Exception native ? native.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.UserBreak : exception is ArgumentException or InvalidOperationException or NotSupportedException;
    private static Point3d Native(CreationPoint point) => new(point.X, point.Y, point.Z);
    private static CreationPoint Plain(Point3d point) => new(point.X, point.Y, point.Z);
}
