/*
 * Holds a document's drive graph as four flat lists of entity nodes, DOF nodes, relations and
 * constraint components, plus lookup indexes derived from them. After deserialization, Normalize
 * repairs nulls and ends with RebuildIndexes, which fills the in-memory maps and the persisted id
 * indexes. The Find and HasGraphOwned queries read those maps, so they are only current after a
 * rebuild. UpsertTemplateProjection turns a DriveGraphTemplate into entities, DOFs and relations
 * tagged with its GraphId, after first dropping the previous projection of that graph, and then
 * gathers them into one component. Static helpers map node and edge types to kinds, policies and
 * units, and choose which DOFs each relation connects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.Core
{
    /// <summary>
    /// 驱动图 V2 的文档级宿主。
    /// 图对象、关系对象和约束组件都以扁平集合形式保存在文档中，
    /// 并维护 stableId / 运行时索引，供对象级求解与只读诊断使用。
    /// </summary>
    public sealed class DocumentDriveGraphStore
    {
        /// <summary>
        /// Keys whose first non-blank value wins during promotion, so a later edge cannot silently
        /// flip an axis or anchor.
        /// </summary>
        private static readonly HashSet<string> ConflictSensitiveMetadataKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ModelLineUpdateMode",
            "ModelLineUpdateAxis",
            "ModelLineAnchor",
            "ReferencePlaneAxis",
            "ComponentInstanceAxis",
            "ConstraintAxis"
        };

        /// <summary>
        /// Edge metadata keys allowed to flow into a target node's projection metadata.
        /// </summary>
        private static readonly HashSet<string> ProjectionPromotedMetadataKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ConstraintAxis",
            "ConstraintBaseAxisValue",
            "ConstraintBaseOffset",
            "ConstraintKind",
            "ConstraintValueDirectionSign",
            "ConstraintValueSource",
            "ConstraintElementId",
            "ModelLineAnchor",
            "ModelLineUpdateAxis",
            "ModelLineUpdateMode",
            "ReferencePlaneAxis",
            "ReferencePlaneNormalX",
            "ReferencePlaneNormalY",
            "ReferencePlaneNormalZ",
            "ReferencePlaneOffset",
            "ReferencePlaneBaseOriginX",
            "ReferencePlaneBaseOriginY",
            "ReferencePlaneBaseOriginZ",
            "ReferencePlaneConstraintValue",
            "ReferencePlaneDrivenByAlignment",
            "ReferencePlaneDrivenByDimension",
            "ComponentInstanceElementId",
            "SourceComponentInstanceElementId",
            "TargetComponentInstanceElementId",
            "ComponentInstanceAxis",
            "ComponentInstancePositionValue",
            "InstanceAlignmentOffset",
            "NestedReferenceStableRepresentation",
            "RevitFamilyInstanceId",
            "SemanticRole"
        };

        /// <summary>
        /// The default is a fresh GUID in "N" format, which is 32 hex digits without dashes.
        /// Normalize uses the same format when it refills a blank id.
        /// </summary>
        public string StoreId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Normalize falls back to the same "2.0" value when a loaded store has a blank version.
        /// </summary>
        public string Version { get; set; } = "2.0";

        /// <summary>
        /// These four lists are the source of truth. Every map and index below is rebuilt from
        /// them, and they may hold null entries, which every pass skips.
        /// </summary>
        public List<DriveEntityNode> EntityNodes { get; set; } = new List<DriveEntityNode>();
        public List<DriveDofNode> DofNodes { get; set; } = new List<DriveDofNode>();
        public List<DriveRelation> Relations { get; set; } = new List<DriveRelation>();
        public List<DriveConstraintComponent> Components { get; set; } = new List<DriveConstraintComponent>();

        /// <summary>
        /// Only Parameter entities with a non-blank StableId appear here. For projected entities,
        /// StableId is the template node's SourceKey.
        /// </summary>
        public Dictionary<string, string> ParameterEntityIdsByStableId { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each list holds DOF ids in DofNodes order, with no case-insensitive duplicates. DOFs
        /// without an ElementId are absent, so the element and property queries never see them.
        /// </summary>
        public Dictionary<string, List<string>> DofIdsByElementId { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each DOF id maps to a single component id, even when several components list that DOF.
        /// </summary>
        public Dictionary<string, string> ComponentIdsByDofId { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Store-level metadata is only cloned into a case-insensitive dictionary here and is not
        /// read by any other member of this class.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalize drops null records from this list and normalizes the rest, but nothing else in
        /// this class reads it.
        /// </summary>
        public List<DriveDiagnosticRecord> DiagnosticsSnapshot { get; set; } = new List<DriveDiagnosticRecord>();

        /// <summary>
        /// The runtime maps are excluded from JSON. A freshly deserialized store starts with them
        /// empty, so every Find method returns null until Normalize or RebuildIndexes runs.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, DriveEntityNode> EntityNodeMap { get; private set; } = new Dictionary<string, DriveEntityNode>(StringComparer.OrdinalIgnoreCase);
        [JsonIgnore]
        public Dictionary<string, DriveDofNode> DofNodeMap { get; private set; } = new Dictionary<string, DriveDofNode>(StringComparer.OrdinalIgnoreCase);
        [JsonIgnore]
        public Dictionary<string, DriveRelation> RelationMap { get; private set; } = new Dictionary<string, DriveRelation>(StringComparer.OrdinalIgnoreCase);
        [JsonIgnore]
        public Dictionary<string, DriveConstraintComponent> ComponentMap { get; private set; } = new Dictionary<string, DriveConstraintComponent>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Makes a deserialized store usable: it fills blank ids and version, replaces null lists,
        /// normalizes the children and rebuilds the indexes. Null children stay in the lists but
        /// are skipped everywhere. Null diagnostics are dropped. Re-creating the dictionaries
        /// restores the case-insensitive comparer that deserialization does not keep.
        /// </summary>
        public DocumentDriveGraphStore Normalize()
        {
            // Whitespace-only ids count as blank and are replaced as well.
            if (string.IsNullOrWhiteSpace(StoreId))
            {
                StoreId = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(Version))
            {
                Version = "2.0";
            }

            // Null lists are replaced, but null items inside them are kept and later filtered by
            // each consumer.
            EntityNodes = EntityNodes ?? new List<DriveEntityNode>();
            DofNodes = DofNodes ?? new List<DriveDofNode>();
            Relations = Relations ?? new List<DriveRelation>();
            Components = Components ?? new List<DriveConstraintComponent>();
            Metadata = CloneDictionary(Metadata);
            // Null diagnostics are filtered before the normalization loop, so the snapshot is the
            // only list that loses its null entries.
            DiagnosticsSnapshot = (DiagnosticsSnapshot ?? new List<DriveDiagnosticRecord>())
                .Where(item => item != null)
                .ToList();
            // These index clones are overwritten by RebuildIndexes at the end of this method.
            ParameterEntityIdsByStableId = CloneDictionary(ParameterEntityIdsByStableId);
            DofIdsByElementId = CloneNestedDictionary(DofIdsByElementId);
            ComponentIdsByDofId = CloneDictionary(ComponentIdsByDofId);

            // The children are normalized before the indexes are rebuilt, because RebuildIndexes
            // reads their ids and enumerates their SourceEntityIds, TargetEntityIds and DofNodeIds
            // lists directly.
            foreach (var node in EntityNodes)
            {
                node?.Normalize();
            }

            foreach (var node in DofNodes)
            {
                node?.Normalize();
            }

            foreach (var relation in Relations)
            {
                relation?.Normalize();
            }

            foreach (var diagnostic in DiagnosticsSnapshot)
            {
                diagnostic?.Normalize();
            }

            foreach (var component in Components)
            {
                component?.Normalize();
            }

            // The rebuild comes last so that every map reflects the normalized children and not
            // the raw deserialized values.
            RebuildIndexes();
            // Returning the instance allows a call such as store.Normalize() to be chained right
            // after deserialization.
            return this;
        }

        /// <summary>
        /// Rebuilds every lookup from the four flat lists. The three persisted indexes are
        /// discarded and recomputed, so values read from JSON for them never survive. Entity DofIds
        /// and RelationIds are reset here as well. Items with a null or blank id are left out of
        /// every map. With duplicate ids, the last item in list order wins the map slot.
        /// </summary>
        public void RebuildIndexes()
        {
            // New dictionary instances are created instead of clearing the old ones, so a caller
            // still holding a previous map keeps seeing its old contents.
            EntityNodeMap = new Dictionary<string, DriveEntityNode>(StringComparer.OrdinalIgnoreCase);
            DofNodeMap = new Dictionary<string, DriveDofNode>(StringComparer.OrdinalIgnoreCase);
            RelationMap = new Dictionary<string, DriveRelation>(StringComparer.OrdinalIgnoreCase);
            ComponentMap = new Dictionary<string, DriveConstraintComponent>(StringComparer.OrdinalIgnoreCase);
            ParameterEntityIdsByStableId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DofIdsByElementId = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            ComponentIdsByDofId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Entities must be indexed first, because the DOF and relation passes attach their ids
            // to entities found in EntityNodeMap.
            foreach (var node in EntityNodes.Where(n => n != null && !string.IsNullOrWhiteSpace(n.EntityNodeId)))
            {
                EntityNodeMap[node.EntityNodeId] = node;
                // Resetting both lists on every rebuild keeps repeated rebuilds from piling up
                // stale or duplicate ids, since only the passes below refill them.
                node.DofIds = new List<string>();
                node.RelationIds = new List<string>();

                // Only entities whose kind is Parameter are indexed by StableId. Other kinds with
                // the same StableId do not compete for the slot.
                if (node.EntityKind == DriveEntityKind.Parameter
                    && !string.IsNullOrWhiteSpace(node.StableId))
                {
                    ParameterEntityIdsByStableId[node.StableId] = node.EntityNodeId;
                }
            }

            foreach (var dof in DofNodes.Where(d => d != null && !string.IsNullOrWhiteSpace(d.DofNodeId)))
            {
                // The DOF is indexed even when its owner is missing or its ElementId is blank, so
                // FindDofNode can still return it.
                DofNodeMap[dof.DofNodeId] = dof;

                // A DOF whose owner entity is missing is still indexed by id and element, but no
                // entity lists it.
                if (!string.IsNullOrWhiteSpace(dof.EntityNodeId)
                    && EntityNodeMap.TryGetValue(dof.EntityNodeId, out var ownerNode)
                    && !ownerNode.DofIds.Contains(dof.DofNodeId, StringComparer.OrdinalIgnoreCase))
                {
                    ownerNode.DofIds.Add(dof.DofNodeId);
                }

                // A DOF with a blank ElementId is reachable only through DofNodeMap and the
                // DofNodes list, not through any element lookup.
                if (!string.IsNullOrWhiteSpace(dof.ElementId))
                {
                    if (!DofIdsByElementId.TryGetValue(dof.ElementId, out var dofIds))
                    {
                        dofIds = new List<string>();
                        DofIdsByElementId[dof.ElementId] = dofIds;
                    }

                    // The case-insensitive check means two DOF ids that differ only in case are
                    // listed once for the element.
                    if (!dofIds.Contains(dof.DofNodeId, StringComparer.OrdinalIgnoreCase))
                    {
                        dofIds.Add(dof.DofNodeId);
                    }
                }

            }

            // Relations must come after entities, because they attach their ids to entities that
            // already have fresh RelationIds lists.
            foreach (var relation in Relations.Where(r => r != null && !string.IsNullOrWhiteSpace(r.RelationId)))
            {
                RelationMap[relation.RelationId] = relation;

                // A relation is added to every entity it touches on either side, once per entity.
                // Ids naming no known entity are ignored.
                foreach (var entityId in relation.SourceEntityIds
                    .Concat(relation.TargetEntityIds)
                    .Where(id => !string.IsNullOrWhiteSpace(id)))
                {
                    if (EntityNodeMap.TryGetValue(entityId, out var entityNode)
                        && !entityNode.RelationIds.Contains(relation.RelationId, StringComparer.OrdinalIgnoreCase))
                    {
                        entityNode.RelationIds.Add(relation.RelationId);
                    }
                }
            }

            foreach (var component in Components.Where(c => c != null && !string.IsNullOrWhiteSpace(c.ComponentId)))
            {
                // Component ids are matched case-insensitively, so "Template:g1" and "template:g1"
                // share one slot.
                ComponentMap[component.ComponentId] = component;

                foreach (var dofId in component.DofNodeIds.Where(id => !string.IsNullOrWhiteSpace(id)))
                {
                    // If two components list the same DOF, the later component in list order wins.
                    ComponentIdsByDofId[dofId] = component.ComponentId;
                }
            }
        }

        /// <summary>
        /// A blank id returns null without a lookup. Otherwise the result is whatever the last
        /// RebuildIndexes stored, with case-insensitive matching.
        /// </summary>
        public DriveEntityNode FindEntityNode(string entityNodeId)
        {
            if (string.IsNullOrWhiteSpace(entityNodeId))
            {
                return null;
            }

            EntityNodeMap.TryGetValue(entityNodeId, out var node);
            return node;
        }

        /// <summary>
        /// Works the same way as FindEntityNode, but over DofNodeMap.
        /// </summary>
        public DriveDofNode FindDofNode(string dofNodeId)
        {
            if (string.IsNullOrWhiteSpace(dofNodeId))
            {
                return null;
            }

            DofNodeMap.TryGetValue(dofNodeId, out var node);
            return node;
        }

        /// <summary>
        /// Works the same way as FindEntityNode, but over RelationMap.
        /// </summary>
        public DriveRelation FindRelation(string relationId)
        {
            if (string.IsNullOrWhiteSpace(relationId))
            {
                return null;
            }

            RelationMap.TryGetValue(relationId, out var relation);
            return relation;
        }

        /// <summary>
        /// Works the same way as FindEntityNode, but over ComponentMap. UpsertTemplateProjection
        /// relies on it to reuse an existing component.
        /// </summary>
        public DriveConstraintComponent FindComponent(string componentId)
        {
            if (string.IsNullOrWhiteSpace(componentId))
            {
                return null;
            }

            ComponentMap.TryGetValue(componentId, out var component);
            return component;
        }

        /// <summary>
        /// True when the element has a graph-owned DOF that does not belong to a PropertyTarget
        /// entity. A DOF whose owner entity is missing still counts. Property-level ownership is
        /// answered by HasGraphOwnedProperty instead.
        /// </summary>
        public bool HasGraphOwnedElement(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId))
            {
                return false;
            }

            // The element lookup uses DofIdsByElementId, so the answer is stale until the next
            // rebuild after the lists change.
            if (!DofIdsByElementId.TryGetValue(elementId, out var dofIds) || dofIds == null)
            {
                return false;
            }

            // The first qualifying DOF returns true, so the order of the element's DOF list does
            // not affect the result.
            foreach (var dofId in dofIds)
            {
                var dof = FindDofNode(dofId);
                // DOFs that are not graph-owned are skipped. Every DOF created by template
                // projection is graph-owned.
                if (dof?.Ownership != DriveOwnership.GraphOwned)
                {
                    continue;
                }

                var ownerNode = FindEntityNode(dof.EntityNodeId);
                if (ownerNode?.EntityKind == DriveEntityKind.PropertyTarget)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only graph-owned DOFs of PropertyTarget entities count here. The DOF's own
        /// PropertyNumber is checked before its owner's.
        /// </summary>
        public bool HasGraphOwnedProperty(string elementId, int propertyNumber)
        {
            if (string.IsNullOrWhiteSpace(elementId))
            {
                return false;
            }

            if (!DofIdsByElementId.TryGetValue(elementId, out var dofIds) || dofIds == null)
            {
                return false;
            }

            foreach (var dofId in dofIds)
            {
                var dof = FindDofNode(dofId);
                if (dof?.Ownership != DriveOwnership.GraphOwned)
                {
                    continue;
                }

                var ownerNode = FindEntityNode(dof.EntityNodeId);
                // Unlike HasGraphOwnedElement, a DOF whose owner entity is missing is skipped
                // here, because null never equals PropertyTarget.
                if (ownerNode?.EntityKind != DriveEntityKind.PropertyTarget)
                {
                    continue;
                }

                // If the DOF has PropertyNumber but it does not match, the owner's value is not
                // consulted, because the short-circuit stops at the first successful parse.
                if (TryGetPropertyNumber(dof.Metadata, out var dofPropertyNumber)
                    || TryGetPropertyNumber(ownerNode.Metadata, out dofPropertyNumber))
                {
                    // For example, a DOF with no PropertyNumber whose owner has "12" matches a
                    // query for 12 through the owner's value.
                    if (dofPropertyNumber == propertyNumber)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans every DOF instead of using an index, because symbol targets are matched by
        /// metadata rather than by element id. The DOF's metadata overrides its owner's where both
        /// define a key.
        /// </summary>
        public bool HasGraphOwnedSymbolProperty(string definitionUuid, string symbolUuid, int propertyNumber)
        {
            if (string.IsNullOrWhiteSpace(definitionUuid) || string.IsNullOrWhiteSpace(symbolUuid))
            {
                return false;
            }

            // Null entries are dropped by the null-conditional filter, and DOFs without an
            // ElementId are still considered.
            foreach (var dof in DofNodes.Where(node => node?.Ownership == DriveOwnership.GraphOwned))
            {
                var ownerNode = FindEntityNode(dof.EntityNodeId);
                if (ownerNode?.EntityKind != DriveEntityKind.SymbolPropertyTarget)
                {
                    continue;
                }

                // The owner's metadata is merged first and the DOF's second, so for a shared key
                // such as PropertyNumber the DOF's value is used.
                var metadata = MergeMetadata(ownerNode.Metadata, dof.Metadata);
                // A missing or unparsable PropertyNumber excludes the DOF, whatever its symbol
                // binding is.
                if (!TryGetPropertyNumber(metadata, out var dofPropertyNumber)
                    || dofPropertyNumber != propertyNumber)
                {
                    continue;
                }

                // Both ComponentDefinitionUuid and ComponentSymbolUuid must be present and equal
                // to the arguments, compared case-insensitively.
                if (MatchesSymbolBinding(metadata, definitionUuid, symbolUuid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The public overload always rebuilds the indexes, so the Find methods see the new
        /// projection as soon as it returns.
        /// </summary>
        public DocumentDriveGraphStore UpsertTemplateProjection(DriveGraphTemplate template)
        {
            return UpsertTemplateProjection(template, true);
        }

        /// <summary>
        /// Projects one template into the flat lists, replacing any earlier projection of the same
        /// GraphId. A null template leaves the store unchanged.
        /// </summary>
        internal DocumentDriveGraphStore UpsertTemplateProjection(DriveGraphTemplate template, bool rebuildIndexes)
        {
            if (template == null)
            {
                return this;
            }

            // The template's node map is rebuilt first because FindNode and FindNodeBySourceKey
            // are used for edges and sketches below.
            template.RebuildNodeMap();

            // For example, GraphId "g1" yields component id "template:g1". The lookup goes through
            // ComponentMap, so it only finds components present at the last rebuild, and otherwise
            // a new component is created.
            var componentId = GetTemplateComponentId(template);
            var component = FindComponent(componentId);
            if (component == null)
            {
                component = new DriveConstraintComponent
                {
                    ComponentId = componentId
                };
            }

            // The removal and re-add below must stay in this order. Every node, DOF and relation
            // tagged with this GraphId is dropped before the template is projected again, so
            // repeated upserts replace the projection instead of duplicating it. The existing
            // component object is reused, which keeps its identity and any fields not reset below.
            EntityNodes.RemoveAll(node => node != null && IsProjectedFromTemplate(node.Metadata, template.GraphId));
            // Null entries are never removed and stay where they are in the lists.
            DofNodes.RemoveAll(node => node != null && IsProjectedFromTemplate(node.Metadata, template.GraphId));
            Relations.RemoveAll(relation => relation != null
                && (IsProjectedFromTemplate(relation.Metadata, template.GraphId)
                    || IsProjectedFromTemplate(relation.Metadata, template.GraphId, "SketchTemplate")));
            // The reused component is taken out of the list here and added again at the end, so
            // after an upsert it sits last in Components.
            Components.RemoveAll(existing => existing != null
                && string.Equals(existing.ComponentId, componentId, StringComparison.OrdinalIgnoreCase));

            // These two maps are local to this upsert and link template NodeIds to the new entity
            // id and DOFs. Edges and sketches resolve their endpoints only through them, never
            // through earlier projections.
            var entityIdsByNodeId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dofsByNodeId = new Dictionary<string, List<DriveDofNode>>(StringComparer.OrdinalIgnoreCase);

            foreach (var node in template.Nodes.Where(n => n != null))
            {
                // The metadata is resolved once per node and shared by the entity and its DOFs, so
                // both carry the same promoted edge keys and the same element id.
                var projectionMetadata = ResolveProjectionMetadata(template, node);
                var entityNode = CreateEntityProjection(template, node, projectionMetadata);
                EntityNodes.Add(entityNode);
                entityIdsByNodeId[node.NodeId] = entityNode.EntityNodeId;

                var projectedDofs = CreateDofProjections(template, node, entityNode.EntityNodeId, projectionMetadata);
                foreach (var dof in projectedDofs)
                {
                    DofNodes.Add(dof);
                }

                // All projected DOFs of a node are kept together, the main DOF first and then any
                // sketch point DOFs, for the slot selection used by edges.
                dofsByNodeId[node.NodeId] = projectedDofs;

            }

            foreach (var edge in template.Edges.Where(e => e != null))
            {
                // An edge whose endpoints are not nodes of this template is skipped silently
                // rather than producing a relation with dangling ids.
                if (!entityIdsByNodeId.TryGetValue(edge.FromNodeId, out var sourceEntityId)
                    || !entityIdsByNodeId.TryGetValue(edge.ToNodeId, out var targetEntityId))
                {
                    continue;
                }

                if (!dofsByNodeId.TryGetValue(edge.FromNodeId, out var sourceDofs)
                    || !dofsByNodeId.TryGetValue(edge.ToNodeId, out var targetDofs))
                {
                    continue;
                }

                // The slot choice uses the template node's type and the edge's metadata. The same
                // edge can select a different slot on each side.
                var sourceDofIds = ResolveRelationProjectionDofIds(template.FindNode(edge.FromNodeId), edge, sourceDofs);
                var targetDofIds = ResolveRelationProjectionDofIds(template.FindNode(edge.ToNodeId), edge, targetDofs);
                // A relation is only added when both sides resolve to at least one DOF.
                if (sourceDofIds.Count == 0 || targetDofIds.Count == 0)
                {
                    continue;
                }

                // The relation id is built from GraphId and EdgeId, so projecting the same edge
                // again gives the same id.
                Relations.Add(CreateRelationProjection(template, edge, sourceEntityId, targetEntityId, sourceDofIds, targetDofIds));
            }

            // A sketch produces a relation only when both host keys resolve to an entity and to a
            // DOF. Each DOF is the host's "main" slot, or its first DOF when there is no "main"
            // slot.
            foreach (var sketch in template.LightweightSketches.Where(item => item != null))
            {
                // The sketch hosts are resolved by SourceKey, not NodeId, through the template's
                // FindNodeBySourceKey and then this upsert's local maps.
                if (!TryFindEntityIdBySourceKey(sketch.SketchHostKey, entityIdsByNodeId, template, out var sketchEntityId)
                    || !TryFindEntityIdBySourceKey(sketch.GeometryHostKey, entityIdsByNodeId, template, out var geometryEntityId)
                    || !TryFindDofIdBySourceKey(sketch.SketchHostKey, dofsByNodeId, template, out var sketchDofId)
                    || !TryFindDofIdBySourceKey(sketch.GeometryHostKey, dofsByNodeId, template, out var geometryDofId))
                {
                    continue;
                }

                // Sketch relations are added after the edge relations, so they come last among
                // this template's relations in the list.
                Relations.Add(CreateSketchProjection(template, sketch, sketchEntityId, geometryEntityId, sketchDofId, geometryDofId));
            }

            // Membership is recomputed from the tag, so the component lists exactly what this
            // projection just added.
            component.EntityNodeIds = EntityNodes
                .Where(node => node != null && IsProjectedFromTemplate(node.Metadata, template.GraphId))
                .Select(node => node.EntityNodeId)
                .ToList();
            component.DofNodeIds = DofNodes
                .Where(node => node != null && IsProjectedFromTemplate(node.Metadata, template.GraphId))
                .Select(node => node.DofNodeId)
                .ToList();
            component.RelationIds = Relations
                .Where(relation => relation != null && IsProjectedFromTemplate(relation.Metadata, template.GraphId))
                .Select(relation => relation.RelationId)
                .ToList();
            // Every projected component gets the Hybrid strategy, whatever its previous value was.
            component.SolveStrategy = DriveSolveStrategy.Hybrid;
            // Dirty flags are replaced, not appended, so earlier flags on a reused component are
            // lost.
            component.DirtyFlags = new List<string> { "ProjectedFromTemplate" };

            // The component is appended once, after all of its members exist, so its id lists are
            // complete when the indexes are rebuilt.
            Components.Add(component);
            // The internal overload lets callers batch several upserts and rebuild the indexes
            // once. Until RebuildIndexes runs, the maps and the Find methods still reflect the
            // state before the upsert.
            if (rebuildIndexes)
            {
                RebuildIndexes();
            }
            return this;
        }

        /// <summary>
        /// A template without a GraphId gets a random component id, so upserting it again cannot
        /// find the earlier component. Its projected items are also tagged with an empty graph id.
        /// </summary>
        private static string GetTemplateComponentId(DriveGraphTemplate template)
        {
            // The "template:" prefix keeps these ids apart from the random GUID ids given to
            // templates without a GraphId.
            return !string.IsNullOrWhiteSpace(template?.GraphId)
                ? "template:" + template.GraphId
                : Guid.NewGuid().ToString("N");
        }

        private static DriveEntityNode CreateEntityProjection(
            DriveGraphTemplate template,
            DriveNodeTemplate node,
            Dictionary<string, string> projectionMetadata)
        {
            // Ids are derived from GraphId and NodeId, for example graph "g1" with node "n2" gives
            // "entity:g1:n2" and "dof:g1:n2:main". Re-projection therefore keeps the same ids.
            var entityNodeId = "entity:" + template.GraphId + ":" + node.NodeId;

            // StableId and SourceKey both take the node's SourceKey, so Parameter nodes are
            // indexed in ParameterEntityIdsByStableId under that key. The entity's metadata
            // carries TemplateNodeId but no ProjectedSlot.
            return new DriveEntityNode
            {
                EntityNodeId = entityNodeId,
                EntityKind = MapEntityKind(node.NodeType),
                StableId = node.SourceKey,
                SourceKey = node.SourceKey,
                ElementId = TryResolveElementId(node.NodeType, projectionMetadata),
                Name = string.IsNullOrWhiteSpace(node.Name) ? node.SourceKey : node.Name,
                EditableCapabilities = BuildEditableCapabilities(node),
                Metadata = CreateProjectionMetadata(projectionMetadata, template.GraphId, node.NodeId, null)
            };
        }

        private static List<DriveDofNode> CreateDofProjections(
            DriveGraphTemplate template,
            DriveNodeTemplate node,
            string entityNodeId,
            Dictionary<string, string> projectionMetadata)
        {
            var dofs = new List<DriveDofNode>();
            // The element id is resolved from the same metadata as the entity's, so the entity and
            // its main DOF always agree on ElementId.
            var elementId = TryResolveElementId(node.NodeType, projectionMetadata);
            // Each node gets exactly one main DOF. For example, SourceKey "width" gives DofKey
            // "width:main", and a blank SourceKey gives "main".
            dofs.Add(new DriveDofNode
            {
                DofNodeId = "dof:" + template.GraphId + ":" + node.NodeId + ":main",
                EntityNodeId = entityNodeId,
                ElementId = elementId,
                DofKey = string.IsNullOrWhiteSpace(node.SourceKey)
                    ? "main"
                    : node.SourceKey + ":main",
                DofKind = MapDofKind(node.NodeType, projectionMetadata),
                ValueType = MapValueType(node.NodeType),
                UnitType = MapUnitType(projectionMetadata),
                Ownership = DriveOwnership.GraphOwned,
                WriterPolicy = MapWriterPolicy(node.NodeType, projectionMetadata),
                EditableAsInput = IsEditableAsInput(node.NodeType),
                Metadata = CreateProjectionMetadata(projectionMetadata, template.GraphId, node.NodeId, "main")
            });

            // Sketch entities also get start and end point DOFs when their metadata names the
            // point keys. For example, a start key "p0" yields "start:x", "start:y" and "start:z"
            // with DofKeys "p0:x", "p0:y" and "p0:z".
            if (node.NodeType == DriveNodeType.SketchEntity)
            {
                // The start and end point DOFs are added after the main DOF, so the main DOF stays
                // first in the returned list.
                AddSketchPointDofProjection(dofs, template, node, entityNodeId, projectionMetadata, "SketchEntityStartDofKey", "start");
                AddSketchPointDofProjection(dofs, template, node, entityNodeId, projectionMetadata, "SketchEntityEndDofKey", "end");
            }

            return dofs;
        }

        private static void AddSketchPointDofProjection(
            List<DriveDofNode> dofs,
            DriveGraphTemplate template,
            DriveNodeTemplate node,
            string entityNodeId,
            Dictionary<string, string> projectionMetadata,
            string dofMetadataKey,
            string slotPrefix)
        {
            // Without a non-blank point key in the resolved metadata, no point DOFs are made for
            // that end.
            var sketchPointDofKey = GetMetadataValue(projectionMetadata, dofMetadataKey, string.Empty);
            if (string.IsNullOrWhiteSpace(sketchPointDofKey))
            {
                return;
            }

            var elementId = TryResolveElementId(node.NodeType, projectionMetadata);
            // The three coordinate DOFs share the entity's element id and differ only in slot,
            // DofKey and kind.
            foreach (var coordinateToken in new[] { "x", "y", "z" })
            {
                // Any token other than "y" or "z" maps to CoordinateX, which here is only "x".
                var dofKind = coordinateToken == "y"
                    ? DriveDofKind.CoordinateY
                    : coordinateToken == "z"
                        ? DriveDofKind.CoordinateZ
                        : DriveDofKind.CoordinateX;
                var projectedSlot = slotPrefix + ":" + coordinateToken;
                var metadata = CreateProjectionMetadata(projectionMetadata, template.GraphId, node.NodeId, projectedSlot);
                // This tag lets ResolveRelationProjectionDofIds pick all three coordinates of a
                // point by an edge's SketchConstraintPointDofKey.
                metadata["SketchConstraintPointDofKey"] = sketchPointDofKey;
                // Point DOFs are always solver-written and never editable as input, whatever the
                // node's own writer policy is.
                dofs.Add(new DriveDofNode
                {
                    DofNodeId = "dof:" + template.GraphId + ":" + node.NodeId + ":" + projectedSlot,
                    EntityNodeId = entityNodeId,
                    ElementId = elementId,
                    DofKey = sketchPointDofKey + ":" + coordinateToken,
                    DofKind = dofKind,
                    ValueType = "double",
                    UnitType = MapUnitType(projectionMetadata),
                    Ownership = DriveOwnership.GraphOwned,
                    WriterPolicy = DriveWriterPolicy.SolverWrite,
                    EditableAsInput = false,
                    Metadata = metadata
                });
            }
        }

        private static DriveRelation CreateRelationProjection(
            DriveGraphTemplate template,
            DriveEdgeTemplate edge,
            string sourceEntityId,
            string targetEntityId,
            List<string> sourceDofIds,
            List<string> targetDofIds)
        {
            // For example, graph "g1" with edge "e3" yields "rel:g1:e3". The metadata carries no
            // TemplateNodeId because no node id is passed.
            return new DriveRelation
            {
                RelationId = "rel:" + template.GraphId + ":" + edge.EdgeId,
                RelationKind = MapRelationKind(edge.EdgeType, edge.Metadata),
                Priority = edge.Priority,
                SourceEntityIds = new List<string> { sourceEntityId },
                SourceDofIds = sourceDofIds ?? new List<string>(),
                TargetEntityIds = new List<string> { targetEntityId },
                TargetDofIds = targetDofIds ?? new List<string>(),
                Reversible = edge.BackwardEnabled,
                Hardness = MapHardness(edge.Metadata),
                EquationDescriptor = BuildEquationDescriptor(edge.Metadata),
                ConverterDescriptor = edge.EdgeType.ToString(),
                Metadata = CreateProjectionMetadata(edge.Metadata, template.GraphId, null, null)
            };
        }

        private static DriveRelation CreateSketchProjection(
            DriveGraphTemplate template,
            SketchTemplate sketch,
            string sourceEntityId,
            string targetEntityId,
            string sourceDofId,
            string targetDofId)
        {
            // The SketchId is stored as TemplateNodeId, which sets sketch relations apart from
            // edge relations.
            var metadata = CreateProjectionMetadata(sketch.Metadata, template.GraphId, sketch.SketchId, null);
            // This overrides the tag, so sketch relations do not match IsProjectedFromTemplate.
            // They are removed on re-projection by their own tag, but not listed in the component.
            metadata["ProjectionSource"] = "SketchTemplate";
            // Sketch relations always get priority 100, Hard hardness and Reconstruction kind, and
            // are never reversible.
            return new DriveRelation
            {
                RelationId = "rel:" + template.GraphId + ":sketch:" + sketch.SketchId,
                RelationKind = DriveRelationKind.Reconstruction,
                Priority = 100,
                SourceEntityIds = new List<string> { sourceEntityId },
                SourceDofIds = new List<string> { sourceDofId },
                TargetEntityIds = new List<string> { targetEntityId },
                TargetDofIds = new List<string> { targetDofId },
                Reversible = false,
                Hardness = DriveRelationHardness.Hard,
                EquationDescriptor = sketch.ProfileRole,
                ConverterDescriptor = "LightweightSketch",
                Metadata = metadata
            };
        }

        private static bool TryFindEntityIdBySourceKey(
            string sourceKey,
            Dictionary<string, string> entityIdsByNodeId,
            DriveGraphTemplate template,
            out string entityId)
        {
            entityId = null;
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                return false;
            }

            // A key that maps to no template node, or to a node not projected in this upsert,
            // makes the sketch be skipped.
            var node = template.FindNodeBySourceKey(sourceKey);
            return node != null && entityIdsByNodeId.TryGetValue(node.NodeId, out entityId);
        }

        private static bool TryFindDofIdBySourceKey(
            string sourceKey,
            Dictionary<string, List<DriveDofNode>> dofsByNodeId,
            DriveGraphTemplate template,
            out string dofId)
        {
            dofId = null;
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                return false;
            }

            var node = template.FindNodeBySourceKey(sourceKey);
            if (node == null || !dofsByNodeId.TryGetValue(node.NodeId, out var dofs) || dofs == null || dofs.Count == 0)
            {
                return false;
            }

            // The "main" slot is chosen by its ProjectedSlot tag, and the first DOF is used only
            // when no DOF carries that tag.
            var dof = dofs.FirstOrDefault(item =>
                string.Equals(
                    GetMetadataValue(item.Metadata, "ProjectedSlot", string.Empty),
                    "main",
                    StringComparison.OrdinalIgnoreCase))
                ?? dofs.FirstOrDefault();

            dofId = dof?.DofNodeId;
            return !string.IsNullOrWhiteSpace(dofId);
        }

        private static DriveEntityKind MapEntityKind(DriveNodeType nodeType)
        {
            // Each node type maps to the entity kind of the same name, and any other value becomes
            // Unknown.
            switch (nodeType)
            {
                case DriveNodeType.Parameter:
                    return DriveEntityKind.Parameter;
                case DriveNodeType.Dimension:
                    return DriveEntityKind.Dimension;
                case DriveNodeType.ReferencePlane:
                    return DriveEntityKind.ReferencePlane;
                case DriveNodeType.Constraint:
                    return DriveEntityKind.Constraint;
                case DriveNodeType.ModelLine:
                    return DriveEntityKind.ModelLine;
                case DriveNodeType.SketchHost:
                    return DriveEntityKind.SketchHost;
                case DriveNodeType.GeometryHost:
                    return DriveEntityKind.GeometryHost;
                case DriveNodeType.PropertyTarget:
                    return DriveEntityKind.PropertyTarget;
                case DriveNodeType.SymbolPropertyTarget:
                    return DriveEntityKind.SymbolPropertyTarget;
                case DriveNodeType.SketchEntity:
                    return DriveEntityKind.SketchEntity;
                case DriveNodeType.SketchLoop:
                    return DriveEntityKind.SketchLoop;
                case DriveNodeType.SketchConstraint:
                    return DriveEntityKind.SketchConstraint;
                case DriveNodeType.ComponentInstance:
                    return DriveEntityKind.ComponentInstance;
                default:
                    return DriveEntityKind.Unknown;
            }
        }

        private static Dictionary<string, string> ResolveProjectionMetadata(
            DriveGraphTemplate template,
            DriveNodeTemplate node)
        {
            if (node == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // The node's metadata is copied, so promoting keys never changes the template itself.
            var resolved = CloneDictionary(node.Metadata);
            if (template?.Edges == null)
            {
                return resolved;
            }

            // Only reference planes, model lines and component instances inherit metadata from
            // incoming edges. Every other node type projects with its own metadata alone.
            if (node.NodeType != DriveNodeType.ReferencePlane
                && node.NodeType != DriveNodeType.ModelLine
                && node.NodeType != DriveNodeType.ComponentInstance)
            {
                return resolved;
            }

            // Incoming edges are matched on ToNodeId case-insensitively and applied in template
            // order. For a key that is not conflict-sensitive, a later edge overwrites an earlier
            // one, so ConstraintBaseOffset "10" followed by "20" resolves to "20".
            foreach (var edge in template.Edges.Where(edge =>
                edge != null && string.Equals(edge.ToNodeId, node.NodeId, StringComparison.OrdinalIgnoreCase)))
            {
                if (edge.Metadata == null)
                {
                    continue;
                }

                // Reference planes take promoted keys only from Constraint, AxisAlignment and
                // DimensionDrive edges, so other edge types cannot change their axis or driven-by
                // flags.
                if (node.NodeType == DriveNodeType.ReferencePlane
                    && edge.EdgeType != DriveEdgeType.Constraint
                    && edge.EdgeType != DriveEdgeType.AxisAlignment
                    && edge.EdgeType != DriveEdgeType.DimensionDrive)
                {
                    continue;
                }

                foreach (var item in edge.Metadata)
                {
                    // Only keys in ProjectionPromotedMetadataKeys are copied from incoming edges.
                    // For example, if the node already has ConstraintAxis "X", an edge with "Y" is
                    // ignored, while an edge with "x" matches case-insensitively and rewrites the
                    // value. Blank edge values are never promoted.
                    if (!string.IsNullOrWhiteSpace(item.Key)
                        && !string.IsNullOrWhiteSpace(item.Value)
                        && ProjectionPromotedMetadataKeys.Contains(item.Key)
                        && (!ConflictSensitiveMetadataKeys.Contains(item.Key)
                            || !resolved.TryGetValue(item.Key, out var existingValue)
                            || string.IsNullOrWhiteSpace(existingValue)
                            || string.Equals(existingValue, item.Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        resolved[item.Key] = item.Value;
                    }
                }
            }

            return resolved;
        }

        private static DriveDofKind MapDofKind(DriveNodeType nodeType, Dictionary<string, string> metadata)
        {
            switch (nodeType)
            {
                case DriveNodeType.Parameter:
                case DriveNodeType.Dimension:
                case DriveNodeType.Constraint:
                    return DriveDofKind.Length;
                case DriveNodeType.ReferencePlane:
                    return DriveDofKind.NormalOffset;
                case DriveNodeType.ModelLine:
                    // The axis falls back from ModelLineUpdateAxis to ConstraintAxis to "X". Blank
                    // values count as missing, so a blank update axis uses ConstraintAxis.
                    return MapAxisToDofKind(GetMetadataValue(metadata, "ModelLineUpdateAxis", GetMetadataValue(metadata, "ConstraintAxis", "X")));
                case DriveNodeType.ComponentInstance:
                    // Component instances fall back from ComponentInstanceAxis to ConstraintAxis
                    // to "X" in the same way.
                    return MapAxisToDofKind(GetMetadataValue(metadata, "ComponentInstanceAxis", GetMetadataValue(metadata, "ConstraintAxis", "X")));
                case DriveNodeType.PropertyTarget:
                case DriveNodeType.SymbolPropertyTarget:
                    return DriveDofKind.Scalar;
                case DriveNodeType.SketchConstraint:
                    return DriveDofKind.Length;
                case DriveNodeType.GeometryHost:
                case DriveNodeType.SketchHost:
                case DriveNodeType.SketchEntity:
                case DriveNodeType.SketchLoop:
                    return DriveDofKind.DerivedDisplay;
                default:
                    return DriveDofKind.Unknown;
            }
        }

        /// <summary>
        /// Any axis that is not Y or Z, including a blank one, maps to X.
        /// </summary>
        private static DriveDofKind MapAxisToDofKind(string axis)
        {
            // The axis is trimmed and upper-cased first, so " y " gives CoordinateY.
            switch ((axis ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "Y":
                    return DriveDofKind.CoordinateY;
                case "Z":
                    return DriveDofKind.CoordinateZ;
                default:
                    return DriveDofKind.CoordinateX;
            }
        }

        private static DriveRelationKind MapRelationKind(DriveEdgeType edgeType, Dictionary<string, string> metadata)
        {
            // Edge types not listed here, such as AxisAlignment and DimensionDrive, fall to the
            // default and become DrivenWrite.
            switch (edgeType)
            {
                case DriveEdgeType.DirectAssignment:
                case DriveEdgeType.Formula:
                    return DriveRelationKind.Expression;
                case DriveEdgeType.Constraint:
                    // A Constraint edge whose SemanticRole is DimensionExpression is treated as an
                    // expression instead of a constraint.
                    if (string.Equals(
                        GetMetadataValue(metadata, "SemanticRole", string.Empty),
                        "DimensionExpression",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return DriveRelationKind.Expression;
                    }
                    return DriveRelationKind.Constraint;
                case DriveEdgeType.GeometryInput:
                    return DriveRelationKind.Reconstruction;
                case DriveEdgeType.Semantic:
                    return DriveRelationKind.Display;
                case DriveEdgeType.SketchTopology:
                case DriveEdgeType.SketchConstraintLink:
                case DriveEdgeType.SketchLoopMember:
                    return DriveRelationKind.SketchConstraint;
                default:
                    return DriveRelationKind.DrivenWrite;
            }
        }

        /// <summary>
        /// Only alignment-type constraint kinds are hard, and everything else is soft. The match is
        /// case-insensitive.
        /// </summary>
        private static DriveRelationHardness MapHardness(Dictionary<string, string> metadata)
        {
            // An edge without ConstraintKind, or with a blank one, is always soft.
            var constraintKind = GetMetadataValue(metadata, "ConstraintKind", string.Empty);
            if (string.Equals(constraintKind, "Alignment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(constraintKind, "InstanceAlignment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(constraintKind, "ReferencePlaneConstraint", StringComparison.OrdinalIgnoreCase))
            {
                return DriveRelationHardness.Hard;
            }

            return DriveRelationHardness.Soft;
        }

        private static DriveWriterPolicy MapWriterPolicy(DriveNodeType nodeType, Dictionary<string, string> metadata)
        {
            switch (nodeType)
            {
                case DriveNodeType.Parameter:
                    return DriveWriterPolicy.DirectWrite;
                case DriveNodeType.Dimension:
                    return DriveWriterPolicy.DerivedOnly;
                case DriveNodeType.Constraint:
                    return DriveWriterPolicy.SolverWrite;
                case DriveNodeType.ReferencePlane:
                    // The driven-by flags usually reach a reference plane through promotion from
                    // Constraint, AxisAlignment or DimensionDrive edges in
                    // ResolveProjectionMetadata.
                    return IsSolverDrivenReferencePlane(metadata)
                        ? DriveWriterPolicy.SolverWrite
                        : DriveWriterPolicy.DirectWrite;
                case DriveNodeType.ComponentInstance:
                    return DriveWriterPolicy.SolverWrite;
                case DriveNodeType.PropertyTarget:
                case DriveNodeType.SymbolPropertyTarget:
                    return DriveWriterPolicy.DirectWrite;
                case DriveNodeType.SketchConstraint:
                    return DriveWriterPolicy.SolverWrite;
                case DriveNodeType.ModelLine:
                case DriveNodeType.GeometryHost:
                case DriveNodeType.SketchHost:
                case DriveNodeType.SketchEntity:
                case DriveNodeType.SketchLoop:
                    return DriveWriterPolicy.DerivedOnly;
                default:
                    return DriveWriterPolicy.Unknown;
            }
        }

        /// <summary>
        /// A plane is solver-written when either driven-by flag parses as true. Anything else,
        /// including a missing value, leaves it as direct write.
        /// </summary>
        private static bool IsSolverDrivenReferencePlane(Dictionary<string, string> metadata)
        {
            return HasTrueMetadata(metadata, "ReferencePlaneDrivenByDimension")
                || HasTrueMetadata(metadata, "ReferencePlaneDrivenByAlignment");
        }

        private static bool HasTrueMetadata(Dictionary<string, string> metadata, string key)
        {
            // The value must parse with bool.TryParse, which accepts "true" in any case with
            // surrounding whitespace, so "1" or "yes" counts as false.
            return metadata != null
                && metadata.TryGetValue(key, out var value)
                && bool.TryParse(value, out var parsed)
                && parsed;
        }

        private static bool IsEditableAsInput(DriveNodeType nodeType)
        {
            // The same rule sets a main DOF's EditableAsInput and the entity's "EditInput"
            // capability, so the two cannot disagree.
            return nodeType == DriveNodeType.Parameter || nodeType == DriveNodeType.ReferencePlane;
        }

        private static string MapValueType(DriveNodeType nodeType)
        {
            // Types not listed, such as the host, sketch entity and sketch loop types, get
            // "derived", which matches their DerivedDisplay DOF kind.
            switch (nodeType)
            {
                case DriveNodeType.Parameter:
                case DriveNodeType.Dimension:
                case DriveNodeType.ReferencePlane:
                case DriveNodeType.Constraint:
                case DriveNodeType.ModelLine:
                case DriveNodeType.SketchConstraint:
                case DriveNodeType.ComponentInstance:
                    return "double";
                case DriveNodeType.PropertyTarget:
                case DriveNodeType.SymbolPropertyTarget:
                    return "object";
                default:
                    return "derived";
            }
        }

        private static string MapUnitType(Dictionary<string, string> metadata)
        {
            // Unlike MapHardness, a "Dimension" kind also counts as a length here. Any other kind
            // gives an empty unit string.
            var constraintKind = GetMetadataValue(metadata, "ConstraintKind", string.Empty);
            return string.Equals(constraintKind, "Alignment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(constraintKind, "InstanceAlignment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(constraintKind, "Dimension", StringComparison.OrdinalIgnoreCase)
                || string.Equals(constraintKind, "ReferencePlaneConstraint", StringComparison.OrdinalIgnoreCase)
                ? "length"
                : string.Empty;
        }

        private static List<string> BuildEditableCapabilities(DriveNodeTemplate node)
        {
            // The three checks cover disjoint types, so a node gets at most one capability. For
            // example, Parameter gives ["EditInput"] and Constraint gives an empty list.
            var capabilities = new List<string>();
            if (node == null)
            {
                return capabilities;
            }

            if (IsEditableAsInput(node.NodeType))
            {
                capabilities.Add("EditInput");
            }

            if (node.NodeType == DriveNodeType.Dimension)
            {
                capabilities.Add("DisplayOnly");
            }

            if (node.NodeType == DriveNodeType.GeometryHost)
            {
                capabilities.Add("Rebuild");
            }

            return capabilities;
        }

        /// <summary>
        /// Every projected item carries ProjectionSource and TemplateGraphId.
        /// IsProjectedFromTemplate relies on both when it removes and re-collects a template's
        /// projection.
        /// </summary>
        private static Dictionary<string, string> CreateProjectionMetadata(
            Dictionary<string, string> metadata,
            string graphId,
            string templateNodeId,
            string projectedSlot)
        {
            // The copy uses a case-insensitive comparer, and any source keys named
            // ProjectionSource, TemplateGraphId, TemplateNodeId or ProjectedSlot are overwritten
            // below.
            var projectionMetadata = metadata != null
                ? new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            projectionMetadata["ProjectionSource"] = "DriveGraphTemplate";
            // A null graph id is stored as an empty string, so the key is always present.
            projectionMetadata["TemplateGraphId"] = graphId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(templateNodeId))
            {
                projectionMetadata["TemplateNodeId"] = templateNodeId;
            }

            if (!string.IsNullOrWhiteSpace(projectedSlot))
            {
                projectionMetadata["ProjectedSlot"] = projectedSlot;
            }

            return projectionMetadata;
        }

        /// <summary>
        /// Both the source tag and the graph id must match, case-insensitively. By default only
        /// edge and node projections match, and sketch relations need the "SketchTemplate" source.
        /// </summary>
        private static bool IsProjectedFromTemplate(Dictionary<string, string> metadata, string graphId, string source = "DriveGraphTemplate")
        {
            if (metadata == null)
            {
                return false;
            }

            return metadata.TryGetValue("ProjectionSource", out var projectionSource)
                && string.Equals(projectionSource, source, StringComparison.OrdinalIgnoreCase)
                && metadata.TryGetValue("TemplateGraphId", out var projectedGraphId)
                && string.Equals(projectedGraphId, graphId, StringComparison.OrdinalIgnoreCase);
        }

        private static string TryResolveElementId(DriveNodeTemplate node)
        {
            // A null node yields null. Otherwise the lookup uses the node's own metadata without
            // any promoted edge keys.
            if (node == null)
            {
                return null;
            }

            return TryResolveElementId(node.NodeType, node.Metadata);
        }

        private static string TryResolveElementId(DriveNodeType nodeType, Dictionary<string, string> metadata)
        {
            if (metadata == null)
            {
                return null;
            }

            // The first non-blank value wins. For example, a ModelLine with a blank
            // ModelLineElementId and a DimensionElementId of "42" resolves to "42".
            foreach (var key in GetElementIdMetadataKeys(nodeType))
            {
                if (metadata.TryGetValue(key, out var elementId) && !string.IsNullOrWhiteSpace(elementId))
                {
                    return elementId;
                }
            }

            return null;
        }

        /// <summary>
        /// The key for the node's own type is tried first, then every known key in a fixed order,
        /// so a node can still resolve an element id stored under another type's key.
        /// </summary>
        private static IEnumerable<string> GetElementIdMetadataKeys(DriveNodeType nodeType)
        {
            // Types without a key of their own, such as Parameter or SketchEntity, go straight to
            // the fixed list. A type's own key is yielded again there, which does not change the
            // result.
            switch (nodeType)
            {
                case DriveNodeType.Dimension:
                    yield return "DimensionElementId";
                    break;
                case DriveNodeType.ReferencePlane:
                    yield return "ReferencePlaneElementId";
                    break;
                case DriveNodeType.ModelLine:
                    yield return "ModelLineElementId";
                    break;
                case DriveNodeType.ComponentInstance:
                    yield return "ComponentInstanceElementId";
                    break;
                case DriveNodeType.GeometryHost:
                    yield return "GeometryHostElementId";
                    break;
                case DriveNodeType.PropertyTarget:
                    yield return "PropertyElementId";
                    break;
                case DriveNodeType.Constraint:
                    yield return "ConstraintElementId";
                    break;
            }

            yield return "DimensionElementId";
            yield return "ReferencePlaneElementId";
            yield return "ModelLineElementId";
            yield return "ComponentInstanceElementId";
            yield return "GeometryHostElementId";
            yield return "PropertyElementId";
            yield return "ConstraintElementId";
        }

        /// <summary>
        /// DOF selection falls back in three steps: the sketch point key, used only for
        /// SketchEntity nodes, then the edge's ProjectedSlot, then the "main" DOF. The result is
        /// empty when none of them match.
        /// </summary>
        private static List<string> ResolveRelationProjectionDofIds(DriveNodeTemplate node, DriveEdgeTemplate edge, List<DriveDofNode> projectedDofs)
        {
            var selected = new List<string>();
            if (node == null || projectedDofs == null || projectedDofs.Count == 0)
            {
                return selected;
            }

            // For example, a point key "p0" selects the three DOFs tagged "p0" by
            // AddSketchPointDofProjection, which are start:x, start:y and start:z.
            var pointDofKey = GetMetadataValue(edge?.Metadata, "SketchConstraintPointDofKey", string.Empty);
            if (!string.IsNullOrWhiteSpace(pointDofKey)
                && node.NodeType == DriveNodeType.SketchEntity)
            {
                selected = projectedDofs
                    .Where(dof => string.Equals(
                        GetMetadataValue(dof.Metadata, "SketchConstraintPointDofKey", string.Empty),
                        pointDofKey,
                        StringComparison.OrdinalIgnoreCase))
                    .Select(dof => dof.DofNodeId)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (selected.Count > 0)
                {
                    return selected;
                }
            }

            // For example, ProjectedSlot "end:y" selects only that one DOF. A slot that matches
            // nothing falls through to the main DOF.
            var projectedSlot = GetMetadataValue(edge?.Metadata, "ProjectedSlot", string.Empty);
            if (!string.IsNullOrWhiteSpace(projectedSlot))
            {
                selected = projectedDofs
                    .Where(dof => string.Equals(
                        GetMetadataValue(dof.Metadata, "ProjectedSlot", string.Empty),
                        projectedSlot,
                        StringComparison.OrdinalIgnoreCase))
                    .Select(dof => dof.DofNodeId)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (selected.Count > 0)
                {
                    return selected;
                }
            }

            // An empty result here makes UpsertTemplateProjection skip the edge.
            var mainDof = projectedDofs.FirstOrDefault(dof => string.Equals(
                GetMetadataValue(dof.Metadata, "ProjectedSlot", string.Empty),
                "main",
                StringComparison.OrdinalIgnoreCase));
            if (mainDof != null)
            {
                selected.Add(mainDof.DofNodeId);
            }

            return selected;
        }

        private static string GetMetadataValue(Dictionary<string, string> metadata, string key, string defaultValue)
        {
            // Blank values are treated as missing, and the lookup uses the dictionary's own
            // comparer, which is case-insensitive for every dictionary built in this class.
            return metadata != null
                && metadata.TryGetValue(key, out var value)
                && !string.IsNullOrWhiteSpace(value)
                    ? value
                    : defaultValue;
        }

        private static string BuildEquationDescriptor(Dictionary<string, string> metadata)
        {
            var semanticRole = GetMetadataValue(metadata, "SemanticRole", string.Empty);
            var constraintKind = GetMetadataValue(metadata, "ConstraintKind", string.Empty);

            // For example, SemanticRole "Driving" with ConstraintKind "Alignment" gives
            // "Driving:Alignment".
            if (!string.IsNullOrWhiteSpace(semanticRole) && !string.IsNullOrWhiteSpace(constraintKind))
            {
                return semanticRole + ":" + constraintKind;
            }

            // With both present the result is "role:kind". Otherwise it is whichever one is
            // present, or an empty string.
            return string.IsNullOrWhiteSpace(semanticRole) ? constraintKind : semanticRole;
        }

        private static Dictionary<string, string> CloneDictionary(Dictionary<string, string> source)
        {
            // A null source gives an empty dictionary. The copy always uses a case-insensitive
            // comparer, whatever the source used.
            return source != null
                ? new Dictionary<string, string>(source, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Later sets overwrite earlier ones key by key. Null sets are skipped, but null values are
        /// copied as they are.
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
                    merged[item.Key] = item.Value;
                }
            }

            return merged;
        }

        private static bool MatchesSymbolBinding(
            Dictionary<string, string> metadata,
            string definitionUuid,
            string symbolUuid)
        {
            if (metadata == null)
            {
                return false;
            }

            // Both UUID keys must be present. A missing key fails the match even when the argument
            // is non-blank.
            return metadata.TryGetValue("ComponentDefinitionUuid", out var componentDefinitionUuid)
                && string.Equals(componentDefinitionUuid, definitionUuid, StringComparison.OrdinalIgnoreCase)
                && metadata.TryGetValue("ComponentSymbolUuid", out var componentSymbolUuid)
                && string.Equals(componentSymbolUuid, symbolUuid, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryGetPropertyNumber(Dictionary<string, string> metadata, out int propertyNumber)
        {
            // On failure the output is 0, so callers must check the return value before using it.
            propertyNumber = 0;
            if (metadata == null
                || !metadata.TryGetValue("PropertyNumber", out var rawValue)
                || string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            // The invariant culture is tried first, then the current culture as a fallback for
            // culture-specific integer formats.
            return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out propertyNumber)
                || int.TryParse(rawValue, out propertyNumber);
        }

        private static Dictionary<string, List<string>> CloneNestedDictionary(Dictionary<string, List<string>> source)
        {
            var clone = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return clone;
            }

            foreach (var item in source)
            {
                // Blank ids are dropped and case-insensitive duplicates collapsed, so ["d1", "D1",
                // ""] becomes ["d1"]. A null list becomes an empty one.
                clone[item.Key] = item.Value?
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                    ?? new List<string>();
            }

            return clone;
        }
    }
}
