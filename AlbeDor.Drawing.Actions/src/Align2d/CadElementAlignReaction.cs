/*
 * Applies a 2D align operation to an ordinary CAD element. CanExecute rejects an operation that
 * already carries an error diagnostic, read-only or edit-context targets, and endpoint stretches
 * the target cannot take. Execute repeats those checks and then dispatches on the mode. Move and
 * rotate-then-move choose a strategy by element type and role, while endpoint stretch rewrites a
 * line, arc or polyline vertex. Every successful path marks the changed element dirty.
 */
using AlbeDor.Core;
using AlbeDor.Core.Align;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Align2d
{
    /// <summary>
    /// 普通 CAD 元素二维对齐反应策略。
    /// 只读目标与构件目标不在此处修改；无法安全表达的能力返回诊断，不静默降级。
    /// </summary>
    internal sealed class CadElementAlignReaction : IElementAlignReaction
    {
        /// <summary>
        /// Checks run in a fixed order and the first failing one sets the diagnostic and returns
        /// false. On success the diagnostic stays null.
        /// </summary>
        public bool CanExecute(AlignOperation2d operation, AlignPickRef2d target, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;

            // An operation that already holds an Error diagnostic is rejected with its first such
            // error, so the caller sees the original cause. A null operation gets a generic
            // invalid-operation error instead.
            if (operation == null || operation.Diagnostics.Any(d => d.Severity == AlignDiagnosticSeverity.Error))
            {
                diagnostic = operation?.Diagnostics.FirstOrDefault(d => d.Severity == AlignDiagnosticSeverity.Error)
                             ?? AlignDiagnostic.Error(AlignDiagnosticCode.InvalidOperation, "对齐操作无效。");
                return false;
            }

            if (target.EditableRole == AlignEditableRole.ReferenceOnly)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.TargetNotEditable, "外参或只读引用不能作为普通对齐目标修改。");
                return false;
            }

            if (target.EditableRole == AlignEditableRole.RequiresEditContext)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.RequiresEditContext,
                    "构件目标需要构件语义反应策略，不能按普通 CAD 元素直接修改。");
                return false;
            }

            // Stretching needs the role to be exactly EditableTarget. Other editable roles, such
            // as group-only or container-instance members, fail here even when their geometry
            // could be stretched.
            if (operation.Mode == AlignOperationMode2d.StretchEndpoint)
            {
                if (target.EditableRole != AlignEditableRole.EditableTarget)
                {
                    diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.RequiresStretchEndpoint,
                        "组成员、块参照定义成员或外参成员不能按普通 CAD 端点直接拉伸。");
                    return false;
                }

                if (!CanStretchEndpoint(target))
                {
                    diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.RequiresStretchEndpoint,
                        "当前目标引用不支持端点拉伸反应。");
                    return false;
                }
            }

            return true;
        }

        public AlignExecutionResult2d Execute(AlignOperation2d operation, AlignPickRef2d target)
        {
            AlignDiagnostic diagnostic;
            // Execute revalidates, so a caller that skips CanExecute still cannot modify a
            // rejected target.
            if (!CanExecute(operation, target, out diagnostic))
                return AlignExecutionResult2d.Fail(diagnostic);

            switch (operation.Mode)
            {
                case AlignOperationMode2d.MoveWhole:
                    ApplyMoveWhole(operation, target);
                    // The dirty flag goes on OwnerElement, which is the element whose geometry the
                    // move strategies changed.
                    target.OwnerElement.DirtyType = DirtyType.Change;
                    return AlignExecutionResult2d.Success();

                case AlignOperationMode2d.RotateThenMove:
                    // Only rotate-then-move requires a matrix. Move-whole falls back to the plain
                    // translation when Transform is null.
                    if (operation.Transform == null)
                    {
                        return AlignExecutionResult2d.Fail(
                            AlignDiagnostic.Error(AlignDiagnosticCode.MissingGeometry, "旋转对齐缺少变换矩阵。"));
                    }
                    ApplyRotateThenMove(operation, target);
                    target.OwnerElement.DirtyType = DirtyType.Change;
                    return AlignExecutionResult2d.Success();

                case AlignOperationMode2d.StretchEndpoint:
                    return ExecuteStretchEndpoint(operation, target);

                default:
                    return AlignExecutionResult2d.Fail(
                        AlignDiagnostic.Error(AlignDiagnosticCode.InvalidOperation, "未知的对齐操作模式。"));
            }
        }

        private AlignExecutionResult2d ExecuteStretchEndpoint(AlignOperation2d operation, AlignPickRef2d target)
        {
            // The new endpoint is the picked point shifted by the operation translation. For
            // example, picked (10,0) with translation (2,3) gives (12,3). PointIndex 0 selects the
            // start and any other value selects the end.
            Vector2 desiredPoint = target.Geometry.Point + operation.Translation;
            LcLine line = target.SourceElement as LcLine;
            if (line != null && target.PointIndex != null)
            {
                if (target.PointIndex.Value == 0)
                    line.Start = desiredPoint;
                else
                    line.End = desiredPoint;
                // The geometry written is SourceElement, but the dirty flag is set on
                // OwnerElement.
                target.OwnerElement.DirtyType = DirtyType.Change;
                return AlignExecutionResult2d.Success();
            }

            LcArc arc = target.SourceElement as LcArc;
            if (arc != null && target.PointIndex != null)
            {
                if (target.PointIndex.Value == 0)
                    arc.Startp = desiredPoint;
                else
                    arc.Endp = desiredPoint;
                target.OwnerElement.DirtyType = DirtyType.Change;
                return AlignExecutionResult2d.Success();
            }

            // A polyline needs both a segment index and a point index. Its dirty flag is set
            // inside StretchPolyLineEndpoint.
            LcPolyLine polyLine = target.SourceElement as LcPolyLine;
            if (polyLine != null && target.CurveIndex != null && target.PointIndex != null)
                return StretchPolyLineEndpoint(polyLine, target.CurveIndex.Value, target.PointIndex.Value, desiredPoint);

            return AlignExecutionResult2d.Fail(
                AlignDiagnostic.Error(AlignDiagnosticCode.RequiresStretchEndpoint, "当前目标引用不支持端点拉伸反应。"));
        }

        /// <summary>
        /// Cases are tried in order: a quick leader has its points multiplied by the matrix, a
        /// composite is rotated and translated, and container, group or hatch targets take the
        /// whole matrix. Anything else takes the matrix when there is no pivot, otherwise it is
        /// rotated about the pivot and then translated.
        /// </summary>
        private static void ApplyRotateThenMove(AlignOperation2d operation, AlignPickRef2d target)
        {
            LcQLeader qLeader = target.OwnerElement as LcQLeader;
            if (qLeader != null)
            {
                ApplyQLeaderMatrix(qLeader, operation.Transform);
                return;
            }

            LcComposite composite = target.OwnerElement as LcComposite;
            if (composite != null)
            {
                ApplyCompositeRotateThenMove(composite, operation);
                return;
            }

            // Execute has already ensured operation.Transform is non-null on this path.
            if (target.EditableRole == AlignEditableRole.EditableContainerRefInstance ||
                target.EditableRole == AlignEditableRole.EditableGroupOnly ||
                target.OwnerElement is LcHatch)
            {
                target.OwnerElement.ApplyMatrix(operation.Transform);
                return;
            }

            if (operation.Pivot == null)
            {
                target.OwnerElement.ApplyMatrix(operation.Transform);
                return;
            }

            // Rotation comes first because it is about a fixed pivot. Translating first would
            // change the element's position relative to that pivot.
            target.OwnerElement.Rotate(operation.Pivot, operation.RotationAngle);
            target.OwnerElement.Translate(operation.Translation);
        }

        private static void ApplyMoveWhole(AlignOperation2d operation, AlignPickRef2d target)
        {
            LcQLeader qLeader = target.OwnerElement as LcQLeader;
            if (qLeader != null)
            {
                ApplyQLeaderMatrix(qLeader, operation.Transform);
                return;
            }

            LcComposite composite = target.OwnerElement as LcComposite;
            if (composite != null)
            {
                composite.Translate(operation.Translation);
                return;
            }

            // This branch requires a non-null Transform. Otherwise these roles fall through to the
            // plain translation below.
            if (operation.Transform != null &&
                (target.EditableRole == AlignEditableRole.EditableContainerRefInstance ||
                 target.EditableRole == AlignEditableRole.EditableGroupOnly ||
                 target.OwnerElement is LcHatch))
            {
                target.OwnerElement.ApplyMatrix(operation.Transform);
                return;
            }

            target.OwnerElement.Translate(operation.Translation);
        }

        private static void ApplyCompositeRotateThenMove(LcComposite composite, AlignOperation2d operation)
        {
            // The pivot falls back to the picked point of the operation target. If both are null,
            // the rotation is skipped and only the translation is applied.
            Vector2 pivot = operation.Pivot ?? operation.Target?.PickedPoint;
            if (pivot != null)
                composite.Rotate(pivot, operation.RotationAngle);

            composite.Translate(operation.Translation);
        }

        /// <summary>
        /// A null leader, a null matrix or an identity matrix leaves the leader untouched.
        /// Otherwise every non-null point is mapped through the matrix, and null segments and null
        /// points are kept as they are.
        /// </summary>
        private static void ApplyQLeaderMatrix(LcQLeader leader, Matrix3 matrix)
        {
            if (leader == null || matrix == null || matrix.IsIdentity())
                return;

            if (leader.Start != null)
                leader.Start = matrix.MultiplyPoint(leader.Start);
            if (leader.End != null)
                leader.End = matrix.MultiplyPoint(leader.End);

            if (leader.Segments != null)
            {
                foreach (LcQLeader.QleaderSegment segment in leader.Segments)
                {
                    if (segment == null)
                        continue;

                    if (segment.Start != null)
                        segment.Start = matrix.MultiplyPoint(segment.Start);
                    if (segment.End != null)
                        segment.End = matrix.MultiplyPoint(segment.End);
                }

                // After the segments are transformed, the leader's own start and end are taken
                // from the first segment's start and the last segment's end. This keeps the leader
                // ends equal to the segment chain.
                LcQLeader.QleaderSegment firstSegment = leader.Segments.FirstOrDefault();
                LcQLeader.QleaderSegment lastSegment = leader.Segments.LastOrDefault();
                if (firstSegment?.Start != null)
                    leader.Start = firstSegment.Start;
                if (lastSegment?.End != null)
                    leader.End = lastSegment.End;
            }

            if (leader.ArrowPoints != null)
            {
                leader.ArrowPoints = leader.ArrowPoints
                    .Select(point => point == null ? null : matrix.MultiplyPoint(point))
                    .ToList();
            }

            // The points have changed, so the cached bounds are reset.
            leader.ResetBoundingBox();
        }

        /// <summary>
        /// The segment index is validated first, and a bad index reports a stale reference. Then
        /// the adjacent segment sharing the moved vertex is found: the previous one for point 0,
        /// otherwise the next one.
        /// </summary>
        private static AlignExecutionResult2d StretchPolyLineEndpoint(LcPolyLine polyLine, int curveIndex, int pointIndex, Vector2 desiredPoint)
        {
            if (curveIndex < 0 || curveIndex >= polyLine.Curve2ds.Count)
            {
                return AlignExecutionResult2d.Fail(
                    AlignDiagnostic.Error(AlignDiagnosticCode.StaleReference, "多段线目标段索引失效。"));
            }

            if (!(polyLine.Curve2ds[curveIndex] is Line2d) &&
                !(polyLine.Curve2ds[curveIndex] is Arc2d))
            {
                return AlignExecutionResult2d.Fail(
                    AlignDiagnostic.Error(AlignDiagnosticCode.RequiresStretchEndpoint, "当前多段线段不支持端点拉伸。"));
            }

            int adjacentIndex = pointIndex == 0 ? curveIndex - 1 : curveIndex + 1;
            // Closed polylines wrap around. With 4 segments, segment 0 point 0 pairs with segment
            // 3, and segment 3 point 1 pairs with segment 0. On an open polyline an out-of-range
            // neighbour means only the picked segment is changed.
            if (polyLine.IsClosed)
            {
                if (adjacentIndex < 0)
                    adjacentIndex = polyLine.Curve2ds.Count - 1;
                else if (adjacentIndex >= polyLine.Curve2ds.Count)
                    adjacentIndex = 0;
            }

            // The neighbour is checked before anything is written, so a failure leaves the
            // polyline unchanged.
            if (adjacentIndex >= 0 && adjacentIndex < polyLine.Curve2ds.Count &&
                !CanUpdateCurveEndpoint(polyLine.Curve2ds[adjacentIndex]))
            {
                return AlignExecutionResult2d.Fail(
                    AlignDiagnostic.Error(AlignDiagnosticCode.RequiresStretchEndpoint,
                        "相邻多段线段不支持同步端点拉伸，不能保持多段线连续性。"));
            }

            UpdateCurveEndpoint(polyLine, curveIndex, pointIndex, desiredPoint);
            if (adjacentIndex >= 0 && adjacentIndex < polyLine.Curve2ds.Count)
            {
                // The neighbour's opposite endpoint is the shared vertex. Stretching the start of
                // segment i moves the end of segment i-1.
                int adjacentPointIndex = pointIndex == 0 ? 1 : 0;
                UpdateCurveEndpoint(polyLine, adjacentIndex, adjacentPointIndex, desiredPoint);
            }

            polyLine.DirtyType = DirtyType.Change;
            return AlignExecutionResult2d.Success();
        }

        private static bool CanUpdateCurveEndpoint(Curve2d curve)
        {
            // Only line and arc segments can have an endpoint replaced. Other curve types block a
            // stretch that would touch them.
            return curve is Line2d || curve is Arc2d;
        }

        private static void UpdateCurveEndpoint(LcPolyLine polyLine, int curveIndex, int pointIndex, Vector2 desiredPoint)
        {
            // The segment is cloned and the edited copy is stored back with SetLcItem, instead of
            // mutating the list entry in place.
            Curve2d curve = polyLine.Curve2ds[curveIndex].Clone();
            Line2d line = curve as Line2d;
            if (line != null)
            {
                if (pointIndex == 0)
                    line.Start = desiredPoint;
                else
                    line.End = desiredPoint;
                polyLine.Curve2ds.SetLcItem(curveIndex, line);
                return;
            }

            Arc2d arc = curve as Arc2d;
            if (arc != null)
            {
                // An arc cannot just have one endpoint moved, so it is rebuilt through three
                // points.
                polyLine.Curve2ds.SetLcItem(curveIndex, RebuildArcEndpoint(arc, pointIndex, desiredPoint));
            }
        }

        /// <summary>
        /// The value named radius is the distance from the old chord's midpoint to the old arc
        /// midpoint, which is the arc's height over its chord. That height is reapplied along the
        /// perpendicular to the new chord. The perpendicular's side is chosen by IsClockwise.
        /// </summary>
        private static Arc2d RebuildArcEndpoint(Arc2d arc, int pointIndex, Vector2 desiredPoint)
        {
            Vector2 startp = pointIndex == 0 ? desiredPoint : arc.Startp;
            Vector2 endp = pointIndex == 0 ? arc.Endp : desiredPoint;

            // For example, old start (0,0), end (4,0) and midpoint (2,1) give a height of 1.
            // Moving the end to (6,0) puts the new midpoint 1 unit from (3,0), perpendicular to
            // the chord.
            double radius = Vector2.Distance(
                new Vector2((arc.Startp.X + arc.Endp.X) * 0.5, (arc.Startp.Y + arc.Endp.Y) * 0.5),
                arc.Midp);

            Vector2 chordCenter = new Vector2((startp.X + endp.X) * 0.5, (startp.Y + endp.Y) * 0.5);
            Vector2 oldToEndDir = (Matrix3.RotateInRadian(arc.IsClockwise ? Math.PI / 2 : -Math.PI / 2, chordCenter)
                .MultiplyPoint(endp) - chordCenter).Normalize();
            Vector2 midp = chordCenter + radius * oldToEndDir;

            // The rebuilt arc passes through the new start, the derived midpoint and the new end,
            // and it keeps the old winding flag.
            Arc2d rebuilt = Arc2d.CreateARC(startp, midp, endp);
            rebuilt.IsClockwise = arc.IsClockwise;
            return rebuilt;
        }

        /// <summary>
        /// A point index is always required. Lines and arcs then qualify outright, while a polyline
        /// also needs an in-range segment index pointing at a line or arc segment. Every other
        /// element type returns false.
        /// </summary>
        private static bool CanStretchEndpoint(AlignPickRef2d target)
        {
            if (target.PointIndex == null)
                return false;

            if (target.SourceElement is LcLine || target.SourceElement is LcArc)
                return true;

            LcPolyLine polyLine = target.SourceElement as LcPolyLine;
            return polyLine != null && target.CurveIndex != null &&
                   target.CurveIndex.Value >= 0 &&
                   target.CurveIndex.Value < polyLine.Curve2ds.Count &&
                   (polyLine.Curve2ds[target.CurveIndex.Value] is Line2d ||
                    polyLine.Curve2ds[target.CurveIndex.Value] is Arc2d);
        }
    }
}
