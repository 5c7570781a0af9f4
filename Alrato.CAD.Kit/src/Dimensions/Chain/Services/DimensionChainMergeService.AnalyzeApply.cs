/*
 * Merges a chain of selected dimensions into one replacement dimension in two phases. Analyze
 * reads every selected dimension into a snapshot inside a transaction that is never committed. It
 * records an issue for each unusable, non-dimension or mismatched object, and builds a plan only
 * when no issue exists. Apply takes that preview and rechecks the database, the current space and
 * every source snapshot. It then appends a new dimension modelled on the reference, recomputes and
 * verifies it, erases the sources and checks space membership before committing. Any exception
 * before Commit leaves the transaction uncommitted, so its disposal discards every write.
 * Cancellation is checked between steps through both the token and the host's user-break state.
 */
using System.Diagnostics;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Alrato.CAD.Kit.Dimensions.Chain.Calculation;
using Alrato.CAD.Kit.Dimensions.Chain.Models;
using Alrato.CAD.Kit.Dimensions.Common;

using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.Chain.Services;

public sealed class DimensionChainMergeService
{
    /// <summary>
    /// Analyze makes no writes and reports rejected input as issues inside the returned preview
    /// instead of throwing, so callers inspect the preview before calling Apply.
    /// </summary>
    public DimensionChainMergePreview Analyze(Database database, IEnumerable<ObjectId> selectedIds, ObjectId referenceId, DimensionChainMergeOptions options, CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (selectedIds is null) throw new ArgumentNullException(nameof(selectedIds));
        if (options is null) throw new ArgumentNullException(nameof(options));
        options.Validate();
        CheckCancellation(cancellationToken);
        // Distinct collapses repeated picks, so selecting A, A, B yields two entries and passes
        // the two-dimension check.
        var selected = selectedIds.Distinct().ToArray();
        var snapshots = new Dictionary<string, DimensionChainCadSnapshot>(StringComparer.Ordinal);
        var issues = new List<DimensionChainMergeIssue>();
        // The space is captured once and passed to every snapshot read; Apply later refuses the
        // preview if the current space differs.
        var space = database.CurrentSpaceId;
        // These checks only add issues, so reading continues and every problem is reported
        // together.
        if (selected.Length < 2)
            issues.Add(new("选集", "至少需要两个不同标注；单一结果无需再次合并。"));
        if (!selected.Contains(referenceId))
            issues.Add(new("基准", "必须从本次选集中点选基准。"));
        // Used only for reading and never committed; disposing it aborts the transaction.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            foreach (var id in selected)
            {
                CheckCancellation(cancellationToken);
                // Placeholder key for objects whose handle cannot be read, because the handle is
                // taken only after IsLive passes.
                var key = "无效对象";
                try
                {
                    if (!IsLive(database, id))
                        throw new NotSupportedException("对象无效、已删除或来自其他数据库。");
                    key = id.Handle.ToString();
                    // A non-dimension raises NotSupportedException, which IsReadError accepts, so
                    // it becomes an issue rather than ending the analysis.
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Dimension dimension)
                        throw new NotSupportedException("不是尺寸标注。");
                    var snapshot = DimensionChainCadSnapshot.Read(dimension, transaction, space);
                    snapshots.Add(key, snapshot);
                    Trace($"read key={key} type={snapshot.Input.Kind} first={snapshot.Input.First} second={snapshot.Input.Second} line={snapshot.Input.DimensionLinePoint} defaultText={snapshot.Input.UsingDefaultTextPosition}");
                }
                catch (Exception exception) when (IsReadError(exception))
                {
                    issues.Add(new(key, exception.Message));
                    Trace($"rejected key={key}: {exception}");
                }
            }
        }
        DimensionChainMergePlan? plan = null;
        if (issues.Count == 0)
        {
            // Reaching this point means no issue was recorded, so the reference was in the
            // selection and read successfully, and distinct ids give exactly one matching
            // snapshot.
            var reference = snapshots.Values.Single(snapshot => snapshot.Id == referenceId);
            // Every snapshot, the reference included, must share its style id, style, text style,
            // appearance and presentation with the reference.
            foreach (var snapshot in snapshots.Values)
                if (snapshot.StyleId != reference.StyleId || !snapshot.Style.Matches(reference.Style) || !snapshot.TextStyle.Matches(reference.TextStyle) || !snapshot.Appearance.Matches(reference.Appearance) || !snapshot.Presentation.Matches(reference.Presentation))
                    issues.Add(new(snapshot.Input.Key, "有效样式、图层或显示属性与基准不一致。"));
            if (issues.Count == 0)
            {
                try
                {
                    // The planner receives only the read inputs and the reference key; an
                    // ArgumentException it throws becomes a chain-level issue instead of escaping.
                    plan = DimensionChainMergePlanner.Build(snapshots.Values.Select(snapshot => snapshot.Input).ToArray(), reference.Input.Key, options);
                }
                catch (ArgumentException exception)
                {
                    issues.Add(new("尺寸链", exception.Message));
                }
            }
        }
        CheckCancellation(cancellationToken);
        Trace($"analyzed selected={selected.Length} rejected={issues.Count} reference={referenceId} no writes");
        // The preview keeps the database, space, options, plan (null when any issue exists) and
        // snapshots, which Apply uses to recheck everything.
        return new(database, space, options, plan, issues, snapshots);
    }

    public DimensionChainMergeResult Apply(Database database, DimensionChainMergePreview preview, CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Partial merges are refused: a preview with any issue or no plan throws before a
        // transaction starts.
        if (!preview.CanApply || preview.Plan is null)
            throw new InvalidOperationException("预检存在拒绝项，不能部分合并。");
        if (!SameDatabase(database, preview.Database) || database.CurrentSpaceId != preview.SpaceId)
            throw new InvalidOperationException("数据库或当前空间已变化，请重新预检。");
        CheckCancellation(cancellationToken);
        // Without undo recording, a failed transaction cannot be relied on to roll back, nor the
        // merge to undo as one step, so nothing is modified.
        if (!database.UndoRecording)
            throw new InvalidOperationException("未启用撤销记录，无法保证失败回滚与一次撤销；未执行修改。");
        DimensionBlockRecompute.RequireWorkingDatabase(database);
        using var transaction = database.TransactionManager.StartTransaction();
        // First check before any write: every source must still be live, still a dimension and
        // still equal to its snapshot.
        VerifySources(database, transaction, preview, cancellationToken);
        var space = (BlockTableRecord)transaction.GetObject(preview.SpaceId, OpenMode.ForRead);
        // Membership is captured before the append; the final check uses it to prove the space
        // changed by exactly the planned removals and one addition.
        var initial = Members(space);
        var plan = preview.Plan;
        var reference = preview.Snapshots[plan.Reference.Key];
        var referenceDimension = (Dimension)transaction.GetObject(reference.Id, OpenMode.ForRead);
        // The replacement takes the reference's dimension type and properties with the plan's
        // endpoints; the using declaration disposes it on every exit path.
        using var replacement = CreateDimension(referenceDimension, plan);
        CheckCancellation(cancellationToken);
        // The space was opened for read, so it must be upgraded before AppendEntity.
        space.UpgradeOpen();
        var newId = space.AppendEntity(replacement);
        transaction.AddNewlyCreatedDBObject(replacement, true);
        // The replacement is created, recomputed and verified before any source is erased, so a
        // bad output aborts with all sources still intact.
        Trace($"created id={newId} before erasing any source");
        CheckCancellation(cancellationToken);
        // Recomputation runs before VerifyOutput reads the new measurement and geometry.
        DimensionBlockRecompute.Run(database, replacement);
        CheckCancellation(cancellationToken);
        VerifyOutput(replacement, transaction, preview, reference);

        // Sources are checked again right before erasure, because recomputation and verification
        // ran after the first check.
        VerifySources(database, transaction, preview, cancellationToken);
        foreach (var key in plan.SourceKeys)
        {
            CheckCancellation(cancellationToken);
            var snapshot = preview.Snapshots[key];
            var source = (Dimension)transaction.GetObject(snapshot.Id, OpenMode.ForWrite);
            CheckCancellation(cancellationToken);
            // Each source is reread after opening for write; a mismatch throws and the uncommitted
            // transaction discards the append and any earlier erasures.
            if (!snapshot.Matches(DimensionChainCadSnapshot.Read(source, transaction, preview.SpaceId)))
                throw Stale(key);
            source.Erase();
            Trace($"erased source={key}");
            CheckCancellation(cancellationToken);
        }
        // The output is verified again after the erasures, so the state that is committed is the
        // state that was checked.
        VerifyOutput(replacement, transaction, preview, reference);
        // Every snapshot, the reference included, must now be erased, so the plan's source keys
        // have to cover every snapshot or the merge is refused.
        if (preview.Snapshots.Values.Any(snapshot => !snapshot.Id.IsErased))
            throw new InvalidOperationException("原标注删除数量不符合计划，已拒绝提交。");
        // Example: initial members {A, B, C, X}, snapshots A, B, C and new N give the expected set
        // {X, N}; any extra or missing entity throws.
        var expected = new HashSet<ObjectId>(initial);
        expected.ExceptWith(preview.Snapshots.Values.Select(snapshot => snapshot.Id));
        expected.Add(newId);
        if (!expected.SetEquals(Members(space)))
            throw new InvalidOperationException("当前空间对象数量或身份与 N→1 计划不符，已拒绝提交。");
        CheckCancellation(cancellationToken);
        // The current space is rechecked immediately before Commit.
        if (database.CurrentSpaceId != preview.SpaceId)
            throw new InvalidOperationException("当前空间已变化，请重新预检。");
        DimensionBlockRecompute.RequireWorkingDatabase(database);
        transaction.Commit();
        return new(newId, plan.SourceKeys.Count, true);
    }

    /// <summary>
    /// A rotated reference yields a rotated dimension and any other reference yields an aligned
    /// one, so the casts below require the reference to be an AlignedDimension whenever it is not
    /// rotated.
    /// </summary>
    private static Dimension CreateDimension(Dimension reference, DimensionChainMergePlan plan)
    {
        var first = DimensionChainCadSnapshot.NativePoint(plan.First);
        var second = DimensionChainCadSnapshot.NativePoint(plan.Second);
        // The dimension line point comes from the plan's reference, which keeps the new dimension
        // line on the reference's line.
        var line = DimensionChainCadSnapshot.NativePoint(plan.Reference.DimensionLinePoint);
        Dimension dimension = reference is RotatedDimension rotated
            ? new RotatedDimension(rotated.Rotation, first, second, line, string.Empty, reference.DimensionStyle)
            : new AlignedDimension(first, second, line, string.Empty, reference.DimensionStyle);
        try
        {
            // Copies general entity properties first; the style and dimension-specific values are
            // then assigned explicitly on top of them.
            dimension.SetPropertiesFrom(reference);
            dimension.DimensionStyle = reference.DimensionStyle;
            dimension.Normal = reference.Normal;
            dimension.Elevation = reference.Elevation;
            if (dimension is RotatedDimension dimensionRotated)
            {
                dimensionRotated.Rotation = ((RotatedDimension)reference).Rotation;
                dimensionRotated.Oblique = ((RotatedDimension)reference).Oblique;
                dimensionRotated.XLine1Point = first;
                dimensionRotated.XLine2Point = second;
                dimensionRotated.DimLinePoint = line;
            }
            else
            {
                var aligned = (AlignedDimension)dimension;
                aligned.Oblique = ((AlignedDimension)reference).Oblique;
                aligned.XLine1Point = first;
                aligned.XLine2Point = second;
                aligned.DimLinePoint = line;
            }
            dimension.TextRotation = reference.TextRotation;
            dimension.TextAttachment = reference.TextAttachment;
            dimension.TextLineSpacingStyle = reference.TextLineSpacingStyle;
            dimension.TextLineSpacingFactor = reference.TextLineSpacingFactor;
            dimension.HorizontalRotation = reference.HorizontalRotation;
            dimension.TextDefinedSize = reference.TextDefinedSize;
            dimension.UsingDefaultTextPosition = reference.UsingDefaultTextPosition;
            // A text position is set only for manually placed text; with the default position, the
            // dimension places its text itself.
            if (!reference.UsingDefaultTextPosition)
                dimension.TextPosition = reference.TextPosition;
            return dimension;
        }
        catch
        {
            // The new object is not yet appended to any space, so on failure it is disposed here
            // before the exception is rethrown.
            dimension.Dispose();
            throw;
        }
    }

    private static void VerifySources(Database database, Transaction transaction, DimensionChainMergePreview preview, CancellationToken token)
    {
        foreach (var snapshot in preview.Snapshots.Values)
        {
            CheckCancellation(token);
            // Short-circuit order matters: IsLive runs first, so erased, null or foreign ids are
            // never opened.
            var stale = !IsLive(database, snapshot.Id)
                || transaction.GetObject(snapshot.Id, OpenMode.ForRead) is not Dimension dimension
                || !snapshot.Matches(DimensionChainCadSnapshot.Read(dimension, transaction, preview.SpaceId));
            if (stale)
                throw Stale(snapshot.Input.Key);
        }
    }

    private static void VerifyOutput(Dimension output, Transaction transaction, DimensionChainMergePreview preview, DimensionChainCadSnapshot reference)
    {
        // Apply has already confirmed the plan is non-null.
        var plan = preview.Plan!;
        var actual = DimensionChainCadSnapshot.Read(output, transaction, preview.SpaceId);
        var tolerance = new Tolerance(preview.Options.LinearTolerance, preview.Options.LinearTolerance);
        // The output must be a distinct object of the reference's kind with matching style and
        // appearance. Its endpoints must lie within LinearTolerance of the plan, its normal and
        // direction must be parallel to the reference's, its text flag must be unchanged, and its
        // finite measurement must be within MeasurementTolerance of the expected value.
        if (actual.Id == reference.Id || actual.Input.Kind != reference.Input.Kind || actual.StyleId != reference.StyleId || !actual.Style.Matches(reference.Style) || !actual.TextStyle.Matches(reference.TextStyle) || !actual.Appearance.Matches(reference.Appearance) || !actual.Presentation.Matches(reference.Presentation) || !DimensionChainCadSnapshot.NativePoint(actual.Input.First).IsEqualTo(DimensionChainCadSnapshot.NativePoint(plan.First), tolerance) || !DimensionChainCadSnapshot.NativePoint(actual.Input.Second).IsEqualTo(DimensionChainCadSnapshot.NativePoint(plan.Second), tolerance) || !ChainGeometry.SameDirection(ChainGeometry.Unit(actual.Input.Normal), ChainGeometry.Unit(plan.Reference.Normal)) || !ChainGeometry.SameDirection(ChainGeometry.Unit(actual.Input.Direction), ChainGeometry.Unit(plan.Reference.Direction)) || actual.Input.UsingDefaultTextPosition != reference.Input.UsingDefaultTextPosition || !ChainGeometry.Finite(actual.Input.Measurement) || Math.Abs(actual.Input.Measurement - plan.ExpectedMeasurement) > plan.MeasurementTolerance)
            throw new InvalidOperationException("新标注的端点、测量、样式或外观不符合计划，已拒绝提交。");
        // The offset of the new line point from the reference's is projected onto the normal and
        // onto normal × direction, so it may slide only along the direction. Example: with
        // direction (1,0,0), normal (0,0,1) and tolerance 0.001, an offset of (5, 0.0001, 0)
        // passes and (5, 0.01, 0) fails.
        var relative = ChainGeometry.Difference(actual.Input.DimensionLinePoint, plan.Reference.DimensionLinePoint);
        var direction = ChainGeometry.Unit(plan.Reference.Direction);
        var normal = ChainGeometry.Unit(plan.Reference.Normal);
        if (Math.Abs(ChainGeometry.Dot(relative, normal)) > preview.Options.LinearTolerance || Math.Abs(ChainGeometry.Dot(relative, ChainGeometry.Cross(normal, direction))) > preview.Options.LinearTolerance)
            throw new InvalidOperationException("新标注尺寸线没有保持基准所在直线，已拒绝提交。");
        // Only manually placed reference text has its position compared.
        if (!reference.Input.UsingDefaultTextPosition && !output.TextPosition.IsEqualTo(DimensionChainCadSnapshot.NativePoint(reference.Input.TextPosition), tolerance))
            throw new InvalidOperationException("新标注没有保持基准的手动文字位置，已拒绝提交。");
    }

    private static HashSet<ObjectId> Members(BlockTableRecord space)
        => new(space.Cast<ObjectId>().Where(id => !id.IsErased));
    private static bool SameDatabase(Database first, Database second)
        => first.UnmanagedObject == second.UnmanagedObject;
    private static bool IsLive(Database database, ObjectId id)
        => !id.IsNull && id.IsValid && !id.IsErased && SameDatabase(database, id.Database);
    private static void ValidateDatabase(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // The service starts and commits or aborts its own transaction, so it requires that no
        // transaction is already active.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("请在外层事务结束后调用尺寸链服务。");
    }
    private static InvalidOperationException Stale(string key)
        => new($"对象 {key} 的几何、覆盖或属性已变化，请重新预检；未提交修改。");
    private static bool IsReadError(Exception exception)
        => exception is Autodesk.AutoCAD.Runtime.Exception autocad
            ? autocad.ErrorStatus != ErrorStatus.UserBreak
            : exception is ArgumentException or InvalidOperationException or NotSupportedException;

    private static void CheckCancellation(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Besides the token, the host's user break is polled and surfaced as
        // OperationCanceledException.
        if (HostApplicationServices.Current.UserBreak())
            throw new OperationCanceledException("用户取消尺寸链合并。", token);
    }

    /// <summary>
    /// Calls, including their interpolated arguments, are compiled out of non-DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message)
        => Debug.WriteLine($"[Alrato.CAD.Kit.Dimensions.Chain] {message}");
}
