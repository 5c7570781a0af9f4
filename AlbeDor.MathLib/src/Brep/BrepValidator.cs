/*
 * Checks a Brep's topology (vertices, edges, trims, loops and faces, then the Brep flags) and
 * records each problem as an issue in a BrepValidationResult instead of acting on it. The public
 * entry point builds a private Validator for each call. That Validator first counts trims per
 * edge, then walks the element lists in a fixed order from vertices to faces and ends with the
 * flag check. Every check reports through Add, which passes the issue and the options to the
 * result. Whenever that call returns true, each caller returns true up the chain and Validate
 * returns the result as it stands, so later stages go unchecked. Most checks compare stored
 * indices with list positions and with the back-references in the other direction; tolerance
 * equality is used only where vertex or UV positions are compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep {
    /// <summary>
    /// Stateless read-only validator for <see cref="Brep"/>.
    /// It reports problems as data and never throws model exceptions,
    /// repairs the model, persists state, or calls downstream Mesh logic.
    /// </summary>
    public static class BrepValidator {
        /// <summary>Validates a Brep using the supplied options.</summary>
        public static BrepValidationResult Validate(Brep brep, BrepValidationOptions options = null) {
            // A null options argument is replaced by a default instance, so Validator and
            // result.Add always receive an options object.
            options = options ?? new BrepValidationOptions();

            // A fresh Validator per call keeps the result and the edge trim counts private to this
            // run, so the static entry point shares no state between calls.
            var validator = new Validator(brep, options);
            return validator.Validate();
        }

        /// <summary>
        /// Holds the Brep, the options, the growing result and the per-edge trim counts for one
        /// run. Every Validate* method returning bool uses true to mean "stop now", which passes on
        /// the answer Add got from the result.
        /// </summary>
        private sealed class Validator {
            private readonly Brep brep;
            private readonly BrepValidationOptions options;
            /// <summary>
            /// Collects every issue Add reports; Validate returns it whether the run finished or
            /// stopped early.
            /// </summary>
            private readonly BrepValidationResult result = new BrepValidationResult();
            /// <summary>
            /// Maps an edge index to the number of trims whose EdgeIndex names it. It starts empty
            /// and is replaced in Validate before any trim is checked; ValidateSeamTrim reads it.
            /// </summary>
            private IReadOnlyDictionary<int, int> edgeTrimCounts = new Dictionary<int, int>();

            public Validator(Brep brep, BrepValidationOptions options) {
                this.brep = brep;
                this.options = options;
            }

            public BrepValidationResult Validate() {
                // A null Brep yields exactly one BrepIsNull issue with no target index, and
                // nothing else is examined.
                if (brep == null) {
                    Add(BrepValidationTargetKind.Brep, null,
                        BrepValidationIssueCode.BrepIsNull, "Brep is null");
                    return result;
                }

                // Counts trims per edge across the whole Brep, skipping null trims and negative
                // (unbound) edge indices. For example, trims with EdgeIndex 4, 4, 7 and -1 give
                // {4: 2, 7: 1}. The map is built before trims are validated, so it also includes
                // trims that later checks report.
                edgeTrimCounts = brep.Trims
                    .Where(trim => trim != null && trim.EdgeIndex >= 0)
                    .GroupBy(trim => trim.EdgeIndex)
                    .ToDictionary(group => group.Key, group => group.Count());

                // Each stage returns true only when Add asked to stop. A stage that records issues
                // but returns false lets the next stage run, so one result can hold issues from
                // several categories.
                if (ValidateVertices()) return result;
                if (ValidateEdges()) return result;
                if (ValidateTrims()) return result;
                if (ValidateLoops()) return result;
                if (ValidateFaces()) return result;

                // The flag check runs only when no stage asked to stop. Its Add result is ignored
                // because nothing follows it.
                ValidateBrepFlags();
                return result;
            }

            private bool ValidateVertices() {
                for (int index = 0; index < brep.Vertices.Count; index++) {
                    BrepVertex vertex = brep.Vertices[index];
                    // A null vertex is reported and skipped, because every later check reads its
                    // members.
                    if (vertex == null) {
                        if (Add(BrepValidationTargetKind.Vertex, index,
                            BrepValidationIssueCode.NullVertex, "vertex is null")) {
                            return true;
                        }
                        continue;
                    }

                    // A vertex must store its own list position. A mismatch is reported, but the
                    // vertex's remaining checks still run unless Add asks to stop.
                    if (vertex.Index != index && Add(BrepValidationTargetKind.Vertex, index,
                        BrepValidationIssueCode.VertexIndexMismatch,
                        $"vertex index is {vertex.Index}")) {
                        return true;
                    }

                    if (vertex.Point == null && Add(BrepValidationTargetKind.Vertex, index,
                        BrepValidationIssueCode.VertexPointNull, "vertex point is null")) {
                        return true;
                    }

                    // The vertex's edge reference list is checked last, after its own index and
                    // point.
                    if (ValidateVertexEdgeReferences(vertex, index)) {
                        return true;
                    }
                }

                return false;
            }

            private bool ValidateEdges() {
                for (int index = 0; index < brep.Edges.Count; index++) {
                    BrepEdge edge = brep.Edges[index];
                    // A null edge is reported and skipped; the checks below all dereference it.
                    if (edge == null) {
                        if (Add(BrepValidationTargetKind.Edge, index,
                            BrepValidationIssueCode.NullEdge, "edge is null")) {
                            return true;
                        }
                        continue;
                    }

                    if (edge.Index != index && Add(BrepValidationTargetKind.Edge, index,
                        BrepValidationIssueCode.EdgeIndexMismatch,
                        $"edge index is {edge.Index}")) {
                        return true;
                    }

                    // A null endpoint does not skip the checks below. FindVertexIndex returns -1
                    // for null, so the same edge also receives EdgeEndpointNotInBrep.
                    if ((edge.StartVertex == null || edge.EndVertex == null) &&
                        Add(BrepValidationTargetKind.Edge, index,
                            BrepValidationIssueCode.EdgeEndpointNull,
                            "edge endpoint vertex is null")) {
                        return true;
                    }

                    // The edge parameter domain must be finite and strictly increasing. For
                    // example, [0, 1] passes, while [1, 1], [2, 1] and [0, NaN] fail.
                    if (!IsIncreasingFiniteInterval(edge.ParameterStart, edge.ParameterEnd) &&
                        Add(BrepValidationTargetKind.Edge, index,
                            BrepValidationIssueCode.EdgeInvalidParameterDomain,
                            $"edge parameter interval is invalid [{edge.ParameterStart}, {edge.ParameterEnd}]")) {
                        return true;
                    }

                    // Each endpoint is resolved to a position in this Brep's vertex list: first by
                    // identity, then by the vertex's stored index with tolerance equality, then by
                    // any tolerance match. The edge's own tolerance is used, and -1 means not
                    // found.
                    int startIndex = FindVertexIndex(edge.StartVertex, brep.Vertices,
                        edge.Tolerance);
                    int endIndex = FindVertexIndex(edge.EndVertex, brep.Vertices,
                        edge.Tolerance);
                    if ((startIndex < 0 || endIndex < 0) &&
                        Add(BrepValidationTargetKind.Edge, index,
                            BrepValidationIssueCode.EdgeEndpointNotInBrep,
                            "edge endpoint vertex is not present in this Brep")) {
                        return true;
                    }

                    // A null EdgeIndices list makes the ?. expression null rather than false, so
                    // no back-reference issue is raised here. ValidateVertexEdgeReferences reports
                    // the null list instead.
                    if (startIndex >= 0 &&
                        brep.Vertices[startIndex].EdgeIndices?.Contains(index) == false &&
                        Add(BrepValidationTargetKind.Edge, index,
                            BrepValidationIssueCode.EdgeEndpointBackReferenceMissing,
                            $"start vertex {startIndex} does not reference this edge",
                            ("Vertex", startIndex))) {
                        return true;
                    }

                    if (endIndex >= 0 &&
                        brep.Vertices[endIndex].EdgeIndices?.Contains(index) == false &&
                        Add(BrepValidationTargetKind.Edge, index,
                            BrepValidationIssueCode.EdgeEndpointBackReferenceMissing,
                            $"end vertex {endIndex} does not reference this edge",
                            ("Vertex", endIndex))) {
                        return true;
                    }

                    // The edge's trim list is validated last for this edge, against the trims' own
                    // edge indices.
                    if (ValidateEdgeTrimReferences(edge, index)) {
                        return true;
                    }
                }

                return false;
            }

            private bool ValidateTrims() {
                for (int index = 0; index < brep.Trims.Count; index++) {
                    BrepTrim trim = brep.Trims[index];
                    // A null trim is reported and skipped; every later trim check dereferences it.
                    if (trim == null) {
                        if (Add(BrepValidationTargetKind.Trim, index,
                            BrepValidationIssueCode.NullTrim, "trim is null")) {
                            return true;
                        }
                        continue;
                    }

                    if (trim.TrimIndex != index && Add(BrepValidationTargetKind.Trim, index,
                        BrepValidationIssueCode.TrimIndexMismatch,
                        $"trim index is {trim.TrimIndex}")) {
                        return true;
                    }

                    // Compares object identity, not equality: the trim must point at this exact
                    // Brep instance.
                    if (!ReferenceEquals(trim.Brep, brep) &&
                        Add(BrepValidationTargetKind.Trim, index,
                            BrepValidationIssueCode.TrimBrepBackReferenceWrong,
                            "trim Brep back-reference is wrong")) {
                        return true;
                    }

                    // IsOptionalIndexInRange accepts -1 as "no reference", so only values below -1
                    // or at or past the list count fail. With 3 edges, EdgeIndex -1 and 2 pass
                    // while 3 and -2 fail. All six references share one issue, whose message lists
                    // every value.
                    if (!IsOptionalIndexInRange(brep.Curve2dList, trim.TrimCurveIndex) ||
                        !IsOptionalIndexInRange(brep.Edges, trim.EdgeIndex) ||
                        !IsOptionalIndexInRange(brep.Faces, trim.FaceIndex) ||
                        !IsOptionalIndexInRange(brep.Loops, trim.LoopIndex) ||
                        !IsOptionalIndexInRange(brep.Vertices, trim.StartVertexIndex) ||
                        !IsOptionalIndexInRange(brep.Vertices, trim.EndVertexIndex)) {
                        if (Add(BrepValidationTargetKind.Trim, index,
                            BrepValidationIssueCode.TrimReferenceOutOfRange,
                            $"index reference outside range C2={trim.TrimCurveIndex}, E={trim.EdgeIndex}, F={trim.FaceIndex}, L={trim.LoopIndex}, SV={trim.StartVertexIndex}, EV={trim.EndVertexIndex}")) {
                            return true;
                        }
                    }

                    // Only a non-negative, in-range curve index can be dereferenced. The slot it
                    // names may itself hold null, which is reported against the trim with the
                    // curve index as a related index.
                    if (trim.TrimCurveIndex >= 0 &&
                        IsOptionalIndexInRange(brep.Curve2dList, trim.TrimCurveIndex) &&
                        brep.Curve2dList[trim.TrimCurveIndex] == null &&
                        Add(BrepValidationTargetKind.Trim, index,
                            BrepValidationIssueCode.TrimCurveNull,
                            $"Curve2D[{trim.TrimCurveIndex}] is null",
                            ("Curve2d", trim.TrimCurveIndex))) {
                        return true;
                    }

                    // A trim with no curve index skips the parameter domain check; any trim with a
                    // curve index must have a finite, strictly increasing interval.
                    if (trim.TrimCurveIndex >= 0 &&
                        !IsIncreasingFiniteInterval(trim.ParameterStart, trim.ParameterEnd) &&
                        Add(BrepValidationTargetKind.Trim, index,
                            BrepValidationIssueCode.TrimInvalidParameterDomain,
                            $"trim parameter interval is invalid [{trim.ParameterStart}, {trim.ParameterEnd}]")) {
                        return true;
                    }

                    // Cross-links to the loop, face and edge, together with the type-specific
                    // rules, are checked after the trim's own fields.
                    if (ValidateTrimReferences(trim, index)) {
                        return true;
                    }

                    if (ValidateTrimType(trim, index)) {
                        return true;
                    }
                }

                return false;
            }

            private bool ValidateLoops() {
                for (int index = 0; index < brep.Loops.Count; index++) {
                    BrepLoop loop = brep.Loops[index];
                    // A null loop is reported and skipped, because all later loop checks read it.
                    if (loop == null) {
                        if (Add(BrepValidationTargetKind.Loop, index,
                            BrepValidationIssueCode.NullLoop, "loop is null")) {
                            return true;
                        }
                        continue;
                    }

                    if (loop.LoopIndex != index && Add(BrepValidationTargetKind.Loop, index,
                        BrepValidationIssueCode.LoopIndexMismatch,
                        $"loop index is {loop.LoopIndex}")) {
                        return true;
                    }

                    // Identity comparison: the loop must point at this exact Brep instance.
                    if (!ReferenceEquals(loop.Brep, brep) && Add(BrepValidationTargetKind.Loop, index,
                        BrepValidationIssueCode.LoopBrepBackReferenceWrong,
                        "loop Brep back-reference is wrong")) {
                        return true;
                    }

                    // The face index must be in range, and that face must report the same index. A
                    // null face makes ?. yield null, which never equals an int, so a null face
                    // slot also fails. For example, LoopFaceIndex 2 passes when Faces[2].FaceIndex
                    // is 2 and fails when Faces[2] is null.
                    if ((loop.FaceIndex < 0 || loop.FaceIndex >= brep.Faces.Count ||
                        brep.Faces[loop.FaceIndex]?.FaceIndex != loop.FaceIndex) &&
                        Add(BrepValidationTargetKind.Loop, index,
                            BrepValidationIssueCode.LoopFaceMissing,
                            $"references missing face {loop.FaceIndex}")) {
                        return true;
                    }

                    // A null or empty trim list is reported, but the loop's other checks still run
                    // unless Add asks to stop.
                    if ((loop.TrimIndices == null || loop.TrimIndices.Count < 1) &&
                        Add(BrepValidationTargetKind.Loop, index,
                            BrepValidationIssueCode.LoopTrimReferenceInvalid,
                            "loop has no trims")) {
                        return true;
                    }

                    // Duplicates show up as a smaller distinct count. For example, [3, 5, 3] has 2
                    // distinct values against a count of 3.
                    if (loop.TrimIndices != null &&
                        loop.TrimIndices.Distinct().Count() != loop.TrimIndices.Count &&
                        Add(BrepValidationTargetKind.Loop, index,
                            BrepValidationIssueCode.LoopTrimReferenceDuplicated,
                            "trim reference list contains duplicates")) {
                        return true;
                    }

                    if (loop.TrimIndices != null) {
                        foreach (int trimIndex in loop.TrimIndices) {
                            // IsOptionalIndexInRange lets -1 through, so the extra trimIndex < 0
                            // test also rejects -1: every entry in a loop's list must name a real
                            // trim.
                            if (!IsOptionalIndexInRange(brep.Trims, trimIndex) ||
                                trimIndex < 0) {
                                if (Add(BrepValidationTargetKind.Loop, index,
                                    BrepValidationIssueCode.LoopReferencesMissingTrim,
                                    $"references missing trim {trimIndex}",
                                    ("Trim", trimIndex))) {
                                    return true;
                                }
                                continue;
                            }

                            BrepTrim trim = brep.Trims[trimIndex];
                            if (trim == null) {
                                if (Add(BrepValidationTargetKind.Loop, index,
                                    BrepValidationIssueCode.LoopReferencesMissingTrim,
                                    $"references null trim {trimIndex}",
                                    ("Trim", trimIndex))) {
                                    return true;
                                }
                                continue;
                            }

                            // The back-reference must match: the trim's LoopIndex has to equal
                            // this loop's list position.
                            if (trim.LoopIndex != index && Add(BrepValidationTargetKind.Loop, index,
                                BrepValidationIssueCode.LoopReferencesWrongTrim,
                                $"references trim {trimIndex}, but trim loop is {trim.LoopIndex}",
                                ("Trim", trimIndex))) {
                                return true;
                            }
                        }
                    }

                    // loop.Trims is materialized once, so the checks below share one snapshot. A
                    // loop that yields trims gets the trim-based checks; a loop with none is
                    // treated as a legacy loop built from edges.
                    IReadOnlyList<BrepTrim> orderedTrims = loop.Trims.ToList();
                    if (orderedTrims.Count > 0) {
                        // A null trim or a trim with a negative face index makes the whole loop
                        // fail this check once, no matter how many trims are affected.
                        if (orderedTrims.Any(trim => trim == null || trim.FaceIndex < 0) &&
                            Add(BrepValidationTargetKind.Loop, index,
                                BrepValidationIssueCode.LoopTrimFaceMissing,
                                "loop contains a trim without a valid face reference")) {
                            return true;
                        }

                        // Closure and UV continuity are required only for Outer, Inner and Slit
                        // loops. Curve and Point loops skip both checks.
                        if (IsBoundaryLoopType(loop.LoopType) && !loop.IsClosed() &&
                            Add(BrepValidationTargetKind.Loop, index,
                                BrepValidationIssueCode.BoundaryLoopNotClosed,
                                "boundary loop is not closed")) {
                            return true;
                        }

                        // Each trim's sampled UV end must meet the next trim's sampled start
                        // within the loop tolerance, with the last trim wrapping to the first.
                        if (IsBoundaryLoopType(loop.LoopType) &&
                            !ValidateLoopUvContinuity(loop, orderedTrims) &&
                            Add(BrepValidationTargetKind.Loop, index,
                                BrepValidationIssueCode.LoopUvContinuityBroken,
                                "boundary loop trim UV endpoints are not continuous")) {
                            return true;
                        }

                        // Checks the structure each loop type demands: trim counts and types for
                        // Slit, Point and Curve loops, and loop membership for the rest.
                        if (!ValidateLoopSpecificRules(loop, orderedTrims) &&
                            Add(BrepValidationTargetKind.Loop, index,
                                BrepValidationIssueCode.LoopSpecificRuleFailed,
                                $"loop type {loop.LoopType} has incompatible trim structure")) {
                            return true;
                        }
                    } else {
                        // Legacy branch: with no trims, the edge list is checked instead. Each
                        // null edge, or edge with a null endpoint, adds an issue, and the scan
                        // continues unless Add asks to stop.
                        foreach (BrepEdge edge in loop.Edges) {
                            if (edge == null || edge.StartVertex == null ||
                                edge.EndVertex == null) {
                                if (Add(BrepValidationTargetKind.Loop, index,
                                    BrepValidationIssueCode.LegacyLoopEdgeInvalid,
                                    "legacy loop contains an invalid edge")) {
                                    return true;
                                }
                            }
                        }

                        // An empty legacy edge list is not reported as open; closure is tested
                        // only when there are edges.
                        if (loop.Edges.Count > 0 && !loop.IsClosed() &&
                            Add(BrepValidationTargetKind.Loop, index,
                                BrepValidationIssueCode.LegacyLoopNotClosed,
                                "legacy loop edges are not closed")) {
                            return true;
                        }
                    }
                }

                return false;
            }

            private bool ValidateFaces() {
                for (int index = 0; index < brep.Faces.Count; index++) {
                    BrepFace face = brep.Faces[index];
                    // A null face is reported and skipped, since every later face check
                    // dereferences it.
                    if (face == null) {
                        if (Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.NullFace, "face is null")) {
                            return true;
                        }
                        continue;
                    }

                    if (face.FaceIndex != index && Add(BrepValidationTargetKind.Face, index,
                        BrepValidationIssueCode.FaceIndexMismatch,
                        $"face index is {face.FaceIndex}")) {
                        return true;
                    }

                    if (!ReferenceEquals(face.Brep, brep) && Add(BrepValidationTargetKind.Face, index,
                        BrepValidationIssueCode.FaceBrepBackReferenceWrong,
                        "face Brep back-reference is wrong")) {
                        return true;
                    }

                    // -1 is accepted here for both the surface and the outer loop. A negative
                    // outer loop index is reported separately by the outer-loop check further
                    // down.
                    if (!IsOptionalIndexInRange(brep.Surfaces, face.SurfaceIndex) ||
                        !IsOptionalIndexInRange(brep.Loops, face.OuterLoopIndex)) {
                        if (Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceReferenceOutOfRange,
                            $"surface or outer-loop index outside range S={face.SurfaceIndex}, OL={face.OuterLoopIndex}")) {
                            return true;
                        }
                    }

                    // This issue targets the Surface at the face's surface index and carries the
                    // face as a related index, so several faces sharing a null surface each report
                    // against the same surface target.
                    if (face.SurfaceIndex >= 0 &&
                        IsOptionalIndexInRange(brep.Surfaces, face.SurfaceIndex) &&
                        brep.Surfaces[face.SurfaceIndex] == null &&
                        Add(BrepValidationTargetKind.Surface, face.SurfaceIndex,
                            BrepValidationIssueCode.FaceSurfaceNull,
                            $"face {index} references a null surface",
                            ("Face", index))) {
                        return true;
                    }

                    // A null or empty loop list is reported, but the face's other checks still run
                    // unless Add asks to stop.
                    if ((face.LoopIndices == null || face.LoopIndices.Count < 1) &&
                        Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceLoopReferenceInvalid,
                            "face has no loops")) {
                        return true;
                    }

                    if (face.LoopIndices != null &&
                        face.LoopIndices.Distinct().Count() != face.LoopIndices.Count &&
                        Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceLoopReferenceDuplicated,
                            "loop reference list contains duplicates")) {
                        return true;
                    }

                    if (face.LoopIndices != null) {
                        // Position in the face's list matters: the loop at position 0 must be the
                        // outer loop, which the type check below enforces.
                        for (int referenceIndex = 0;
                            referenceIndex < face.LoopIndices.Count; referenceIndex++) {
                            int loopIndex = face.LoopIndices[referenceIndex];
                            // As with loop trims, -1 is rejected here even though
                            // IsOptionalIndexInRange accepts it.
                            if (!IsOptionalIndexInRange(brep.Loops, loopIndex) ||
                                loopIndex < 0) {
                                if (Add(BrepValidationTargetKind.Face, index,
                                    BrepValidationIssueCode.FaceReferencesMissingLoop,
                                    $"references missing loop {loopIndex}",
                                    ("Loop", loopIndex))) {
                                    return true;
                                }
                                continue;
                            }

                            BrepLoop loop = brep.Loops[loopIndex];
                            if (loop == null) {
                                if (Add(BrepValidationTargetKind.Face, index,
                                    BrepValidationIssueCode.FaceReferencesMissingLoop,
                                    $"references null loop {loopIndex}",
                                    ("Loop", loopIndex))) {
                                    return true;
                                }
                                continue;
                            }

                            // The referenced loop must belong to this exact Brep instance and name
                            // this face's position.
                            if ((!ReferenceEquals(loop.Brep, brep) ||
                                loop.FaceIndex != index) &&
                                Add(BrepValidationTargetKind.Face, index,
                                    BrepValidationIssueCode.FaceReferencesWrongLoop,
                                    $"references loop {loopIndex}, but loop face is {loop.FaceIndex}",
                                    ("Loop", loopIndex))) {
                                return true;
                            }

                            // && binds tighter than ||, so this reads (first position and not
                            // Outer) or (later position and not Inner, Slit, Curve or Point). For
                            // example, [Outer, Inner, Point] passes, while [Inner, Outer] raises
                            // an issue for both references.
                            if ((referenceIndex == 0 &&
                                loop.LoopType != BrepLoopType.Outer ||
                                referenceIndex > 0 &&
                                !IsNonOuterFaceLoopType(loop.LoopType)) &&
                                Add(BrepValidationTargetKind.Face, index,
                                    BrepValidationIssueCode.FaceLoopTypeInvalid,
                                    $"loop {loopIndex} has incompatible face position/type {loop.LoopType}",
                                    ("Loop", loopIndex))) {
                                return true;
                            }

                            // Every trim of every referenced loop must name this face; one issue
                            // is raised per offending trim until Add asks to stop.
                            foreach (BrepTrim trim in loop.Trims) {
                                if ((trim == null || trim.FaceIndex != index) &&
                                    Add(BrepValidationTargetKind.Face, index,
                                    BrepValidationIssueCode.FaceTrimReferenceWrongFace,
                                    $"loop {loopIndex} contains a trim that does not reference this face",
                                    ("Loop", loopIndex))) {
                                    return true;
                                }
                            }
                        }
                    }

                    // && binds tighter than ||, so this reads: the outer index is negative, or the
                    // list is non-empty and either lacks the outer index or does not start with
                    // it. A non-negative outer index with a null or empty list passes here; the
                    // empty list was already reported above.
                    if (face.OuterLoopIndex < 0 || face.LoopIndices?.Count > 0 &&
                        (!face.LoopIndices.Contains(face.OuterLoopIndex) ||
                         face.LoopIndices[0] != face.OuterLoopIndex)) {
                        if (Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceOuterLoopInvalid,
                            $"outer loop {face.OuterLoopIndex} is missing or not first")) {
                            return true;
                        }
                    }

                    // These checks use the loops the face itself resolves through Loops and
                    // OuterLoop, snapshotted once, rather than the raw index list checked above.
                    IReadOnlyList<BrepLoop> loops = face.Loops.ToList();
                    if (loops.Count == 0 || face.OuterLoop == null ||
                        face.OuterLoop.LoopType != BrepLoopType.Outer) {
                        if (Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceHasNoUsableLoops,
                            "face has no usable outer loop")) {
                            return true;
                        }
                    }

                    // Exactly one resolved loop may be Outer, and every loop after the first must
                    // have a non-outer face type.
                    if (loops.Count(loop => loop?.LoopType == BrepLoopType.Outer) != 1 ||
                        loops.Skip(1).Any(loop => !IsNonOuterFaceLoopType(loop.LoopType))) {
                        if (Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceOuterLoopCountInvalid,
                            "face must contain exactly one outer loop and compatible non-outer loops")) {
                            return true;
                        }
                    }

                    // A null resolved loop counts as an unclosed boundary; Curve and Point loops
                    // are not tested for closure.
                    foreach (BrepLoop loop in loops) {
                        if (loop == null ||
                            IsBoundaryLoopType(loop.LoopType) && !loop.IsClosed()) {
                            if (Add(BrepValidationTargetKind.Face, index,
                                BrepValidationIssueCode.FaceBoundaryLoopNotClosed,
                                "face contains a boundary loop that is not closed")) {
                                return true;
                            }
                        }
                    }

                    // Winding is judged only from Outer and Inner loops; Slit, Curve and Point
                    // loops are filtered out first.
                    if (!ValidateFaceLoopWinding(face,
                        loops.Where(loop => loop.LoopType == BrepLoopType.Outer
                            || loop.LoopType == BrepLoopType.Inner).ToList()) &&
                        Add(BrepValidationTargetKind.Face, index,
                            BrepValidationIssueCode.FaceLoopWindingInvalid,
                            "face loop winding is invalid")) {
                        return true;
                    }
                }

                return false;
            }

            private void ValidateBrepFlags() {
                // IsSolid requires IsClosed. The issue targets the Brep as a whole, with no index.
                if (brep.IsSolid && !brep.IsClosed) {
                    Add(BrepValidationTargetKind.Brep, null,
                        BrepValidationIssueCode.SolidMustBeClosed,
                        "solid Brep must also be marked closed");
                }
            }

            /// <summary>
            /// For each edge index the vertex lists, checks in order that the index is in range,
            /// that the edge slot is non-null and stores that index, and that one of the edge's
            /// resolved endpoints is this vertex. Repeats are then limited: an open edge may appear
            /// once, and a closed edge, whose two endpoints both resolve to this vertex, at most
            /// twice.
            /// </summary>
            private bool ValidateVertexEdgeReferences(BrepVertex vertex, int vertexIndex) {
                // Callers skip null vertices, so in practice this branch means a null list. It is
                // reported once, and Add's answer is returned directly.
                if (vertex?.EdgeIndices == null) {
                    return Add(BrepValidationTargetKind.Vertex, vertexIndex,
                        BrepValidationIssueCode.VertexEdgeReferencesNull,
                        "edge reference list is null");
                }

                for (int index = 0; index < vertex.EdgeIndices.Count; index++) {
                    int edgeIndex = vertex.EdgeIndices[index];
                    if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count) {
                        if (Add(BrepValidationTargetKind.Vertex, vertexIndex,
                            BrepValidationIssueCode.VertexReferencesMissingEdge,
                            $"references missing edge {edgeIndex}",
                            ("Edge", edgeIndex))) {
                            return true;
                        }
                        continue;
                    }

                    BrepEdge edge = brep.Edges[edgeIndex];
                    if (edge == null || edge.Index != edgeIndex) {
                        if (Add(BrepValidationTargetKind.Vertex, vertexIndex,
                            BrepValidationIssueCode.VertexReferencesWrongEdge,
                            $"references null or mismatched edge {edgeIndex}",
                            ("Edge", edgeIndex))) {
                            return true;
                        }
                        continue;
                    }

                    int startIndex = FindVertexIndex(edge.StartVertex, brep.Vertices, edge.Tolerance);
                    int endIndex = FindVertexIndex(edge.EndVertex, brep.Vertices, edge.Tolerance);
                    // The edge connects back when either resolved endpoint is this vertex
                    // position; for a closed edge, both are.
                    if (startIndex != vertexIndex && endIndex != vertexIndex &&
                        Add(BrepValidationTargetKind.Vertex, vertexIndex,
                            BrepValidationIssueCode.VertexEdgeBackReferenceMissing,
                            $"edge {edgeIndex} does not connect back to this vertex",
                            ("Edge", edgeIndex))) {
                        return true;
                    }

                    // Looks for the first earlier occurrence of the same edge index. For example,
                    // with [5, 7, 5] and a closed edge 5, index 2 matches position 0; no
                    // open-duplicate issue is raised, and the later scan over position 1 finds 7,
                    // so nothing is reported. With [5, 5, 5], index 2 matches position 0, and
                    // position 1 also holds 5, so the edge is reported as repeated too often.
                    for (int previous = 0; previous < index; previous++) {
                        if (vertex.EdgeIndices[previous] != edgeIndex) continue;

                        // An edge counts as closed only when both endpoints resolve to this
                        // vertex. Any other edge listed twice is an open-edge duplicate.
                        if ((startIndex != vertexIndex || endIndex != vertexIndex) &&
                            Add(BrepValidationTargetKind.Vertex, vertexIndex,
                                BrepValidationIssueCode.VertexOpenEdgeReferenceDuplicated,
                                $"open edge {edgeIndex} is duplicated in vertex references",
                                ("Edge", edgeIndex))) {
                            return true;
                        }

                        for (int later = previous + 1; later < index; later++) {
                            if (vertex.EdgeIndices[later] == edgeIndex &&
                                Add(BrepValidationTargetKind.Vertex, vertexIndex,
                                    BrepValidationIssueCode.VertexClosedEdgeReferenceRepeatedTooManyTimes,
                                    $"closed edge {edgeIndex} appears more than twice in vertex references",
                                    ("Edge", edgeIndex))) {
                                return true;
                            }
                        }

                        // Only the first earlier match is inspected, so each extra occurrence
                        // yields at most one duplicate finding.
                        break;
                    }
                }

                return false;
            }

            /// <summary>
            /// Requires a non-null, duplicate-free trim list whose every entry is in range and
            /// names a trim that stores its own index and points back at this edge.
            /// </summary>
            private bool ValidateEdgeTrimReferences(BrepEdge edge, int edgeIndex) {
                if (edge?.TrimIndices == null) {
                    return Add(BrepValidationTargetKind.Edge, edgeIndex,
                        BrepValidationIssueCode.EdgeTrimReferencesNull,
                        "trim reference list is null");
                }

                // Duplicates are detected by comparing the distinct count with the list count, as
                // for loop and face lists.
                if (edge.TrimIndices.Distinct().Count() != edge.TrimIndices.Count &&
                    Add(BrepValidationTargetKind.Edge, edgeIndex,
                        BrepValidationIssueCode.EdgeTrimReferenceDuplicated,
                        "trim reference list contains duplicates")) {
                    return true;
                }

                foreach (int trimIndex in edge.TrimIndices) {
                    if (trimIndex < 0 || trimIndex >= brep.Trims.Count) {
                        if (Add(BrepValidationTargetKind.Edge, edgeIndex,
                            BrepValidationIssueCode.EdgeReferencesMissingTrim,
                            $"references missing trim {trimIndex}",
                            ("Trim", trimIndex))) {
                            return true;
                        }
                        continue;
                    }

                    BrepTrim trim = brep.Trims[trimIndex];
                    // One combined check: the trim slot is non-null, the trim stores its own
                    // index, and its EdgeIndex is this edge.
                    if ((trim == null || trim.TrimIndex != trimIndex ||
                        trim.EdgeIndex != edgeIndex) &&
                        Add(BrepValidationTargetKind.Edge, edgeIndex,
                            BrepValidationIssueCode.EdgeReferencesWrongTrim,
                            $"references trim {trimIndex}, but trim does not point back",
                            ("Trim", trimIndex))) {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Checks the trim's loop and face links, then its type against the loop type. It then
            /// applies one rule set chosen by kind (singular, point-on-surface, missing edge data,
            /// or edge-bound) and finally checks seam pairing for seam trims.
            /// </summary>
            private bool ValidateTrimReferences(BrepTrim trim, int trimIndex) {
                // The loop is resolved only for a non-negative, in-range index; otherwise it stays
                // null, and the following checks treat it as missing.
                BrepLoop loop = trim.LoopIndex >= 0 &&
                    IsOptionalIndexInRange(brep.Loops, trim.LoopIndex)
                    ? brep.Loops[trim.LoopIndex] : null;
                if (trim.LoopIndex >= 0 && (loop == null ||
                    !ReferenceEquals(loop.Brep, brep)) &&
                    Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.TrimLoopMissingOrWrongBrep,
                        $"loop {trim.LoopIndex} is missing or belongs to another Brep",
                        ("Loop", trim.LoopIndex))) {
                    return true;
                }

                // The back-reference is tested only when the loop has a non-empty trim list; a
                // null or empty list is left to the loop checks.
                if (trim.LoopIndex >= 0 && loop != null &&
                    loop.TrimIndices?.Count > 0 &&
                    !loop.TrimIndices.Contains(trimIndex) &&
                    Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.TrimLoopBackReferenceMissing,
                        $"loop {trim.LoopIndex} does not reference this trim",
                        ("Loop", trim.LoopIndex))) {
                    return true;
                }

                // The face is resolved the same way as the loop: only from a non-negative,
                // in-range index.
                BrepFace face = trim.FaceIndex >= 0 &&
                    IsOptionalIndexInRange(brep.Faces, trim.FaceIndex)
                    ? brep.Faces[trim.FaceIndex] : null;
                if (trim.FaceIndex >= 0 && (face == null ||
                    !ReferenceEquals(face.Brep, brep)) &&
                    Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.TrimFaceMissingOrWrongBrep,
                        $"face {trim.FaceIndex} is missing or belongs to another Brep",
                        ("Face", trim.FaceIndex))) {
                    return true;
                }

                // When the trim names both a face and a loop, the face's loop list must contain
                // that loop, unless the list is null or empty.
                if (trim.FaceIndex >= 0 && face != null && trim.LoopIndex >= 0 &&
                    face.LoopIndices?.Count > 0 &&
                    !face.LoopIndices.Contains(trim.LoopIndex) &&
                    Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.TrimFaceLoopBackReferenceMissing,
                        $"face {trim.FaceIndex} does not reference loop {trim.LoopIndex}",
                        ("Face", trim.FaceIndex), ("Loop", trim.LoopIndex))) {
                    return true;
                }

                // A trim with no resolvable loop is judged against BrepLoopType.Unknown, which
                // fails the point-on-surface and curve-on-surface rules.
                if (!ValidateTrimTypeInContext(trim, loop) &&
                    Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.TrimTypeInvalidForLoop,
                        $"trim type {trim.TrimType} is incompatible with loop type {(loop?.LoopType.ToString() ?? "<none>")}")) {
                    return true;
                }

                // The four branches exclude each other: singular comes first, then
                // point-on-surface, then trims lacking an edge or either vertex, and only then the
                // full edge checks.
                if (trim.IsSingular) {
                    if (trim.EdgeIndex != -1 && Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.SingularTrimHasEdge,
                        $"singular trim should not bind edge {trim.EdgeIndex}",
                        ("Edge", trim.EdgeIndex))) {
                        return true;
                    }

                    // A singular trim must sit on a cardinal iso side (West, South, East or
                    // North), have both vertex indices set to the same vertex, and carry no
                    // reversal state.
                    if ((!IsCardinalIsoStatus(trim.IsoStatus) ||
                        trim.StartVertexIndex < 0 || trim.EndVertexIndex < 0 ||
                        trim.StartVertexIndex != trim.EndVertexIndex ||
                        IsTrimProxyReversed(trim)) && Add(BrepValidationTargetKind.Trim,
                        trimIndex,
                        BrepValidationIssueCode.SingularTrimInvalidState,
                        "singular trim has incompatible iso, vertex, or reversal state")) {
                        return true;
                    }
                } else if (trim.TrimType == BrepTrimType.PointOnSurface) {
                    // A point-on-surface trim binds no edge and no curve, uses one vertex for both
                    // ends, and carries no reversal state.
                    if ((trim.EdgeIndex != -1 || trim.TrimCurveIndex != -1 ||
                        trim.StartVertexIndex < 0 || trim.EndVertexIndex < 0 ||
                        trim.StartVertexIndex != trim.EndVertexIndex ||
                        IsTrimProxyReversed(trim)) && Add(BrepValidationTargetKind.Trim,
                        trimIndex, BrepValidationIssueCode.PointOnSurfaceTrimInvalidState,
                        "point-on-surface trim has incompatible edge, curve, vertex, or reversal state")) {
                        return true;
                    }
                } else if (trim.EdgeIndex < 0 || trim.StartVertexIndex < 0 ||
                    trim.EndVertexIndex < 0) {
                    // Reached by a non-singular, non-point trim with a negative edge index or a
                    // negative start or end vertex index.
                    if (Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.TrimMissingRequiredEdgeOrVertices,
                        "non-singular trim is missing edge or endpoint vertices")) {
                        return true;
                    }
                } else {
                    // The edge index is non-negative here but may still be past the end, since the
                    // range check above only reports. Hence the null fallback.
                    BrepEdge edge = IsOptionalIndexInRange(brep.Edges, trim.EdgeIndex)
                        ? brep.Edges[trim.EdgeIndex] : null;
                    if (edge == null) {
                        if (Add(BrepValidationTargetKind.Trim, trimIndex,
                            BrepValidationIssueCode.TrimEdgeMissing,
                            $"edge {trim.EdgeIndex} is missing",
                            ("Edge", trim.EdgeIndex))) {
                            return true;
                        }
                    } else {
                        // A null TrimIndices list gives null rather than false, so no issue is
                        // raised here; ValidateEdgeTrimReferences reports the null list.
                        if (edge.TrimIndices?.Contains(trimIndex) == false && Add(BrepValidationTargetKind.Trim,
                            trimIndex, BrepValidationIssueCode.TrimEdgeBackReferenceMissing,
                            $"edge {trim.EdgeIndex} does not reference this trim",
                            ("Edge", trim.EdgeIndex))) {
                            return true;
                        }

                        // The trim's endpoint vertices must equal the edge's endpoints in either
                        // orientation.
                        if (!TrimEndpointsMatchEdge(trim, edge) &&
                            Add(BrepValidationTargetKind.Trim, trimIndex,
                                BrepValidationIssueCode.TrimEndpointsDoNotMatchEdge,
                                $"trim endpoints SV={trim.StartVertexIndex}, EV={trim.EndVertexIndex} do not match edge {trim.EdgeIndex}",
                                ("Edge", trim.EdgeIndex))) {
                            return true;
                        }

                        // Direction is checked only after the endpoints match, so one endpoint
                        // mismatch does not also produce a direction issue.
                        if (TrimEndpointsMatchEdge(trim, edge) &&
                            !ValidateTrimDirectionAgainstEdge(trim, edge) &&
                            Add(BrepValidationTargetKind.Trim, trimIndex,
                                BrepValidationIssueCode.TrimDirectionDoesNotMatchEdge,
                                $"ProxyCurveIsReversed={trim.ProxyCurveIsReversed} does not match trim endpoint direction",
                                ("Edge", trim.EdgeIndex))) {
                            return true;
                        }
                    }
                }

                // Seam pairing applies to every trim typed Seam that reaches this point, whichever
                // branch above handled it.
                if (trim.TrimType == BrepTrimType.Seam &&
                    !ValidateSeamTrim(trim, loop, edgeTrimCounts) &&
                    Add(BrepValidationTargetKind.Trim, trimIndex,
                        BrepValidationIssueCode.SeamTrimInvalidPair,
                        "seam trim does not have a valid same-loop same-edge partner")) {
                    return true;
                }

                return false;
            }

            private bool ValidateTrimType(BrepTrim trim, int trimIndex) {
                return false;
            }

            /// <summary>
            /// Builds one issue and hands it to the result together with the options. Every issue
            /// gets Error severity, and a null message becomes empty. If a related name is
            /// repeated, the later index overwrites the earlier one. The bool returned is the
            /// result's answer, which every caller treats as a request to stop.
            /// </summary>
            private bool Add(
                BrepValidationTargetKind targetKind, int? targetIndex,
                BrepValidationIssueCode code, string message,
                params (string name, int index)[] relatedIndices) {
                var related = new Dictionary<string, int>();
                if (relatedIndices != null) {
                    foreach ((string name, int index) in relatedIndices) {
                        related[name] = index;
                    }
                }

                var issue = new BrepValidationIssue {
                    TargetKind = targetKind,
                    TargetIndex = targetIndex,
                    Code = code,
                    Severity = BrepValidationSeverity.Error,
                    Message = message ?? string.Empty,
                    RelatedIndices = related
                };

                return result.Add(issue, options);
            }

            /// <summary>
            /// Loop types that must form closed boundaries: Outer, Inner and Slit.
            /// </summary>
            private static bool IsBoundaryLoopType(BrepLoopType loopType) {
                return loopType == BrepLoopType.Outer ||
                       loopType == BrepLoopType.Inner ||
                       loopType == BrepLoopType.Slit;
            }

            /// <summary>
            /// Loop types allowed after the first position in a face's loop list: Inner, Slit,
            /// Curve and Point.
            /// </summary>
            private static bool IsNonOuterFaceLoopType(BrepLoopType loopType) {
                return loopType == BrepLoopType.Inner ||
                       loopType == BrepLoopType.Slit ||
                       loopType == BrepLoopType.Curve ||
                       loopType == BrepLoopType.Point;
            }

            /// <summary>
            /// PointOnSurface needs a Point loop with no edge or curve, and CurveOnSurface needs a
            /// Curve loop with both. A trim typed Slit is never accepted. Inside a Slit loop only a
            /// non-singular Seam with an interior iso status passes. Elsewhere a Seam needs a
            /// cardinal iso status, and every other type passes.
            /// </summary>
            private static bool ValidateTrimTypeInContext(BrepTrim trim, BrepLoop loop) {
                if (trim == null) return false;

                // A trim without a loop is checked against Unknown.
                BrepLoopType loopType = loop?.LoopType ?? BrepLoopType.Unknown;
                if (trim.TrimType == BrepTrimType.PointOnSurface) {
                    return loopType == BrepLoopType.Point &&
                           trim.EdgeIndex == -1 && trim.TrimCurveIndex == -1;
                }

                if (trim.TrimType == BrepTrimType.CurveOnSurface) {
                    return loopType == BrepLoopType.Curve &&
                           trim.EdgeIndex >= 0 && trim.TrimCurveIndex >= 0;
                }

                // Slit is a UV loop role. A finite V=umin/V=umax cut remains
                // TrimType.Seam with BrepTrimIsoStatus.None until evaluation.
                if (trim.TrimType == BrepTrimType.Slit) return false;

                // For example, a Seam trim with IsoStatus None passes in a Slit loop, but fails
                // there if it is singular or marked West.
                if (loopType == BrepLoopType.Slit) {
                    return trim.TrimType == BrepTrimType.Seam && !trim.IsSingular &&
                        IsInteriorIsoStatus(trim.IsoStatus);
                }

                // For example, a Seam trim marked West passes in an Outer loop, while one marked
                // None fails there; a Mated trim passes regardless of its iso status.
                return trim.TrimType != BrepTrimType.Seam ||
                    IsCardinalIsoStatus(trim.IsoStatus);
            }

            // A seam pair can be duplicated within one loop for cylinder/cone outer loops,
            // but still needs an opposite iso status. Slit loops are the narrow exception:
            // each finite UV slit is one edge repeated twice with the same status.
            private static bool ValidateSeamTrim(
                BrepTrim trim, BrepLoop loop,
                IReadOnlyDictionary<int, int> edgeTrimCounts) {
                // Only an edge-bound seam trim inside a loop can have a valid pair.
                if (trim == null || loop == null || trim.EdgeIndex < 0 ||
                    trim.TrimType != BrepTrimType.Seam) {
                    return false;
                }

                // Needs exactly one other trim in the same loop on the same edge, itself a seam,
                // with the edge present in the trim count map.
                if (!TryGetSameLoopSeamPartner(trim, loop, out BrepTrim partner) ||
                    partner.TrimType != BrepTrimType.Seam ||
                    !edgeTrimCounts.TryGetValue(trim.EdgeIndex, out int edgeTrimCount)) {
                    return false;
                }

                // In a Slit loop both trims need the same interior iso status, and more than two
                // trims in the Brep must use the edge. For example, a count of 2 fails and a count
                // of 4 passes.
                if (loop.LoopType == BrepLoopType.Slit) {
                    return IsInteriorIsoStatus(trim.IsoStatus) &&
                           trim.IsoStatus == partner.IsoStatus &&
                           edgeTrimCount > 2;
                }

                // Otherwise the pair must sit on opposite sides (West/East or South/North), and
                // either more than two trims use the edge or the loop is Outer. For example, West
                // plus East with a count of 2 passes in an Outer loop but fails in an Inner loop.
                return AreOppositeCardinalIsoStatuses(trim.IsoStatus, partner.IsoStatus)
                    && (edgeTrimCount > 2 || loop.LoopType == BrepLoopType.Outer);
            }

            /// <summary>
            /// Applies per-type structure rules to the loop's trims, returning false on the first
            /// failure.
            /// </summary>
            private static bool ValidateLoopSpecificRules(BrepLoop loop,
                IReadOnlyList<BrepTrim> orderedTrims) {
                if (loop == null) return false;

                if (loop.LoopType == BrepLoopType.Slit) {
                    // A Slit loop needs a non-empty, even number of trims, each a non-singular
                    // Seam marked IsSlit. It then falls through to the membership check at the
                    // end.
                    if (orderedTrims.Count == 0 || orderedTrims.Count % 2 != 0) return false;
                    if (orderedTrims.Any(trim => trim == null || trim.IsSingular ||
                        trim.TrimType != BrepTrimType.Seam || !trim.IsSlit)) return false;
                } else if (loop.LoopType == BrepLoopType.Point) {
                    // Point and Curve loops return here and skip the final membership check.
                    return orderedTrims.Count == 1 &&
                           orderedTrims[0].TrimType == BrepTrimType.PointOnSurface;
                } else if (loop.LoopType == BrepLoopType.Curve) {
                    return orderedTrims.Count == 1 &&
                           orderedTrims[0].TrimType == BrepTrimType.CurveOnSurface &&
                           orderedTrims[0].Edge?.TrimIndices.Count == 1;
                }

                // Every trim must be non-null and store this loop's LoopIndex. The comparison uses
                // the loop's stored index, not its list position.
                return orderedTrims.All(trim => trim != null && trim.LoopIndex == loop.LoopIndex);
            }

            /// <summary>
            /// Candidates are compared by TrimIndex, so the trim itself is skipped. Zero candidates
            /// return false, and a second candidate clears the partner and returns false, so only a
            /// unique partner succeeds.
            /// </summary>
            private static bool TryGetSameLoopSeamPartner(BrepTrim trim, BrepLoop loop,
                out BrepTrim partner) {
                partner = null;
                if (trim == null || loop == null || trim.EdgeIndex < 0) return false;

                foreach (BrepTrim candidate in loop.Trims) {
                    if (candidate == null || candidate.TrimIndex == trim.TrimIndex ||
                        candidate.EdgeIndex != trim.EdgeIndex) {
                        continue;
                    }

                    if (partner != null) {
                        partner = null;
                        return false;
                    }
                    partner = candidate;
                }

                return partner != null;
            }

            private static bool ValidateLoopUvContinuity(BrepLoop loop,
                IReadOnlyList<BrepTrim> orderedTrims) {
                if (loop == null) return false;
                // A non-positive loop tolerance falls back to 1e-8.
                double tolerance = loop.Tolerance > 0.0 ? loop.Tolerance : 1e-8;
                for (int index = 0; index < orderedTrims.Count; index++) {
                    // A pair in which either endpoint cannot be sampled is skipped, not failed.
                    // The modulo wraps the last trim to the first, so a one-trim loop compares its
                    // own end with its own start.
                    if (TryGetTrimUvEndPoint(orderedTrims[index], false, out Vector2 end) &&
                        TryGetTrimUvEndPoint(orderedTrims[(index + 1) % orderedTrims.Count], true,
                            out Vector2 nextStart) &&
                        !end.Equals(nextStart, tolerance)) {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// The outer loop's UV area must be positive and larger than the tolerance
            /// (counterclockwise); each sampled Inner loop must be negative and larger in size than
            /// the tolerance (clockwise). A face whose outer loop cannot be sampled passes.
            /// </summary>
            private static bool ValidateFaceLoopWinding(BrepFace face,
                IReadOnlyList<BrepLoop> loops) {
                if (face?.OuterLoop == null ||
                    !TryGetLoopSignedArea(face.OuterLoop, out double outerArea)) {
                    return true;
                }

                double tolerance = face.Tolerance > 0.0 ? face.Tolerance : 1e-8;
                // The face tolerance is compared directly with the signed area, and a near-zero
                // outer area fails.
                if (Math.Abs(outerArea) <= tolerance) return false;
                if (outerArea < 0.0) return false;

                // Inner loops whose area cannot be computed are skipped rather than failed.
                foreach (BrepLoop inner in loops.Where(loop => loop != null && loop.LoopType == BrepLoopType.Inner)) {
                    if (TryGetLoopSignedArea(inner, out double innerArea) &&
                        (Math.Abs(innerArea) <= tolerance || innerArea > 0.0)) {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Chains the sampled UV points of the loop's trims into one ring and applies the
            /// shoelace formula. For example, the ring (0,0), (1,0), (1,1), (0,1) closed back to
            /// (0,0) sums cross terms 0 + 1 + 1 + 0 = 2, giving an area of +1, which is
            /// counterclockwise.
            /// </summary>
            private static bool TryGetLoopSignedArea(BrepLoop loop, out double signedArea) {
                signedArea = 0.0;
                if (loop == null) return false;

                var samples = new List<Vector2>();
                foreach (BrepTrim trim in loop.Trims) {
                    // If any trim cannot be sampled, the loop has no area, and the caller treats
                    // that as "unknown".
                    if (!TryGetTrimUvPolyline(trim, out var trimSamples)) return false;
                    foreach (Vector2 sample in trimSamples) {
                        if (sample == null) continue;
                        // A point within 1e-8 of the previous kept point is dropped, so a shared
                        // endpoint between consecutive trims appears only once.
                        if (samples.Count == 0 || !samples[samples.Count - 1].Equals(sample, 1e-8)) {
                            samples.Add(sample.Clone());
                        }
                    }
                }

                // Fewer than three distinct points enclose no area.
                if (samples.Count < 3) return false;
                // The ring is closed explicitly when its last point does not already equal its
                // first.
                if (!samples[0].Equals(samples[samples.Count - 1], 1e-8)) {
                    samples.Add(samples[0].Clone());
                }

                for (int index = 0; index < samples.Count - 1; index++) {
                    signedArea += samples[index].X * samples[index + 1].Y -
                                  samples[index + 1].X * samples[index].Y;
                }
                signedArea *= 0.5;
                return true;
            }

            private static bool TryGetTrimUvPolyline(BrepTrim trim, out List<Vector2> samples) {
                samples = new List<Vector2>();
                // A trim without a curve cannot be sampled.
                if (trim?.TrimCurve == null) return false;
                // Samples come from the trim curve's GetPoints with fixed arguments; null samples
                // are dropped, and the rest are cloned.
                foreach (Vector2 sample in trim.TrimCurve.GetPoints(8, 1.0)) {
                    if (sample != null) samples.Add(sample.Clone());
                }
                return samples.Count > 0;
            }

            private static bool TryGetTrimUvEndPoint(BrepTrim trim, bool startPoint,
                out Vector2 point) {
                point = null;
                // The same sampling is used for continuity and winding, so endpoints here match
                // the polyline ends used in the area.
                if (!TryGetTrimUvPolyline(trim, out List<Vector2> samples) || samples.Count == 0)
                    return false;
                point = (startPoint ? samples[0] : samples[samples.Count - 1])?.Clone();
                return point != null;
            }

            /// <summary>
            /// The four boundary sides: West, South, East and North.
            /// </summary>
            private static bool IsCardinalIsoStatus(BrepTrimIsoStatus isoStatus) {
                return isoStatus == BrepTrimIsoStatus.West ||
                       isoStatus == BrepTrimIsoStatus.South ||
                       isoStatus == BrepTrimIsoStatus.East ||
                       isoStatus == BrepTrimIsoStatus.North;
            }

            /// <summary>
            /// Statuses that do not lie on a boundary side: None, IsoU, IsoV and IsoBoth.
            /// </summary>
            private static bool IsInteriorIsoStatus(BrepTrimIsoStatus isoStatus) {
                return isoStatus == BrepTrimIsoStatus.None ||
                       isoStatus == BrepTrimIsoStatus.IsoU ||
                       isoStatus == BrepTrimIsoStatus.IsoV ||
                       isoStatus == BrepTrimIsoStatus.IsoBoth;
            }

            /// <summary>
            /// Only the West/East and South/North pairings count as opposite, in either order.
            /// </summary>
            private static bool AreOppositeCardinalIsoStatuses(
                BrepTrimIsoStatus first, BrepTrimIsoStatus second) {
                return first == BrepTrimIsoStatus.West && second == BrepTrimIsoStatus.East ||
                       first == BrepTrimIsoStatus.East && second == BrepTrimIsoStatus.West ||
                       first == BrepTrimIsoStatus.South && second == BrepTrimIsoStatus.North ||
                       first == BrepTrimIsoStatus.North && second == BrepTrimIsoStatus.South;
            }

            private static bool IsTrimProxyReversed(BrepTrim trim) {
                return trim != null && trim.HasAnyReversalState;
            }

            // Edge vertices are expected to be shared. Prefer identity, then exact index,
            // and only then tolerance equality for mutable-model compatibility.
            private static int FindVertexIndex(BrepVertex vertex,
                IReadOnlyList<BrepVertex> vertices, double tolerance) {
                // Returns -1 for a null vertex, a null list, or no match at any of the three
                // stages.
                if (vertex == null || vertices == null) return -1;

                for (int index = 0; index < vertices.Count; index++) {
                    if (ReferenceEquals(vertices[index], vertex)) return index;
                }

                // Second stage: if the vertex's stored index is in range and that slot is equal
                // within tolerance, the stored index wins over an earlier tolerance match
                // elsewhere in the list.
                if (vertex.Index >= 0 && vertex.Index < vertices.Count &&
                    vertices[vertex.Index] != null &&
                    vertices[vertex.Index].Equals(vertex, tolerance)) {
                    return vertex.Index;
                }

                for (int index = 0; index < vertices.Count; index++) {
                    if (vertices[index] != null &&
                        vertices[index].Equals(vertex, tolerance)) {
                        return index;
                    }
                }

                return -1;
            }

            /// <summary>
            /// -1 counts as in range, meaning "no reference"; anything below -1, at or past the
            /// count, or a null list fails.
            /// </summary>
            private static bool IsOptionalIndexInRange<T>(IReadOnlyList<T> list, int index)
                where T : class {
                return list != null && index >= -1 && index < list.Count;
            }

            /// <summary>
            /// NaN and infinite bounds fail, as does an empty interval where end equals start.
            /// </summary>
            private static bool IsIncreasingFiniteInterval(double start, double end) {
                return !double.IsNaN(start) && !double.IsNaN(end) &&
                    !double.IsInfinity(start) && !double.IsInfinity(end) &&
                    end > start;
            }

            private static bool TrimEndpointsMatchEdge(BrepTrim trim, BrepEdge edge) {
                BrepVertex trimStart = trim.StartVertex;
                BrepVertex trimEnd = trim.EndVertex;
                if (trimStart == null || trimEnd == null || edge == null ||
                    edge.StartVertex == null || edge.EndVertex == null) return false;

                // Vertex tolerance comes from the trim's Brep, falling back to the edge tolerance
                // when the trim has no Brep.
                double tolerance = trim.Brep?.Tolerance ?? edge.Tolerance;

                // Matches in the same or the reversed orientation.
                return trimStart.Equals(edge.StartVertex, tolerance) && trimEnd.Equals(edge.EndVertex, tolerance) ||
                       trimStart.Equals(edge.EndVertex, tolerance) && trimEnd.Equals(edge.StartVertex, tolerance);
            }

            /// <summary>
            /// TrimRunsOppositeEdge selects the orientation that must hold. For example, a trim
            /// from A to B on an edge from A to B fails when the flag is true and passes when it is
            /// false. For an edge whose endpoints are equal, both orientations hold and either flag
            /// passes.
            /// </summary>
            private static bool ValidateTrimDirectionAgainstEdge(BrepTrim trim, BrepEdge edge) {
                if (trim == null || edge == null || trim.StartVertex == null ||
                    trim.EndVertex == null || edge.StartVertex == null || edge.EndVertex == null) {
                    return false;
                }

                double tolerance = trim.Brep?.Tolerance ?? edge.Tolerance;

                bool sameEndpoints = trim.StartVertex.Equals(edge.StartVertex, tolerance) && trim.EndVertex.Equals(edge.EndVertex, tolerance);
                bool oppositeEndpoints = trim.StartVertex.Equals(edge.EndVertex, tolerance) && trim.EndVertex.Equals(edge.StartVertex, tolerance);

                // Endpoints matching in neither orientation fail here, though the caller only gets
                // this far after TrimEndpointsMatchEdge succeeded.
                if (!sameEndpoints && !oppositeEndpoints) return false;

                return trim.TrimRunsOppositeEdge ? oppositeEndpoints : sameEndpoints;
            }
        }
    }
}
