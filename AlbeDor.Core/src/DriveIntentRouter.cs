/*
 * Builds DriveSolveRequest objects for each kind of drive edit and runs them against the document.
 * Each builder starts from CreateBaseRequest, then fills the OwnershipContext and ValidationPolicy
 * string maps with ids, values and an operation name, and normalizes the request before returning
 * it. For ApplyParameters and MoveReferencePlane requests, DOF hints are read from the document's
 * DriveGraphStore and become fixed input values or preferred unknowns. The Execute methods
 * normalize again and reject a null document, a null request or a mismatched intent kind. They
 * then hand off to DriveGraphExecutor or to the document's core graph methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Centralizes DriveGraph intent mapping so driving actions don't construct requests ad hoc.
    /// </summary>
    public sealed class DriveIntentRouter
    {
        /// <summary>
        /// May be null, since the constructor does not check it. Every builder and executor
        /// tolerates that, so requests built without a document carry no documentUuid and no DOF
        /// hints.
        /// </summary>
        private readonly LcDocument _document;

        public DriveIntentRouter(LcDocument document)
        {
            _document = document;
        }

        public DriveSolveRequest CreateApplyParametersRequest(string triggerSource = null)
        {
            // The intent kind is set before CreateBaseRequest calls PopulateRequestDofHints, so
            // the global parameter hints are already attached when this returns.
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.ApplyParameters, triggerSource, DriveRebuildPolicy.Incremental);
            request.ValidationPolicy["operation"] = "apply-parameters";
            request.ValidationPolicy["executionMode"] = "collect-validate-commit-plan";
            return Normalize(request);
        }

        public DriveSolveRequest CreateEditBoundPropertyRequest(LcElement element, int propertyNumber, string parameterName, string triggerSource = null)
        {
            // Binding edits ask for no rebuild at all, unlike the Incremental or FullComponent
            // policies the other builders use.
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.EditBoundProperty, triggerSource, DriveRebuildPolicy.None);
            // Elements with an Id of zero or below add no elementId key, so the request identifies
            // only the property number.
            if (element != null && element.Id > 0)
            {
                request.OwnershipContext["elementId"] = element.Id.ToString();
            }

            // The property number is recorded even when no element id was stored.
            request.OwnershipContext["propertyNumber"] = propertyNumber.ToString();
            if (!string.IsNullOrWhiteSpace(parameterName))
            {
                request.OwnershipContext["parameterName"] = parameterName;
            }

            // A blank parameter name means the property is being unbound. For example, "" gives
            // "unbind-property", while "Width" gives "bind-property" and also stores parameterName
            // above.
            request.ValidationPolicy["operation"] = string.IsNullOrWhiteSpace(parameterName)
                ? "unbind-property"
                : "bind-property";
            return Normalize(request);
        }

        public DriveSolveRequest CreateEditBoundSymbolPropertyRequest(LcComponentDefinition definition, LcComponentSymbol symbol, int propertyNumber, string parameterName, string triggerSource = null)
        {
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.EditBoundProperty, triggerSource, DriveRebuildPolicy.None);
            // The definition uuid is also added to AffectedComponentIds, but the symbol uuid below
            // goes only into the ownership context.
            if (!string.IsNullOrWhiteSpace(definition?.Uuid))
            {
                request.OwnershipContext["definitionUuid"] = definition.Uuid;
                request.AffectedComponentIds.Add(definition.Uuid);
            }

            if (!string.IsNullOrWhiteSpace(symbol?.Uuid))
            {
                request.OwnershipContext["symbolUuid"] = symbol.Uuid;
            }

            request.OwnershipContext["propertyNumber"] = propertyNumber.ToString();
            if (!string.IsNullOrWhiteSpace(parameterName))
            {
                request.OwnershipContext["parameterName"] = parameterName;
            }

            // Same bind or unbind rule as for element properties, with symbol-specific operation
            // names.
            request.ValidationPolicy["operation"] = string.IsNullOrWhiteSpace(parameterName)
                ? "unbind-symbol-property"
                : "bind-symbol-property";
            return Normalize(request);
        }

        public DriveSolveRequest CreateEditGeometryHostRequest(Elements.LcSolid3d solid, string editMode = null, string triggerSource = null)
        {
            DriveSolveRequest request = CreateBaseRequest(
                DriveIntentKind.EditGeometryHost,
                triggerSource,
                DriveRebuildPolicy.FullComponent);
            if (solid != null && solid.Id > 0)
            {
                // The same id text is stored under the generic elementId key and under
                // geometryHostElementId.
                string solidId = solid.Id.ToString();
                request.OwnershipContext["elementId"] = solidId;
                request.OwnershipContext["geometryHostElementId"] = solidId;
            }

            // Stored only when non-blank, so no editMode key means no mode was given.
            if (!string.IsNullOrWhiteSpace(editMode))
            {
                request.ValidationPolicy["editMode"] = editMode;
            }

            request.ValidationPolicy["operation"] = "edit-geometry-host";
            return Normalize(request);
        }

        public DriveSolveRequest CreateMoveReferencePlaneRequest(Elements.LcWorkPlane3d workPlane, Vector3 offset = null, string triggerSource = null)
        {
            // CreateBaseRequest already runs PopulateRequestDofHints, but referencePlaneElementId
            // is not set yet at that point, so the plane hints return early. The call further
            // down, after the context is filled, is the one that adds them.
            DriveSolveRequest request = CreateBaseRequest(
                DriveIntentKind.MoveReferencePlane,
                triggerSource,
                DriveRebuildPolicy.FullComponent);
            if (workPlane != null && workPlane.Id > 0)
            {
                string planeId = workPlane.Id.ToString();
                request.OwnershipContext["elementId"] = planeId;
                request.OwnershipContext["referencePlaneElementId"] = planeId;
                // The origin components are written with the invariant culture so
                // TryResolveContextDouble can parse them back. For example, 1.5 becomes "1.5"
                // rather than "1,5".
                if (workPlane.WorkPlane?.Origin != null)
                {
                    Vector3 origin = workPlane.WorkPlane.Origin;
                    request.OwnershipContext["targetOriginX"] = origin.X.ToString(CultureInfo.InvariantCulture);
                    request.OwnershipContext["targetOriginY"] = origin.Y.ToString(CultureInfo.InvariantCulture);
                    request.OwnershipContext["targetOriginZ"] = origin.Z.ToString(CultureInfo.InvariantCulture);
                }
            }

            if (offset != null)
            {
                request.OwnershipContext["offsetX"] = offset.X.ToString(CultureInfo.InvariantCulture);
                request.OwnershipContext["offsetY"] = offset.Y.ToString(CultureInfo.InvariantCulture);
                request.OwnershipContext["offsetZ"] = offset.Z.ToString(CultureInfo.InvariantCulture);
                request.OwnershipContext["offsetLength"] = offset.Length().ToString(CultureInfo.InvariantCulture);
                // The first non-zero component in X, Y, Z order picks the axis. Offset (0, 2, 3)
                // gives "Y". A zero offset sets no targetAxis, and IsRequestAxis then accepts
                // every coordinate axis.
                if (Math.Abs(offset.X) > 0.0)
                {
                    request.OwnershipContext["targetAxis"] = "X";
                }
                else if (Math.Abs(offset.Y) > 0.0)
                {
                    request.OwnershipContext["targetAxis"] = "Y";
                }
                else if (Math.Abs(offset.Z) > 0.0)
                {
                    request.OwnershipContext["targetAxis"] = "Z";
                }
            }

            request.ValidationPolicy["operation"] = "move-reference-plane";
            // Second hint pass, now that referencePlaneElementId and the target origin are in the
            // context. It calls DriveGraphStore.Normalize again.
            PopulateRequestDofHints(request);
            return Normalize(request);
        }

        public DriveSolveRequest CreateEditDimensionLabelRequest(Elements.LcDimension3 dimension, string labelDisplayName, string triggerSource = null)
        {
            // A label edit is routed as an EditBoundProperty intent with an Incremental rebuild.
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.EditBoundProperty, triggerSource, DriveRebuildPolicy.Incremental);
            if (dimension != null && dimension.Id > 0)
            {
                request.OwnershipContext["elementId"] = dimension.Id.ToString();
            }

            // The literal "<null>", in any casing, counts the same as a blank name, so no
            // labelDisplayName key is stored.
            if (!string.IsNullOrWhiteSpace(labelDisplayName) &&
                !string.Equals(labelDisplayName, "<null>", StringComparison.OrdinalIgnoreCase))
            {
                request.OwnershipContext["labelDisplayName"] = labelDisplayName;
            }

            request.ValidationPolicy["operation"] = "edit-dimension-label";
            return Normalize(request);
        }

        public DriveSolveRequest CreateToggleDimensionLockRequest(Elements.LcDimension3 dimension, bool isLocked, string triggerSource = null)
        {
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.EditBoundProperty, triggerSource, DriveRebuildPolicy.Incremental);
            if (dimension != null && dimension.Id > 0)
            {
                request.OwnershipContext["elementId"] = dimension.Id.ToString();
            }

            // Stored as bool.ToString, which gives "True" or "False".
            request.OwnershipContext["isLocked"] = isLocked.ToString();
            request.ValidationPolicy["operation"] = "toggle-dimension-lock";
            return Normalize(request);
        }

        public DriveSolveRequest CreateEditComponentBaseCurveRequest(
            object target,
            string targetRef = null,
            string triggerSource = null)
        {
            DriveSolveRequest request = CreateBaseRequest(
                DriveIntentKind.EditComponentBaseCurve,
                triggerSource,
                DriveRebuildPolicy.FullComponent);
            if (!string.IsNullOrWhiteSpace(targetRef))
            {
                request.OwnershipContext["targetRef"] = targetRef;
            }

            if (target != null)
            {
                // The target can be of any type. Its Id is read through reflection on a public
                // instance property named Id. If the type has no such property, the lookup yields
                // null and no elementId is stored. Unlike the other builders, there is no Id > 0
                // check here, so an Id of 0 is recorded as "0".
                object idValue = target.GetType()
                    .GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    ?.GetValue(target);
                if (idValue != null)
                {
                    request.OwnershipContext["elementId"] = idValue.ToString();
                }
            }

            request.ValidationPolicy["operation"] = "edit-component-base-curve";
            return Normalize(request);
        }

        public DriveSolveRequest CreateDeleteElementRequest(string elementId, string triggerSource = null)
        {
            // Without a non-blank id, no elementId key is stored and ExecuteDeleteElement later
            // returns false for this request.
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.DeleteElement, triggerSource, DriveRebuildPolicy.Incremental);
            if (!string.IsNullOrWhiteSpace(elementId))
            {
                request.OwnershipContext["elementId"] = elementId;
            }

            request.ValidationPolicy["operation"] = "delete-element";
            return Normalize(request);
        }

        public DriveSolveRequest CreateDuplicateElementsRequest(IEnumerable<string> elementIds, string triggerSource = null)
        {
            // A null sequence becomes an empty list. Blank ids are dropped and duplicates removed
            // case-insensitively, keeping the first spelling. For example, ["a", "A", " ", "b"]
            // becomes "a,b" below, and an empty result stores no elementIds key.
            List<string> normalizedIds = elementIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.DuplicateElements, triggerSource, DriveRebuildPolicy.Incremental);
            if (normalizedIds.Count > 0)
            {
                request.OwnershipContext["elementIds"] = string.Join(",", normalizedIds);
            }

            request.ValidationPolicy["operation"] = "duplicate-elements";
            return Normalize(request);
        }

        public DriveSolveRequest CreateRepairGraphRequest(string triggerSource = null)
        {
            DriveSolveRequest request = CreateBaseRequest(DriveIntentKind.RepairGraph, triggerSource, DriveRebuildPolicy.Incremental);
            request.ValidationPolicy["operation"] = "repair-graph";
            return Normalize(request);
        }

        /// <summary>
        /// Returns the number of solved values. It returns 0 when the request is rejected here or
        /// when the executor returns no result or no SolvedValues.
        /// </summary>
        public int ExecuteApplyParameters(DriveSolveRequest request)
        {
            // Normalize tolerates null, so the null check after it still covers a null request.
            request = Normalize(request);
            if (_document == null || request == null || request.IntentKind != DriveIntentKind.ApplyParameters)
            {
                return 0;
            }

            var executor = new DriveGraphExecutor(_document);
            return executor.ExecuteRequest(request)?.SolvedValues?.Count ?? 0;
        }

        /// <summary>
        /// No intent-kind check here, so any request kind goes to the executor. A missing document
        /// or request gives a RejectedByPolicy result rather than null.
        /// </summary>
        public DriveSolveResult ExecuteRequest(DriveSolveRequest request)
        {
            request = Normalize(request);
            if (_document == null || request == null)
            {
                return new DriveSolveResult { Status = DriveSolveStatus.RejectedByPolicy };
            }

            return new DriveGraphExecutor(_document).ExecuteRequest(request);
        }

        public bool ExecuteDeleteElement(DriveSolveRequest request)
        {
            request = Normalize(request);
            if (_document == null || request == null || request.IntentKind != DriveIntentKind.DeleteElement)
            {
                return false;
            }

            // Removal goes straight to the document, not through DriveGraphExecutor. The && chain
            // means RemoveDriveGraphElementCore is only called with a present, non-blank
            // elementId.
            return request.OwnershipContext.TryGetValue("elementId", out string elementId) &&
                   !string.IsNullOrWhiteSpace(elementId) &&
                   _document.RemoveDriveGraphElementCore(elementId);
        }

        public DocumentDriveGraphStore ExecuteRepairGraph(DriveSolveRequest request)
        {
            request = Normalize(request);
            if (_document == null || request == null || request.IntentKind != DriveIntentKind.RepairGraph)
            {
                // On rejection the current store is returned unrepaired; it is null when there is
                // no document.
                return _document?.DriveGraphStore;
            }

            return _document.RepairDriveGraphCore();
        }

        public void ExecuteMutation(DriveSolveRequest request, System.Action mutation)
        {
            // Only normalizes the request. The mutation runs whatever the request holds and even
            // without a document, and a null mutation does nothing.
            Normalize(request);
            mutation?.Invoke();
        }

        public T ExecuteMutation<T>(DriveSolveRequest request, Func<T> mutation)
        {
            Normalize(request);
            // A null mutation returns default(T), for example 0 for int or null for reference
            // types.
            return mutation == null ? default : mutation();
        }

        /// <summary>
        /// Shared start for every builder. TriggerSource falls back to the intent kind name, so a
        /// blank source on a repair request becomes "RepairGraph".
        /// </summary>
        private DriveSolveRequest CreateBaseRequest(DriveIntentKind intentKind, string triggerSource, DriveRebuildPolicy rebuildPolicy)
        {
            DriveSolveRequest request = new DriveSolveRequest
            {
                IntentKind = intentKind,
                TriggerSource = string.IsNullOrWhiteSpace(triggerSource) ? intentKind.ToString() : triggerSource,
                RebuildPolicy = rebuildPolicy
            };

            // Tags the request with its owning document only when the document has a non-blank
            // uuid.
            if (!string.IsNullOrWhiteSpace(_document?.Uuid))
            {
                request.OwnershipContext["documentUuid"] = _document.Uuid;
            }

            request.ValidationPolicy["router"] = nameof(DriveIntentRouter);
            PopulateRequestDofHints(request);
            return request;
        }

        private void PopulateRequestDofHints(DriveSolveRequest request)
        {
            // Without a drive graph store there is nothing to resolve hints from, so the request
            // keeps no hints.
            if (_document?.DriveGraphStore == null || request == null)
            {
                return;
            }

            // The store is normalized before its lookup tables are read. Only the two intent kinds
            // in the switch get hints; every other kind adds nothing.
            _document.DriveGraphStore.Normalize();
            switch (request.IntentKind)
            {
                case DriveIntentKind.ApplyParameters:
                    PopulateApplyParametersDofHints(request);
                    break;
                case DriveIntentKind.MoveReferencePlane:
                    PopulateReferencePlaneDofHints(request);
                    break;
            }
        }

        private void PopulateApplyParametersDofHints(DriveSolveRequest request)
        {
            if (_document?.GlobalDef == null || _document.DriveGraphStore == null)
            {
                return;
            }

            // Each named global parameter is mapped to an entity id through
            // ParameterEntityIdsByStableId, using its Name as the key. Parameters with no mapping
            // are skipped.
            foreach (ParameterDefinition parameter in _document.GlobalDef.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)))
            {
                if (!_document.DriveGraphStore.ParameterEntityIdsByStableId.TryGetValue(parameter.Name, out string entityId))
                {
                    continue;
                }

                // When several DOF nodes share the entity id, only the first in store order gets
                // the fixed value.
                DriveDofNode dofNode = _document.DriveGraphStore.DofNodes.FirstOrDefault(node =>
                    node != null &&
                    string.Equals(node.EntityNodeId, entityId, StringComparison.OrdinalIgnoreCase));
                if (dofNode == null || string.IsNullOrWhiteSpace(dofNode.DofNodeId))
                {
                    continue;
                }

                // The value is passed as text together with the node's ValueType. A null parameter
                // Value gives a null ValueText.
                request.FixedInputDofValues.Add(new DriveFixedInputValue
                {
                    DofNodeId = dofNode.DofNodeId,
                    ValueText = parameter.Value?.ToString(),
                    ValueType = dofNode.ValueType
                });
            }
        }

        private void PopulateReferencePlaneDofHints(DriveSolveRequest request)
        {
            if (_document?.DriveGraphStore == null || !request.OwnershipContext.TryGetValue("referencePlaneElementId", out string elementId))
            {
                return;
            }

            // Only DOF nodes of this plane element that are editable as inputs are considered,
            // with the element id matched case-insensitively.
            List<DriveDofNode> inputNodes = _document.DriveGraphStore.DofNodes
                .Where(node => node != null &&
                               string.Equals(node.ElementId, elementId, StringComparison.OrdinalIgnoreCase) &&
                               node.EditableAsInput)
                .ToList();
            foreach (DriveDofNode dofNode in inputNodes)
            {
                // Every such node becomes a preferred unknown, even with a blank DofNodeId, which
                // AddFixedInput would skip. A node can end up both preferred unknown and fixed.
                request.PreferredUnknownDofIds.Add(dofNode.DofNodeId);
                if (TryResolveReferencePlaneFixedInput(request, dofNode, out double fixedValue))
                {
                    AddFixedInput(request, dofNode, fixedValue);
                }
            }
        }

        private static void AddFixedInput(DriveSolveRequest request, DriveDofNode dofNode, double fixedValue)
        {
            if (request == null || dofNode == null || string.IsNullOrWhiteSpace(dofNode.DofNodeId))
            {
                return;
            }

            // Written with the invariant culture so the value text parses back the same way
            // TryResolveContextDouble reads it.
            request.FixedInputDofValues.Add(new DriveFixedInputValue
            {
                DofNodeId = dofNode.DofNodeId,
                ValueText = fixedValue.ToString(CultureInfo.InvariantCulture),
                ValueType = dofNode.ValueType
            });
        }

        private static bool TryResolveReferencePlaneFixedInput(DriveSolveRequest request, DriveDofNode dofNode, out double fixedValue)
        {
            fixedValue = 0.0;
            if (request?.OwnershipContext == null || dofNode == null)
            {
                return false;
            }

            // Normal-offset nodes skip the axis filter and take the origin projected on the plane
            // normal.
            if (dofNode.DofKind == DriveDofKind.NormalOffset)
            {
                 return TryResolveReferencePlaneNormalOffset(
                     request.OwnershipContext,
                     dofNode.Metadata,
                     out fixedValue);
            }

            // Coordinate nodes get a fixed value only for the moved axis. With offset (0, 2, 0),
            // the targetAxis is "Y", so only a CoordinateY node is fixed, to targetOriginY.
            if (!IsRequestAxis(request, dofNode.DofKind))
            {
                return false;
            }

            return TryResolveAxisValue(request.OwnershipContext, "targetOrigin", dofNode.DofKind, out fixedValue);
        }

        private static bool TryResolveReferencePlaneNormalOffset(
            Dictionary<string, string> context,
            Dictionary<string, string> metadata,
            out double offset)
        {
            offset = 0.0;
            if (context == null)
            {
                return false;
            }

            // Missing or unparsable origin components count as 0, and the method still returns
            // true. With no origin keys at all, the offset is 0.
            var origin = new Vector3(
                TryResolveContextDouble(context, "targetOriginX", out double originX) ? originX : 0.0,
                TryResolveContextDouble(context, "targetOriginY", out double originY) ? originY : 0.0,
                TryResolveContextDouble(context, "targetOriginZ", out double originZ) ? originZ : 0.0);
            Vector3 normal = ResolveReferencePlaneNormal(metadata);
            // Signed distance of the origin along the unit normal. Origin (1, 2, 3) with the
            // default Z normal gives 3.
            offset = origin.Dot(normal);
            return true;
        }

        private static Vector3 ResolveReferencePlaneNormal(Dictionary<string, string> metadata)
        {
            // A custom normal is used only when all three metadata components are present and
            // parse.
            if (metadata != null &&
                TryResolveMetadataDouble(metadata, "ReferencePlaneNormalX", out double normalX) &&
                TryResolveMetadataDouble(metadata, "ReferencePlaneNormalY", out double normalY) &&
                TryResolveMetadataDouble(metadata, "ReferencePlaneNormalZ", out double normalZ))
            {
                var customNormal = new Vector3(normalX, normalY, normalZ);
                // A squared length above 1e-24, meaning a length above 1e-12, is normalized.
                // Metadata (0, 0, 2) gives (0, 0, 1), while a near-zero vector falls back to the Z
                // axis.
                if (customNormal.LengthSq() > 1e-24)
                {
                    return customNormal.Normalize();
                }
            }

            // Returns a clone, not the ZAxis instance itself.
            return Vector3.ZAxis.Clone();
        }

        private static bool TryResolveMetadataDouble(Dictionary<string, string> metadata, string key, out double value)
        {
            value = 0.0;
            // Float plus AllowThousands under the invariant culture accepts "1,000.5" as 1000.5. A
            // missing key or unparsable text returns false with value 0.
            return metadata != null &&
                   metadata.TryGetValue(key, out string raw) &&
                   double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryResolveContextDouble(Dictionary<string, string> context, string key, out double value)
        {
            value = 0.0;
            // Same parsing rules as TryResolveMetadataDouble, applied to the ownership context.
            return context != null &&
                   context.TryGetValue(key, out string raw) &&
                   double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        private static bool IsRequestAxis(DriveSolveRequest request, DriveDofKind dofKind)
        {
            // No targetAxis, as with a zero or absent offset, lets every axis through.
            if (request?.OwnershipContext == null ||
                !request.OwnershipContext.TryGetValue("targetAxis", out string raw) ||
                string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            // Any kind other than CoordinateY or CoordinateZ is treated as the X axis.
            return dofKind switch
            {
                DriveDofKind.CoordinateY => string.Equals(raw, "Y", StringComparison.OrdinalIgnoreCase),
                DriveDofKind.CoordinateZ => string.Equals(raw, "Z", StringComparison.OrdinalIgnoreCase),
                _ => string.Equals(raw, "X", StringComparison.OrdinalIgnoreCase)
            };
        }

        private static bool TryResolveAxisValue(Dictionary<string, string> context, string prefix, DriveDofKind dofKind, out double value)
        {
            value = 0.0;
            if (context == null || string.IsNullOrWhiteSpace(prefix))
            {
                return false;
            }

            // Same kind-to-axis mapping as IsRequestAxis. With the prefix "targetOrigin", a
            // CoordinateZ node reads the key "targetOriginZ".
            string axis = dofKind switch
            {
                DriveDofKind.CoordinateY => "Y",
                DriveDofKind.CoordinateZ => "Z",
                _ => "X"
            };

            return context.TryGetValue(prefix + axis, out string raw) &&
                   double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        private static DriveSolveRequest Normalize(DriveSolveRequest request)
        {
            // Tolerates null and returns the same instance, which lets builders return the
            // normalized request directly.
            request?.Normalize();
            return request;
        }
    }
}
