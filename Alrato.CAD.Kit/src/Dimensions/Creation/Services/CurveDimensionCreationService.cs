/*
 * Turns a curve or one of its segments into a single radius, diameter or linear dimension in two
 * phases. AnalyzeCurve reads the creation environment, the source state and a plan inside a
 * transaction that is never committed, and packs them with the database and current space into a
 * preview. Apply takes that preview and re-reads the live database to confirm nothing has changed.
 * It then builds the dimension, appends it, recomputes it, and re-verifies context, output
 * geometry and space membership before committing. Both phases, and InspectPick, refuse to run
 * inside a transaction the caller already opened.
 */
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

/// <summary>
/// Snapshot of one analysis; Apply uses its internal members to detect changes since analysis and
/// to rebuild the same output.
/// </summary>
public sealed class CurveDimensionCreationPreview
{
    internal CurveDimensionCreationPreview(Database database, ObjectId space, ObjectId sourceId, int? segment,
        CurveDimensionCreationOptions options, CurveCreationSourceState? source, CurveDimensionCreationPlan? plan,
        CreationEnvironment? environment, string? reason)
    {
        Database = database;
        Space = space;
        SourceId = sourceId;
        SegmentIndex = segment;
        Options = options;
        Source = source;
        Plan = plan;
        Environment = environment;
        // An analysis failure takes precedence over the plan's own refusal, so only one reason is
        // shown.
        Reason = reason ?? plan?.Reason;
    }

    public ObjectId SourceId { get; }
    public int? SegmentIndex { get; }
    public string? SourceDescription => Source?.Description;
    public string? SourceKey => Source?.Key;
    public CurveCreationGeometry? Geometry => Source?.Geometry;
    public CurveDimensionCreationPlan? Plan { get; }
    public CurveDimensionCreationOptions Options { get; }
    public string? Reason { get; }
    /// <summary>
    /// A failed read leaves Source, Environment or Plan null, so any analysis failure disables
    /// applying even if Reason is somehow empty.
    /// </summary>
    public bool CanApply => Reason is null && Source is not null && Environment is not null && Plan?.CanApply == true;
    public string? StyleName => Environment?.StyleName;
    public string? LayerName => Environment?.LayerName;
    public bool LayerOff => Environment?.LayerOff ?? false;
    internal Database Database { get; }
    internal ObjectId Space { get; }
    internal CurveCreationSourceState? Source { get; }
    internal CreationEnvironment? Environment { get; }
}

public sealed record CurveDimensionCreationResult(IReadOnlyList<ObjectId> CreatedIds,
    CreationPoint ActualTextPosition, bool Committed)
{
    /// <summary>
    /// Apply always reports exactly one id here.
    /// </summary>
    public int CreatedCount => CreatedIds.Count;
}

public sealed class CurveDimensionCreationService
{
    /// <summary>
    /// Passed as the leader length to both radial and diametric constructors.
    /// </summary>
    private const double NativeLeaderLength = 0;
    private const int MinimumLeaderJointSegments = 2;

