/*
 * Aligns a picked 2D target reference onto a picked reference. It solves an alignment operation,
 * picks a reaction by the target's editable role, and applies it. It then re-extracts the target
 * and checks that it now matches the reference within 1e-6. Each stage can end the run early with
 * a failure result carrying that stage's diagnostics. Targets whose endpoint can be stretched use
 * endpoint-specific solves instead of the general solve.
 */
using System.Linq;
using AlbeDor.Core.Align;
using AlbeDor.Core.Elements;

namespace AlbeDor.Drawing.Actions.Align2d
{
    internal sealed class Align2dExecutor
    {
        /// <summary>
        /// Only used after the edit to re-read the target's geometry, using the pick tolerance
        /// given to the constructor.
        /// </summary>
        private readonly Align2dReferenceExtractor extractor;
        private readonly AlignSolver2d solver = new AlignSolver2d();
        private readonly IElementAlignReaction cadReaction = new CadElementAlignReaction();
        private readonly IElementAlignReaction componentReaction = new ComponentAlignReaction2d();

        public Align2dExecutor(double pickTolerance)
        {
            extractor = new Align2dReferenceExtractor(pickTolerance);
        }

        public AlignExecutionResult2d Execute(AlignPickRef2d reference, AlignPickRef2d target)
        {
            AlignOperation2d operation = CreateOperation(reference, target);
            // Only Error severity aborts; operations with warnings alone still run.
            if (operation.Diagnostics.Any(d => d.Severity == AlignDiagnosticSeverity.Error))
            {
                return AlignExecutionResult2d.Fail(operation.Diagnostics);
            }

            IElementAlignReaction reaction = ResolveReaction(target);
            AlignDiagnostic guardDiagnostic;
            // The guard reports a single diagnostic, which becomes the whole failure result.
            if (!reaction.CanExecute(operation, target, out guardDiagnostic))
            {
                return AlignExecutionResult2d.Fail(new[] { guardDiagnostic });
            }

            AlignExecutionResult2d result = reaction.Execute(operation, target);
            if (!result.Succeeded)
            {
                return result;
            }

            AlignDiagnostic reExtractDiagnostic;
            // A null result means the edited target could no longer be resolved, so there is
            // nothing to verify.
            AlignPickRef2d afterRef = extractor.ReExtract(target, out reExtractDiagnostic);
            if (afterRef == null)
            {
                return AlignExecutionResult2d.Fail(new[] { reExtractDiagnostic });
            }

            // The check uses a fixed 1e-6 tolerance, independent of the pick tolerance, so a
            // reaction that reports success can still fail here.
            if (!solver.IsAligned(reference.Geometry, afterRef.Geometry, 1e-6))
            {
                return AlignExecutionResult2d.Fail(new[]
                {
                    AlignDiagnostic.Error(AlignDiagnosticCode.AlignmentToleranceExceeded, "执行后目标引用残差超过允许范围。")
                });
            }

            return AlignExecutionResult2d.Success(result.Diagnostics);
        }

        private AlignOperation2d CreateOperation(AlignPickRef2d reference, AlignPickRef2d target)
        {
            // A line reference is tested before a point reference. Stretchable endpoints against
            // any other geometry kind fall through to the general solve.
            if (ShouldStretchEndpoint(target) && reference.Geometry.Kind == AlignGeometryKind2d.Line)
            {
                return solver.SolveEndpointToLine(reference.Geometry, target.Geometry);
            }

            if (ShouldStretchEndpoint(target) && reference.Geometry.Kind == AlignGeometryKind2d.Point)
            {
                return solver.SolveEndpointToPoint(reference.Geometry, target.Geometry);
            }

            return solver.Solve(reference.Geometry, target.Geometry);
        }

        private static bool ShouldStretchEndpoint(AlignPickRef2d target)
        {
            // Only endpoint picks that carry a point index can be stretched.
            if (target.Kind != AlignRefKind2d.Endpoint || !target.PointIndex.HasValue)
            {
                return false;
            }

            // Edit-context picks on other scopes reach the next check and return false there,
            // because their role is not EditableTarget.
            if (target.EditableRole == AlignEditableRole.RequiresEditContext &&
                target.Scope == AlignReferenceScope2d.ComponentBaseCurve)
            {
                DirectComponent directComponent = target.OwnerElement as DirectComponent;
                return directComponent != null && CanStretchDirectComponentBaseEndpoint(directComponent, target.CurveIndex, target.PointIndex.Value);
            }

            if (target.EditableRole != AlignEditableRole.EditableTarget)
            {
                return false;
            }

            // Whole lines and arcs qualify whatever their curve index is.
            if (target.SourceElement is LcLine || target.SourceElement is LcArc)
            {
                return true;
            }

            LcPolyLine polyLine = target.SourceElement as LcPolyLine;
            if (polyLine == null)
            {
                return false;
            }

            if (!target.CurveIndex.HasValue)
            {
                return false;
            }

            int curveIndex = target.CurveIndex.Value;
            // For polylines, the picked segment must exist and be a line or arc segment. For
            // example, curve index 3 on a three-segment polyline returns false.
            return curveIndex >= 0 && curveIndex < polyLine.Curve2ds.Count &&
                (polyLine.Curve2ds[curveIndex] is AlbeDor.MathLib.Line2d ||
                    polyLine.Curve2ds[curveIndex] is AlbeDor.MathLib.Arc2d);
        }

        private static bool CanStretchDirectComponentBaseEndpoint(DirectComponent directComponent, int? curveIndex, int pointIndex)
        {
            // Only the start (0) or end (1) of a segment can be stretched.
            if (pointIndex != 0 && pointIndex != 1)
            {
                return false;
            }

            AlbeDor.MathLib.Curve2d baseCurve = directComponent.BaseCurve;
            if (baseCurve is AlbeDor.MathLib.Line2d || baseCurve is AlbeDor.MathLib.Arc2d)
            {
                // A single-curve base accepts no curve index or index 0, so curve index 1 on a
                // Line2d base returns false.
                return !curveIndex.HasValue || curveIndex.Value == 0;
            }

            AlbeDor.MathLib.Polyline2d polyline = baseCurve as AlbeDor.MathLib.Polyline2d;
            return polyline != null && curveIndex.HasValue &&
                curveIndex.Value >= 0 && curveIndex.Value < polyline.Curve2ds.Count &&
                (polyline.Curve2ds[curveIndex.Value] is AlbeDor.MathLib.Line2d ||
                    polyline.Curve2ds[curveIndex.Value] is AlbeDor.MathLib.Arc2d);
        }

        private IElementAlignReaction ResolveReaction(AlignPickRef2d target)
        {
            // Components needing an edit context get the component reaction; every other role gets
            // the CAD reaction.
            if (target.EditableRole == AlignEditableRole.RequiresEditContext)
            {
                return componentReaction;
            }

            return cadReaction;
        }
    }
}
