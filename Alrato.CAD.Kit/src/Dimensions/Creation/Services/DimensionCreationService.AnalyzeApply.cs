/*
 * Builds linear dimensions in two phases. AnalyzePoints reads the creation environment in a
 * transaction it never commits, asks the planner for a plan, and returns a preview without writing
 * anything. Apply checks that preview against the live database, then appends each planned
 * dimension inside one transaction and reads every property back. Any mismatch, cancellation or
 * unexpected change to the current space throws before Commit, so the disposed transaction leaves
 * nothing created. CreateLinear and Configure build each entity, and VerifyLinear and VerifyCommon
 * check what was written.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

/// <summary>Creates ordinary dimensions in caller-selected database, current space, and layer.</summary>
public sealed class DimensionCreationService
{
    /// <summary>
    /// AutoCAD color index 256 means ByLayer; VerifyCommon expects the same value back.
    /// </summary>
    const short ByLayerColor = 256;
    const double EntityLinetypeScale = 1;

    /// <summary>Analyzes the points without writing and builds a reviewable creation plan.</summary>
    public DimensionCreationPreview AnalyzePoints(Database database, IEnumerable<CreationPoint> wcsPoints, DimensionCreationOptions options,
        CancellationToken cancellationToken = default)
    {
        // Validate also rejects a caller's open transaction, because this method starts its own.
        Validate(database);
        if (wcsPoints == null) throw new ArgumentNullException(nameof(wcsPoints));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // The points are enumerated once, so the planner and the preview see the same array.
        Cancel(cancellationToken); var pointArray = wcsPoints.ToArray();
        CreationEnvironment? environment = null; string? readReason = null;
        // The environment is read only when the options pass validation. Read failures that
        // Readable accepts become readReason, which the preview carries; other exceptions
        // propagate.
        string? optionReason = DimensionCreationPlanner.ValidateOptions(options);
        if (optionReason == null) try { using Transaction transaction = database.TransactionManager.StartTransaction(); environment = CreationEnvironment.Read(database, transaction, options); }
            catch (Exception exception) when (Readable(exception)) { readReason = "创建环境不可用：" + exception.Message; Trace(readReason); }
        else readReason = optionReason;
        // A plan is still built without an environment, with the measurement factor falling back
        // to 1.
        DimensionCreationPlan plan = DimensionCreationPlanner.Build(pointArray, options, environment?.MeasurementFactor ?? 1);
        Cancel(cancellationToken); Trace($"analyze mode={options.Mode} points={pointArray.Length} items={plan.Items.Count} reason={readReason ?? plan.Reason ?? "none"}; readonly");
        // The current space id is captured so Apply can detect a space switch.
        return new(database, database.CurrentSpaceId, pointArray, options, plan, environment, readReason);
    }

    /// <summary>Commits the complete reviewed plan and verifies read-back.</summary>
    public DimensionCreationResult Apply(Database database, DimensionCreationPreview preview, CancellationToken cancellationToken = default)
    {
        Validate(database); if (preview == null) throw new ArgumentNullException(nameof(preview));
        DimensionBlockRecompute.RequireWorkingDatabase(database);
        // Creation is all-or-nothing, so a preview with rejected items or no environment is
        // refused outright.
        if (!preview.CanApply || preview.Environment == null) throw new InvalidOperationException("计划不完整或存在拒绝项，不能部分创建。");
        // Comparing unmanaged pointers requires the very same database instance, not just an
        // equivalent one.
        if (database.UnmanagedObject != preview.Database.UnmanagedObject || database.CurrentSpaceId != preview.Space) throw new InvalidOperationException("数据库或当前空间已变化，请重新预览。");
        Cancel(cancellationToken);
        if (!database.UndoRecording) throw new InvalidOperationException("未启用撤销记录，不能保证整批回滚和一次撤销；未执行创建。");
        var environment = preview.Environment;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        // The environment is read again inside the write transaction and must still match the
        // preview.
        VerifyEnvironment(database, transaction, preview, environment);
        BlockTableRecord space = (BlockTableRecord)transaction.GetObject(preview.Space, OpenMode.ForRead);
        // These ids are the snapshot of the space before any write; the final membership check is
        // based on them.
        var preexisting = space.Cast<ObjectId>().ToHashSet();
        using var guard = new CreationWriteScope(database, preexisting, false);
        var created = new List<ObjectId>();
        var styleRecord = (DimStyleTableRecord)transaction.GetObject(environment.StyleId, OpenMode.ForRead);
        using var style = CreationEnvironment.ReadStyle(database, styleRecord, preview.Options);
        // Only the in-memory style copy gets the output scale; each dimension receives it through
        // SetDimstyleData in Configure.
        style.Dimscale = environment.OutputScale;
        foreach (DimensionCreationItem item in preview.Plan.Items)
        {
            // The environment is re-checked before every item, so a change made during the batch
            // aborts it.
            Cancel(cancellationToken); VerifyEnvironment(database, transaction, preview, environment);
            using Dimension dimension = CreateLinear(database, preview.Options, item, environment, style);
            // The space is opened for read and upgraded only once, on the first append.
            if (!space.IsWriteEnabled) space.UpgradeOpen();
            Cancel(cancellationToken);
            // AddNewlyCreatedDBObject makes the transaction own the new entity. The created list
            // follows plan order, which the second verification pass relies on.
            ObjectId id = space.AppendEntity(dimension); transaction.AddNewlyCreatedDBObject(dimension, true); created.Add(id); Trace($"created item={item.Index} id={id.Handle} before recompute");
            // The dimension block is recomputed before read-back, so the checks see the
            // regenerated entity.
            Cancel(cancellationToken); DimensionBlockRecompute.Run(database, dimension); Cancel(cancellationToken); guard.Verify(); VerifyLinear(dimension, item, preview.Options, environment);
        }
        VerifyEnvironment(database, transaction, preview, environment);
        // This second pass reopens every new dimension after all appends, catching any item that a
        // later append or recompute altered; created[i] pairs with Items[i].
        for (int i = 0; i < created.Count; i++) { Cancel(cancellationToken); VerifyLinear((Dimension)transaction.GetObject(created[i], OpenMode.ForRead), preview.Plan.Items[i], preview.Options, environment); }
        preexisting.UnionWith(created);
        // The non-erased contents of the space must be exactly the old ids plus the new ones; any
        // other addition or removal throws.
        if (!preexisting.SetEquals(space.Cast<ObjectId>().Where(id => !id.IsErased))) throw new InvalidOperationException("当前空间变化超出授权新建范围，整批未提交。");
        Cancel(cancellationToken); guard.Verify(); Trace($"commit new={created.Count}; existing edits=0 deletions=0"); transaction.Commit();
        return new(new System.Collections.ObjectModel.ReadOnlyCollection<ObjectId>(created.ToArray()), true);
    }

    /// <summary>
    /// Reads the environment in its own transaction, which is disposed without commit.
    /// </summary>
    internal CreationEnvironment Capture(Database database, DimensionCreationOptions options)
    { Validate(database); using Transaction transaction = database.TransactionManager.StartTransaction(); return CreationEnvironment.Read(database, transaction, options); }

    internal static Dimension CreateLinear(Database database, DimensionCreationOptions options, DimensionCreationItem item,
        CreationEnvironment environment, DimStyleTableRecord style)
    {
        CreationFrame frame = options.Frame;
        // Points are converted to frame-local coordinates; Configure later moves the entity back
        // into the frame.
        CreationPoint first = frame.ToLocal(item.First), second = frame.ToLocal(item.Second), line = frame.ToLocal(item.LinePoint);
        // Every mode except Aligned produces a RotatedDimension.
        Dimension created = options.Mode != DimensionCreationMode.Aligned
            ? new RotatedDimension(item.RotationRadians, Native(first), Native(second), Native(line), string.Empty, environment.StyleId)
            : new AlignedDimension(Native(first), Native(second), Native(line), string.Empty, environment.StyleId);
        // The entity is not yet in a database, so it is disposed here if configuration fails.
        try { Configure(created, database, options, environment, style); return created; } catch { created.Dispose(); throw; }
    }

    internal static void Configure(Dimension dimension, Database database, DimensionCreationOptions options, CreationEnvironment environment, DimStyleTableRecord style)
    {
        // Database defaults are applied first, and the explicit ByLayer values after them override
        // those defaults; these are exactly the values VerifyCommon checks.
        dimension.SetDatabaseDefaults(database); dimension.DimensionStyle = environment.StyleId; dimension.SetDimstyleData(style); dimension.LayerId = environment.LayerId;
        dimension.ColorIndex = ByLayerColor; dimension.LinetypeId = database.ByLayerLinetype; dimension.LineWeight = LineWeight.ByLayer;
        dimension.LinetypeScale = EntityLinetypeScale; dimension.Visible = true; dimension.Transparency = new Autodesk.AutoCAD.Colors.Transparency(Autodesk.AutoCAD.Colors.TransparencyMethod.ByLayer); dimension.DimensionText = string.Empty;
        CreationFrame frame = options.Frame;
        // This matrix maps the world origin and axes onto the frame's origin and axes, turning the
        // local geometry into WCS.
        dimension.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            Native(frame.Origin), Native(frame.XAxis), Native(frame.YAxis), Native(frame.Normal)));
    }

    static void VerifyEnvironment(Database database, Transaction transaction, DimensionCreationPreview preview, CreationEnvironment expected)
    {
        // One check covers both a changed current space and any difference in the re-read
        // environment.
        if (database.CurrentSpaceId != preview.Space || !expected.Matches(CreationEnvironment.Read(database, transaction, preview.Options))) throw new InvalidOperationException("样式、文字样式、依赖或目标层已变化，请重新预览；本次未提交。");
    }

    /// <summary>
    /// Throws unless the entity type matches the mode and its extension points, direction and
    /// dimension line agree with the plan within the option tolerances.
    /// </summary>
    internal static void VerifyLinear(Dimension dimension, DimensionCreationItem item, DimensionCreationOptions options, CreationEnvironment expected)
    {
        (Point3d First, Point3d Second, Point3d Line) geometry = dimension switch { RotatedDimension rotated when options.Mode != DimensionCreationMode.Aligned => (rotated.XLine1Point, rotated.XLine2Point, rotated.DimLinePoint), AlignedDimension aligned when options.Mode == DimensionCreationMode.Aligned => (aligned.XLine1Point, aligned.XLine2Point, aligned.DimLinePoint), _ => throw new InvalidOperationException("输出类型不符合计划。") };
        double lengthTolerance = options.LengthTolerance;
        VerifyCommon(dimension, options, expected, item.ExpectedNativeMeasurement, false);
        // Extension points are compared in WCS against the planned points within LengthTolerance.
        if (geometry.First.DistanceTo(Native(item.First)) > lengthTolerance || geometry.Second.DistanceTo(Native(item.Second)) > lengthTolerance) throw new InvalidOperationException("新标注的几何、样式、覆盖或测量读回不符，整批未提交。");
        if (dimension is RotatedDimension verifiedRotated)
        {
            // The stored rotation is turned into a world direction in the dimension's plane. For a
            // rotation of 0, this must lie along the frame's X axis within AngularTolerance.
            Vector3d actual = new Vector3d(Math.Cos(verifiedRotated.Rotation), Math.Sin(verifiedRotated.Rotation), 0).TransformBy(Matrix3d.PlaneToWorld(dimension.Normal));
            Vector3d expectedDirection = Native(options.Frame.XAxis) * Math.Cos(item.RotationRadians) + Native(options.Frame.YAxis) * Math.Sin(item.RotationRadians);
            if (actual.GetAngleTo(expectedDirection) > options.AngularTolerance) throw new InvalidOperationException("标注方向读回不符，整批未提交。");
        }
        // This is the in-plane normal to the measuring direction. For a rotation of π/2, it is
        // (-1, 0, 0).
        var normal = new CreationVector(-Math.Sin(item.RotationRadians), Math.Cos(item.RotationRadians), 0);
        // Only the offset along that normal is checked, so the line point may slide along the
        // dimension line, but it must stay on the frame plane (local Z near 0).
        CreationPoint actualLine = options.Frame.ToLocal(Plain(geometry.Line)), lineLocal = options.Frame.ToLocal(item.LinePoint);
        if (Math.Abs((actualLine - lineLocal).Dot(normal)) > lengthTolerance || Math.Abs(actualLine.Z) > lengthTolerance)
            throw new InvalidOperationException("尺寸线位置或偏距读回不符，整批未提交。");
    }

    /// <summary>
    /// manualText flips the expected UsingDefaultTextPosition, so a dimension created with a
    /// default text position needs a false flag.
    /// </summary>
    internal static void VerifyCommon(Dimension dimension, DimensionCreationOptions options, CreationEnvironment expected, double measurement, bool manualText)
    {
        using DimStyleTableRecord actualStyle = dimension.GetDimstyleData();
        using ObjectIdCollection reactors = dimension.GetPersistentReactorIds();
        // The tolerance scales with the measurement factor but never drops below LengthTolerance.
        // For example, 0.001 with factor 100 gives 0.1, while factor 0.5 still gives 0.001.
        double measurementTolerance = Math.Max(options.LengthTolerance, options.LengthTolerance * expected.MeasurementFactor);
        // Besides appearance and style, the new entity must have no override text, fields, dynamic
        // flag or persistent reactors, and its normal must match the frame.
        bool valid = !dimension.IsErased && dimension.LayerId == expected.LayerId && dimension.DimensionStyle == expected.StyleId
            && dimension.DimensionText == string.Empty && dimension.UsingDefaultTextPosition != manualText && !dimension.HasFields
            && dimension.Annotative != AnnotativeStates.NotApplicable && !dimension.DynamicDimension && reactors.Count == 0
            && Native(options.Frame.Normal).GetAngleTo(dimension.Normal) <= options.AngularTolerance
            && CreationPoint.Finite(dimension.Measurement) && Math.Abs(dimension.Measurement - measurement) <= measurementTolerance
            && dimension.ColorIndex == ByLayerColor && dimension.LinetypeId == dimension.Database.ByLayerLinetype
            && dimension.LineWeight == LineWeight.ByLayer && dimension.LinetypeScale == EntityLinetypeScale && dimension.Visible
            && dimension.Transparency.Equals(new Autodesk.AutoCAD.Colors.Transparency(Autodesk.AutoCAD.Colors.TransparencyMethod.ByLayer));
        if (!valid) throw new InvalidOperationException("新标注的样式、定位规则、外观或测量读回不符，整批未提交。");
        // The effective dimension variables must equal the expected output style; the message
        // lists whichever variables changed.
        if (CreationStyleState.DimensionVariables(actualStyle) != expected.OutputStyle) throw new InvalidOperationException("新标注的有效样式读回不符，整批未提交：" +
            CreationStyleState.ChangedVariables(actualStyle, expected.OutputStyle));
    }

    static Point3d Native(CreationPoint point) => new(point.X, point.Y, point.Z);
    static Vector3d Native(CreationVector vector) => new(vector.X, vector.Y, vector.Z);
    static CreationPoint Plain(Point3d point) => new(point.X, point.Y, point.Z);

    static void Validate(Database database)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        // The service rejects any outer transaction, because it commits or discards its own work
        // as one unit.
        if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("服务拥有自己的事务，不接受外层事务。");
    }
    /// <summary>
    /// Cancellation comes either from the token or from a user break reported by the host
    /// application.
    /// </summary>
    internal static void Cancel(CancellationToken token)
    { token.ThrowIfCancellationRequested(); if (HostApplicationServices.Current.UserBreak()) throw new OperationCanceledException("用户取消标注创建。", token); }
    /// <summary>
    /// Lists the exceptions treated as an unreadable environment: AutoCAD errors other than
    /// WrongApplication, and argument, invalid-operation and not-supported exceptions.
    /// </summary>
    static bool Readable(Exception exception)
    => exception is Autodesk.AutoCAD.Runtime.Exception autoCadException ? autoCadException.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.WrongApplication : exception is ArgumentException or InvalidOperationException or NotSupportedException;
    /// <summary>
    /// Because of the Conditional attribute, non-DEBUG builds drop these calls entirely, including
    /// evaluation of their interpolated arguments.
    /// </summary>
    [Conditional("DEBUG")] internal static void Trace(string text) => Debug.WriteLine("[Alrato.CAD.Kit.Dimensions.Creation] " + text);
}