    /// <summary>
    /// Readable failures become the preview's Reason instead of propagating; null arguments, an
    /// active outer transaction, cancellation and unreadable exceptions still throw.
    /// </summary>
    public CurveDimensionCreationPreview AnalyzeCurve(Database database, ObjectId sourceId, int? segmentIndex, CurveDimensionCreationOptions options, CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (options is null) throw new ArgumentNullException(nameof(options));
        DimensionCreationService.Cancel(cancellationToken);
        CurveCreationSourceState? source = null;
        CreationEnvironment? environment = null;
        CurveDimensionCreationPlan? plan = null;
        string? reason = null;
        // Checks run in order and only the first failure is recorded, so an undefined Kind hides
        // any problem with the common options.
        if (!Enum.IsDefined(options.Kind.GetType(), options.Kind)) reason = "未知的输出类型。";
        else if (DimensionCreationPlanner.ValidateOptions(options.Common) is { } optionReason) reason = optionReason;
        else try
        {
            using Transaction tr = database.TransactionManager.StartTransaction();
            // The environment is read first because the planner needs its measurement factor; if a
            // later read throws, environment stays set while source or plan stays null.
            environment = CreationEnvironment.Read(database, tr, options.Common);
            source = CurveCreationSourceState.Read(database, tr, sourceId, segmentIndex, options);
            plan = CurveDimensionCreationPlanner.Build(source.Geometry, options, environment.MeasurementFactor);
        }
        catch (Exception ex) when (Readable(ex)) { reason = ex.Message; DimensionCreationService.Trace("curve analyze refusal: " + ex); }
        DimensionCreationService.Cancel(cancellationToken);
        // The current space is captured here so Apply can refuse if the user switched spaces in
        // between.
        return new CurveDimensionCreationPreview(database, database.CurrentSpaceId, sourceId, segmentIndex, options, source, plan, environment, reason);
    }

    public CurveDimensionCreationResult Apply(Database database, CurveDimensionCreationPreview preview, CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Refuses any preview that could not apply, including one whose plan carried a rejection.
        if (!preview.CanApply || preview.Environment is not { } environment || preview.Source is not { } expected || preview.Plan is null) throw new InvalidOperationException("曲线计划不完整或含拒绝项。");
        // Comparing unmanaged pointers detects a different Database instance even when the managed
        // wrapper objects differ.
        if (database.UnmanagedObject != preview.Database.UnmanagedObject || database.CurrentSpaceId != preview.Space) throw new InvalidOperationException("数据库或当前空间已变化。");
        DimensionBlockRecompute.RequireWorkingDatabase(database);
        // Creation is allowed only when undo recording is on.
        if (!database.UndoRecording) throw new InvalidOperationException("撤销记录未启用，不能创建标注。");
        DimensionCreationService.Cancel(cancellationToken);
        using Transaction tr = database.TransactionManager.StartTransaction();
        // Checked before any write so a stale preview fails without touching the drawing.
        VerifyContext(database, tr, preview, expected, environment);
        BlockTableRecord space = (BlockTableRecord)tr.GetObject(preview.Space, OpenMode.ForRead);
        // Ids present before creation; at the end this set plus the new id must equal the space's
        // live members.
        HashSet<ObjectId> existing = [.. space.Cast<ObjectId>()];
        using CreationWriteScope writes = new(database, existing, false);
        DimStyleTableRecord sourceStyle = (DimStyleTableRecord)tr.GetObject(environment.StyleId, OpenMode.ForRead);
        using DimStyleTableRecord style = CreationEnvironment.ReadStyle(database, sourceStyle, preview.Options.Common);
        // The output scale from the environment overrides DIMSCALE on the style object that Create
        // uses for configuration.
        style.Dimscale = environment.OutputScale;
        using Dimension created = Create(database, preview, expected.Geometry, environment, style);
        DimensionCreationService.Cancel(cancellationToken);
        // The space was opened for read above; it is upgraded only now, right before the append.
        space.UpgradeOpen();
        ObjectId id = space.AppendEntity(created);
        tr.AddNewlyCreatedDBObject(created, true);
        DimensionCreationService.Trace("curve created " + id.Handle + " source=" + expected.Key + " before recompute");
        DimensionCreationService.Cancel(cancellationToken);
        // Recompute runs after the dimension is in the transaction, and verification must follow
        // it because recompute can change the native result.
        DimensionBlockRecompute.Run(database, created);
        DimensionCreationService.Cancel(cancellationToken);
        // Context is checked again after the recompute and once more after output verification, so
        // any change those steps cause to style, layer, source or space aborts before commit.
        VerifyContext(database, tr, preview, expected, environment);
        writes.Verify();
        VerifyOutput(created, preview, expected.Geometry, environment, tr);
        VerifyContext(database, tr, preview, expected, environment);
        existing.Add(id);
        // Any entity added or removed by the steps above throws; the transaction is then disposed
        // without Commit, so nothing is kept.
        if (!existing.SetEquals(space.Cast<ObjectId>().Where(static value => !value.IsErased))) throw new InvalidOperationException("空间成员变化超出仅新建授权。");
        DimensionCreationService.Cancel(cancellationToken);
        writes.Verify();
        // The result is built from the created object before Commit, and reports its actual text
        // position rather than the planned one.
        CurveDimensionCreationResult result = new(Array.AsReadOnly(new[] { id }), Plain(created.TextPosition), true);
        tr.Commit();
        return result;
    }

