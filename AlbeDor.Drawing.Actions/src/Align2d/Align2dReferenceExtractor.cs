/*
 * Turns a pick on a 2D drawing element into one alignment reference: a point, segment or infinite
 * line with world geometry, a stable key and an editing role. Extract and ReExtract both call
 * BuildCandidates, which walks container refs, element sets, composites and components, composing
 * each level's matrix into a source-to-world transform. Each leaf shape adds point and line
 * Candidates, with the distance to the pick and their insertion order. SelectBestCandidate then
 * ranks them: endpoints within tolerance first, then collinear overlapping lines, then the nearest
 * tie band by kind and source priority. ReExtract rebuilds the list and looks up the earlier key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Align;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Basic;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.Drawing.Actions.Align2d
{
    /// <summary>
    /// Holds only the pick tolerance, so one instance can serve any number of Extract and ReExtract
    /// calls; each call builds its own candidate list and keeps nothing between calls.
    /// </summary>
    internal sealed class Align2dReferenceExtractor
    {
        /// <summary>
        /// World-space radius used three ways in ranking: the endpoint snap radius, the limit for
        /// overlapping lines, and the base of the two tie tolerances.
        /// </summary>
        private readonly double pickTolerance;

        /// <summary>
        /// Clamped to at least 1e-6 so zero or negative input still gives a working snap radius;
        /// for example, 0 becomes 1e-6 and 5 stays 5.
        /// </summary>
        public Align2dReferenceExtractor(double pickTolerance)
        {
            this.pickTolerance = Math.Max(pickTolerance, 1e-6);
        }

        /// <summary>
        /// Returns null and sets an error diagnostic when nothing can be picked; on success the
        /// diagnostic stays null. forTarget only affects the EditableRole stamped on each
        /// reference, not which candidates are built.
        /// </summary>
        public AlignPickRef2d Extract(LcElement ownerElement, Vector2 pickedPoint, bool forTarget, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            if (ownerElement == null || pickedPoint == null)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.NoReferenceFound, "没有命中可对齐的二维对象。");
                return null;
            }

            // Candidates are built from the owner and every nested member, and the result is the
            // one candidate SelectBestCandidate picks.
            List<Candidate> candidates = BuildCandidates(ownerElement, pickedPoint, forTarget);
            if (candidates.Count == 0)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.NoReferenceFound, "当前对象没有可用于二维对齐的引用。");
                return null;
            }

            // The empty-list check above is needed because SelectBestCandidate starts with
            // Enumerable.Min, which throws on an empty sequence.
            return SelectBestCandidate(candidates).Reference;
        }

        /// <summary>
        /// Finds the same reference again after the drawing has changed, by rebuilding candidates
        /// from the stored owner and pick point and matching the command key, not by nearest
        /// distance.
        /// </summary>
        public AlignPickRef2d ReExtract(AlignPickRef2d previous, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            if (previous == null)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.ReReadFailed, "缺少可重提取的对齐引用。");
                return null;
            }

            // forTarget is rebuilt from the stored role: anything not ReferenceOnly is treated as
            // a target again. The key holds no role, so a match does not depend on it. The first
            // candidate whose CommandRefKey is == to the old one wins, so the index numbering in
            // the Add methods must give the same values on every rebuild.
            var same = BuildCandidates(previous.OwnerElement, previous.PickedPoint, previous.EditableRole != AlignEditableRole.ReferenceOnly)
                .Select(c => c.Reference)
                .FirstOrDefault(r => r.CommandRefKey == previous.CommandRefKey);
            // A null result means the element, its member or its curve/point index no longer
            // yields that key, for example after a segment was removed.
            if (same != null)
            {
                return same;
            }

            diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.ReReadFailed, "执行后无法重新定位目标引用。");
            return null;
        }

        /// <summary>
        /// Dispatch on the picked owner sets the top-level scope. Container refs get Xref, BlockRef
        /// or other container scope. Element sets and composites get GroupMember. Anything else is
        /// a DirectElement. Each branch starts from the identity transform.
        /// </summary>
        private List<Candidate> BuildCandidates(LcElement ownerElement, Vector2 pickedPoint, bool forTarget)
        {
            var candidates = new List<Candidate>();
            // The container-ref test must come before the IElementSet and composite tests so a
            // reference is scoped by its kind of container and not treated as a plain group.
            if (ownerElement is LcContainerRef containerRef)
            {
                AddContainerRefCandidates(candidates, ownerElement, containerRef, Matrix3.Identity, pickedPoint, forTarget, ResolveContainerScope(containerRef));
                return candidates;
            }

            if (ownerElement is IElementSet elementSet)
            {
                AddElementSetCandidates(candidates, ownerElement, elementSet, Matrix3.Identity, pickedPoint, forTarget, AlignReferenceScope2d.GroupMember);
                return candidates;
            }

            if (ownerElement is LcComposite composite)
            {
                AddCompositeCandidates(candidates, ownerElement, composite, Matrix3.Identity, pickedPoint, forTarget);
                return candidates;
            }

            // For a plain element, owner and source are the same element and there is no container
            // ref.
            AddElementCandidates(candidates, ownerElement, ownerElement, null, Matrix3.Identity, pickedPoint, forTarget, AlignReferenceScope2d.DirectElement);
            return candidates;
        }

        /// <summary>
        /// Adds candidates for every element inside the referenced container. The children are
        /// tagged with this containerRef, so keys and editing roles can tell instance members apart
        /// from the container's own elements.
        /// </summary>
        private void AddContainerRefCandidates(List<Candidate> candidates, LcElement ownerElement, LcContainerRef containerRef, Matrix3 parentToWorld, Vector2 pickedPoint, bool forTarget, AlignReferenceScope2d scope)
        {
            if (containerRef?.Container?.Elements == null)
            {
                return;
            }

            // The parent transform is multiplied on the left of the ref's own matrix, so nested
            // refs stack outer-to-inner; a ref with no matrix counts as identity.
            Matrix3 toWorld = parentToWorld * (containerRef.Matrix ?? Matrix3.Identity);
            foreach (LcElement child in containerRef.Container.Elements)
            {
                AddElementCandidates(candidates, ownerElement, child, containerRef, toWorld, pickedPoint, forTarget, scope);
            }
        }

        /// <summary>
        /// Passes the set's transform through unchanged and records members with a null container
        /// ref; the scope comes from the caller, so a set nested inside a block keeps the block's
        /// scope.
        /// </summary>
        private void AddElementSetCandidates(List<Candidate> candidates, LcElement ownerElement, IElementSet elementSet, Matrix3 sourceToWorld, Vector2 pickedPoint, bool forTarget, AlignReferenceScope2d scope)
        {
            if (elementSet?.Elements == null)
            {
                return;
            }

            foreach (LcElement element in elementSet.Elements)
            {
                AddElementCandidates(candidates, ownerElement, element, null, sourceToWorld, pickedPoint, forTarget, scope);
            }
        }

        /// <summary>
        /// Unlike element sets, composite members always get GroupMember scope, whatever scope the
        /// caller was using.
        /// </summary>
        private void AddCompositeCandidates(List<Candidate> candidates, LcElement ownerElement, LcComposite composite, Matrix3 sourceToWorld, Vector2 pickedPoint, bool forTarget)
        {
            IReadOnlyCollection<LcElement> members = composite.GetMembers();
            if (members == null)
            {
                return;
            }

            foreach (LcElement member in members)
            {
                AddElementCandidates(candidates, ownerElement, member, null, sourceToWorld, pickedPoint, forTarget, AlignReferenceScope2d.GroupMember);
            }
        }

        /// <summary>
        /// Central recursive step. Structural wrappers are unpacked first, then components, then
        /// each leaf element type adds its own points and lines. Every Add method below takes the
        /// geometry in source coordinates and maps it to world space through sourceToWorld.
        /// </summary>
        private void AddElementCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, Vector2 pickedPoint, bool forTarget, AlignReferenceScope2d scope)
        {
            if (sourceElement == null)
            {
                return;
            }

            // A nested container ref keeps the outer scope and passes sourceToWorld on as the
            // parent transform, so a block inside a block is still reported as the outer block's
            // member.
            if (sourceElement is LcContainerRef nestedContainerRef)
            {
                AddContainerRefCandidates(candidates, ownerElement, nestedContainerRef, sourceToWorld, pickedPoint, forTarget, scope);
                return;
            }

            if (sourceElement is IElementSet elementSet)
            {
                AddElementSetCandidates(candidates, ownerElement, elementSet, sourceToWorld, pickedPoint, forTarget, scope);
                return;
            }

            if (sourceElement is LcComposite composite)
            {
                AddCompositeCandidates(candidates, ownerElement, composite, sourceToWorld, pickedPoint, forTarget);
                return;
            }

            // Components are handled before the type switch, so a component element never reaches
            // the leaf cases below.
            if (sourceElement is IComponentInstance component)
            {
                AddComponentCandidates(candidates, ownerElement, sourceElement, component, containerRef, sourceToWorld, pickedPoint, forTarget);
                return;
            }

            // The first matching case wins in a C# pattern switch, so the broad LcCurve2d case is
            // deliberately last and only catches curve elements not matched above.
            switch (sourceElement)
            {
                case LcLine line:
                    // The line is moved to world space once here; AddLineCandidates then treats
                    // its coordinates as already final.
                    Line2d worldLine = TransformLine(line.Line, sourceToWorld);
                    AddLineCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, worldLine, pickedPoint, forTarget, 0);
                    break;
                case LcPolyLine polyline:
                    // Each polyline sub-curve is keyed by its position, so an edit that inserts or
                    // removes a segment changes the keys of the later segments.
                    for (int i = 0; i < polyline.Curve2ds.Count; i++)
                    {
                        AddCurveCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, polyline.Curve2ds[i], pickedPoint, forTarget, i);
                    }
                    break;
                case LcArc arc:
                    // The arc is passed in source coordinates; AddArcCandidates maps each of its
                    // points itself.
                    AddArcCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, arc.Arc, pickedPoint, forTarget, 0);
                    break;
                // A circle gives only its center, with no rim or quadrant points.
                case LcCircle circle:
                    Vector2 center = sourceToWorld.MultiplyPoint(circle.Center);
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.CenterPoint, center, pickedPoint, forTarget, 0);
                    break;
                case LcPoint point:
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, sourceToWorld.MultiplyPoint(point.Point), pickedPoint, forTarget, 0);
                    break;
                // A ray gives its start as an Endpoint, which can win the endpoint-first rule. Its
                // line runs from the start to one unit along the normalized direction and is
                // measured as an infinite line, so its distance is the perpendicular distance even
                // behind the start.
                case LcRay ray:
                    Vector2 rayStart = sourceToWorld.MultiplyPoint(ray.StartPoint);
                    Vector2 rayDir = sourceToWorld.MultiplyVector(ray.Direction).GetNormalized();
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, rayStart, pickedPoint, forTarget, 0, 0);
                    AddLineCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Line, new Line2d(rayStart, rayStart + rayDir), pickedPoint, forTarget, 0, true);
                    break;
                case LcXLine xline:
                    Vector2 xlineStart = sourceToWorld.MultiplyPoint(xline.StartPoint);
                    Vector2 xlineDir = sourceToWorld.MultiplyVector(xline.Direction).GetNormalized();
                    // An xline's base point is a Point, not an Endpoint, so it never qualifies for
                    // the endpoint-first pass in SelectBestCandidate and competes only in the
                    // later passes.
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, xlineStart, pickedPoint, forTarget, 0);
                    AddLineCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Line, new Line2d(xlineStart, xlineStart + xlineDir), pickedPoint, forTarget, 0, true);
                    break;
                case LcText text:
                    AddTextCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, text, pickedPoint, forTarget);
                    break;
                case LcMText mtext:
                    AddMTextCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, mtext, pickedPoint, forTarget);
                    break;
                case LcRasterImage image:
                    AddRasterImageCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, image, pickedPoint, forTarget);
                    break;
                case LcQLeader leader:
                    AddQLeaderCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, leader, pickedPoint, forTarget);
                    break;
                case LcBasePoint basePoint:
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, sourceToWorld.MultiplyPoint(basePoint.Point), pickedPoint, forTarget, 0);
                    break;
                case LcMetroBasePoint metroBasePoint:
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, sourceToWorld.MultiplyPoint(metroBasePoint.Point), pickedPoint, forTarget, 0);
                    break;
                case LcHatch hatch:
                    AddHatchCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, hatch, pickedPoint, forTarget);
                    break;
                case LcSolid solid:
                    // Solids and generic curve elements both expose a curve array; the array
                    // position becomes the curve index.
                    AddElementCurves(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, solid.GetCurves(), pickedPoint, forTarget);
                    break;
                case LcCurve2d curveElement:
                    AddElementCurves(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, curveElement.GetCurves(), pickedPoint, forTarget);
                    break;
            }
        }

        /// <summary>
        /// A DirectComponent contributes its base curve, and any other component its insertion
        /// point. Every component then adds its drawn shapes as well. The scope is fixed per
        /// contribution here, whatever scope the caller was using.
        /// </summary>
        private void AddComponentCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, IComponentInstance component, LcContainerRef containerRef, Matrix3 sourceToWorld, Vector2 pickedPoint, bool forTarget)
        {
            if (component is DirectComponent directComponent)
            {
                AddDirectComponentBaseCurveCandidates(candidates, ownerElement, sourceElement, directComponent, containerRef, sourceToWorld, AlignReferenceScope2d.ComponentBaseCurve, pickedPoint, forTarget);
            }
            else
            {
                AddComponentInsertionPointCandidate(candidates, ownerElement, sourceElement, component, containerRef, sourceToWorld, AlignReferenceScope2d.ComponentInsertionPoint, pickedPoint, forTarget);
            }

            AddComponentShapeCandidates(candidates, ownerElement, sourceElement, component, containerRef, sourceToWorld, AlignReferenceScope2d.ComponentShape, pickedPoint, forTarget);
        }

        /// <summary>
        /// Base-curve candidates use curve index 0 and the ComponentBaseCurve scope, which
        /// SourcePriority ranks above every other source.
        /// </summary>
        private void AddDirectComponentBaseCurveCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, DirectComponent directComponent, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Vector2 pickedPoint, bool forTarget)
        {
            if (directComponent.BaseCurve == null)
            {
                return;
            }

            AddCurveCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, directComponent.BaseCurve, pickedPoint, forTarget, 0);
        }

        private void AddComponentInsertionPointCandidate(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, IComponentInstance component, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Vector2 pickedPoint, bool forTarget)
        {
            // A component with no resolvable insertion point adds no insertion candidate but still
            // adds its shapes.
            Vector2 insertionPoint = GetComponentInsertionPoint(component);
            if (insertionPoint == null)
            {
                return;
            }

            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, sourceToWorld.MultiplyPoint(insertionPoint), pickedPoint, forTarget);
        }

        /// <summary>
        /// Adds candidates for each curve of the component's drawn shape groups. Groups marked
        /// OnlyForHatch or holding no curves are skipped.
        /// </summary>
        private void AddComponentShapeCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, IComponentInstance component, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Vector2 pickedPoint, bool forTarget)
        {
            Curve2dGroupCollection shapes = component.GetShapesToDraw();
            if (shapes == null)
            {
                return;
            }

            // The counter advances once per curve, not per group, across all kept groups, so each
            // shape curve gets a distinct index; skipped groups do not advance it.
            int groupIndex = 0;
            foreach (Curve2dGroup group in shapes)
            {
                if (group == null || group.OnlyForHatch || group.Curve2ds == null)
                {
                    continue;
                }

                foreach (Curve2d curve in group.Curve2ds)
                {
                    AddCurveCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, curve, pickedPoint, forTarget, groupIndex);
                    groupIndex++;
                }
            }
        }

        /// <summary>
        /// A null array adds nothing; otherwise each curve is keyed by its array index.
        /// </summary>
        private void AddElementCurves(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Curve2d[] curves, Vector2 pickedPoint, bool forTarget)
        {
            if (curves == null)
            {
                return;
            }

            for (int i = 0; i < curves.Length; i++)
            {
                AddCurveCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, curves[i], pickedPoint, forTarget, i);
            }
        }

        /// <summary>
        /// Splits one source-space curve into world-space candidates by curve type. Unknown curve
        /// types add nothing.
        /// </summary>
        private void AddCurveCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Curve2d curve, Vector2 pickedPoint, bool forTarget, int curveIndex)
        {
            if (curve == null)
            {
                return;
            }

            // Circles add only a center point, and splines only their two end points, with no
            // segment or midpoint.
            switch (curve)
            {
                case Line2d line:
                    AddLineCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, TransformLine(line, sourceToWorld), pickedPoint, forTarget, curveIndex);
                    break;
                case Arc2d arc:
                    AddArcCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, arc, pickedPoint, forTarget, curveIndex);
                    break;
                case Circle2d circle:
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.CenterPoint, sourceToWorld.MultiplyPoint(circle.Center), pickedPoint, forTarget, curveIndex);
                    break;
                case Ellipse2d ellipse:
                    AddEllipseCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, ellipse, pickedPoint, forTarget, curveIndex);
                    break;
                case Rect2d rect:
                    AddPolygonEdgeCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, rect.GetClosePoints(), pickedPoint, forTarget, curveIndex);
                    break;
                case Polygon2d polygon:
                    AddPolygonEdgeCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, ToClosedPoints(polygon.Points), pickedPoint, forTarget, curveIndex);
                    break;
                case Polyline2d polyline:
                    for (int i = 0; i < polyline.Curve2ds.Count; i++)
                    {
                        // Nested polyline segments are keyed as curveIndex * 1000 + i; for example
                        // segment 4 of curve 2 becomes 2004. This assumes fewer than 1000 segments
                        // to keep keys from colliding.
                        AddCurveCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, polyline.Curve2ds[i], pickedPoint, forTarget, curveIndex * 1000 + i);
                    }
                    break;
                case Spline2d spline:
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, sourceToWorld.MultiplyPoint(spline.StartPoint), pickedPoint, forTarget, curveIndex, 0);
                    AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, sourceToWorld.MultiplyPoint(spline.EndPoint), pickedPoint, forTarget, curveIndex, 1);
                    break;
            }
        }

        /// <summary>
        /// Text gives its insertion location under curve index 0 and its outline edges under curve
        /// index 1, so edge keys are 1000 + edge number and never clash with the location.
        /// </summary>
        private void AddTextCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, LcText text, Vector2 pickedPoint, bool forTarget)
        {
            if (text.Location != null)
            {
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, sourceToWorld.MultiplyPoint(text.Location), pickedPoint, forTarget, 0);
            }

            // Any exception from computing the outline is swallowed, so text whose outline cannot
            // be built still offers its location.
            Polygon2d polygon = null;
            try
            {
                polygon = text.Polygon;
            }
            catch
            {
                polygon = null;
            }
            // At least two outline points are needed to form an edge.
            if (polygon?.Points != null && polygon.Points.Length >= 2)
            {
                AddPolygonEdgeCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, ToClosedPoints(polygon.Points), pickedPoint, forTarget, 1);
            }
        }

        /// <summary>
        /// Multiline text gives only its location, with no outline edges.
        /// </summary>
        private void AddMTextCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, LcMText text, Vector2 pickedPoint, bool forTarget)
        {
            if (text.Location != null)
            {
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Point, sourceToWorld.MultiplyPoint(text.Location), pickedPoint, forTarget, 0);
            }
        }

        /// <summary>
        /// The image's two stored corners are Endpoints with point indices 0 and 1; their average,
        /// taken in source space before the transform, is offered as a CenterPoint.
        /// </summary>
        private void AddRasterImageCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, LcRasterImage image, Vector2 pickedPoint, bool forTarget)
        {
            if (image.FirstPoint != null)
            {
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, sourceToWorld.MultiplyPoint(image.FirstPoint), pickedPoint, forTarget, 0, 0);
            }
            if (image.EndPoint != null)
            {
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, sourceToWorld.MultiplyPoint(image.EndPoint), pickedPoint, forTarget, 0, 1);
            }
            if (image.FirstPoint != null && image.EndPoint != null)
            {
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.CenterPoint, sourceToWorld.MultiplyPoint((image.FirstPoint + image.EndPoint) / 2.0), pickedPoint, forTarget, 0);
            }
        }

        /// <summary>
        /// When the leader has segments, each is keyed by its list position, including ones skipped
        /// for missing ends; the single Start-End line is used only when there are no segments.
        /// </summary>
        private void AddQLeaderCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, LcQLeader leader, Vector2 pickedPoint, bool forTarget)
        {
            if (leader.Segments != null && leader.Segments.Count > 0)
            {
                for (int i = 0; i < leader.Segments.Count; i++)
                {
                    LcQLeader.QleaderSegment segment = leader.Segments[i];
                    if (segment?.Start != null && segment.End != null)
                    {
                        AddLineCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, TransformLine(new Line2d(segment.Start, segment.End), sourceToWorld), pickedPoint, forTarget, i);
                    }
                }
                // Returning here keeps the leader's overall Start-End line from being added on top
                // of its segments.
                return;
            }

            if (leader.Start != null && leader.End != null)
            {
                AddLineCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, TransformLine(new Line2d(leader.Start, leader.End), sourceToWorld), pickedPoint, forTarget, 0);
            }
        }

        /// <summary>
        /// Adds candidates for every curve of every hatch boundary loop, with one running index
        /// across all loops.
        /// </summary>
        private void AddHatchCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, LcHatch hatch, Vector2 pickedPoint, bool forTarget)
        {
            if (hatch.BoundaryLoops == null)
            {
                return;
            }

            int index = 0;
            for (int loopIndex = 0; loopIndex < hatch.BoundaryLoops.numLoops(); loopIndex++)
            {
                CommonArray<Curve2d> loop = new CommonArray<Curve2d>();
                // A nonzero status from getLoopAt skips that loop without advancing the running
                // index.
                if (hatch.BoundaryLoops.getLoopAt(loopIndex, out loop) != 0)
                {
                    continue;
                }

                foreach (Curve2d curve in loop)
                {
                    if (curve != null)
                    {
                        AddCurveCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, curve, pickedPoint, forTarget, index);
                    }
                    // The index also advances for null curves, so each curve keeps its
                    // position-based key even when others in the loop are missing.
                    index++;
                }
            }
        }

        /// <summary>
        /// An ellipse gives its center and two lines through it, one between parameters 0 and π and
        /// one between π/2 and 3π/2. Open ellipses also get their two end points.
        /// </summary>
        private void AddEllipseCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Ellipse2d ellipse, Vector2 pickedPoint, bool forTarget, int curveIndex)
        {
            Vector2 worldCenter = sourceToWorld.MultiplyPoint(ellipse.Center);
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.CenterPoint, worldCenter, pickedPoint, forTarget, curveIndex);

            // Axis points are computed in source coordinates and transformed with the line,
            // keeping them consistent with the transformed center.
            Vector2 start = ellipse.EvalPoint(0);
            Vector2 end = ellipse.EvalPoint(Math.PI);
            Vector2 top = ellipse.EvalPoint(Math.PI / 2.0);
            Vector2 bottom = ellipse.EvalPoint(Math.PI * 3.0 / 2.0);
            // The axis lines are keyed curveIndex * 10 + 1 and + 2; for curve 3 that gives 31 and
            // 32, which stay apart from the center's key through the Line kind.
            AddLineCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Line, TransformLine(new Line2d(start, end), sourceToWorld), pickedPoint, forTarget, curveIndex * 10 + 1);
            AddLineCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Line, TransformLine(new Line2d(top, bottom), sourceToWorld), pickedPoint, forTarget, curveIndex * 10 + 2);

            // Only an open ellipse has end points, evaluated at its start and end angles.
            if (!ellipse.IsClosed)
            {
                Vector2 gapStart = sourceToWorld.MultiplyPoint(ellipse.EvalPoint(ellipse.StartAngle));
                Vector2 gapEnd = sourceToWorld.MultiplyPoint(ellipse.EvalPoint(ellipse.EndAngle));
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, gapStart, pickedPoint, forTarget, curveIndex, 0);
                AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, gapEnd, pickedPoint, forTarget, curveIndex, 1);
            }
        }

        /// <summary>
        /// Breaks a point ring into edges. A repeated closing point is dropped, and the last edge
        /// wraps back to the first point through the modulo. Edge i is keyed curveIndex * 1000 + i.
        /// </summary>
        private void AddPolygonEdgeCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Vector2[] points, Vector2 pickedPoint, bool forTarget, int curveIndex)
        {
            if (points == null || points.Length < 2)
            {
                return;
            }

            int count = points.Length;
            // Example: a ring (0,0),(1,0),(1,1),(0,0) drops to count 3, giving edges 0→1, 1→2 and
            // 2→0, so the closing edge is not added twice.
            if (points[0].Equals(points[count - 1]))
            {
                count--;
            }
            for (int i = 0; i < count; i++)
            {
                Vector2 start = sourceToWorld.MultiplyPoint(points[i]);
                Vector2 end = sourceToWorld.MultiplyPoint(points[(i + 1) % count]);
                AddLineCandidates(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, new Line2d(start, end), pickedPoint, forTarget, curveIndex * 1000 + i);
            }
        }

        /// <summary>
        /// An arc gives its start and end (point indices 0 and 1) and its mid-arc point (index 2).
        /// Its center has no point index, so its key differs from the other three by kind and point
        /// index.
        /// </summary>
        private void AddArcCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Arc2d arc, Vector2 pickedPoint, bool forTarget, int curveIndex)
        {
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, sourceToWorld.MultiplyPoint(arc.Startp), pickedPoint, forTarget, curveIndex, 0);
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, sourceToWorld.MultiplyPoint(arc.Endp), pickedPoint, forTarget, curveIndex, 1);
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Midpoint, sourceToWorld.MultiplyPoint(arc.Midp), pickedPoint, forTarget, curveIndex, 2);
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.CenterPoint, sourceToWorld.MultiplyPoint(arc.Center), pickedPoint, forTarget, curveIndex);
        }

        /// <summary>
        /// Expects the line already in world space. The order of adding (start, end, segment,
        /// midpoint) sets Order, which breaks ties in favour of later entries; with equal distance
        /// the end beats the start.
        /// </summary>
        private void AddLineCandidates(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, Line2d line, Vector2 pickedPoint, bool forTarget, int curveIndex)
        {
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, line.Start, pickedPoint, forTarget, curveIndex, 0);
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Endpoint, line.End, pickedPoint, forTarget, curveIndex, 1);
            AddLineCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.SegmentLine, line, pickedPoint, forTarget, curveIndex);
            AddPointCandidate(candidates, ownerElement, sourceElement, containerRef, sourceToWorld, scope, AlignRefKind2d.Midpoint, (line.Start + line.End) / 2.0, pickedPoint, forTarget, curveIndex, 2);
        }

        /// <summary>
        /// Point geometry that fails IsValid at 1e-8 is dropped. The distance is the plain
        /// Euclidean distance from the pick.
        /// </summary>
        private void AddPointCandidate(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, AlignRefKind2d kind, Vector2 point, Vector2 pickedPoint, bool forTarget, int? curveIndex = null, int? pointIndex = null)
        {
            AlignGeometry2d geometry = AlignGeometry2d.FromPoint(point, pickedPoint, curveIndex, pointIndex);
            if (!geometry.IsValid(1e-8))
            {
                return;
            }

            // Order is the list count before adding, so it is a strictly increasing insertion
            // index used as the final tie-breaker.
            candidates.Add(new Candidate(BuildReference(ownerElement, sourceElement, containerRef, sourceToWorld, scope, kind, geometry, pickedPoint, forTarget, curveIndex, pointIndex), point.DistanceTo(pickedPoint), candidates.Count));
        }

        /// <summary>
        /// useInfiniteDistance switches between distance to the unbounded line (rays, xlines) and
        /// distance to the clamped segment (all finite edges).
        /// </summary>
        private void AddLineCandidate(List<Candidate> candidates, LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, AlignRefKind2d kind, Line2d line, Vector2 pickedPoint, bool forTarget, int? curveIndex, bool useInfiniteDistance = false)
        {
            AlignGeometry2d geometry = AlignGeometry2d.FromLine(line, pickedPoint, curveIndex);
            if (!geometry.IsValid(1e-8))
            {
                return;
            }

            candidates.Add(new Candidate(BuildReference(ownerElement, sourceElement, containerRef, sourceToWorld, scope, kind, geometry, pickedPoint, forTarget, curveIndex, null), useInfiniteDistance ? DistancePointToLine(pickedPoint, line) : DistancePointToSegment(pickedPoint, line), candidates.Count));
        }

        /// <summary>
        /// Builds the reference and its CommandRefKey from the owner, source and container ids with
        /// scope, kind, curve index and point index. Those parts must stay stable between runs for
        /// ReExtract to succeed.
        /// </summary>
        private AlignPickRef2d BuildReference(LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, Matrix3 sourceToWorld, AlignReferenceScope2d scope, AlignRefKind2d kind, AlignGeometry2d geometry, Vector2 pickedPoint, bool forTarget, int? curveIndex, int? pointIndex)
        {
            return new AlignPickRef2d
            {
                CommandRefKey = new AlignCommandRefKey2d(ownerElement.Id, sourceElement.Id, containerRef?.Id, scope, kind, curveIndex, pointIndex),
                OwnerElement = ownerElement,
                SourceElement = sourceElement,
                ContainerRef = containerRef,
                SourceToWorld = sourceToWorld.Clone(),
                Scope = scope,
                Kind = kind,
                Geometry = geometry,
                PickedPoint = pickedPoint.Clone(),
                EditableRole = ResolveEditableRole(ownerElement, sourceElement, containerRef, scope, forTarget),
                CurveIndex = curveIndex,
                PointIndex = pointIndex
            };
        }

        /// <summary>
        /// Decides how the aligned object may be changed, as an ordered cascade: the first rule
        /// that matches wins. Anything picked as a reference source is ReferenceOnly.
        /// </summary>
        private static AlignEditableRole ResolveEditableRole(LcElement ownerElement, LcElement sourceElement, LcContainerRef containerRef, AlignReferenceScope2d scope, bool forTarget)
        {
            if (!forTarget)
            {
                return AlignEditableRole.ReferenceOnly;
            }

            // Xref content is checked first, so an xref member stays ReferenceOnly even when it is
            // also a group member or component.
            if (ownerElement is LcXrefRef || scope == AlignReferenceScope2d.XrefMember || (ownerElement is LcContainerRef && containerRef is LcXrefRef))
            {
                return AlignEditableRole.ReferenceOnly;
            }

            // Group membership is checked before container refs, so a group inside a block is only
            // editable as a group.
            if (scope == AlignReferenceScope2d.GroupMember || ownerElement is IElementSet || ownerElement is LcComposite)
            {
                return AlignEditableRole.EditableGroupOnly;
            }

            // Members of block refs or other container refs move the instance rather than the
            // definition's content.
            if (scope is AlignReferenceScope2d.BlockRefMember or AlignReferenceScope2d.OtherContainerRefMember || (ownerElement is LcContainerRef && containerRef != null))
            {
                return AlignEditableRole.EditableContainerRefInstance;
            }

            // Components are checked last among the special cases; a component reached through a
            // group or container gets that earlier role instead.
            if (IsComponentScope(scope) || ownerElement is IComponentInstance || sourceElement is IComponentInstance)
            {
                return AlignEditableRole.RequiresEditContext;
            }

            return AlignEditableRole.EditableTarget;
        }

        private static bool IsComponentScope(AlignReferenceScope2d scope)
        {
            return scope == AlignReferenceScope2d.ComponentBaseCurve
                   || scope == AlignReferenceScope2d.ComponentShape
                   || scope == AlignReferenceScope2d.ComponentInsertionPoint;
        }

        /// <summary>
        /// Chooses the scope for a top-level container ref: XrefMember for xrefs, BlockRefMember
        /// for block refs, OtherContainerRefMember for any other kind.
        /// </summary>
        private static AlignReferenceScope2d ResolveContainerScope(LcContainerRef containerRef)
        {
            if (containerRef is LcXrefRef)
            {
                return AlignReferenceScope2d.XrefMember;
            }
            if (containerRef is LcBlockRef)
            {
                return AlignReferenceScope2d.BlockRefMember;
            }
            return AlignReferenceScope2d.OtherContainerRefMember;
        }

        /// <summary>
        /// Returns a ring whose last point equals its first, reusing the input array when it is
        /// already closed. An empty or null input gives an empty array.
        /// </summary>
        private static Vector2[] ToClosedPoints(Vector2[] points)
        {
            if (points == null || points.Length == 0)
            {
                return Array.Empty<Vector2>();
            }
            if (points.Length > 1 && points[0].Equals(points[points.Length - 1]))
            {
                return points;
            }

            // Example: (0,0),(2,0),(2,1) becomes (0,0),(2,0),(2,1),(0,0).
            Vector2[] closedPoints = new Vector2[points.Length + 1];
            for (int i = 0; i < points.Length; i++)
            {
                closedPoints[i] = points[i];
            }
            closedPoints[points.Length] = points[0];
            return closedPoints;
        }

        /// <summary>
        /// Three passes, each returning if it finds something. First, the nearest Endpoint within
        /// pickTolerance. Second, the best of a set of collinear overlapping lines. Third, the
        /// best-ranked candidate in a narrow band around the nearest distance.
        /// </summary>
        private Candidate SelectBestCandidate(List<Candidate> candidates)
        {
            double nearestDistance = candidates.Min(c => c.Distance);

            // Endpoints win whenever one is within tolerance, even if a line is nearer; ties are
            // broken by kind, then source priority, then later insertion.
            Candidate endpoint = candidates
                .Where(c => c.Distance <= pickTolerance && c.Reference.Kind == AlignRefKind2d.Endpoint)
                .OrderBy(c => c.Distance)
                .ThenBy(ReferencePriority)
                .ThenBy(SourcePriority)
                .ThenByDescending(c => c.Order)
                .FirstOrDefault();
            if (endpoint != null)
            {
                return endpoint;
            }

            // Reached only when no Endpoint lies within the tolerance.
            Candidate overlappingLine = SelectOverlappingLineCandidate(candidates);
            if (overlappingLine != null)
            {
                return overlappingLine;
            }

            // Example: with pickTolerance 5 the band is max(0.005, 1e-8) = 0.005, so a line at
            // 1.004 beats a midpoint at 1.000 because ReferencePriority is compared before
            // distance.
            double tieTolerance = Math.Max(pickTolerance * 0.001, 1e-8);
            // First never throws here: the nearest candidate always lies inside its own band.
            return candidates
                .Where(c => c.Distance <= nearestDistance + tieTolerance)
                .OrderBy(ReferencePriority)
                .ThenBy(SourcePriority)
                .ThenByDescending(c => c.Order)
                .ThenBy(c => c.Distance)
                .First();
        }

        /// <summary>
        /// Picks among lines that overlap the nearest line, such as a component base curve drawn on
        /// top of a shape edge, using source priority before kind or distance.
        /// </summary>
        private Candidate SelectOverlappingLineCandidate(List<Candidate> candidates)
        {
            Candidate nearestLine = candidates
                .Where(IsLineCandidate)
                .OrderBy(c => c.Distance)
                .FirstOrDefault();

            if (nearestLine == null || nearestLine.Distance > pickTolerance)
            {
                return null;
            }

            // Example: pickTolerance 5 gives lineTieTolerance 0.25; a nearest line at 1.0 gives
            // maxDistance min(5, 1.25) = 1.25.
            double lineTieTolerance = Math.Max(pickTolerance * 0.05, 1e-8);
            double maxDistance = Math.Min(pickTolerance, nearestLine.Distance + lineTieTolerance);
            // Only lines that are parallel and within lineTieTolerance of the nearest line count;
            // a crossing line at the same distance is excluded.
            return candidates
                .Where(c => IsLineCandidate(c)
                            && c.Distance <= maxDistance
                            && IsNearSameLine(nearestLine.Reference.Geometry.Line, c.Reference.Geometry.Line, lineTieTolerance))
                .OrderBy(SourcePriority)
                .ThenBy(ReferencePriority)
                .ThenBy(c => c.Distance)
                .ThenByDescending(c => c.Order)
                .FirstOrDefault();
        }

        /// <summary>
        /// Accepts both segment lines and infinite lines, but only when the geometry is itself a
        /// line.
        /// </summary>
        private static bool IsLineCandidate(Candidate candidate)
        {
            return candidate.Reference.Geometry.Kind == AlignGeometryKind2d.Line
                   && (candidate.Reference.Kind == AlignRefKind2d.SegmentLine || candidate.Reference.Kind == AlignRefKind2d.Line);
        }

        /// <summary>
        /// Treats two lines as the same line when their directions' cross product is within 1e-8 of
        /// zero and either start point lies within tolerance of the other's infinite line.
        /// </summary>
        private static bool IsNearSameLine(Line2d first, Line2d second, double tolerance)
        {
            if (first == null || second == null)
            {
                return false;
            }

            if (Math.Abs(Vector2.Cross(first.Dir, second.Dir)) > 1e-8)
            {
                return false;
            }

            return DistancePointToLine(first.Start, second) <= tolerance
                   || DistancePointToLine(second.Start, first) <= tolerance;
        }

        private static int ReferencePriority(Candidate candidate)
        {
            return candidate.Reference.Kind switch
            {
                AlignRefKind2d.SegmentLine => 0,
                AlignRefKind2d.Line => 0,
                AlignRefKind2d.Point => 1,
                AlignRefKind2d.Endpoint => 1,
                AlignRefKind2d.Midpoint => 2,
                AlignRefKind2d.CenterPoint => 2,
                _ => 10,
            };
        }

        /// <summary>
        /// Lower is preferred. Component scopes are checked first (base curve 0, insertion 2, shape
        /// 4), so a component's own element type never counts; other sources are ranked by element
        /// type.
        /// </summary>
        private static int SourcePriority(Candidate candidate)
        {
            if (candidate.Reference.Scope == AlignReferenceScope2d.ComponentBaseCurve)
            {
                return 0;
            }
            if (candidate.Reference.Scope == AlignReferenceScope2d.ComponentInsertionPoint)
            {
                return 2;
            }
            if (candidate.Reference.Scope == AlignReferenceScope2d.ComponentShape)
            {
                return 4;
            }

            return candidate.Reference.SourceElement switch
            {
                LcLine => 0,
                LcRay => 0,
                LcXLine => 0,
                LcPolyLine => 1,
                LcRec2d => 2,
                LcText => 3,
                LcMText => 3,
                LcHatch => 3,
                _ => 5,
            };
        }

        /// <summary>
        /// For a concrete component with a matrix, the insertion point is where the matrix sends
        /// the origin. Otherwise it is the 3D transform position reduced to 2D, and it may be null.
        /// </summary>
        private static Vector2 GetComponentInsertionPoint(IComponentInstance component)
        {
            if (component is LcComponentInstance concreteComponent && concreteComponent.Matrix3 != null)
            {
                return concreteComponent.Matrix3.MultiplyPoint(Vector2.Zero);
            }
            return component.Transform3d?.Position?.ToVector2();
        }

        /// <summary>
        /// Maps both end points; the result is a new line and the input is not changed.
        /// </summary>
        private static Line2d TransformLine(Line2d line, Matrix3 matrix)
        {
            return new Line2d(matrix.MultiplyPoint(line.Start), matrix.MultiplyPoint(line.End));
        }

        /// <summary>
        /// Distance to the closest point of the finite segment. A segment of near-zero length
        /// (squared length ≤ 1e-12) is treated as its start point.
        /// </summary>
        private static double DistancePointToSegment(Vector2 point, Line2d line)
        {
            Vector2 segment = line.End - line.Start;
            double lengthSq = segment.LengthSq();
            if (lengthSq <= 1e-12)
            {
                return point.DistanceTo(line.Start);
            }
            // Example: segment (0,0)-(10,0) and point (15,3) give t = 150/100 = 1.5, clamped to 1,
            // so the closest point is (10,0) and the distance is √34 ≈ 5.83.
            double t = Vector2.Dot(point - line.Start, segment) / lengthSq;
            t = Math.Max(0d, Math.Min(1d, t));
            Vector2 closest = line.Start + segment * t;
            return point.DistanceTo(closest);
        }

        /// <summary>
        /// Perpendicular distance to the unbounded line through the segment, via the projection of
        /// the point onto it.
        /// </summary>
        private static double DistancePointToLine(Vector2 point, Line2d line)
        {
            return point.DistanceTo(line.PointProjection(point));
        }

        /// <summary>
        /// Immutable record of one possible reference with its distance from the pick and its
        /// insertion order, used only for ranking.
        /// </summary>
        private sealed class Candidate
        {
            public Candidate(AlignPickRef2d reference, double distance, int order)
            {
                Reference = reference;
                Distance = distance;
                Order = order;
            }

            public AlignPickRef2d Reference { get; }

            public double Distance { get; }

            /// <summary>
            /// Position in the candidate list at insertion; larger values win remaining ties
            /// because ranking sorts it descending.
            /// </summary>
            public int Order { get; }
        }
    }
}
