/*
 * Moves the text of selected rotated or aligned dimensions in place, inside one transaction the
 * method owns, and commits only when every check passes. Execute validates the options and the
 * selection, opens each dimension for read, and snapshots its rendered text through
 * DimensionTextReader in handle order. If any object fails, it stops without writing anything.
 * TextAvoidancePlanner then chooses targets. Each Moved dimension is opened for write, checked
 * against a DimensionInvariant captured earlier, given its new text position and regenerated.
 * Every dimension is then re-read and checked, TextAvoidanceVerifier compares the snapshots, and
 * the method commits only after that; an exception leaves the transaction uncommitted, so
 * disposing it discards the edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Calculation;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Services
{
    /// <summary>
    /// 原位自动避让的事务/容错编排。纯计算见 TextAvoidancePlanner/TextAvoidanceVerifier；
    /// 本服务在修改后重新读取 CAD 实体进行校验。
    /// </summary>
    public sealed class DimensionTextAvoidanceService
    {
        /// <summary>
        /// Limit on the number of ids after duplicates are removed; the check runs before any
        /// transaction is started.
        /// </summary>
        private const int MaximumSelectionCount = 256;
        /// <summary>
        /// Written to Dimtmove only when a moved dimension had Dimtmove 0; the post-write check
        /// expects exactly this value for those dimensions.
        /// </summary>
        private const short FreeTextWithoutLeader = 2;
        /// <summary>
        /// Multiplies the plan's GeometryTolerance for the measurement comparison in
        /// DimensionInvariant; for example, a tolerance of 1e-9 allows a measurement drift of
        /// 1.6e-8.
        /// </summary>
        private const double InvariantPrecisionMargin = 16;

        /// <summary>
        /// Returns the planner's result unchanged when no item is Moved, and otherwise a copy with
        /// Applied set; any failed check during writing throws instead of returning.
        /// </summary>
        public TextAvoidanceResult Execute(
            Database? database,
            IReadOnlyList<ObjectId> objectIds,
            TextAvoidanceOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            // The method starts, commits or drops its own top-level transaction, so it refuses to
            // run inside another one.
            if (database.TransactionManager.NumberOfActiveTransactions > 0)
                throw new InvalidOperationException("尺寸文字避让服务拥有自己的事务，请勿在外层事务内调用。");
            if (objectIds == null) throw new ArgumentNullException(nameof(objectIds));
            options ??= new TextAvoidanceOptions();
            // Planning an empty list only makes invalid options throw before the database is
            // touched.
            _ = TextAvoidancePlanner.CreatePlan([], options, cancellationToken); // 提前验证参数
            // Duplicate ids are removed so that no dimension is read or moved twice, and the limit
            // counts distinct ids.
            ObjectId[] ids = objectIds.Distinct().ToArray();
            if (ids.Length > MaximumSelectionCount) throw new ArgumentException($"单次最多处理 {MaximumSelectionCount} 个标注，请缩小选集。", nameof(objectIds));

            // The space is captured once; every dimension must belong to it, and later checks
            // reject the run if it or any owner changes.
            ObjectId owner = database.CurrentSpaceId;
            using Transaction tx = database.TransactionManager.StartTransaction();
            List<Dimension> dimensions = [];
            List<TextAvoidanceItem> failures = [];
            DimensionPlane? plane = null;
            List<DimensionTextSnapshot> before = [];
            foreach (ObjectId id in ids)
            {
                CheckCancellation(cancellationToken);
                try
                {
                    // Null, invalid, erased and foreign ids are turned into NotSupportedException,
                    // so they are reported as Unsupported rather than ReadFailed.
                    if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database)
                        throw new NotSupportedException("对象无效、已删除或不属于当前数据库。");
                    var dimension = tx.GetObject(id, OpenMode.ForRead) as Dimension;
                    // Exact type comparison also rejects subclasses, and dimensions nested in
                    // blocks or other spaces fail the owner test.
                    if (dimension == null ||
                        (dimension.GetType() != typeof(RotatedDimension) && dimension.GetType() != typeof(AlignedDimension)) ||
                        dimension.OwnerId != owner)
                        throw new NotSupportedException("首版仅支持当前空间顶层的普通旋转/对齐标注。");
                    if (dimension.Annotative == AnnotativeStates.True)
                        throw new NotSupportedException("首版不处理注释性标注，请单独选择普通线性标注。");
                    dimensions.Add(dimension);
                }
                catch (Exception error) when (IsReadError(error))
                {
                    // SafeKey gives 0 for ids it cannot read, so those failures sort first in the
                    // result.
                    failures.Add(new(SafeKey(id), error is NotSupportedException ? TextAvoidanceStatus.Unsupported : TextAvoidanceStatus.ReadFailed, null, null, error.Message));
                    TraceReadFailure(SafeKey(id), error);
                }
            }

            // Snapshots are taken in ascending handle order, which makes the planner's input
            // independent of selection order. The plane comes from the first dimension that
            // reaches this point and is shared by all later ones.
            foreach (Dimension dimension in dimensions.OrderBy(d => d.Handle.Value))
            {
                CheckCancellation(cancellationToken);
                try
                {
                    plane ??= new DimensionPlane(dimension);
                    var snapshot = DimensionTextReader.Read(dimension, tx, plane);
                    before.Add(snapshot);
                    TraceSnapshot("read", snapshot);
                }
                catch (Exception error) when (IsReadError(error))
                {
                    failures.Add(new(
                        dimension.Handle.Value,
                        error is NotSupportedException
                            ? TextAvoidanceStatus.Unsupported
                            : TextAvoidanceStatus.ReadFailed,
                        null,
                        null,
                        error.Message));
                    TraceReadFailure(dimension.Handle.Value, error);
                }
            }
            // A single failure cancels the whole run. The dimensions that were read are reported
            // as Unchanged at their current position, and the transaction is disposed without a
            // commit.
            if (failures.Count > 0)
            {
                failures.AddRange(before.Select(s => new TextAvoidanceItem(s.Key, TextAvoidanceStatus.Unchanged, s.TextPosition, s.TextPosition, "选集预检不完整，本次未写入。")));
                return new(Array.AsReadOnly(failures.OrderBy(d => d.Key).ToArray()), [], 0, false, "选集中存在不支持或无法读框的对象；为避免漏检，本次没有修改任何标注。");
            }

            var plan = TextAvoidancePlanner.CreatePlan(before, options, cancellationToken);
            TextAvoidanceItem[] moves = [.. plan.Items.Where(i => i.Status == TextAvoidanceStatus.Moved)];
            foreach (var item in plan.Items) TraceDecision(item);
            // Returning here, before the undo and working-database checks, means a run with
            // nothing to move does not require undo recording.
            if (moves.Length == 0) return plan;
            if (!database.UndoRecording) throw new InvalidOperationException("数据库未启用撤销记录，不能执行尺寸文字避让；本次未写入。");
            if (plane == null) throw new InvalidOperationException("未建立尺寸工作平面。");
            DimensionBlockRecompute.RequireWorkingDatabase(database);
            // Invariants are captured for every dimension, not only the moved ones, while nothing
            // has been modified yet.
            var expected = dimensions.ToDictionary(d => d.Handle.Value, d => new DimensionInvariant(d));
            HashSet<long> movementRuleChanges = [];
            foreach (var item in moves)
            {
                CheckCancellation(cancellationToken);
                // The keys are handles of distinct ids, so Single finds exactly one match.
                Dimension dimension = dimensions.Single(d => d.Handle.Value == item.Key);
                DimensionTextSnapshot snapshot = before.Single(s => s.Key == item.Key);
                DimensionInvariant invariant = expected[item.Key];
                _ = tx.GetObject(dimension.ObjectId, OpenMode.ForWrite);
                // The check is repeated after opening for write, so a change made between reading
                // and writing stops the run before anything is set.
                invariant.Verify(dimension, plan.GeometryTolerance * InvariantPrecisionMargin);
                if (database.CurrentSpaceId != owner || dimension.OwnerId != owner || dimension.TextPosition != invariant.TextPosition || dimension.Dimtmove != invariant.MovementRule || dimension.UsingDefaultTextPosition != invariant.UsingDefault)
                    throw new InvalidOperationException("标注空间或原文字位置已变化，已拒绝本次修改。");
                CheckCancellation(cancellationToken);
                // Only a rule of 0 is replaced; the key is recorded so that the post-write check
                // and the result can tell which rules this run changed.
                if (dimension.Dimtmove == 0)
                {
                    dimension.Dimtmove = FreeTextWithoutLeader;
                    movementRuleChanges.Add(item.Key);
                }
                dimension.UsingDefaultTextPosition = false;
                // plane.Move receives the original 3D position, its projected snapshot position
                // and the planned target; a missing target throws before any write is made to this
                // dimension.
                dimension.TextPosition = plane.Move(invariant.TextPosition, snapshot.TextPosition, item.TargetPosition ?? throw new InvalidOperationException("移动计划缺少目标位置。"));
                CheckCancellation(cancellationToken);
                // Regeneration makes the next explode reflect the new text position.
                DimensionBlockRecompute.Run(database, dimension);
            }
            List<DimensionTextSnapshot> after = [];
            // The verification pass covers all dimensions, because regenerating one must not alter
            // the others.
            foreach (Dimension dimension in dimensions)
            {
                CheckCancellation(cancellationToken);
                long key = dimension.Handle.Value;
                if (dimension.OwnerId != owner)
                    throw new InvalidOperationException("标注已离开原空间，已拒绝本次修改。");
                expected[key].Verify(dimension, plan.GeometryTolerance * InvariantPrecisionMargin);
                bool wasMoved = moves.Any(move => move.Key == key);
                // Unmoved dimensions must keep both text flags exactly as they were captured.
                if (!wasMoved && (dimension.UsingDefaultTextPosition != expected[key].UsingDefault ||
                        dimension.Dimtmove != expected[key].MovementRule))
                    throw new InvalidOperationException("未移动对象的文字策略发生变化，已拒绝本次修改。");
                // Moved dimensions must no longer use the default position, and their rule must be
                // either the value this run wrote or the original one.
                if (wasMoved &&
                    (dimension.UsingDefaultTextPosition ||
                        dimension.Dimtmove !=
                        (movementRuleChanges.Contains(key) ? FreeTextWithoutLeader : expected[key].MovementRule)))
                    throw new InvalidOperationException("CAD 未保留移动对象的实体文字策略，已拒绝本次修改。");
                // Exploding the regenerated dimension reads the text boxes actually produced, not
                // the planned ones.
                var snapshot = DimensionTextReader.Read(dimension, tx, plane);
                after.Add(snapshot);
                TraceSnapshot("regenerated", snapshot);
            }
            TextAvoidanceVerifier.Verify(before, after, plan, options);
            CheckCancellation(cancellationToken);
            // The current space and the working database are checked once more, directly before
            // the commit.
            if (database.CurrentSpaceId != owner)
                throw new InvalidOperationException("当前空间已变化，已拒绝本次修改。");
            DimensionBlockRecompute.RequireWorkingDatabase(database);
            // The result is the plan with Applied set and each item flagged when this run changed
            // its movement rule.
            var applied = plan with
            {
                Items = Array.AsReadOnly(
                    plan.Items.Select(
                        i => i with { MovementRuleChanged = movementRuleChanges.Contains(i.Key) }).ToArray()),
                Applied = true
            };
            tx.Commit();
            return applied;
        }

        /// <summary>
        /// Throws OperationCanceledException for a cancelled token or a user break in the host.
        /// IsReadError does not catch it, so it aborts the whole run.
        /// </summary>
        private static void CheckCancellation(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (HostApplicationServices.Current.UserBreak())
                throw new OperationCanceledException("用户取消尺寸文字避让。", token);
        }

        /// <summary>
        /// Holds a dimension's definition points, line point, normal, style, layer, text,
        /// measurement and rotation. Verify rejects any difference; only the measurement is
        /// compared with a tolerance, and all other values must match exactly.
        /// </summary>
        private sealed class DimensionInvariant
        {
            private readonly Dimension _dimension;
            private readonly (Point3d First, Point3d Second) _definitionPoints;
            private readonly Point3d _linePoint;
            private readonly Vector3d _normal;
            private readonly ObjectId _style;
            private readonly ObjectId _layer;
            private readonly string _text;
            private readonly double _measurement;
            private readonly double? _rotation;

            internal DimensionInvariant(Dimension dimension)
            {
                _dimension = dimension;
                _definitionPoints = DimensionPlane.GetDefinitionPoints(dimension);
                _linePoint = DimensionPlane.GetDimensionLinePoint(dimension);
                _normal = dimension.Normal;
                _style = dimension.DimensionStyle;
                _layer = dimension.LayerId;
                _text = dimension.DimensionText;
                _measurement = dimension.Measurement;
                // Rejecting a non-finite measurement here keeps the tolerance comparison in Verify
                // meaningful.
                if (!TextBoxGeometry.IsFinite(_measurement)) throw new InvalidOperationException("标注测量值无效，不能执行文字移动。");
                // The rotation is null for aligned dimensions, and null compared with null passes
                // Verify.
                _rotation = (dimension as RotatedDimension)?.Rotation;
                TextPosition = dimension.TextPosition;
                UsingDefault = dimension.UsingDefaultTextPosition;
                MovementRule = dimension.Dimtmove;
            }

            internal Point3d TextPosition { get; }
            internal bool UsingDefault { get; }
            internal int MovementRule { get; }

            internal void Verify(Dimension dimension, double tolerance)
            {
                if (!ReferenceEquals(_dimension, dimension) ||
                    _definitionPoints != DimensionPlane.GetDefinitionPoints(dimension) ||
                    _linePoint != DimensionPlane.GetDimensionLinePoint(dimension) ||
                    _normal != dimension.Normal ||
                    _style != dimension.DimensionStyle ||
                    _layer != dimension.LayerId ||
                    _text != dimension.DimensionText ||
                    _rotation != (dimension as RotatedDimension)?.Rotation ||
                    !TextBoxGeometry.IsFinite(dimension.Measurement) ||
                    Math.Abs(_measurement - dimension.Measurement) > tolerance)
                    throw new InvalidOperationException("尺寸定义、测量值、内容、图层或样式发生变化，已拒绝本次修改。");
            }
        }

        /// <summary>
        /// AutoCAD exceptions count as read errors unless their status is UserBreak. Apart from
        /// those, only NotSupportedException, ArgumentException and InvalidOperationException and
        /// their subtypes count; everything else propagates.
        /// </summary>
        private static bool IsReadError(Exception error) =>
            error is Autodesk.AutoCAD.Runtime.Exception ace
                ? ace.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.UserBreak
                : error is NotSupportedException or ArgumentException or InvalidOperationException;
        /// <summary>
        /// Returns 0 for null, invalid or erased ids instead of reading their handle.
        /// </summary>
        private static long SafeKey(ObjectId id) =>
            !id.IsNull && id.IsValid && !id.IsErased ? id.Handle.Value : 0L;

        /// <summary>
        /// Calls to these trace helpers, including their arguments, are dropped unless DEBUG is
        /// defined.
        /// </summary>
        [Conditional("DEBUG")] private static void TraceReadFailure(long key, Exception error) =>
            System.Diagnostics.Debug.WriteLine($"[FsCadDimTextAvoid] read key={key:X} {error.GetType().Name}: {error.Message}");

        [Conditional("DEBUG")] private static void TraceSnapshot(string stage, DimensionTextSnapshot snapshot) =>
            System.Diagnostics.Debug.WriteLine(
                $"[FsCadDimTextAvoid] {stage} key={snapshot.Key:X} position={snapshot.TextPosition} lineY={snapshot.DimensionLineY:R} preserve={snapshot.PreservePosition} boxes={string.Join(";", snapshot.Boxes)}");

        [Conditional("DEBUG")] private static void TraceDecision(TextAvoidanceItem item) =>
            System.Diagnostics.Debug.WriteLine(
                $"[FsCadDimTextAvoid] plan key={item.Key:X} {item.Status} {item.OriginalPosition}->{item.TargetPosition} candidates={item.CandidateChecks} reason={item.Reason}");
    }
}
