/*
 * Writes a 2D align result back onto a DirectComponent. CanExecute rejects operations that carry
 * error diagnostics, targets that are not an editable DirectComponent with a BaseCurve, targets
 * the host policy refuses, and, for endpoint stretching, picks that are not a line or arc
 * endpoint. Execute reruns those checks, then either applies the operation's matrix to the whole
 * component or replaces its BaseCurve with a stretched clone. Inside a polyline, the neighbouring
 * segment's shared endpoint moves with the stretched one, and arcs are rebuilt so they keep their
 * bulge height. A successful write marks the component DirtyType.Change.
 */
using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Align;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing.Actions.Align2d
{
    internal sealed class DirectComponentAlignReaction : IElementAlignReaction
    {
        /// <summary>
        /// Consulted after the geometry checks in CanExecute; if it rejects, its diagnostic is
        /// passed on unchanged.
        /// </summary>
        private readonly HostedComponentAlignPolicy hostPolicy;

        public DirectComponentAlignReaction(HostedComponentAlignPolicy hostPolicy)
        {
            this.hostPolicy = hostPolicy;
        }

        public bool CanExecute(AlignOperation2d operation, AlignPickRef2d target, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            // Operation errors are checked before the target, so a bad operation reports its own
            // first error rather than a problem with the target.
            if (!ValidateOperation(operation, out diagnostic))
            {
                return false;
            }

            // A null target and an owner that is not a DirectComponent both end in the same
            // UnsupportedTarget error.
            DirectComponent directComponent = target?.OwnerElement as DirectComponent;
            if (directComponent == null)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.UnsupportedTarget, "当前目标不是 DirectComponent，不能按基线构件写回。");
                return false;
            }

            // Only targets picked in the RequiresEditContext role are writable; every other role
            // is rejected.
            if (target.EditableRole != AlignEditableRole.RequiresEditContext)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.TargetNotEditable, "当前 DirectComponent 目标不处于构件编辑语义中。");
                return false;
            }

            if (directComponent.BaseCurve == null)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.MissingGeometry, "DirectComponent 缺少可写回的 BaseCurve。");
                return false;
            }

            if (!hostPolicy.CanExecute(directComponent, operation, out diagnostic))
            {
                return false;
            }

            // The mode check comes last, so MoveWhole and Copy need only the earlier checks;
            // CanStretchBaseCurveEndpoint rejects a null PointIndex, which is what lets
            // ExecuteStretchEndpoint read PointIndex.Value.
            if (operation.Mode == AlignOperationMode2d.StretchEndpoint &&
                !CanStretchBaseCurveEndpoint(directComponent.BaseCurve, target.CurveIndex, target.PointIndex))
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.UnsupportedMode, "只有 DirectComponent.BaseCurve 的线/弧端点支持拉伸对齐。");
                return false;
            }

            return true;
        }

        public AlignExecutionResult2d Execute(AlignOperation2d operation, AlignPickRef2d target)
        {
            AlignDiagnostic diagnostic;
            // Because the checks run again here, Execute can be called without a prior CanExecute;
            // a failure returns that single diagnostic.
            if (!CanExecute(operation, target, out diagnostic))
            {
                return AlignExecutionResult2d.Fail(new[] { diagnostic });
            }

            var directComponent = (DirectComponent)target.OwnerElement;
            switch (operation.Mode)
            {
                case AlignOperationMode2d.MoveWhole:
                // Copy is handled the same as MoveWhole here: the matrix is applied to the picked
                // component itself and this method creates no new element.
                case AlignOperationMode2d.Copy:
                    if (operation.Transform == null)
                    {
                        return AlignExecutionResult2d.Fail(new[]
                        {
                            AlignDiagnostic.Error(AlignDiagnosticCode.MissingGeometry, "构件对齐缺少写回矩阵。")
                        });
                    }

                    directComponent.ApplyMatrix(operation.Transform);
                    // Change is set only on success paths, after the component has been modified.
                    directComponent.DirtyType = DirtyType.Change;
                    return AlignExecutionResult2d.Success();
                case AlignOperationMode2d.StretchEndpoint:
                    return ExecuteStretchEndpoint(operation, target, directComponent);
                default:
                    return AlignExecutionResult2d.Fail(new[]
                    {
                        AlignDiagnostic.Error(AlignDiagnosticCode.InvalidOperation, "未知的构件对齐操作模式。")
                    });
            }
        }

        private static AlignExecutionResult2d ExecuteStretchEndpoint(AlignOperation2d operation, AlignPickRef2d target, DirectComponent directComponent)
        {
            // The new endpoint is the picked point plus the operation's translation; for example,
            // point (10,0) with translation (0,5) gives (10,5).
            Vector2 desiredPoint = target.Geometry.Point + operation.Translation;
            Curve2d updatedCurve;
            AlignDiagnostic diagnostic;
            if (!TryStretchBaseCurveEndpoint(
                directComponent.BaseCurve,
                target.CurveIndex,
                target.PointIndex.Value,
                desiredPoint,
                out updatedCurve,
                out diagnostic))
            {
                return AlignExecutionResult2d.Fail(new[] { diagnostic });
            }

            // BaseCurve is replaced by a curve built from a clone, so on any failure above the
            // existing curve is not assigned anything.
            directComponent.BaseCurve = updatedCurve;
            directComponent.DirtyType = DirtyType.Change;
            return AlignExecutionResult2d.Success();
        }

        private static bool ValidateOperation(AlignOperation2d operation, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            // A null operation fails, as does one carrying any Error-severity diagnostic; the
            // first such error is passed on, or a generic InvalidOperation error when the
            // operation is null.
            if (operation == null || operation.Diagnostics.Any(d => d.Severity == AlignDiagnosticSeverity.Error))
            {
                diagnostic = operation?.Diagnostics.FirstOrDefault(d => d.Severity == AlignDiagnosticSeverity.Error)
                    ?? AlignDiagnostic.Error(AlignDiagnosticCode.InvalidOperation, "构件对齐操作无效。");
                return false;
            }

            return true;
        }

        private static bool CanStretchBaseCurveEndpoint(Curve2d baseCurve, int? curveIndex, int? pointIndex)
        {
            if (baseCurve == null || pointIndex == null)
            {
                return false;
            }

            // Point index 0 is the start and 1 is the end of the curve or segment; any other index
            // cannot be stretched.
            if (pointIndex.Value != 0 && pointIndex.Value != 1)
            {
                return false;
            }

            // A bare line or arc counts as a single segment, so its curve index must be null or 0.
            if (baseCurve is Line2d || baseCurve is Arc2d)
            {
                return IsSingleCurveIndex(curveIndex);
            }

            // For a polyline, the index must name an existing segment that is a line or arc; any
            // other base curve type fails.
            var polyline = baseCurve as Polyline2d;
            return polyline != null &&
                   curveIndex != null &&
                   curveIndex.Value >= 0 &&
                   curveIndex.Value < polyline.Curve2ds.Count &&
                   CanUpdateCurveEndpoint(polyline.Curve2ds[curveIndex.Value]);
        }

        private static bool TryStretchBaseCurveEndpoint(
            Curve2d baseCurve,
            int? curveIndex,
            int pointIndex,
            Vector2 desiredPoint,
            out Curve2d updatedCurve,
            out AlignDiagnostic diagnostic)
        {
            updatedCurve = null;
            diagnostic = null;

            // The branch order matches CanStretchBaseCurveEndpoint: line, then arc, then polyline,
            // with the new curve returned through the out parameter.
            var line = baseCurve as Line2d;
            if (line != null && IsSingleCurveIndex(curveIndex))
            {
                var clone = (Line2d)line.Clone();
                if (pointIndex == 0)
                {
                    clone.Start = desiredPoint;
                }
                else
                {
                    clone.End = desiredPoint;
                }

                updatedCurve = clone;
                return true;
            }

            var arc = baseCurve as Arc2d;
            if (arc != null && IsSingleCurveIndex(curveIndex))
            {
                updatedCurve = RebuildArcEndpoint(arc, pointIndex, desiredPoint);
                return true;
            }

            // Index range and segment type are checked again inside TryStretchPolylineEndpoint,
            // which reports StaleReference for an out-of-range index.
            var polyline = baseCurve as Polyline2d;
            if (polyline != null && curveIndex != null)
            {
                return TryStretchPolylineEndpoint(polyline, curveIndex.Value, pointIndex, desiredPoint, out updatedCurve, out diagnostic);
            }

            diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.UnsupportedMode, "当前 DirectComponent.BaseCurve 不支持端点拉伸。");
            return false;
        }

        private static bool TryStretchPolylineEndpoint(
            Polyline2d polyline,
            int curveIndex,
            int pointIndex,
            Vector2 desiredPoint,
            out Curve2d updatedCurve,
            out AlignDiagnostic diagnostic)
        {
            updatedCurve = null;
            diagnostic = null;
            if (curveIndex < 0 || curveIndex >= polyline.Curve2ds.Count)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.StaleReference, "DirectComponent 基线段索引失效。");
                return false;
            }

            if (!CanUpdateCurveEndpoint(polyline.Curve2ds[curveIndex]))
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.UnsupportedMode, "当前 DirectComponent 基线段不支持端点拉伸。");
                return false;
            }

            // The start of segment i is shared with the end of segment i-1, and its end is shared
            // with the start of segment i+1.
            var adjacentCurveIndex = pointIndex == 0 ? curveIndex - 1 : curveIndex + 1;
            // Closed polylines wrap around: with 4 segments, stretching the start of segment 0
            // also moves the end of segment 3. In an open polyline the neighbour index stays at -1
            // or Count, so an outer endpoint moves alone.
            if (polyline.IsClosed)
            {
                if (adjacentCurveIndex < 0)
                {
                    adjacentCurveIndex = polyline.Curve2ds.Count - 1;
                }
                else if (adjacentCurveIndex >= polyline.Curve2ds.Count)
                {
                    adjacentCurveIndex = 0;
                }
            }

            // The neighbour is checked before cloning, so a neighbour that is not a line or arc
            // fails before any polyline is built.
            if (adjacentCurveIndex >= 0 && adjacentCurveIndex < polyline.Curve2ds.Count &&
                !CanUpdateCurveEndpoint(polyline.Curve2ds[adjacentCurveIndex]))
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.UnsupportedMode, "相邻 DirectComponent 基线段不支持同步端点拉伸。");
                return false;
            }

            var clone = (Polyline2d)polyline.Clone();
            UpdateCurveEndpoint(clone, curveIndex, pointIndex, desiredPoint);
            if (adjacentCurveIndex >= 0 && adjacentCurveIndex < clone.Curve2ds.Count)
            {
                // The neighbour gets the opposite endpoint: moving a start updates the previous
                // segment's end, and moving an end updates the next segment's start.
                var adjacentPointIndex = pointIndex == 0 ? 1 : 0;
                UpdateCurveEndpoint(clone, adjacentCurveIndex, adjacentPointIndex, desiredPoint);
            }

            updatedCurve = clone;
            return true;
        }

        private static bool IsSingleCurveIndex(int? curveIndex)
        {
            // Null is accepted as well as 0, so a pick without a segment index still addresses a
            // single line or arc.
            return curveIndex == null || curveIndex.Value == 0;
        }

        private static bool CanUpdateCurveEndpoint(Curve2d curve)
        {
            return curve is Line2d || curve is Arc2d;
        }

        private static void UpdateCurveEndpoint(Polyline2d polyline, int curveIndex, int pointIndex, Vector2 desiredPoint)
        {
            // The segment is cloned, edited and stored back in the list in place of the segment
            // object the list held before.
            var curve = polyline.Curve2ds[curveIndex].Clone();
            var line = curve as Line2d;
            if (line != null)
            {
                if (pointIndex == 0)
                {
                    line.Start = desiredPoint;
                }
                else
                {
                    line.End = desiredPoint;
                }

                polyline.Curve2ds[curveIndex] = line;
                return;
            }

            var arc = curve as Arc2d;
            if (arc != null)
            {
                polyline.Curve2ds[curveIndex] = RebuildArcEndpoint(arc, pointIndex, desiredPoint);
            }
        }

        private static Arc2d RebuildArcEndpoint(Arc2d arc, int pointIndex, Vector2 desiredPoint)
        {
            // Only the chosen end moves; the other end keeps the arc's current Startp or Endp.
            var startPoint = pointIndex == 0 ? desiredPoint : arc.Startp;
            var endPoint = pointIndex == 0 ? arc.Endp : desiredPoint;
            var chordMidPoint = new Vector2(
                (arc.Startp.X + arc.Endp.X) * 0.5,
                (arc.Startp.Y + arc.Endp.Y) * 0.5);
            // Bulge height is the distance from the old chord midpoint to the arc's Midp. For
            // example, chord (0,0)-(2,0) with Midp (1,1) gives height 1, so stretching the end to
            // (4,0) places the new midpoint 1 unit from (2,0).
            var bulgeHeight = Vector2.Distance(chordMidPoint, arc.Midp);
            var stretchedChordMidPoint = new Vector2(
                (startPoint.X + endPoint.X) * 0.5,
                (startPoint.Y + endPoint.Y) * 0.5);
            // Rotating the new end point a quarter turn about the new chord midpoint gives a
            // direction perpendicular to the chord; the sign of the turn is taken from
            // IsClockwise.
            var rotateAngle = arc.IsClockwise ? Math.PI / 2 : -Math.PI / 2;
            var rotatedEndPoint = Matrix3.RotateInRadian(rotateAngle, stretchedChordMidPoint).MultiplyPoint(endPoint);
            var bulgeDir = (rotatedEndPoint - stretchedChordMidPoint).Normalize();
            var stretchedMidPoint = stretchedChordMidPoint + bulgeHeight * bulgeDir;
            // The arc is rebuilt through three points, then IsClockwise is copied from the source
            // arc.
            var rebuiltArc = Arc2d.CreateARC(startPoint, stretchedMidPoint, endPoint);
            rebuiltArc.IsClockwise = arc.IsClockwise;
            return rebuiltArc;
        }
    }
}
