/*
 * Extends an already satisfied drive-graph solve by copying solved values from source DOFs to
 * target DOFs along the store's relations, repeating passes until nothing changes or a pass budget
 * runs out. Solve builds a case-insensitive index over the result's solved values, and every
 * propagation reads and writes both that index and the result. A relation fires only when all its
 * source DOFs are solved and agree. Reference-plane dimension and instance-alignment relations
 * turn the source value into a coordinate using metadata. A write that disagrees with an existing
 * value marks the result over-constrained and stops the solve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Works only on a result whose status is Satisfied, and changes that result in place. The
    /// store is read, apart from the Normalize call at the start of Solve.
    /// </summary>
    public sealed class LocalConstraintSolver
    {
        private readonly DocumentDriveGraphStore _store;

        public LocalConstraintSolver(DocumentDriveGraphStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Returns without doing anything if the store, request or result is null, or if the result
        /// is not already Satisfied. The request is not otherwise read here.
        /// </summary>
        public void Solve(DriveSolveRequest request, DriveSolveResult result)
        {
            if (_store == null || request == null || result == null || result.Status != DriveSolveStatus.Satisfied)
            {
                return;
            }

            _store.Normalize();
            result.Normalize();
            // The index must be built after result.Normalize so that it points at the same value
            // objects that the result ends up holding.
            var solvedValues = BuildSolvedValueIndex(result);
            // Relations run in ascending Priority, then by RelationId ignoring case, so the order
            // is fixed. The first relation to write a DOF sets its value, and a later relation
            // that disagrees causes the conflict.
            var supportedRelations = _store.Relations
                .Where(IsSupportedRelation)
                .OrderBy(relation => relation.Priority)
                .ThenBy(relation => relation.RelationId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Caps the number of passes at the relation count times the DOF count, with each
            // factor at least 1. For example, 3 relations and 4 DOF nodes give 12 passes. With no
            // supported relations the loop runs once and does nothing.
            var maxPasses = Math.Max(1, supportedRelations.Count * Math.Max(1, _store.DofNodes.Count));
            var changed = true;
            // This is a fixed-point loop. It stops when a full pass changes nothing, when the
            // budget runs out (post-decrement, so 12 means at most 12 passes), or when a conflict
            // has changed the status.
            while (changed && maxPasses-- > 0 && result.Status == DriveSolveStatus.Satisfied)
            {
                changed = false;
                foreach (var relation in supportedRelations)
                {
                    if (PropagateRelation(result, solvedValues, relation, relation.SourceDofIds, relation.TargetDofIds, reverse: false))
                    {
                        changed = true;
                    }

                    // A conflict sets the status to OverConstrained, so the method returns at once
                    // and leaves the first conflict as the one recorded.
                    if (result.Status != DriveSolveStatus.Satisfied)
                    {
                        return;
                    }

                    if (!relation.Reversible)
                    {
                        continue;
                    }

                    // A reversible relation also runs from targets back to sources. Reverse writes
                    // are tagged with a ":reverse" relation id and skip the metadata value
                    // transforms.
                    if (PropagateRelation(result, solvedValues, relation, relation.TargetDofIds, relation.SourceDofIds, reverse: true))
                    {
                        changed = true;
                    }

                    if (result.Status != DriveSolveStatus.Satisfied)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Skips null entries and entries with a blank DofNodeId. If two entries share an id
        /// (compared ignoring case), the later one wins the slot.
        /// </summary>
        private static Dictionary<string, DriveSolvedValue> BuildSolvedValueIndex(DriveSolveResult result)
        {
            var solvedValues = new Dictionary<string, DriveSolvedValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in result.SolvedValues.Where(value => value != null && !string.IsNullOrWhiteSpace(value.DofNodeId)))
            {
                solvedValues[value.DofNodeId] = value;
            }

            return solvedValues;
        }

        /// <summary>
        /// A relation is usable only if both its source and target lists are non-null and
        /// non-empty, and its kind is Expression, DrivenWrite or Constraint.
        /// </summary>
        private static bool IsSupportedRelation(DriveRelation relation)
        {
            if (relation == null ||
                relation.SourceDofIds == null ||
                relation.TargetDofIds == null)
            {
                return false;
            }

            if (relation.SourceDofIds.Count == 0 || relation.TargetDofIds.Count == 0)
            {
                return false;
            }

            return relation.RelationKind == DriveRelationKind.Expression ||
                   relation.RelationKind == DriveRelationKind.DrivenWrite ||
                   relation.RelationKind == DriveRelationKind.Constraint;
        }

        /// <summary>
        /// Returns true if at least one target DOF was added or overwritten. If a target conflicts,
        /// it stops at that target and leaves the rest unvisited.
        /// </summary>
        private bool PropagateRelation(
            DriveSolveResult result,
            Dictionary<string, DriveSolvedValue> solvedValues,
            DriveRelation relation,
            List<string> sourceDofIds,
            List<string> targetDofIds,
            bool reverse)
        {
            if (!TryResolveRelationValue(sourceDofIds, solvedValues, relation, reverse, out var valueText, out var valueType))
            {
                return false;
            }

            var changed = false;
            foreach (var targetDofId in targetDofIds)
            {
                // Unusable targets are skipped quietly, so a relation can still write to its other
                // targets.
                if (!TryGetSupportedTargetDof(targetDofId, out var targetDof))
                {
                    continue;
                }

                if (TryMergeSolvedValue(result, solvedValues, relation, targetDof, valueText, valueType, reverse))
                {
                    changed = true;
                }

                if (result.Status != DriveSolveStatus.Satisfied)
                {
                    return changed;
                }
            }

            return changed;
        }

        /// <summary>
        /// Works out the single value a relation would write, or returns false if it cannot fire
        /// yet. Every source id must be non-blank and already solved, and all source values must
        /// match the first one by AreValuesEquivalent.
        /// </summary>
        private bool TryResolveRelationValue(
            List<string> sourceDofIds,
            Dictionary<string, DriveSolvedValue> solvedValues,
            DriveRelation relation,
            bool reverse,
            out string valueText,
            out string valueType)
        {
            valueText = null;
            valueType = null;
            if (sourceDofIds == null || sourceDofIds.Count == 0 || solvedValues == null)
            {
                return false;
            }

            DriveSolvedValue firstValue = null;
            foreach (var sourceDofId in sourceDofIds)
            {
                if (string.IsNullOrWhiteSpace(sourceDofId) || !solvedValues.TryGetValue(sourceDofId, out var value))
                {
                    return false;
                }

                if (firstValue != null && !AreValuesEquivalent(firstValue.ValueText, value.ValueText))
                {
                    return false;
                }

                // Keeps the first source's value, so each later source is compared against the
                // first one, not against its neighbour.
                firstValue ??= value;
            }

            valueText = firstValue?.ValueText;
            valueType = firstValue?.ValueType;
            if (firstValue == null)
            {
                return false;
            }

            // Only forward propagation turns a dimension value into a plane offset. Reverse
            // propagation passes the raw value back unchanged.
            if (!reverse && IsReferencePlaneDimensionRelation(relation))
            {
                return TryResolveReferencePlaneTargetValue(firstValue.ValueText, relation?.Metadata, out valueText);
            }

            // Alignment metadata comes from the first source DOF, its entity and the relation, so
            // keys set on the relation override those on the DOF and the entity.
            if (!reverse && IsInstanceAlignmentRelation(relation))
            {
                return TryResolveInstanceAlignmentTargetValue(
                    firstValue.ValueText,
                    ResolveRelationSourceMetadata(sourceDofIds, relation),
                    out valueText);
            }

            return true;
        }

        /// <summary>
        /// Looks up only the first source DOF and its owning entity. Missing nodes just add no
        /// metadata to the merge.
        /// </summary>
        private Dictionary<string, string> ResolveRelationSourceMetadata(List<string> sourceDofIds, DriveRelation relation)
        {
            var sourceDof = sourceDofIds != null && sourceDofIds.Count > 0
                ? _store?.FindDofNode(sourceDofIds[0])
                : null;
            var sourceEntity = sourceDof != null
                ? _store?.FindEntityNode(sourceDof.EntityNodeId)
                : null;
            return MergeMetadata(sourceEntity?.Metadata, sourceDof?.Metadata, relation?.Metadata);
        }

        private static bool IsReferencePlaneDimensionRelation(DriveRelation relation)
        {
            return relation?.Metadata != null &&
                   relation.Metadata.TryGetValue("ReferencePlaneDrivenByDimension", out var drivesRaw) &&
                   bool.TryParse(drivesRaw, out var drives) &&
                   drives;
        }

        private static bool IsInstanceAlignmentRelation(DriveRelation relation)
        {
            return relation?.Metadata != null &&
                   relation.Metadata.TryGetValue("ConstraintKind", out var constraintKind) &&
                   string.Equals(constraintKind, "InstanceAlignment", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Computes baseOffset + directionSign × dimension. For example, dimension "250",
        /// ConstraintBaseOffset "100" and sign "-1" give 100 − 250 = -150, written as "-150". If
        /// the dimension text is not numeric, it returns false and leaves valueText as the raw
        /// input.
        /// </summary>
        private static bool TryResolveReferencePlaneTargetValue(
            string dimensionValueText,
            Dictionary<string, string> metadata,
            out string valueText)
        {
            valueText = dimensionValueText;
            if (!TryParseInvariantDouble(dimensionValueText, out var dimensionOffset))
            {
                return false;
            }

            double baseOffset = 0d;
            // ConstraintBaseAxisValue is read only when ConstraintBaseOffset is absent. If a
            // present key fails to parse, double.TryParse leaves the base at 0.
            if (metadata != null &&
                metadata.TryGetValue("ConstraintBaseOffset", out var baseOffsetRaw))
            {
                TryParseInvariantDouble(baseOffsetRaw, out baseOffset);
            }
            else if (metadata != null &&
                     metadata.TryGetValue("ConstraintBaseAxisValue", out var legacyBaseAxisValueRaw))
            {
                TryParseInvariantDouble(legacyBaseAxisValueRaw, out baseOffset);
            }

            double directionSign = 1d;
            if (metadata != null &&
                metadata.TryGetValue("ConstraintValueDirectionSign", out var directionSignRaw))
            {
                TryParseInvariantDouble(directionSignRaw, out directionSign);
            }

            // A sign that is missing stays 1. A sign that fails to parse comes out as 0, and a
            // sign near 0 would cancel the dimension, so both are reset to 1.
            if (Math.Abs(directionSign) <= 1e-12)
            {
                directionSign = 1d;
            }

            valueText = (baseOffset + directionSign * dimensionOffset)
                .ToString("G", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Later dictionaries override earlier ones for the same key, compared ignoring case.
        /// Entries with a blank key or blank value are dropped, so a blank value never erases an
        /// earlier one.
        /// </summary>
        private static Dictionary<string, string> MergeMetadata(params Dictionary<string, string>[] metadataSets)
        {
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (metadataSets == null)
            {
                return merged;
            }

            foreach (var metadata in metadataSets)
            {
                if (metadata == null)
                {
                    continue;
                }

                foreach (var item in metadata)
                {
                    if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                    {
                        merged[item.Key] = item.Value;
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// Moves the plane's base origin along its normal by the offset, reads one coordinate, and
        /// adds InstanceAlignmentOffset. For example, normal (0,0,2), origin (10,20,30) and offset
        /// 5 give the point (10,20,40). The axis defaults to Z, so the coordinate is 40, and with
        /// an alignment offset of 2 the result is "42".
        /// </summary>
        private static bool TryResolveInstanceAlignmentTargetValue(
            string referencePlaneOffsetValueText,
            Dictionary<string, string> metadata,
            out string valueText)
        {
            valueText = referencePlaneOffsetValueText;
            if (!TryParseInvariantDouble(referencePlaneOffsetValueText, out var referencePlaneOffset))
            {
                return false;
            }

            // Fails if the normal or the base origin is missing or unparsable in the metadata. In
            // that case the relation does not fire at all, rather than writing a partial value.
            if (!TryResolveReferencePlaneAxisValue(referencePlaneOffset, metadata, out var referencePlaneAxisValue))
            {
                return false;
            }

            double alignmentOffset = 0d;
            if (metadata != null &&
                metadata.TryGetValue("InstanceAlignmentOffset", out var alignmentOffsetRaw))
            {
                TryParseInvariantDouble(alignmentOffsetRaw, out alignmentOffset);
            }

            valueText = (referencePlaneAxisValue + alignmentOffset).ToString("G", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// An explicit ReferencePlaneAxis in the metadata takes priority. Otherwise the axis is the
        /// dominant component of the normal.
        /// </summary>
        private static bool TryResolveReferencePlaneAxisValue(
            double referencePlaneOffsetValue,
            Dictionary<string, string> metadata,
            out double axisValue)
        {
            axisValue = 0d;
            if (!TryResolveReferencePlaneNormal(metadata, out var normal) ||
                !TryResolveReferencePlaneBaseOrigin(metadata, out var baseOrigin))
            {
                return false;
            }

            var solvedOrigin = baseOrigin + normal * referencePlaneOffsetValue;
            var axis = ResolveAxis(metadata, "ReferencePlaneAxis", ResolveAxisFromNormal(normal));
            axisValue = GetAxisValue(solvedOrigin, axis);
            return true;
        }

        /// <summary>
        /// Rejects a normal whose squared length is at or below 1e-24 (length about 1e-12 or less)
        /// before calling Normalize on it.
        /// </summary>
        private static bool TryResolveReferencePlaneNormal(Dictionary<string, string> metadata, out Vector3 normal)
        {
            normal = null;
            if (!TryResolveMetadataVector(
                    metadata,
                    "ReferencePlaneNormalX",
                    "ReferencePlaneNormalY",
                    "ReferencePlaneNormalZ",
                    out normal) ||
                normal.LengthSq() <= 1e-24)
            {
                return false;
            }

            normal.Normalize();
            return true;
        }

        private static bool TryResolveReferencePlaneBaseOrigin(Dictionary<string, string> metadata, out Vector3 baseOrigin)
        {
            return TryResolveMetadataVector(
                metadata,
                "ReferencePlaneBaseOriginX",
                "ReferencePlaneBaseOriginY",
                "ReferencePlaneBaseOriginZ",
                out baseOrigin);
        }

        /// <summary>
        /// All three components must be present and parse as invariant-culture numbers. One bad key
        /// fails the whole vector.
        /// </summary>
        private static bool TryResolveMetadataVector(
            Dictionary<string, string> metadata,
            string xKey,
            string yKey,
            string zKey,
            out Vector3 vector)
        {
            vector = null;
            if (!TryResolveMetadataDouble(metadata, xKey, out var x) ||
                !TryResolveMetadataDouble(metadata, yKey, out var y) ||
                !TryResolveMetadataDouble(metadata, zKey, out var z))
            {
                return false;
            }

            vector = new Vector3(x, y, z);
            return true;
        }

        private static bool TryResolveMetadataDouble(Dictionary<string, string> metadata, string key, out double value)
        {
            value = 0d;
            return metadata != null &&
                   metadata.TryGetValue(key, out var raw) &&
                   TryParseInvariantDouble(raw, out value);
        }

        /// <summary>
        /// Accepts "x", " y " and so on after trimming and upper-casing. A null or any other value
        /// falls back to the given axis.
        /// </summary>
        private static string ResolveAxis(Dictionary<string, string> metadata, string key, string fallback)
        {
            if (metadata != null && metadata.TryGetValue(key, out var raw))
            {
                raw = raw?.Trim().ToUpperInvariant();
                if (raw == "X" || raw == "Y" || raw == "Z")
                {
                    return raw;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Ties go to Z first, then Y. For example, (1,1,1) gives "Z", (1,1,0) gives "Y", and
        /// (1,0.5,0) gives "X".
        /// </summary>
        private static string ResolveAxisFromNormal(Vector3 normal)
        {
            if (normal == null)
            {
                return "X";
            }

            var x = Math.Abs(normal.X);
            var y = Math.Abs(normal.Y);
            var z = Math.Abs(normal.Z);
            if (z >= x && z >= y)
            {
                return "Z";
            }

            return y >= x ? "Y" : "X";
        }

        /// <summary>
        /// Any axis string other than "Y" or "Z" reads X, and a null point reads 0.
        /// </summary>
        private static double GetAxisValue(Vector3 point, string axis)
        {
            if (point == null)
            {
                return 0d;
            }

            return axis switch
            {
                "Y" => point.Y,
                "Z" => point.Z,
                _ => point.X,
            };
        }

        /// <summary>
        /// A DOF can be written only if it exists, is not ReadOnly, and has an entity of a
        /// supported kind. Property targets also need a PropertyNumber of 10112 or 10113, parsed as
        /// an invariant integer.
        /// </summary>
        private bool TryGetSupportedTargetDof(string dofNodeId, out DriveDofNode dofNode)
        {
            dofNode = null;
            if (string.IsNullOrWhiteSpace(dofNodeId))
            {
                return false;
            }

            dofNode = _store.FindDofNode(dofNodeId);
            if (dofNode == null || dofNode.WriterPolicy == DriveWriterPolicy.ReadOnly)
            {
                return false;
            }

            var entityNode = _store.FindEntityNode(dofNode.EntityNodeId);
            if (entityNode == null)
            {
                return false;
            }

            return entityNode.EntityKind == DriveEntityKind.Dimension ||
                   entityNode.EntityKind == DriveEntityKind.ReferencePlane ||
                   entityNode.EntityKind == DriveEntityKind.ComponentInstance ||
                   IsSupportedExtrudeOffsetTarget(entityNode);
        }

        private static bool IsSupportedExtrudeOffsetTarget(DriveEntityNode entityNode)
        {
            if (entityNode?.EntityKind != DriveEntityKind.PropertyTarget ||
                entityNode.Metadata == null ||
                !entityNode.Metadata.TryGetValue("PropertyNumber", out var propertyNumberRaw) ||
                !int.TryParse(propertyNumberRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var propertyNumber))
            {
                return false;
            }

            return propertyNumber == 10112 ||
                   propertyNumber == 10113;
        }

        /// <summary>
        /// Writes one value into a target DOF. A placeholder value tagged "derived-output" is
        /// overwritten in place. An equal existing value counts as no change. A different existing
        /// value raises a conflict. A new value is added to both the result and the index, and the
        /// DOF is removed from the unsolved list.
        /// </summary>
        private bool TryMergeSolvedValue(
            DriveSolveResult result,
            Dictionary<string, DriveSolvedValue> solvedValues,
            DriveRelation relation,
            DriveDofNode targetDof,
            string valueText,
            string valueType,
            bool reverse)
        {
            if (result == null || solvedValues == null || relation == null || targetDof == null || string.IsNullOrWhiteSpace(targetDof.DofNodeId))
            {
                return false;
            }

            var effectiveRelationId = reverse
                ? relation.RelationId + ":reverse"
                : relation.RelationId;

            if (solvedValues.TryGetValue(targetDof.DofNodeId, out var existingValue))
            {
                // The overwrite replaces the placeholder's relation id with this relation's id.
                // The DOF then no longer counts as replaceable, so each placeholder is overwritten
                // at most once.
                if (CanReplaceDerivedSnapshot(existingValue))
                {
                    // The index holds the same objects as result.SolvedValues, so editing in place
                    // updates the result as well.
                    existingValue.ValueText = valueText;
                    existingValue.ValueType = string.IsNullOrWhiteSpace(valueType) ? targetDof.ValueType : valueType;
                    existingValue.RelationId = effectiveRelationId;
                    return true;
                }

                if (!AreValuesEquivalent(existingValue.ValueText, valueText))
                {
                    TraceOverConstrained(result, solvedValues, relation, effectiveRelationId, targetDof, existingValue, valueText, valueType, reverse);
                    MarkOverConstrained(result, relation, targetDof, existingValue.ValueText, valueText);
                }

                // Returning false on agreement or conflict keeps the pass loop from treating a DOF
                // that was already settled as progress.
                return false;
            }

            var solvedValue = new DriveSolvedValue
            {
                DofNodeId = targetDof.DofNodeId,
                ValueText = valueText,
                ValueType = string.IsNullOrWhiteSpace(valueType) ? targetDof.ValueType : valueType,
                RelationId = effectiveRelationId,
            };

            result.SolvedValues.Add(solvedValue);
            solvedValues[targetDof.DofNodeId] = solvedValue;
            // Removes every copy of the id (compared ignoring case) from the unsolved list, so the
            // DOF stops being reported as unsolved.
            result.UnsolvedDofIds.RemoveAll(id => string.Equals(id, targetDof.DofNodeId, StringComparison.OrdinalIgnoreCase));
            return true;
        }

        private static bool CanReplaceDerivedSnapshot(DriveSolvedValue value)
        {
            return value != null &&
                   string.Equals(value.RelationId, "derived-output", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Puts together a text description of the conflicting target and of the old and new
        /// relations, including the solved state of their sources and targets. For a reverse write,
        /// the new relation's target and source lists swap roles.
        /// </summary>
        private void TraceOverConstrained(
            DriveSolveResult result,
            Dictionary<string, DriveSolvedValue> solvedValues,
            DriveRelation relation,
            string effectiveRelationId,
            DriveDofNode targetDof,
            DriveSolvedValue existingValue,
            string newValue,
            string newValueType,
            bool reverse)
        {
            var oldRelation = TryFindRelation(existingValue?.RelationId);
            var lines = new List<string>
            {
                "[DriveGraph][LocalSolverConflict] begin",
                $"[DriveGraph][LocalSolverConflict] statusBefore={result?.Status} reverse={reverse}",
                $"[DriveGraph][LocalSolverConflict] target={DescribeDof(targetDof)}",
                $"[DriveGraph][LocalSolverConflict] old value={existingValue?.ValueText ?? "<null>"} type={existingValue?.ValueType ?? "<null>"} relation={existingValue?.RelationId ?? "<null>"}",
                $"[DriveGraph][LocalSolverConflict] new value={newValue ?? "<null>"} type={(string.IsNullOrWhiteSpace(newValueType) ? targetDof?.ValueType : newValueType) ?? "<null>"} relation={effectiveRelationId ?? "<null>"}",
                $"[DriveGraph][LocalSolverConflict] oldRelation={DescribeRelation(oldRelation)}",
                $"[DriveGraph][LocalSolverConflict] newRelation={DescribeRelation(relation)}",
                $"[DriveGraph][LocalSolverConflict] oldSources={DescribeRelationDofs(oldRelation?.SourceDofIds, solvedValues)}",
                $"[DriveGraph][LocalSolverConflict] oldTargets={DescribeRelationDofs(oldRelation?.TargetDofIds, solvedValues)}",
                $"[DriveGraph][LocalSolverConflict] newSources={DescribeRelationDofs(reverse ? relation?.TargetDofIds : relation?.SourceDofIds, solvedValues)}",
                $"[DriveGraph][LocalSolverConflict] newTargets={DescribeRelationDofs(reverse ? relation?.SourceDofIds : relation?.TargetDofIds, solvedValues)}",
                "[DriveGraph][LocalSolverConflict] end",
            };
        }

        /// <summary>
        /// Removes the ":reverse" suffix added by TryMergeSolvedValue so that reverse writes find
        /// their relation. An id with no matching relation gives null.
        /// </summary>
        private DriveRelation TryFindRelation(string relationId)
        {
            if (string.IsNullOrWhiteSpace(relationId) || _store?.Relations == null)
            {
                return null;
            }

            var normalizedRelationId = relationId.EndsWith(":reverse", StringComparison.OrdinalIgnoreCase)
                ? relationId.Substring(0, relationId.Length - ":reverse".Length)
                : relationId;
            return _store.Relations.FirstOrDefault(item => string.Equals(item?.RelationId, normalizedRelationId, StringComparison.OrdinalIgnoreCase));
        }

        private string DescribeRelation(DriveRelation relation)
        {
            if (relation == null)
            {
                return "<none>";
            }

            return $"id={relation.RelationId}; kind={relation.RelationKind}; priority={relation.Priority}; reversible={relation.Reversible}; hardness={relation.Hardness}; metadata={FormatMetadata(relation.Metadata)}";
        }

        private string DescribeRelationDofs(IEnumerable<string> dofIds, Dictionary<string, DriveSolvedValue> solvedValues)
        {
            var ids = dofIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            if (ids == null || ids.Count == 0)
            {
                return "<none>";
            }

            return string.Join(" | ", ids.Select(id =>
            {
                var dof = _store?.FindDofNode(id);
                DriveSolvedValue solved = null;
                solvedValues?.TryGetValue(id, out solved);
                return $"{DescribeDof(dof, id)} solved={solved?.ValueText ?? "<unsolved>"} via={solved?.RelationId ?? "<none>"}";
            }));
        }

        /// <summary>
        /// When the DOF node cannot be found, the raw id passed in is printed in its place.
        /// </summary>
        private string DescribeDof(DriveDofNode dofNode, string fallbackDofId = null)
        {
            if (dofNode == null)
            {
                return fallbackDofId ?? "<missing-dof>";
            }

            var entityNode = _store?.FindEntityNode(dofNode.EntityNodeId);
            return $"dof={dofNode.DofNodeId}; dofKey={dofNode.DofKey}; dofKind={dofNode.DofKind}; elementId={dofNode.ElementId}; writer={dofNode.WriterPolicy}; owner={dofNode.Ownership}; snapshot={dofNode.CurrentValueSnapshot ?? "<null>"}; entity={DescribeEntity(entityNode)}; dofMetadata={FormatMetadata(dofNode.Metadata)}";
        }

        private static string DescribeEntity(DriveEntityNode entity)
        {
            if (entity == null)
            {
                return "<missing-entity>";
            }

            return $"id={entity.EntityNodeId}; kind={entity.EntityKind}; stableId={entity.StableId ?? "<null>"}; sourceKey={entity.SourceKey ?? "<null>"}; elementId={entity.ElementId ?? "<null>"}; name={entity.Name ?? "<null>"}; metadata={FormatMetadata(entity.Metadata)}";
        }

        /// <summary>
        /// Keys are sorted ignoring case so the same metadata always prints in the same order.
        /// </summary>
        private static string FormatMetadata(Dictionary<string, string> metadata)
        {
            if (metadata == null || metadata.Count == 0)
            {
                return "{}";
            }

            return "{" + string.Join(", ", metadata
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => $"{item.Key}={item.Value}")) + "}";
        }

        /// <summary>
        /// Null counts as empty, and text is compared ignoring case first. Otherwise both sides
        /// must parse as numbers within 1e-9 of each other, so "1.0" and "1" match but "1" and
        /// "1.01" do not.
        /// </summary>
        private static bool AreValuesEquivalent(string left, string right)
        {
            if (string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return TryParseInvariantDouble(left, out var leftValue) &&
                   TryParseInvariantDouble(right, out var rightValue) &&
                   Math.Abs(leftValue - rightValue) < 1e-9;
        }

        /// <summary>
        /// Uses the invariant culture with thousands separators and exponents allowed, so "1,250.5"
        /// and "2.5e3" both parse. Currency symbols and hex are rejected.
        /// </summary>
        private static bool TryParseInvariantDouble(string text, out double value)
        {
            return double.TryParse(
                text,
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Records the conflict against the relation's base id, without the ":reverse" suffix. The
        /// violation message lists both values, and an Error diagnostic names the DOF.
        /// </summary>
        private static void MarkOverConstrained(DriveSolveResult result, DriveRelation relation, DriveDofNode targetDof, string oldValue, string newValue)
        {
            result.Status = DriveSolveStatus.OverConstrained;
            result.Violations.Add(new DriveViolationRecord
            {
                ViolationKind = "local-solver-conflict",
                RelationId = relation.RelationId,
                DofNodeIds = new List<string> { targetDof.DofNodeId },
                Message = $"局部求解发现同一 DOF 有多个不同结果：{oldValue} / {newValue}",
            });
            result.Diagnostics.Add(new DriveDiagnosticRecord
            {
                DiagnosticCode = "local-solver-conflict",
                Severity = DriveDiagnosticSeverity.Error,
                Message = $"局部求解冲突：{targetDof.DofNodeId}",
                RelatedDofIds = new List<string> { targetDof.DofNodeId },
            });
        }
    }
}