    /// <summary>
    /// Resolves a picked WCS point on the source into a source state without creating anything;
    /// invalid common options throw instead of producing a reason.
    /// </summary>
    internal CurveCreationSourceState InspectPick(Database database, ObjectId sourceId, CreationPoint pickedWcs, CurveDimensionCreationOptions options)
    {
        Validate(database);
        if (DimensionCreationPlanner.ValidateOptions(options.Common) is { } reason) throw new ArgumentException(reason);
        using Transaction tr = database.TransactionManager.StartTransaction();
        return CurveCreationSourceState.Pick(database, tr, sourceId, pickedWcs, options);
    }

    private static void VerifyContext(Database database, Transaction transaction, CurveDimensionCreationPreview preview, CurveCreationSourceState expected, CreationEnvironment environment)
    {
        // Re-reads the environment from scratch and compares it with the one captured at analysis.
        if (database.CurrentSpaceId != preview.Space ||
            !environment.Matches(CreationEnvironment.Read(database, transaction, preview.Options.Common)))
            throw new InvalidOperationException("样式、依赖、输出层或空间变化，请重新预览。");
        CurveCreationSourceState state = CurveCreationSourceState.Read(database, transaction, preview.SourceId, preview.SegmentIndex, preview.Options);
        // The freshly read source state must compare equal to the one from analysis; any
        // difference in identity, geometry or kept state rejects the apply.
        if (state != expected) throw new InvalidOperationException("来源身份、几何或保留状态变化，请重新预览。");
    }

    private static Dimension Create(Database database, CurveDimensionCreationPreview preview, CurveCreationGeometry geometry,
        CreationEnvironment environment, DimStyleTableRecord style)
    {
        // A linear plan is delegated to the shared linear path; otherwise the center and chord
        // points are converted into the option frame's local coordinates.
        CurveDimensionCreationPlan plan = preview.Plan!;
        CurveDimensionCreationOptions options = preview.Options;
        DimensionCreationItem? linear = plan.Linear;
        if (linear is not null) return DimensionCreationService.CreateLinear(database, options.Common, linear, environment, style);
        CreationFrame frame = options.Frame;
        CreationPoint center = frame.ToLocal(geometry.Center);
        CreationPoint chord = frame.ToLocal(plan.ChordPoint!.Value);
        // Radius uses the center and one chord point; every other kind builds a diametric
        // dimension from the chord point and the far chord point.
        Dimension dimension = plan.Kind == CurveDimensionKind.Radius
            ? new RadialDimension(Native(center), Native(chord), NativeLeaderLength, string.Empty, environment.StyleId)
            : new DiametricDimension(Native(chord), Native(frame.ToLocal(plan.FarChordPoint!.Value)), NativeLeaderLength, string.Empty, environment.StyleId);
        // If configuring or positioning the text throws, the new object is disposed here because
        // it has not been handed to a transaction yet.
        try { DimensionCreationService.Configure(dimension, database, options.Common, environment, style); dimension.TextPosition = Native(plan.TextReferencePoint!.Value); return dimension; }
        catch { dimension.Dispose(); throw; }
    }

    private static void VerifyOutput(Dimension dimension, CurveDimensionCreationPreview preview, CurveCreationGeometry geometry,
        CreationEnvironment environment, Transaction transaction)
    {
        CurveDimensionCreationPlan plan = preview.Plan!;
        CurveDimensionCreationOptions options = preview.Options;
        if (plan.Linear is { } linear)
        {
            DimensionCreationService.VerifyLinear(dimension, linear, options.Common, environment);
            return;
        }
        // The radial or diametric case first passes the shared checks, including the plan's
        // expected native measurement.
        DimensionCreationService.VerifyCommon(dimension, options.Common, environment, plan.ExpectedNativeMeasurement, true);
        double tolerance = options.LengthTolerance;
        // The dimension type must match the plan kind; a radial object for a diameter plan, or the
        // reverse, falls to false.
        bool geometryOk = dimension switch
        {
            RadialDimension r when plan.Kind == CurveDimensionKind.Radius =>
                r.Center.DistanceTo(Native(geometry.Center)) <= tolerance &&
                r.ChordPoint.DistanceTo(Native(plan.ChordPoint!.Value)) <= tolerance,
            DiametricDimension d when plan.Kind == CurveDimensionKind.Diameter =>
                d.ChordPoint.DistanceTo(Native(plan.ChordPoint!.Value)) <= tolerance &&
                d.FarChordPoint.DistanceTo(Native(plan.FarChordPoint!.Value)) <= tolerance,
            _ => false,
        };
        if (!geometryOk || !MatchesTextReference(dimension, plan.TextReferencePoint!.Value, options)) throw new InvalidOperationException("径向标注锚点、类型或文字放置参考未被原生结果保留，未提交创建。");
    }

    /// <summary>
    /// Accepts the text position if it equals the reference within tolerance; otherwise the text
    /// must lie in the frame's plane and the exploded geometry must show the label at the actual
    /// spot. At least two lines of that geometry must touch the reference point. For example, with
    /// tolerance 0.001 and the text 5 units away from the reference, the result rests on the
    /// explode check.
    /// </summary>
    private static bool MatchesTextReference(Dimension dimension, CreationPoint reference, CurveDimensionCreationOptions options)
    {
        CreationPoint actual = Plain(dimension.TextPosition);
        double tolerance = options.LengthTolerance;
        if (!actual.IsFinite) return false;
        if (actual.DistanceTo(reference) <= tolerance) return true;
        CreationPoint local = options.Frame.ToLocal(actual);
        // Text pushed out of the frame's plane by more than the tolerance is rejected without
        // exploding.
        if (Math.Abs(local.Z) > tolerance) return false;
        using DBObjectCollection objects = new();
        try
        {
            dimension.Explode(objects);
            DBObject[] all = [.. objects.Cast<DBObject>()];
            bool hasBaseline = all.OfType<Line>().Count(line =>
                line.StartPoint.DistanceTo(Native(reference)) <= tolerance ||
                line.EndPoint.DistanceTo(Native(reference)) <= tolerance) >= 2;
            bool hasLabel = all.OfType<MText>().Any(text => text.Location.DistanceTo(Native(actual)) <= tolerance);
            return hasBaseline && hasLabel;
        }
        finally
        {
            // Exploded parts are never added to the database, so each one is disposed here.
            foreach (DBObject part in objects) part.Dispose();
        }
    }

    private static Point3d Native(CreationPoint point) => new(point.X, point.Y, point.Z);
    private static CreationPoint Plain(Point3d point) => new(point.X, point.Y, point.Z);
    private static void Validate(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // The service opens and commits its own transactions, so an outer one is refused.
        if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("服务拥有自己的事务，不接受外层事务。");
    }
    /// <summary>
    /// Native errors count as readable except a user break; among managed exceptions only argument,
    /// invalid-operation and not-supported errors do, so others, such as cancellation, still
    /// propagate from AnalyzeCurve.
    /// </summary>
    private static bool Readable(Exception exception) => exception is Autodesk.AutoCAD.Runtime.Exception native
        ? native.ErrorStatus != ErrorStatus.UserBreak
        : exception is ArgumentException or InvalidOperationException or NotSupportedException;
}
