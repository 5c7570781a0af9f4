/*
 * Maintains a document's drive-graph templates and the store projected from them. Bind, promote,
 * attach, rebind, remove, duplicate and repair calls address templates by deterministic graph ids
 * built from element ids or component uuids. Every change runs through MutateRecorded, which
 * serializes work on one lock and, at the outermost level while the document record is recording,
 * captures before-snapshots and records one change afterwards. Additive edits go through
 * MutateTemplate, which fetches or creates the template, lets a callback add nodes, edges and
 * sketches, then re-registers it and upserts its projection. Removals instead rebuild the whole
 * store from the remaining templates. Element ids kept as strings in node and sketch metadata
 * drive later matching, pruning and duplication.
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
    /// 图结构控制器。只能改 `TemplateCollection / Store`，不能直接改元素。
    /// </summary>
    public sealed class GraphMutator
    {
        /// <summary>
        /// Every template and store read or write goes through this document; Templates and Store
        /// assign fresh collections onto it the first time they are read.
        /// </summary>
        private readonly LcDocument _document;
        /// <summary>
        /// Lock taken by MutateRecorded. A C# lock is reentrant on the same thread, so public
        /// mutators may call each other inside a recorded scope without deadlocking.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Nesting depth of MutateRecorded calls. Only the call entered at depth 0 takes snapshots
        /// and records, so a composite call such as RebindProperty, which runs RemoveBinding and
        /// BindProperty inside its own scope, yields a single recorded change.
        /// </summary>
        private int _mutationRecordScopeDepth;

        public GraphMutator(LcDocument document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Reading this property has a side effect: when the document holds no collection yet, an
        /// empty one is created and stored on it. Code that must not create one, such as
        /// RemoveTemplate, reads the document field directly.
        /// </summary>
        public DriveGraphTemplateCollection Templates => _document.DriveGraphTemplates ??= new DriveGraphTemplateCollection();

        /// <summary>
        /// Lazily creates and stores an empty store on the document, in the same way as Templates.
        /// </summary>
        public DocumentDriveGraphStore Store => _document.DriveGraphStore ??= new DocumentDriveGraphStore();

        /// <summary>
        /// When the id already exists and replacement is off, the existing template is returned
        /// with no lock and no recording. Otherwise RegisterTemplateCore runs inside a recorded
        /// scope and also refreshes this template's projection in the store.
        /// </summary>
        public DriveGraphTemplate RegisterTemplate(DriveGraphTemplate template, bool replaceIfExists = true)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }

            if (Templates.Contains(template.GraphId) && !replaceIfExists)
            {
                return Templates[template.GraphId];
            }

            DriveGraphTemplate result = null;
            MutateRecorded(() =>
            {
                result = RegisterTemplateCore(template, replaceIfExists, rebuildProjection: true);
                return true;
            });
            return result;
        }

        /// <summary>
        /// The node map of the passed template is rebuilt first, even when the call ends up
        /// returning the existing entry. An existing template with the same GraphId is removed
        /// before the new one is added, so one instance stays under that id. Batch callers pass
        /// rebuildProjection false and rebuild the whole store once at the end.
        /// </summary>
        private DriveGraphTemplate RegisterTemplateCore(
            DriveGraphTemplate template,
            bool replaceIfExists = true,
            bool rebuildProjection = true)
        {
            template.RebuildNodeMap();
            if (Templates.Contains(template.GraphId))
            {
                if (!replaceIfExists)
                {
                    return Templates[template.GraphId];
                }

                _ = Templates.Remove(template.GraphId);
            }

            Templates.Add(template);
            if (rebuildProjection)
            {
                _ = Store.UpsertTemplateProjection(template);
            }

            return template;
        }

        /// <summary>
        /// Returns false with no recording when the id is absent. It checks the raw document field
        /// so that a missing collection is not created as a side effect. After removal the store is
        /// rebuilt from all remaining templates rather than updated in place.
        /// </summary>
        public bool RemoveTemplate(string graphId)
        {
            if (string.IsNullOrWhiteSpace(graphId))
            {
                throw new ArgumentException("graphId 不能为空。", nameof(graphId));
            }

            if (_document.DriveGraphTemplates == null || !_document.DriveGraphTemplates.Contains(graphId))
            {
                return false;
            }

            return MutateRecorded(() =>
            {
                _ = _document.DriveGraphTemplates.Remove(graphId);
                RebuildFromTemplates();
                return true;
            });
        }

        /// <summary>
        /// The id builders below produce fixed string formats. For example, element 42 with
        /// property 3 gives graph id "property-binding:element:42" and key
        /// "property-binding:element:42:property:3". Symbol binding ids share the
        /// "property-binding:" prefix that IsBindingGraphId tests.
        /// </summary>
        public static string CreatePropertyBindingGraphId(long elementId)
        {
            return $"property-binding:element:{elementId}";
        }

        public static string CreatePropertyBindingKey(long elementId, int propertyNumber)
        {
            return $"property-binding:element:{elementId}:property:{propertyNumber}";
        }

        public static string CreateSymbolPropertyBindingGraphId(string definitionUuid, string symbolUuid)
        {
            return $"property-binding:definition:{definitionUuid}:symbol:{symbolUuid}";
        }

        public static string CreateSymbolPropertyBindingKey(string definitionUuid, string symbolUuid, int propertyNumber)
        {
            return $"property-binding:definition:{definitionUuid}:symbol:{symbolUuid}:property:{propertyNumber}";
        }

        public static string CreateDimensionLabelGraphId(long dimensionElementId)
        {
            return $"dimension-label:element:{dimensionElementId}";
        }

        public static string CreateDimensionLabelBindingKey(long dimensionElementId)
        {
            return $"dimension-label:element:{dimensionElementId}:target";
        }

        /// <summary>
        /// Templates whose id carries the "constraint-element:" prefix are skipped by
        /// DuplicateTemplateForElements. SyncConstraintElement rebuilds them from the element
        /// itself instead.
        /// </summary>
        public static string CreateConstraintElementGraphId(long constraintElementId)
        {
            return $"constraint-element:{constraintElementId}";
        }

        /// <summary>
        /// Yields keys such as "Constraint:Alignment:7", which BuildConstraintElementTemplate uses
        /// as the source key of the constraint node.
        /// </summary>
        public static string CreateConstraintElementKey(long constraintElementId, ConstraintKind constraintKind)
        {
            return $"Constraint:{constraintKind}:{constraintElementId}";
        }

        public static string CreateDimensionConstraintGraphId(long dimensionElementId)
        {
            return $"dimension-constraint:element:{dimensionElementId}";
        }

        public static string CreateDimensionConstraintKey(long dimensionElementId, ConstraintKind constraintKind)
        {
            // A Dimension kind key would equal the dimension node key "Dimension:{id}", so it
            // gets its own prefix; other kinds keep the key that saved graphs already hold.
            return constraintKind == ConstraintKind.Dimension
                ? $"DimensionConstraint:{dimensionElementId}"
                : $"{constraintKind}:{dimensionElementId}";
        }

        /// <summary>
        /// Binds one element property to a parameter. The parameter node and the PropertyTarget
        /// node keyed by propertyKey are fetched or created. Any other incoming edge into that
        /// property node is dropped, so exactly one parameter drives it. A forward-only
        /// DirectAssignment edge then links the two. For example, a property first bound to "Width"
        /// and then to "Height" loses its Width edge and gains a Height edge.
        /// </summary>
        public DriveGraphTemplate BindProperty(
            string graphId,
            string parameterKey,
            string propertyKey,
            long elementId,
            int propertyNumber,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var parameterNode = adapter.AddParameterNode(parameterKey);
                var propertyNode = builder.GetOrCreateNode(template, propertyKey, DriveNodeType.PropertyTarget, metadata: CreatePropertyMetadata(elementId, propertyNumber, metadata));
                // GetOrCreateNode may return a node that already existed. The metadata is
                // therefore merged again here, so the element id and property number reach
                // existing nodes as well as new ones.
                propertyNode.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                MergeMetadata(propertyNode.Metadata, CreatePropertyMetadata(elementId, propertyNumber, metadata));
                // Removes incoming edges from any other parameter. The edge from this parameter
                // stays, and GetOrCreateEdge below updates it instead of adding a duplicate.
                template.Edges?.RemoveAll(edge =>
                    edge != null
                    && string.Equals(edge.ToNodeId, propertyNode.NodeId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(edge.FromNodeId, parameterNode.NodeId, StringComparison.OrdinalIgnoreCase));

                _ = GetOrCreateEdge(
                    template,
                    builder,
                    parameterNode,
                    propertyNode,
                    DriveEdgeType.DirectAssignment,
                    forwardEnabled: true,
                    backwardEnabled: false,
                    priority: priority,
                    metadata: CreatePropertyMetadata(elementId, propertyNumber, metadata));
            });
        }

        /// <summary>
        /// Runs both steps in one recorded scope, so undo sees a single change. The result of
        /// RemoveBinding is ignored: when oldPropertyKey is not found, the new binding is still
        /// created.
        /// </summary>
        public DriveGraphTemplate RebindProperty(
            string graphId,
            string oldPropertyKey,
            string parameterKey,
            string propertyKey,
            long elementId,
            int propertyNumber,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            DriveGraphTemplate rebound = null;
            MutateRecorded(() =>
            {
                _ = RemoveBinding(graphId, oldPropertyKey);
                rebound = BindProperty(
                    graphId,
                    parameterKey,
                    propertyKey,
                    elementId,
                    propertyNumber,
                    metadata,
                    priority,
                    name,
                    source);
                return true;
            });
            return rebound;
        }

        /// <summary>
        /// Same flow as BindProperty, but the target node is a SymbolPropertyTarget and its
        /// metadata holds definition and symbol uuids instead of an element id. Such nodes
        /// therefore never match the element-id checks used for pruning and duplication.
        /// </summary>
        public DriveGraphTemplate BindSymbolProperty(
            string graphId,
            string parameterKey,
            string propertyKey,
            string definitionUuid,
            string symbolUuid,
            int propertyNumber,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var parameterNode = adapter.AddParameterNode(parameterKey);
                var propertyNode = builder.GetOrCreateNode(
                    template,
                    propertyKey,
                    DriveNodeType.SymbolPropertyTarget,
                    metadata: CreateSymbolPropertyMetadata(definitionUuid, symbolUuid, propertyNumber, metadata));
                propertyNode.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                MergeMetadata(propertyNode.Metadata, CreateSymbolPropertyMetadata(definitionUuid, symbolUuid, propertyNumber, metadata));
                template.Edges?.RemoveAll(edge =>
                    edge != null
                    && string.Equals(edge.ToNodeId, propertyNode.NodeId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(edge.FromNodeId, parameterNode.NodeId, StringComparison.OrdinalIgnoreCase));

                _ = GetOrCreateEdge(
                    template,
                    builder,
                    parameterNode,
                    propertyNode,
                    DriveEdgeType.DirectAssignment,
                    forwardEnabled: true,
                    backwardEnabled: false,
                    priority: priority,
                    metadata: CreateSymbolPropertyMetadata(definitionUuid, symbolUuid, propertyNumber, metadata));
            });
        }

        /// <summary>
        /// Deletes the node whose source key equals bindingKey, every edge touching it, and any
        /// parameter node left with no edges. A template left fully empty is dropped, and the store
        /// is rebuilt. Blank arguments throw. A missing template or node returns false before any
        /// recording.
        /// </summary>
        public bool RemoveBinding(string graphId, string bindingKey)
        {
            if (string.IsNullOrWhiteSpace(graphId))
            {
                throw new ArgumentException("graphId 不能为空。", nameof(graphId));
            }

            if (string.IsNullOrWhiteSpace(bindingKey))
            {
                throw new ArgumentException("bindingKey 不能为空。", nameof(bindingKey));
            }

            if (!Templates.Contains(graphId))
            {
                return false;
            }

            var template = Templates[graphId];
            // The lists are made non-null before the lookup, so the RemoveAll calls inside the
            // recorded scope never meet a null list.
            template.Nodes ??= new List<DriveNodeTemplate>();
            template.Edges ??= new List<DriveEdgeTemplate>();
            template.Sketches ??= new List<SketchTemplate>();
            var propertyNode = template.FindNodeBySourceKey(bindingKey);
            if (propertyNode == null)
            {
                return false;
            }

            return MutateRecorded(() =>
            {
                var removedNodeId = propertyNode.NodeId;
                _ = template.Nodes.RemoveAll(node => node != null && string.Equals(node.NodeId, removedNodeId, StringComparison.OrdinalIgnoreCase));
                _ = template.Edges.RemoveAll(edge => edge != null && (string.Equals(edge.FromNodeId, removedNodeId, StringComparison.OrdinalIgnoreCase)
                                                                      || string.Equals(edge.ToNodeId, removedNodeId, StringComparison.OrdinalIgnoreCase)));
                // A parameter that fed only the removed property goes with it. A parameter still
                // feeding another edge stays.
                RemoveOrphanParameterNodes(template);
                template.RebuildNodeMap();

                if (IsEmptyTemplate(template))
                {
                    _ = Templates.Remove(template.GraphId);
                }

                RebuildFromTemplates();
                return true;
            });
        }

        /// <summary>
        /// Binds a parameter to a dimension node through a forward-only DirectAssignment edge,
        /// after dropping edges into that node from other parameters. The same label metadata tags
        /// both node and edge, and its DimensionElementId lets removal and pruning find the node by
        /// the dimension's id.
        /// </summary>
        public DriveGraphTemplate BindDimensionLabel(
            string graphId,
            string parameterKey,
            string dimensionKey,
            long dimensionElementId,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var labelMetadata = CreateDimensionLabelMetadata(dimensionElementId, metadata);
                var parameterNode = adapter.AddParameterNode(parameterKey);
                var dimensionNode = builder.GetOrCreateNode(
                    template,
                    dimensionKey,
                    DriveNodeType.Dimension,
                    metadata: labelMetadata);
                dimensionNode.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                MergeMetadata(dimensionNode.Metadata, labelMetadata);
                template.Edges?.RemoveAll(edge =>
                    edge != null
                    && string.Equals(edge.ToNodeId, dimensionNode.NodeId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(edge.FromNodeId, parameterNode.NodeId, StringComparison.OrdinalIgnoreCase));

                _ = GetOrCreateEdge(
                    template,
                    builder,
                    parameterNode,
                    dimensionNode,
                    DriveEdgeType.DirectAssignment,
                    forwardEnabled: true,
                    backwardEnabled: false,
                    priority: priority,
                    metadata: labelMetadata);
            });
        }

        /// <summary>
        /// Ensures a dimension node exists, keyed with the element id only when that id is
        /// positive. A constraint node is created with a rule only when any of axis, updateMode or
        /// anchor is non-blank. The two are joined by a forward-only Semantic edge carrying bridge
        /// metadata.
        /// </summary>
        public DriveGraphTemplate PromoteDimensionToConstraint(
            string graphId,
            string dimensionKey,
            string constraintKey,
            ConstraintKind constraintKind,
            long dimensionElementId = 0,
            string axis = null,
            string updateMode = null,
            string anchor = null,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var dimensionNode = dimensionElementId > 0
                    ? adapter.AddDimensionNode(dimensionKey, dimensionElementId)
                    : adapter.AddDimensionNode(dimensionKey);
                var constraintNode = NeedsConstraintRule(axis, updateMode, anchor)
                    ? adapter.AddConstraintNodeWithRule(constraintKey, constraintKind, axis: axis, updateMode: updateMode, anchor: anchor, metadata: metadata)
                    : adapter.AddConstraintNode(constraintKey, constraintKind, metadata: metadata);

                var bridgeMetadata = CreateDimensionConstraintBridgeMetadata(constraintKind, metadata);
                _ = GetOrCreateEdge(template, builder, dimensionNode, constraintNode, DriveEdgeType.Semantic, forwardEnabled: true, backwardEnabled: false, priority: priority, metadata: bridgeMetadata);
            });
        }

        /// <summary>
        /// Only ReferencePlane and ModelLine targets are accepted; any other type throws before
        /// anything is touched. The constraint node's kind comes from the "ConstraintKind" metadata
        /// entry, falling back to Dimension. A forward-only Semantic edge then runs from the
        /// constraint to the target.
        /// </summary>
        public DriveGraphTemplate AttachConstraintSemanticTarget(
            string graphId,
            string constraintKey,
            string targetKey,
            DriveNodeType targetNodeType,
            long targetElementId,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            if (targetNodeType != DriveNodeType.ReferencePlane
                && targetNodeType != DriveNodeType.ModelLine)
            {
                throw new ArgumentOutOfRangeException(nameof(targetNodeType));
            }

            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var constraintNode = adapter.AddConstraintNode(
                    constraintKey,
                    ResolveConstraintKindFromMetadata(metadata),
                    metadata: metadata);
                var targetNode = targetNodeType == DriveNodeType.ReferencePlane
                    ? adapter.AddReferencePlaneNode(targetKey, targetElementId, "ReferencePlane", null, metadata)
                    : adapter.AddModelLineNode(targetKey, targetElementId, metadata: metadata);

                _ = GetOrCreateEdge(template, builder, constraintNode, targetNode, DriveEdgeType.Semantic,
                    forwardEnabled: true,
                    backwardEnabled: false,
                    priority: priority,
                    metadata: metadata);
            });
        }

        /// <summary>
        /// A blank sketch plane key throws before any mutation. The call links a model line node to
        /// a sketch host node with a GeometryInput edge. It then finds or adds the sketch entry for
        /// this plane and host, which GetOrCreateSketch matches on both keys.
        /// </summary>
        public DriveGraphTemplate AttachModelLineToSketch(
            string graphId,
            string modelLineKey,
            string sketchHostKey,
            string sketchPlaneKey,
            long modelLineElementId = 0,
            string profileRole = null,
            string hostKind = null,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            if (string.IsNullOrWhiteSpace(sketchPlaneKey))
            {
                throw new ArgumentException("sketchPlaneKey 不能为空。", nameof(sketchPlaneKey));
            }

            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var modelLineNode = modelLineElementId > 0
                    ? adapter.AddModelLineNode(modelLineKey, modelLineElementId)
                    : adapter.AddModelLineNode(modelLineKey);
                var sketchHost = adapter.AddSketchHostNode(
                    sketchHostKey,
                    sketchPlaneKey,
                    hostKind: hostKind,
                    profileRole: profileRole);

                var bridgeMetadata = CreateSketchMetadata(
                    metadata,
                    sketchPlaneKey,
                    sketchHostKey,
                    geometryHostKey: null,
                    profileRole);
                _ = GetOrCreateEdge(
                    template,
                    builder,
                    modelLineNode,
                    sketchHost,
                    DriveEdgeType.GeometryInput,
                    forwardEnabled: true,
                    backwardEnabled: false,
                    priority: priority,
                    metadata: bridgeMetadata);

                _ = GetOrCreateSketch(
                    template,
                    adapter,
                    sketchPlaneKey,
                    sketchHostKey,
                    geometryHostKey: null,
                    profileRole,
                    bridgeMetadata);
            });
        }

        /// <summary>
        /// With a positive element id, the geometry host node is added with that id and
        /// geometryKind. Otherwise it is added by key alone and receives the caller metadata. The
        /// sketch entry for the plane and host is reused when its geometry host is blank or equal,
        /// and it takes geometryHostKey.
        /// </summary>
        public DriveGraphTemplate AttachSketchToGeometry(
            string graphId,
            string sketchHostKey,
            string geometryHostKey,
            string sketchPlaneKey,
            long geometryHostElementId = 0,
            string profileRole = null,
            string geometryKind = null,
            Dictionary<string, string> metadata = null,
            int priority = 0,
            string name = null,
            string source = "AlbeDor")
        {
            if (string.IsNullOrWhiteSpace(sketchPlaneKey))
            {
                throw new ArgumentException("sketchPlaneKey 不能为空。", nameof(sketchPlaneKey));
            }

            return MutateTemplate(graphId, name, source, (builder, adapter, template) =>
            {
                var sketchHost = adapter.AddSketchHostNode(
                    sketchHostKey,
                    sketchPlaneKey,
                    profileRole: profileRole);
                var geometryHost = geometryHostElementId > 0
                    ? adapter.AddGeometryHostNode(geometryHostKey, geometryHostElementId, geometryKind)
                    : adapter.AddGeometryHostNode(geometryHostKey, metadata: metadata);

                var bridgeMetadata = CreateSketchMetadata(
                    metadata,
                    sketchPlaneKey,
                    sketchHostKey,
                    geometryHostKey,
                    profileRole);
                _ = GetOrCreateEdge(
                    template,
                    builder,
                    sketchHost,
                    geometryHost,
                    DriveEdgeType.GeometryInput,
                    forwardEnabled: true,
                    backwardEnabled: false,
                    priority: priority,
                    metadata: bridgeMetadata);

                _ = GetOrCreateSketch(
                    template,
                    adapter,
                    sketchPlaneKey,
                    sketchHostKey,
                    geometryHostKey,
                    profileRole,
                    bridgeMetadata);
            });
        }

        /// <summary>
        /// Unlocking removes the dimension's constraint template, or returns false when there is
        /// none. Locking returns false with no change when no target can be resolved. Otherwise the
        /// dimension is promoted and each target attached within one recorded scope, and the call
        /// returns true.
        /// </summary>
        public bool SetDimensionConstraint(LcDimension3 dimension, bool isLocked)
        {
            if (dimension == null)
            {
                throw new ArgumentNullException(nameof(dimension));
            }

            if (dimension.Id <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dimension.Id));
            }

            var graphId = CreateDimensionConstraintGraphId(dimension.Id);
            if (!isLocked)
            {
                return RemoveDimensionConstraint(graphId);
            }

            var constraintTargets = ResolveDimensionConstraintTargets(dimension);
            if (constraintTargets.Count == 0)
            {
                return false;
            }

            // At least one model line target makes the kind Dimension; otherwise it is
            // ReferencePlaneConstraint. For example, targets {ReferencePlane 5, ModelLine 9} give
            // Dimension, and {ReferencePlane 5, ReferencePlane 6} give ReferencePlaneConstraint.
            var constraintKind = constraintTargets.Any(target => target.NodeType == DriveNodeType.ModelLine)
                ? ConstraintKind.Dimension
                : ConstraintKind.ReferencePlaneConstraint;
            var dimensionKey = $"Dimension:{dimension.Id}";
            var constraintKey = CreateDimensionConstraintKey(dimension.Id, constraintKind);
            var constraintMetadata = CreateDimensionConstraintMetadata(dimension.Id, constraintKind);

            MutateRecorded(() =>
            {
                _ = PromoteDimensionToConstraint(
                    graphId,
                    dimensionKey,
                    constraintKey,
                    constraintKind,
                    dimension.Id,
                    metadata: constraintMetadata);

                foreach (var target in constraintTargets)
                {
                    if (target.ElementId <= 0)
                    {
                        continue;
                    }

                    switch (target.NodeType)
                    {
                        case DriveNodeType.ReferencePlane:
                            _ = AttachConstraintSemanticTarget(
                                graphId,
                                constraintKey,
                                $"ReferencePlane:{target.ElementId}",
                                DriveNodeType.ReferencePlane,
                                target.ElementId,
                                CreateReferencePlaneConstraintMetadata(target.ElementId, constraintKind, target.Axis));
                            break;
                        case DriveNodeType.ModelLine:
                            // CreateModelLineConstraintMetadata throws when update mode, axis or
                            // anchor is blank. Model line targets from
                            // TryCreateDimensionConstraintTarget always carry all three, because
                            // the axis is one of X, Y or Z and the rule resolvers always return a
                            // value.
                            _ = AttachConstraintSemanticTarget(
                                graphId,
                                constraintKey,
                                $"ModelLine:{target.ElementId}",
                                DriveNodeType.ModelLine,
                                target.ElementId,
                                CreateModelLineConstraintMetadata(constraintKind, target.UpdateMode, target.Axis, target.Anchor));
                            break;
                    }
                }
                return true;
            });

            return true;
        }

        /// <summary>
        /// Builds a fresh template from the constraint element and replaces whatever was stored
        /// under its graph id. Targets that no longer resolve therefore disappear instead of
        /// lingering. The flag is set only after the template has been registered.
        /// </summary>
        public bool SyncConstraintElement(LcConstraintElement constraintElement)
        {
            if (constraintElement == null)
            {
                throw new ArgumentNullException(nameof(constraintElement));
            }

            if (constraintElement.Id <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(constraintElement.Id));
            }

            var graphId = CreateConstraintElementGraphId(constraintElement.Id);
            var synced = false;
            MutateRecorded(() =>
            {
                var template = BuildConstraintElementTemplate(constraintElement, graphId);
                if (template == null)
                {
                    return false;
                }

                _ = RegisterTemplateCore(template, replaceIfExists: true, rebuildProjection: true);
                synced = true;
                return true;
            });
            return synced;
        }

        /// <summary>
        /// Accepts any graph id, not only dimension-constraint ones. A blank or absent id returns
        /// false with no recording. Otherwise the template is removed and the store is rebuilt.
        /// </summary>
        public bool RemoveDimensionConstraint(string graphId)
        {
            if (string.IsNullOrWhiteSpace(graphId) || !Templates.Contains(graphId))
            {
                return false;
            }

            return MutateRecorded(() =>
            {
                _ = Templates.Remove(graphId);
                RebuildFromTemplates();
                return true;
            });
        }

        /// <summary>
        /// Copies every template's element-bound subgraph for a map from old element ids to new
        /// ones, all as strings. Blank keys or values are dropped. Keys that differ only by case
        /// collapse to the first key seen with the last value, so {"A":"1","a":"2"} becomes
        /// {"A":"2"}. Returns the number of templates added.
        /// </summary>
        public int DuplicateElementSubgraphs(IReadOnlyDictionary<string, string> elementIdMap)
        {
            if (elementIdMap == null || elementIdMap.Count == 0)
            {
                return 0;
            }

            var normalizedMap = elementIdMap
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
            if (normalizedMap.Count == 0)
            {
                return 0;
            }

            // Copies are computed before locking, from the current collection. Each copy gets a
            // new GraphId, so registering with replaceIfExists never overwrites an original.
            // Projections are skipped per copy and the store is rebuilt once.
            var duplicates = Templates
                .Where(template => template != null)
                .Select(template => DuplicateTemplateForElements(template, normalizedMap))
                .Where(template => template != null)
                .ToList();
            if (duplicates.Count == 0)
            {
                return 0;
            }

            MutateRecorded(() =>
            {
                foreach (var duplicate in duplicates)
                {
                    _ = RegisterTemplateCore(duplicate, replaceIfExists: true, rebuildProjection: false);
                }

                RebuildFromTemplates();
                return duplicates.Count;
            });
            return duplicates.Count;
        }

        /// <summary>
        /// Takes either a node source key such as "ModelLine:9" or a bare element id such as "9".
        /// Returns false with no recording when no template references it. Iteration runs over a
        /// copy of the collection because emptied templates are removed inside the loop.
        /// </summary>
        public bool RemoveElement(string elementKeyOrId)
        {
            if (string.IsNullOrWhiteSpace(elementKeyOrId))
            {
                throw new ArgumentException("elementKeyOrId 不能为空。", nameof(elementKeyOrId));
            }

            var affected = Templates.Any(template => TemplateReferencesElement(template, elementKeyOrId));
            if (!affected)
            {
                return false;
            }

            var removedAny = false;
            MutateRecorded(() =>
            {
                foreach (var template in Templates.ToList())
                {
                    if (template == null)
                    {
                        continue;
                    }

                    template.Nodes ??= new List<DriveNodeTemplate>();
                    template.Edges ??= new List<DriveEdgeTemplate>();
                    template.Sketches ??= new List<SketchTemplate>();
                    var removedNodes = template.Nodes.Where(node => MatchesNode(node, elementKeyOrId)).ToList();
                    // A template with no matching node is still processed when one of its sketches
                    // matches by key or metadata id. In that case only sketches are removed.
                    if (removedNodes.Count == 0)
                    {
                        var hasSketchOnlyMatch = template.Sketches.Any(sketch => MatchesSketch(sketch, elementKeyOrId, null));
                        if (!hasSketchOnlyMatch)
                        {
                            continue;
                        }
                    }

                    var removedNodeIds = new HashSet<string>(removedNodes
                        .Where(node => !string.IsNullOrWhiteSpace(node.NodeId))
                        .Select(node => node.NodeId), StringComparer.OrdinalIgnoreCase);
                    var removedSourceKeys = new HashSet<string>(removedNodes
                        .Where(node => !string.IsNullOrWhiteSpace(node.SourceKey))
                        .Select(node => node.SourceKey), StringComparer.OrdinalIgnoreCase);
                    if (removedNodes.Count > 0)
                    {
                        _ = template.Nodes.RemoveAll(node => node != null && removedNodeIds.Contains(node.NodeId));
                        _ = template.Edges.RemoveAll(edge => edge != null
                                                              && (removedNodeIds.Contains(edge.FromNodeId)
                                                                  || removedNodeIds.Contains(edge.ToNodeId)));
                    }

                    // Sketches go when they match directly, or when their plane, host or geometry
                    // key equals the source key of a node just removed. For example, removing node
                    // "SketchHost:3" also drops sketches hosted on "SketchHost:3".
                    _ = template.Sketches.RemoveAll(sketch => MatchesSketch(sketch, elementKeyOrId, removedSourceKeys));
                    template.RebuildNodeMap();
                    removedAny = true;

                    if (IsEmptyTemplate(template))
                    {
                        _ = Templates.Remove(template.GraphId);
                    }
                }

                if (removedAny)
                {
                    RebuildFromTemplates();
                }
                return removedAny;
            });
            return removedAny;
        }

        /// <summary>
        /// Writes a single template's projection into the current store. It runs outside
        /// MutateRecorded, so it takes no lock and records no undo snapshot.
        /// </summary>
        public DocumentDriveGraphStore UpsertTemplateProjection(DriveGraphTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }

            return Store.UpsertTemplateProjection(template);
        }

        /// <summary>
        /// Always builds a brand-new store. Each template is upserted without index work, indexes
        /// are built once at the end, and the result replaces the document's store. Nothing from
        /// the previous store object is copied, so repair diagnostics must be applied after this
        /// call. It records nothing itself; callers invoke it inside recorded scopes.
        /// </summary>
        public DocumentDriveGraphStore RebuildFromTemplates()
        {
            var store = new DocumentDriveGraphStore();
            var templates = _document.DriveGraphTemplates;
            if (templates != null)
            {
                foreach (var template in templates.Where(item => item != null))
                {
                    _ = store.UpsertTemplateProjection(template, rebuildIndexes: false);
                }
            }

            store.RebuildIndexes();
            _document.DriveGraphStore = store;
            return store;
        }

        /// <summary>
        /// Order matters. Dangling references are pruned against live element ids first. Bindings
        /// are then re-derived from element parameters, dimensions, constraint elements and
        /// component symbols. The store is rebuilt, and finally the pruning diagnostics are
        /// attached. The nested bind calls run at depth above zero, so the whole rebuild records as
        /// one change.
        /// </summary>
        public DocumentDriveGraphStore RebuildFromDocumentState()
        {
            DocumentDriveGraphStore rebuilt = null;
            MutateRecorded(() =>
            {
                var diagnostics = new List<DriveDiagnosticRecord>();
                // Enumerated once into a list, so the element containers are read a single time
                // for both the id set and the rebinding passes.
                var elements = EnumerateDocumentElements().Where(element => element != null && element.Id > 0).ToList();
                var elementIds = BuildElementIdSet(elements);
                _ = PruneDanglingTemplateReferences(elementIds, diagnostics);
                RebuildLegacyElementBindings(elements);
                RebuildLegacyDimensionBindings(elements);
                RebuildLegacySymbolBindings();
                var store = RebuildFromTemplates();
                ApplyRepairDiagnostics(store, diagnostics);
                rebuilt = store;
                return true;
            });
            return rebuilt;
        }

        /// <summary>
        /// When no template holds a dangling reference, the current store is normalized and given
        /// an empty diagnostics list. This clears earlier repair diagnostics and dirty flags
        /// without recording. Otherwise pruning and a full store rebuild run as one recorded
        /// change.
        /// </summary>
        public DocumentDriveGraphStore RepairDanglingReferences()
        {
            var elementIds = BuildDocumentElementIdSet();
            var hasDanglingTemplateReferences = Templates.Any(template => TemplateHasDanglingReferences(template, elementIds));
            if (!hasDanglingTemplateReferences)
            {
                var normalizedStore = Store.Normalize();
                ApplyRepairDiagnostics(normalizedStore, new List<DriveDiagnosticRecord>());
                return normalizedStore;
            }

            DocumentDriveGraphStore repaired = null;
            MutateRecorded(() =>
            {
                var diagnostics = new List<DriveDiagnosticRecord>();
                _ = PruneDanglingTemplateReferences(elementIds, diagnostics);
                var store = RebuildFromTemplates();
                ApplyRepairDiagnostics(store, diagnostics);
                repaired = store;
                return true;
            });
            return repaired;
        }

        /// <summary>
        /// Only UsuallyParameterProvider parameters are read, each entry mapping a property number
        /// to a parameter key, and blank keys are skipped. For example, element 42 with {3:
        /// "Width"} becomes a binding of parameter "Width" in graph "property-binding:element:42"
        /// under key "property-binding:element:42:property:3".
        /// </summary>
        private void RebuildLegacyElementBindings(IEnumerable<LcElement> elements)
        {
            foreach (var element in elements ?? [])
            {
                if (element == null || element.Id <= 0)
                {
                    continue;
                }

                var provider = element.ParameterProvider as UsuallyParameterProvider;
                if (provider?.Params == null || provider.Params.Count == 0)
                {
                    continue;
                }

                var graphId = CreatePropertyBindingGraphId(element.Id);
                foreach (var parameter in provider.Params)
                {
                    if (string.IsNullOrWhiteSpace(parameter.Value))
                    {
                        continue;
                    }

                    _ = BindProperty(
                        graphId,
                        parameter.Value,
                        CreatePropertyBindingKey(element.Id, parameter.Key),
                        element.Id,
                        parameter.Key);
                }
            }
        }

        /// <summary>
        /// For each dimension with a positive id, a named label becomes a label binding and a
        /// locked dimension gets its constraint template. A second pass over the same list syncs
        /// every constraint element into its own template.
        /// </summary>
        private void RebuildLegacyDimensionBindings(IEnumerable<LcElement> elements)
        {
            foreach (var dimension in (elements ?? []).OfType<LcDimension3>())
            {
                if (dimension == null || dimension.Id <= 0)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(dimension.Label?.Name))
                {
                    _ = BindDimensionLabel(
                        CreateDimensionLabelGraphId(dimension.Id),
                        dimension.Label.Name,
                        CreateDimensionLabelBindingKey(dimension.Id),
                        dimension.Id);
                }

                if (dimension.IsLocked)
                {
                    _ = SetDimensionConstraint(dimension, isLocked: true);
                }
            }

            foreach (var constraintElement in (elements ?? []).OfType<LcConstraintElement>())
            {
                if (constraintElement == null || constraintElement.Id <= 0)
                {
                    continue;
                }

                _ = SyncConstraintElement(constraintElement);
            }
        }

        /// <summary>
        /// Walks the used component definitions and their pre-symbols, skipping any without a uuid.
        /// Each non-blank symbol parameter becomes a symbol property binding in a graph keyed by
        /// the definition and symbol uuids.
        /// </summary>
        private void RebuildLegacySymbolBindings()
        {
            if (_document.UsedComponentDefinitions == null || _document.UsedComponentDefinitions.Count == 0)
            {
                return;
            }

            foreach (var definition in _document.UsedComponentDefinitions.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Uuid)))
            {
                if (definition.PreSymbols == null || definition.PreSymbols.Count == 0)
                {
                    continue;
                }

                foreach (var symbol in definition.PreSymbols.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Uuid)))
                {
                    var provider = symbol.SymbolParameterProvider;
                    if (provider?.Params == null || provider.Params.Count == 0)
                    {
                        continue;
                    }

                    var graphId = CreateSymbolPropertyBindingGraphId(definition.Uuid, symbol.Uuid);
                    foreach (var parameter in provider.Params)
                    {
                        if (string.IsNullOrWhiteSpace(parameter.Value))
                        {
                            continue;
                        }

                        _ = BindSymbolProperty(
                            graphId,
                            parameter.Value,
                            CreateSymbolPropertyBindingKey(definition.Uuid, symbol.Uuid, parameter.Key),
                            definition.Uuid,
                            symbol.Uuid,
                            parameter.Key);
                    }
                }
            }
        }

        /// <summary>
        /// A lazy iterator yielding model space elements, then elements of each block, each layout
        /// and the virtual elements, in that order. Each container's list is fetched only when
        /// iteration reaches it. Nulls are filtered only for blocks, layouts and virtual elements,
        /// so callers filter null elements themselves.
        /// </summary>
        private IEnumerable<LcElement> EnumerateDocumentElements()
        {
            if (_document.ModelSpace != null)
            {
                foreach (var element in _document.ModelSpace.GetElementsWithLock<List<LcElement>>(true))
                {
                    yield return element;
                }
            }

            if (_document.Blocks != null)
            {
                foreach (var block in _document.Blocks.Where(item => item != null))
                {
                    foreach (var element in block.GetElementsWithLock<List<LcElement>>(true))
                    {
                        yield return element;
                    }
                }
            }

            if (_document.Layouts != null)
            {
                foreach (var layout in _document.Layouts.Where(item => item != null))
                {
                    foreach (var element in layout.GetElementsWithLock<List<LcElement>>(true))
                    {
                        yield return element;
                    }
                }
            }

            if (_document.VirtualElements != null)
            {
                foreach (var element in _document.VirtualElements.Where(item => item != null))
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// True for both element and symbol property binding ids, since they share the
        /// "property-binding:" prefix.
        /// </summary>
        private static bool IsBindingGraphId(string graphId)
        {
            return !string.IsNullOrWhiteSpace(graphId)
                   && graphId.StartsWith("property-binding:", StringComparison.OrdinalIgnoreCase);
        }

        private HashSet<string> BuildDocumentElementIdSet()
        {
            return BuildElementIdSet(EnumerateDocumentElements());
        }

        /// <summary>
        /// Ids are kept as invariant-culture strings because node and sketch metadata store element
        /// ids as strings. Non-positive ids are excluded, and a null input gives an empty set.
        /// </summary>
        private static HashSet<string> BuildElementIdSet(IEnumerable<LcElement> elements)
        {
            return (elements ?? [])
                .Where(element => element != null && element.Id > 0)
                .Select(element => element.Id.ToString(CultureInfo.InvariantCulture))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same node and sketch matching as RemoveElement, so that method's early return
        /// agrees with its loop. It also normalizes the template's node and sketch lists as a side
        /// effect.
        /// </summary>
        private bool TemplateReferencesElement(DriveGraphTemplate template, string elementKeyOrId)
        {
            if (template == null || string.IsNullOrWhiteSpace(elementKeyOrId))
            {
                return false;
            }

            template.Nodes ??= new List<DriveNodeTemplate>();
            template.Sketches ??= new List<SketchTemplate>();
            return template.Nodes.Any(node => MatchesNode(node, elementKeyOrId))
                || template.Sketches.Any(sketch => MatchesSketch(sketch, elementKeyOrId, null));
        }

        /// <summary>
        /// An item counts as dangling only when its metadata yields an element id that is missing
        /// from the set. Items without any id never dangle. A null set is treated as empty, so
        /// every id-bearing item then dangles.
        /// </summary>
        private bool TemplateHasDanglingReferences(
            DriveGraphTemplate template,
            HashSet<string> existingElementIds)
        {
            if (template == null)
            {
                return false;
            }

            existingElementIds ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return template.Nodes?.Any(node => TryGetElementId(node?.Metadata, out var elementId)
                                               && !existingElementIds.Contains(elementId)) == true
                   || template.Sketches?.Any(sketch => TryGetElementId(sketch?.Metadata, out var elementId)
                                                      && !existingElementIds.Contains(elementId)) == true;
        }

        /// <summary>
        /// For each template this removes dangling nodes, every edge touching them, dangling
        /// sketches, sketches keyed by a removed node's source key, and parameter nodes left
        /// without edges. Each touched template gets one warning diagnostic, and a template left
        /// empty is dropped.
        /// </summary>
        private int PruneDanglingTemplateReferences(
            HashSet<string> existingElementIds,
            List<DriveDiagnosticRecord> diagnostics)
        {
            existingElementIds ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            diagnostics ??= new List<DriveDiagnosticRecord>();
            var removedReferenceCount = 0;

            foreach (var template in Templates.ToList())
            {
                if (template == null)
                {
                    continue;
                }

                template.Nodes ??= new List<DriveNodeTemplate>();
                template.Edges ??= new List<DriveEdgeTemplate>();
                template.Sketches ??= new List<SketchTemplate>();
                var danglingNodes = template.Nodes
                    .Where(node => TryGetElementId(node?.Metadata, out var elementId)
                                   && !existingElementIds.Contains(elementId))
                    .ToList();
                var danglingSketches = template.Sketches
                    .Where(sketch => TryGetElementId(sketch?.Metadata, out var elementId)
                                     && !existingElementIds.Contains(elementId))
                    .ToList();
                if (danglingNodes.Count == 0 && danglingSketches.Count == 0)
                {
                    continue;
                }

                var removedNodeIds = new HashSet<string>(danglingNodes
                    .Where(node => !string.IsNullOrWhiteSpace(node.NodeId))
                    .Select(node => node.NodeId), StringComparer.OrdinalIgnoreCase);
                var removedSourceKeys = new HashSet<string>(danglingNodes
                    .Where(node => !string.IsNullOrWhiteSpace(node.SourceKey))
                    .Select(node => node.SourceKey), StringComparer.OrdinalIgnoreCase);
                template.Nodes.RemoveAll(node => node != null && removedNodeIds.Contains(node.NodeId));
                template.Edges.RemoveAll(edge => edge != null
                                                 && (removedNodeIds.Contains(edge.FromNodeId)
                                                     || removedNodeIds.Contains(edge.ToNodeId)));
                template.Sketches.RemoveAll(sketch => danglingSketches.Contains(sketch)
                                                      || MatchesSketch(sketch, string.Empty, removedSourceKeys));
                RemoveOrphanParameterNodes(template);
                template.RebuildNodeMap();
                // Counts only the dangling nodes and sketches, not the edges, linked sketches or
                // orphan parameters removed with them. For example, 2 dangling nodes and 1
                // dangling sketch add 3.
                removedReferenceCount += danglingNodes.Count + danglingSketches.Count;

                // The TemplateGraphId entry is the key ApplyRepairDiagnostics groups on to attach
                // this record to the matching store component.
                diagnostics.Add(new DriveDiagnosticRecord
                {
                    DiagnosticCode = "repair-dangling-template-reference",
                    Severity = DriveDiagnosticSeverity.Warning,
                    Message = $"已移除 {danglingNodes.Count + danglingSketches.Count} 个指向已不存在元素的 drive graph 模板引用。",
                    RelatedNodeIds = removedNodeIds.ToList(),
                    Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["TemplateGraphId"] = template.GraphId ?? string.Empty
                    }
                });

                if (IsEmptyTemplate(template))
                {
                    _ = Templates.Remove(template.GraphId);
                }
            }

            return removedReferenceCount;
        }

        /// <summary>
        /// Replaces the store's diagnostics with the non-null records and normalizes them. Each
        /// component whose id is "template:" plus a graph id then gets the records tagged with that
        /// graph id, or an empty list. For example, component
        /// "template:dimension-constraint:element:7" receives the records whose TemplateGraphId is
        /// "dimension-constraint:element:7".
        /// </summary>
        private static void ApplyRepairDiagnostics(
            DocumentDriveGraphStore store,
            List<DriveDiagnosticRecord> diagnostics)
        {
            if (store == null)
            {
                return;
            }

            store.DiagnosticsSnapshot = diagnostics?.Where(item => item != null).ToList() ?? new List<DriveDiagnosticRecord>();
            foreach (var diagnostic in store.DiagnosticsSnapshot)
            {
                diagnostic.Normalize();
            }

            var diagnosticsByTemplateGraphId = store.DiagnosticsSnapshot
                .Where(item => item.Metadata != null
                    && item.Metadata.TryGetValue("TemplateGraphId", out var templateGraphId)
                    && !string.IsNullOrWhiteSpace(templateGraphId))
                .GroupBy(item => item.Metadata["TemplateGraphId"], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (var component in store.Components.Where(item => item != null))
            {
                component.DiagnosticsSnapshot = new List<DriveDiagnosticRecord>();
                if (TryGetTemplateGraphId(component.ComponentId, out var graphId)
                    && diagnosticsByTemplateGraphId.TryGetValue(graphId, out var componentDiagnostics))
                {
                    component.DiagnosticsSnapshot = componentDiagnostics;
                }

                component.DirtyFlags ??= new List<string>();
                // The flag is removed before it is conditionally added back, so repeated calls
                // never stack duplicates, and a component whose diagnostics cleared loses the
                // flag.
                component.DirtyFlags.RemoveAll(flag => string.Equals(
                    flag,
                    nameof(DriveDirtyFlag.RepairDiagnostics),
                    StringComparison.OrdinalIgnoreCase));
                if (component.DiagnosticsSnapshot.Count > 0)
                {
                    component.DirtyFlags.Add(nameof(DriveDirtyFlag.RepairDiagnostics));
                }
            }
        }

        /// <summary>
        /// The prefix test ignores case. A bare "template:" with nothing after it returns false.
        /// </summary>
        private static bool TryGetTemplateGraphId(string componentId, out string graphId)
        {
            graphId = null;
            if (string.IsNullOrWhiteSpace(componentId)
                || !componentId.StartsWith("template:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            graphId = componentId.Substring("template:".Length);
            return !string.IsNullOrWhiteSpace(graphId);
        }

        /// <summary>
        /// Needs at least two references, a straight dimension curve and a primary reference;
        /// otherwise the list is empty. The axis comes from the dimension line's dominant
        /// direction. Each driven reference becomes a target, and duplicates sharing element, type,
        /// axis, mode and anchor keep only their first entry.
        /// </summary>
        private static List<DimensionConstraintTarget> ResolveDimensionConstraintTargets(LcDimension3 dimension)
        {
            var targets = new List<DimensionConstraintTarget>();
            if (dimension?.ReferenceArray == null || dimension.ReferenceArray.Count < 2)
            {
                return targets;
            }

            if (dimension.Curve is not Line3d dimensionLine)
            {
                return targets;
            }

            var primaryReference = dimension.GetPrimaryConstraintReference();
            if (primaryReference == null)
            {
                return targets;
            }

            var axis = ResolveDimensionAxis(dimensionLine);
            foreach (var drivenReference in dimension.GetConstraintDrivenReferences())
            {
                if (!TryCreateDimensionConstraintTarget(primaryReference, drivenReference, axis, out var target))
                {
                    continue;
                }
                targets.Add(target);
            }

            return targets
                .GroupBy(target => new
                {
                    target.ElementId,
                    target.NodeType,
                    target.Axis,
                    target.UpdateMode,
                    target.Anchor
                })
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Blank ids and a null callback throw before locking. An existing template is edited in
        /// place, so the callback changes the live object. Name and source are used only when a new
        /// template has to be created. The template is then re-registered and its projection
        /// refreshed.
        /// </summary>
        private DriveGraphTemplate MutateTemplate(
            string graphId,
            string name,
            string source,
            Action<DriveGraphTemplateBuilder, DriveGraphAdapter, DriveGraphTemplate> mutate)
        {
            if (string.IsNullOrWhiteSpace(graphId))
            {
                throw new ArgumentException("graphId 不能为空。", nameof(graphId));
            }

            if (mutate == null)
            {
                throw new ArgumentNullException(nameof(mutate));
            }

            DriveGraphTemplate result = null;
            MutateRecorded(() =>
            {
                var builder = new DriveGraphTemplateBuilder(_document);
                var template = Templates.Contains(graphId)
                    ? Templates[graphId]
                    : builder.CreateTemplate(name, source, graphId);
                var adapter = new DriveGraphAdapter(builder, template);

                mutate(builder, adapter, template);
                result = RegisterTemplateCore(template, replaceIfExists: true, rebuildProjection: true);
                return true;
            });
            return result;
        }

        /// <summary>
        /// Snapshots are taken only at depth 0 and only when the document record is recording. The
        /// change is recorded only after the callback returns, so an exception records nothing.
        /// Edits already applied stay, since nothing here rolls them back. The finally block keeps
        /// the depth balanced on every exit.
        /// </summary>
        private TResult MutateRecorded<TResult>(Func<TResult> mutate)
        {
            if (mutate == null)
            {
                throw new ArgumentNullException(nameof(mutate));
            }

            lock (_syncRoot)
            {
                // A null record makes the comparison false, so no snapshot is taken.
                var createUndoSnapshot = _mutationRecordScopeDepth == 0
                    && _document.DocRecord?.IsJustRecording() == true;
                var beforeTemplatesSnapshot = createUndoSnapshot ? _document.CloneDriveGraphTemplatesSnapshot() : null;
                var beforeStoreSnapshot = createUndoSnapshot ? _document.CloneDriveGraphStoreSnapshot() : null;

                _mutationRecordScopeDepth++;
                try
                {
                    var result = mutate();
                    if (createUndoSnapshot)
                    {
                        _document.RecordDriveGraphStateChange(beforeTemplatesSnapshot, beforeStoreSnapshot);
                    }

                    return result;
                }
                finally
                {
                    _mutationRecordScopeDepth--;
                }
            }
        }

        /// <summary>
        /// An edge matches on from id, to id (both ignoring case) and edge type. A match has its
        /// direction flags and priority overwritten and its metadata merged, so keys absent from
        /// the new metadata survive. Without a match the builder creates a new edge.
        /// </summary>
        private static DriveEdgeTemplate GetOrCreateEdge(
            DriveGraphTemplate template,
            DriveGraphTemplateBuilder builder,
            DriveNodeTemplate fromNode,
            DriveNodeTemplate toNode,
            DriveEdgeType edgeType,
            bool forwardEnabled,
            bool backwardEnabled,
            int priority,
            Dictionary<string, string> metadata)
        {
            var existingEdge = template.Edges?.FirstOrDefault(item =>
                item != null
                && string.Equals(item.FromNodeId, fromNode.NodeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.ToNodeId, toNode.NodeId, StringComparison.OrdinalIgnoreCase)
                && item.EdgeType == edgeType);
            if (existingEdge != null)
            {
                existingEdge.ForwardEnabled = forwardEnabled;
                existingEdge.BackwardEnabled = backwardEnabled;
                existingEdge.Priority = priority;
                existingEdge.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                MergeMetadata(existingEdge.Metadata, metadata);
                return existingEdge;
            }

            return builder.CreateEdge(
                template,
                fromNode,
                toNode,
                edgeType,
                forwardEnabled,
                backwardEnabled,
                priority,
                metadata);
        }

        /// <summary>
        /// A sketch matches on plane and host key when either geometry key is blank or both are
        /// equal. For example, the sketch (P, H, no geometry) made by AttachModelLineToSketch is
        /// reused by AttachSketchToGeometry(P, H, G), which fills in G. A later call with G2 then
        /// creates a second sketch. Blank geometry keys and roles never clear existing values.
        /// </summary>
        private static SketchTemplate GetOrCreateSketch(
            DriveGraphTemplate template,
            DriveGraphAdapter adapter,
            string sketchPlaneKey,
            string sketchHostKey,
            string geometryHostKey,
            string profileRole,
            Dictionary<string, string> metadata)
        {
            template.Sketches ??= new List<SketchTemplate>();
            var existingSketch = template.Sketches.FirstOrDefault(item => item != null
                && string.Equals(item.SketchPlaneKey, sketchPlaneKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.SketchHostKey, sketchHostKey, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(geometryHostKey) || string.IsNullOrWhiteSpace(item.GeometryHostKey) || string.Equals(item.GeometryHostKey, geometryHostKey, StringComparison.OrdinalIgnoreCase)));
            if (existingSketch != null)
            {
                if (!string.IsNullOrWhiteSpace(geometryHostKey))
                {
                    existingSketch.GeometryHostKey = geometryHostKey;
                }
                if (!string.IsNullOrWhiteSpace(profileRole))
                {
                    existingSketch.ProfileRole = profileRole;
                }

                existingSketch.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                MergeMetadata(existingSketch.Metadata, metadata);
                existingSketch.NormalizeSemantics();
                return existingSketch;
            }

            return adapter.AddSketch(sketchPlaneKey, sketchHostKey, geometryHostKey, profileRole, metadata);
        }

        /// <summary>
        /// The caller's metadata is copied first and the three fixed keys are written afterwards,
        /// so callers cannot override them.
        /// </summary>
        private static Dictionary<string, string> CreateDimensionConstraintBridgeMetadata(ConstraintKind constraintKind, Dictionary<string, string> metadata)
        {
            var result = CloneMetadata(metadata);
            result["ConstraintKind"] = constraintKind.ToString();
            result["SemanticRole"] = "DimensionConstraintBridge";
            result["BridgeKind"] = "ExpressionToSemantic";
            return result;
        }

        /// <summary>
        /// PropertyElementId is one of the keys TryGetElementId reads. Property binding nodes
        /// therefore count as element references for removal, pruning and duplication.
        /// </summary>
        private static Dictionary<string, string> CreatePropertyMetadata(
            long elementId,
            int propertyNumber,
            Dictionary<string, string> metadata)
        {
            var result = CloneMetadata(metadata);
            result["PropertyElementId"] = elementId.ToString();
            result["PropertyNumber"] = propertyNumber.ToString();
            result["SemanticRole"] = "PropertyBinding";
            result["ConstraintValueSource"] = ConstraintValueSource.Parameter.ToString();
            return result;
        }

        /// <summary>
        /// Uses the same Usage value as the dimension constraint metadata, and marks the value
        /// source as Parameter.
        /// </summary>
        private static Dictionary<string, string> CreateDimensionLabelMetadata(long dimensionElementId, Dictionary<string, string> metadata)
        {
            var result = CloneMetadata(metadata);
            result["DimensionElementId"] = dimensionElementId.ToString();
            result["Usage"] = "DocumentDimensionLabelMvp";
            result["SemanticRole"] = "DimensionExpression";
            result["ConstraintKind"] = ConstraintKind.Dimension.ToString();
            result["ConstraintValueSource"] = ConstraintValueSource.Parameter.ToString();
            return result;
        }

        /// <summary>
        /// Builds a fresh dictionary with no caller metadata. SemanticRole is
        /// ReferencePlaneConstraint only for that kind and DimensionConstraintBridge for every
        /// other kind.
        /// </summary>
        private static Dictionary<string, string> CreateDimensionConstraintMetadata(long dimensionElementId, ConstraintKind constraintKind)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Usage"] = "DocumentDimensionLabelMvp",
                ["DimensionElementId"] = dimensionElementId.ToString(),
                ["ConstraintKind"] = constraintKind.ToString(),
                ["ConstraintValueSource"] = ConstraintValueSource.Dimension.ToString(),
                ["SemanticRole"] = constraintKind == ConstraintKind.ReferencePlaneConstraint
                    ? "ReferencePlaneConstraint"
                    : "DimensionConstraintBridge",
                ["BridgeKind"] = "ExpressionToSemantic"
            };
        }

        /// <summary>
        /// The element's own metadata is copied first and the fixed keys overwrite it. Optional
        /// keys are written only when their source value is present. Subtype-specific keys are
        /// added for alignment, geometric and lock constraints. A null element yields an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> CreateConstraintElementMetadata(LcConstraintElement constraintElement)
        {
            var result = CloneMetadata(constraintElement?.Metadata);
            if (constraintElement == null)
            {
                return result;
            }

            result["ConstraintElementId"] = constraintElement.Id.ToString(CultureInfo.InvariantCulture);
            result["ConstraintKind"] = constraintElement.ConstraintKind.ToString();
            result["ConstraintValueSource"] = constraintElement.ValueSource.ToString();
            result["SemanticRole"] = ResolveConstraintElementSemanticRole(constraintElement.ConstraintKind);
            if (!string.IsNullOrWhiteSpace(constraintElement.Axis))
            {
                result["ConstraintAxis"] = constraintElement.Axis;
            }

            if (!string.IsNullOrWhiteSpace(constraintElement.ParameterName))
            {
                result["ParameterParticipatesInPropagation"] = constraintElement.ParameterName;
            }

            if (constraintElement.SourceRevitConstraintId.HasValue)
            {
                result["SourceRevitConstraintId"] = constraintElement.SourceRevitConstraintId.Value.ToString(CultureInfo.InvariantCulture);
            }

            if (constraintElement is LcAlignmentConstraint alignment)
            {
                result["AlignmentType"] = alignment.AlignmentType.ToString();
            }

            if (constraintElement is LcGeometricConstraint geometric)
            {
                result["GeometricConstraintType"] = geometric.GeometricType.ToString();
            }

            if (constraintElement is LcLockConstraint lockConstraint)
            {
                if (lockConstraint.LinkedDimensionId > 0)
                {
                    result["LinkedDimensionId"] = lockConstraint.LinkedDimensionId.ToString(CultureInfo.InvariantCulture);
                }
                // Formatted with "G" and the invariant culture, so 1.5 is stored as "1.5"
                // regardless of locale.
                result["LockedValue"] = lockConstraint.LockedValue.ToString("G", CultureInfo.InvariantCulture);
            }

            if (constraintElement.HasDirection && constraintElement.Direction != null)
            {
                result["SketchConstraintDirectionX"] = constraintElement.Direction.X.ToString("G", CultureInfo.InvariantCulture);
                result["SketchConstraintDirectionY"] = constraintElement.Direction.Y.ToString("G", CultureInfo.InvariantCulture);
                result["SketchConstraintDirectionZ"] = constraintElement.Direction.Z.ToString("G", CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// Extends the constraint metadata with keys naming the target element. A reference plane
        /// target driven by an Alignment constraint is flagged; a model line target gets its axis,
        /// update mode and anchor when they are set.
        /// </summary>
        private static Dictionary<string, string> CreateConstraintElementTargetMetadata(
            LcConstraintElement constraintElement,
            DimensionConstraintTarget target)
        {
            var result = CreateConstraintElementMetadata(constraintElement);
            switch (target.NodeType)
            {
                case DriveNodeType.ReferencePlane:
                    result["ReferencePlaneElementId"] = target.ElementId.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(target.Axis))
                    {
                        result["ReferencePlaneAxis"] = target.Axis;
                    }

                    if (constraintElement?.ConstraintKind == ConstraintKind.Alignment)
                    {
                        result["ReferencePlaneDrivenByAlignment"] = bool.TrueString;
                    }
                    break;
                case DriveNodeType.ModelLine:
                    result["ModelLineElementId"] = target.ElementId.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(target.Axis))
                    {
                        result["ModelLineUpdateAxis"] = target.Axis;
                    }
                    if (!string.IsNullOrWhiteSpace(target.UpdateMode))
                    {
                        result["ModelLineUpdateMode"] = target.UpdateMode;
                    }
                    if (!string.IsNullOrWhiteSpace(target.Anchor))
                    {
                        result["ModelLineAnchor"] = target.Anchor;
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Maps both alignment kinds to "AlignmentConstraint", ReferencePlaneConstraint to itself,
        /// and every other kind to "DimensionConstraintBridge".
        /// </summary>
        private static string ResolveConstraintElementSemanticRole(ConstraintKind constraintKind)
        {
            return constraintKind switch
            {
                ConstraintKind.Alignment or ConstraintKind.InstanceAlignment => "AlignmentConstraint",
                ConstraintKind.ReferencePlaneConstraint => "ReferencePlaneConstraint",
                _ => "DimensionConstraintBridge"
            };
        }

        /// <summary>
        /// A blank axis is stored as "X". SemanticRole follows the constraint kind as in
        /// CreateDimensionConstraintMetadata.
        /// </summary>
        private static Dictionary<string, string> CreateReferencePlaneConstraintMetadata(
            long referencePlaneElementId,
            ConstraintKind constraintKind,
            string axis)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Usage"] = "DocumentDimensionLabelMvp",
                ["ReferencePlaneElementId"] = referencePlaneElementId.ToString(),
                ["ReferencePlaneAxis"] = string.IsNullOrWhiteSpace(axis) ? "X" : axis,
                ["ReferencePlaneRole"] = "ReferencePlane",
                ["ConstraintKind"] = constraintKind.ToString(),
                ["ConstraintValueSource"] = ConstraintValueSource.Dimension.ToString(),
                ["SemanticRole"] = constraintKind == ConstraintKind.ReferencePlaneConstraint
                    ? "ReferencePlaneConstraint"
                    : "DimensionConstraintBridge"
            };
        }

        /// <summary>
        /// All three rule values must be non-blank or InvalidOperationException is thrown.
        /// SemanticRole is AlignmentConstraint only for the Alignment kind.
        /// </summary>
        private static Dictionary<string, string> CreateModelLineConstraintMetadata(
            ConstraintKind constraintKind,
            string updateMode,
            string axis,
            string anchor)
        {
            if (string.IsNullOrWhiteSpace(updateMode) || string.IsNullOrWhiteSpace(axis) || string.IsNullOrWhiteSpace(anchor))
            {
                throw new InvalidOperationException("ModelLine 约束 metadata 缺少 updateMode/updateAxis/anchor。 ");
            }

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Usage"] = "DocumentDimensionLabelMvp",
                ["ModelLineUpdateMode"] = updateMode,
                ["ModelLineUpdateAxis"] = axis,
                ["ModelLineAnchor"] = anchor,
                ["ConstraintKind"] = constraintKind.ToString(),
                ["ConstraintValueSource"] = ConstraintValueSource.Dimension.ToString(),
                ["SemanticRole"] = constraintKind == ConstraintKind.Alignment
                    ? "AlignmentConstraint"
                    : "DimensionConstraintBridge"
            };
        }

        /// <summary>
        /// Copies the caller metadata, then forces the SketchProfile kind, the Direct value source
        /// and the sketch semantic tag. The plane key is always written, as an empty string when
        /// null, while host, geometry and role keys are written only when non-blank.
        /// </summary>
        private static Dictionary<string, string> CreateSketchMetadata(
            Dictionary<string, string> metadata,
            string sketchPlaneKey,
            string sketchHostKey,
            string geometryHostKey,
            string profileRole)
        {
            var result = CloneMetadata(metadata);
            result["ConstraintKind"] = ConstraintKind.SketchProfile.ToString();
            result["ConstraintValueSource"] = ConstraintValueSource.Direct.ToString();
            result["SketchSemantic"] = "LightweightSketch";
            result["SketchPlaneKey"] = sketchPlaneKey ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(sketchHostKey))
            {
                result["SketchHostKey"] = sketchHostKey;
            }

            if (!string.IsNullOrWhiteSpace(geometryHostKey))
            {
                result["GeometryHostKey"] = geometryHostKey;
            }

            if (!string.IsNullOrWhiteSpace(profileRole))
            {
                result["ProfileRole"] = profileRole;
            }

            return result;
        }

        /// <summary>
        /// Null uuids are stored as empty strings. The dictionary holds no element id key, so
        /// symbol binding nodes are not matched by element id.
        /// </summary>
        private static Dictionary<string, string> CreateSymbolPropertyMetadata(
            string definitionUuid,
            string symbolUuid,
            int propertyNumber,
            Dictionary<string, string> metadata)
        {
            var result = CloneMetadata(metadata);
            result["ComponentDefinitionUuid"] = definitionUuid ?? string.Empty;
            result["ComponentSymbolUuid"] = symbolUuid ?? string.Empty;
            result["PropertyNumber"] = propertyNumber.ToString();
            result["SemanticRole"] = "SymbolPropertyBinding";
            result["ConstraintValueSource"] = ConstraintValueSource.Parameter.ToString();
            result["SymbolBindingOwner"] = "Symbol";
            return result;
        }

        /// <summary>
        /// Collects every id that appears as an edge endpoint and removes Parameter nodes absent
        /// from that set. Unconnected nodes of any other type stay.
        /// </summary>
        private static void RemoveOrphanParameterNodes(DriveGraphTemplate template)
        {
            if (template?.Nodes == null)
            {
                return;
            }

            template.Edges ??= new List<DriveEdgeTemplate>();
            var referencedNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edge in template.Edges.Where(item => item != null))
            {
                if (!string.IsNullOrWhiteSpace(edge.FromNodeId))
                {
                    _ = referencedNodeIds.Add(edge.FromNodeId);
                }

                if (!string.IsNullOrWhiteSpace(edge.ToNodeId))
                {
                    _ = referencedNodeIds.Add(edge.ToNodeId);
                }
            }

            template.Nodes.RemoveAll(node => node != null
                                             && node.NodeType == DriveNodeType.Parameter
                                             && !referencedNodeIds.Contains(node.NodeId));
        }

        /// <summary>
        /// True when any one of the three rule values is non-blank.
        /// </summary>
        private static bool NeedsConstraintRule(string axis, string updateMode, string anchor)
        {
            return !string.IsNullOrWhiteSpace(axis)
                || !string.IsNullOrWhiteSpace(updateMode)
                || !string.IsNullOrWhiteSpace(anchor);
        }

        /// <summary>
        /// Parsing ignores case, so "referenceplaneconstraint" resolves to
        /// ReferencePlaneConstraint. A missing, unparsable or Unknown value falls back, which is
        /// Dimension by default.
        /// </summary>
        private static ConstraintKind ResolveConstraintKindFromMetadata(Dictionary<string, string> metadata, ConstraintKind fallback = ConstraintKind.Dimension)
        {
            if (metadata != null
                && metadata.TryGetValue("ConstraintKind", out var raw)
                && Enum.TryParse<ConstraintKind>(raw, ignoreCase: true, out var constraintKind)
                && constraintKind != ConstraintKind.Unknown)
            {
                return constraintKind;
            }

            return fallback;
        }

        /// <summary>
        /// Null lists count as empty, so a template with all three lists null is empty.
        /// </summary>
        private static bool IsEmptyTemplate(DriveGraphTemplate template)
        {
            return (template.Nodes?.Count ?? 0) == 0
                   && (template.Edges?.Count ?? 0) == 0
                   && (template.Sketches?.Count ?? 0) == 0;
        }

        /// <summary>
        /// Matches either the exact source key, ignoring case, or the element id found in the
        /// metadata. For example, "ModelLine:9" matches by source key, and "9" matches a node whose
        /// ModelLineElementId is "9".
        /// </summary>
        private static bool MatchesNode(DriveNodeTemplate node, string elementKeyOrId)
        {
            if (node == null)
            {
                return false;
            }

            if (string.Equals(node.SourceKey, elementKeyOrId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return TryGetElementId(node.Metadata, out var elementId)
                   && string.Equals(elementId, elementKeyOrId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches when the plane, host or geometry key equals the argument, when any of those keys
        /// is in removedSourceKeys, or when the sketch metadata carries the argument as its element
        /// id.
        /// </summary>
        private static bool MatchesSketch(
            SketchTemplate sketch,
            string elementKeyOrId,
            HashSet<string> removedSourceKeys)
        {
            if (sketch == null)
            {
                return false;
            }

            if (string.Equals(sketch.SketchPlaneKey, elementKeyOrId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sketch.SketchHostKey, elementKeyOrId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sketch.GeometryHostKey, elementKeyOrId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (removedSourceKeys != null
                && (removedSourceKeys.Contains(sketch.SketchPlaneKey)
                    || removedSourceKeys.Contains(sketch.SketchHostKey)
                    || removedSourceKeys.Contains(sketch.GeometryHostKey)))
            {
                return true;
            }

            return TryGetElementId(sketch.Metadata, out var elementId)
                   && string.Equals(elementId, elementKeyOrId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only nodes that carry an element id after rewriting are copied, with fresh ids. Nodes
        /// without one, such as plain parameter nodes, are left out. At least one copied node must
        /// have had a mapped id. For example, nodes for dimension "7" and reference plane "5"
        /// joined by an edge, with map {"7":"70"}, copy both nodes (plane keeps "5") and the edge.
        /// </summary>
        private static DriveGraphTemplate DuplicateTemplateForElements(
            DriveGraphTemplate template,
            IReadOnlyDictionary<string, string> elementIdMap)
        {
            if (template == null || elementIdMap == null || elementIdMap.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(template.GraphId)
                && template.GraphId.StartsWith("constraint-element:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var newNodes = new List<DriveNodeTemplate>();
            var nodeIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var anyMapped = false;
            foreach (var node in template.Nodes ?? [])
            {
                if (!TryRewriteNode(node, elementIdMap, out var rewrittenNode))
                {
                    continue;
                }

                if (TryGetElementId(node.Metadata, out var originalElementId) && elementIdMap.ContainsKey(originalElementId))
                {
                    anyMapped = true;
                }

                newNodes.Add(rewrittenNode);
                // Maps old node ids to the new ones, so edges are copied only when both their
                // endpoints were copied.
                nodeIdMap[node.NodeId] = rewrittenNode.NodeId;
            }

            if (newNodes.Count == 0 || !anyMapped)
            {
                return null;
            }

            var newEdges = new List<DriveEdgeTemplate>();
            foreach (var edge in template.Edges ?? [])
            {
                if (edge == null
                    || !nodeIdMap.TryGetValue(edge.FromNodeId, out var newFromNodeId)
                    || !nodeIdMap.TryGetValue(edge.ToNodeId, out var newToNodeId))
                {
                    continue;
                }

                newEdges.Add(new DriveEdgeTemplate
                {
                    EdgeId = Guid.NewGuid().ToString("N"),
                    FromNodeId = newFromNodeId,
                    ToNodeId = newToNodeId,
                    EdgeType = edge.EdgeType,
                    ForwardEnabled = edge.ForwardEnabled,
                    BackwardEnabled = edge.BackwardEnabled,
                    Priority = edge.Priority,
                    Metadata = RewriteMetadata(CloneMetadata(edge.Metadata), elementIdMap)
                });
            }

            // selectedSourceKeys holds the new source keys of copied nodes, and sourceKeyMap maps
            // each old source key to its new one. Sketch rewriting uses both to remap host keys
            // and to drop sketches whose hosts were not copied.
            var selectedSourceKeys = new HashSet<string>(newNodes
                .Where(node => !string.IsNullOrWhiteSpace(node.SourceKey))
                .Select(node => node.SourceKey), StringComparer.OrdinalIgnoreCase);
            var sourceKeyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in template.Nodes ?? [])
            {
                if (node == null || string.IsNullOrWhiteSpace(node.SourceKey) || !nodeIdMap.TryGetValue(node.NodeId, out var newNodeId))
                {
                    continue;
                }

                var newNode = newNodes.FirstOrDefault(n => string.Equals(n.NodeId, newNodeId, StringComparison.OrdinalIgnoreCase));
                if (newNode != null && !string.IsNullOrWhiteSpace(newNode.SourceKey))
                {
                    sourceKeyMap[node.SourceKey] = newNode.SourceKey;
                }
            }

            var newSketches = new List<SketchTemplate>();
            foreach (var sketch in template.Sketches ?? [])
            {
                var rewrittenSketch = RewriteSketch(sketch, selectedSourceKeys, sourceKeyMap, elementIdMap);
                if (rewrittenSketch != null)
                {
                    newSketches.Add(rewrittenSketch);
                }
            }

            if (newEdges.Count == 0 && newSketches.Count == 0)
            {
                return null;
            }

            // The copy's id appends ":duplicate:" and a 32-digit hex guid to the original id, so
            // it never collides with the source template. A non-blank name gets a "_duplicate"
            // suffix.
            var duplicate = new DriveGraphTemplate
            {
                GraphId = $"{template.GraphId}:duplicate:{Guid.NewGuid():N}",
                Name = string.IsNullOrWhiteSpace(template.Name) ? null : template.Name + "_duplicate",
                Version = template.Version,
                Source = template.Source,
                Nodes = newNodes,
                Edges = newEdges,
                Sketches = newSketches
            };
            duplicate.RebuildNodeMap();
            return duplicate;
        }

        /// <summary>
        /// Metadata is rewritten before the element id is read, so the new source key is built from
        /// the mapped id. Nodes without any element id are rejected. The node id is always a new
        /// guid.
        /// </summary>
        private static bool TryRewriteNode(
            DriveNodeTemplate node,
            IReadOnlyDictionary<string, string> elementIdMap,
            out DriveNodeTemplate rewrittenNode)
        {
            rewrittenNode = null;
            if (node == null)
            {
                return false;
            }

            var metadata = RewriteMetadata(CloneMetadata(node.Metadata), elementIdMap);
            if (!TryGetElementId(metadata, out var elementId))
            {
                return false;
            }

            rewrittenNode = new DriveNodeTemplate
            {
                NodeId = Guid.NewGuid().ToString("N"),
                NodeType = node.NodeType,
                Name = node.Name,
                SourceKey = RewriteSourceKey(node.SourceKey, node.NodeType, elementId, metadata),
                Metadata = metadata
            };
            return true;
        }

        /// <summary>
        /// Host keys are remapped through sourceKeyMap. A sketch is dropped when a non-blank host
        /// or geometry key is not among the copied nodes' source keys, and blank keys become null.
        /// The plane key is kept, or taken from metadata when blank.
        /// </summary>
        private static SketchTemplate RewriteSketch(
            SketchTemplate sketch,
            HashSet<string> selectedSourceKeys,
            Dictionary<string, string> sourceKeyMap,
            IReadOnlyDictionary<string, string> elementIdMap)
        {
            if (sketch == null)
            {
                return null;
            }

            var sketchHostKey = RewriteKeyByMap(sketch.SketchHostKey, sourceKeyMap);
            var geometryHostKey = RewriteKeyByMap(sketch.GeometryHostKey, sourceKeyMap);
            if (!string.IsNullOrWhiteSpace(sketchHostKey) && !selectedSourceKeys.Contains(sketchHostKey))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(geometryHostKey) && !selectedSourceKeys.Contains(geometryHostKey))
            {
                return null;
            }

            var metadata = RewriteSketchMetadata(CloneMetadata(sketch.Metadata), elementIdMap, sourceKeyMap);
            return new SketchTemplate
            {
                SketchId = Guid.NewGuid().ToString("N"),
                SketchPlaneKey = RewriteSketchPlaneKey(sketch.SketchPlaneKey, metadata),
                SketchHostKey = sketchHostKey,
                GeometryHostKey = geometryHostKey,
                ProfileRole = sketch.ProfileRole,
                ConstraintKind = sketch.ConstraintKind,
                ValueSource = sketch.ValueSource,
                Metadata = metadata
            }.NormalizeSemantics();
        }

        /// <summary>
        /// Blank keys become null. Keys not in the map, or mapped to a blank value, are returned
        /// unchanged.
        /// </summary>
        private static string RewriteKeyByMap(string key, Dictionary<string, string> sourceKeyMap)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return sourceKeyMap != null && sourceKeyMap.TryGetValue(key, out var rewritten) && !string.IsNullOrWhiteSpace(rewritten)
                ? rewritten
                : key;
        }

        /// <summary>
        /// Element id keys are rewritten first, then the keys whose values are node source keys,
        /// each through sourceKeyMap. Values absent from the map stay as they were.
        /// </summary>
        private static Dictionary<string, string> RewriteSketchMetadata(
            Dictionary<string, string> metadata,
            IReadOnlyDictionary<string, string> elementIdMap,
            Dictionary<string, string> sourceKeyMap)
        {
            metadata = RewriteMetadata(metadata, elementIdMap);
            RewriteMetadataKeyByMap(metadata, "SketchHostKey", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "GeometryHostKey", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "SketchEntityStartDofKey", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "SketchEntityEndDofKey", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "SketchConstraintPointDofKey", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "SketchConstraintBaseDofKey", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "SketchEntityId", sourceKeyMap);
            RewriteMetadataKeyByMap(metadata, "SketchLoopId", sourceKeyMap);
            return metadata;
        }

        private static void RewriteMetadataKeyByMap(
            Dictionary<string, string> metadata,
            string key,
            Dictionary<string, string> sourceKeyMap)
        {
            if (metadata == null || sourceKeyMap == null || !metadata.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            if (sourceKeyMap.TryGetValue(raw, out var rewritten) && !string.IsNullOrWhiteSpace(rewritten))
            {
                metadata[key] = rewritten;
            }
        }

        /// <summary>
        /// Rewrites the seven element id keys in place. A null input becomes a new empty
        /// dictionary, which is returned.
        /// </summary>
        private static Dictionary<string, string> RewriteMetadata(
            Dictionary<string, string> metadata,
            IReadOnlyDictionary<string, string> elementIdMap)
        {
            metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            RewriteElementId(metadata, "DimensionElementId", elementIdMap);
            RewriteElementId(metadata, "ReferencePlaneElementId", elementIdMap);
            RewriteElementId(metadata, "ModelLineElementId", elementIdMap);
            RewriteElementId(metadata, "GeometryHostElementId", elementIdMap);
            RewriteElementId(metadata, "PropertyElementId", elementIdMap);
            RewriteElementId(metadata, "ConstraintElementId", elementIdMap);
            RewriteElementId(metadata, "SketchEntityModelLineElementId", elementIdMap);
            return metadata;
        }

        /// <summary>
        /// Ids absent from the map, or mapped to a blank value, are left unchanged. The lookup uses
        /// the map's own comparer.
        /// </summary>
        private static void RewriteElementId(
            Dictionary<string, string> metadata,
            string key,
            IReadOnlyDictionary<string, string> elementIdMap)
        {
            if (metadata == null || elementIdMap == null || !metadata.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            if (elementIdMap.TryGetValue(raw, out var newId) && !string.IsNullOrWhiteSpace(newId))
            {
                metadata[key] = newId;
            }
        }

        /// <summary>
        /// Dimension, reference plane, model line and geometry host nodes get "Type:{id}" keys, so
        /// a model line with new id "90" becomes "ModelLine:90". Sketch hosts prefer a
        /// SketchHostKey from metadata. Every other node type keeps its original key.
        /// </summary>
        private static string RewriteSourceKey(
            string sourceKey,
            DriveNodeType nodeType,
            string elementId,
            Dictionary<string, string> metadata)
        {
            if (string.IsNullOrWhiteSpace(elementId))
            {
                return sourceKey;
            }

            return nodeType switch
            {
                DriveNodeType.Dimension => $"Dimension:{elementId}",
                DriveNodeType.ReferencePlane => $"ReferencePlane:{elementId}",
                DriveNodeType.ModelLine => $"ModelLine:{elementId}",
                DriveNodeType.GeometryHost => $"GeometryHost:{elementId}",
                DriveNodeType.SketchHost => metadata != null && metadata.TryGetValue("SketchHostKey", out var hostKey) && !string.IsNullOrWhiteSpace(hostKey)
                    ? hostKey
                    : $"SketchHost:{elementId}",
                _ => sourceKey
            };
        }

        /// <summary>
        /// A non-blank key is kept as is. Otherwise the metadata's SketchPlaneKey is used when
        /// present.
        /// </summary>
        private static string RewriteSketchPlaneKey(string sketchPlaneKey, Dictionary<string, string> metadata)
        {
            if (!string.IsNullOrWhiteSpace(sketchPlaneKey))
            {
                return sketchPlaneKey;
            }

            return metadata != null && metadata.TryGetValue("SketchPlaneKey", out var raw) ? raw : sketchPlaneKey;
        }

        /// <summary>
        /// The keys are tried in a fixed order and the first non-blank value wins. Metadata holding
        /// both DimensionElementId "7" and PropertyElementId "42" therefore yields "7".
        /// </summary>
        private static bool TryGetElementId(Dictionary<string, string> metadata, out string elementId)
        {
            elementId = null;
            if (metadata == null)
            {
                return false;
            }

            foreach (var key in new[] { "DimensionElementId", "ReferencePlaneElementId", "ModelLineElementId", "GeometryHostElementId", "PropertyElementId", "ConstraintElementId" })
            {
                if (metadata.TryGetValue(key, out elementId) && !string.IsNullOrWhiteSpace(elementId))
                {
                    return true;
                }
            }

            elementId = null;
            return false;
        }

        /// <summary>
        /// Only LcReference entries with a positive element id count. The primary is the element's
        /// PrimaryReference, else the first reference with the Primary role, else the first
        /// reference. A blank axis defaults to "X". The primary instance and any Primary-role
        /// reference are skipped, and duplicate targets collapse with null fields treated as empty.
        /// </summary>
        private static List<DimensionConstraintTarget> ResolveConstraintElementTargets(LcConstraintElement constraintElement)
        {
            var targets = new List<DimensionConstraintTarget>();
            if (constraintElement == null)
            {
                return targets;
            }

            var references = constraintElement.References?
                .OfType<LcReference>()
                .Where(reference => reference?.Ele != null && reference.Ele.Id > 0)
                .ToList() ?? [];
            if (references.Count == 0)
            {
                return targets;
            }

            var primaryReference = constraintElement.PrimaryReference
                ?? references.OfType<LcConstraintReference>().FirstOrDefault(reference => reference?.Role == ConstraintReferenceRole.Primary)
                ?? references.FirstOrDefault();
            if (primaryReference == null)
            {
                return targets;
            }

            var axis = string.IsNullOrWhiteSpace(constraintElement.Axis) ? "X" : constraintElement.Axis;
            foreach (var reference in references)
            {
                if (reference == null || ReferenceEquals(reference, primaryReference))
                {
                    continue;
                }

                if (reference is LcConstraintReference constraintReference
                    && constraintReference.Role == ConstraintReferenceRole.Primary)
                {
                    continue;
                }

                if (!TryCreateDimensionConstraintTarget(primaryReference, reference, axis, out var target))
                {
                    continue;
                }
                targets.Add(target);
            }

            return targets
                .GroupBy(target => new
                {
                    target.ElementId,
                    target.NodeType,
                    Axis = target.Axis ?? string.Empty,
                    UpdateMode = target.UpdateMode ?? string.Empty,
                    Anchor = target.Anchor ?? string.Empty
                })
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// A work plane element becomes a ReferencePlane target. A line element becomes a ModelLine
        /// target with an update mode and anchor. Anything else, or a reference without a positive
        /// element id, yields no target. The primary reference is only used to choose a line's
        /// anchor.
        /// </summary>
        private static bool TryCreateDimensionConstraintTarget(
            LcReference primaryReference,
            LcReference drivenReference,
            string axis,
            out DimensionConstraintTarget target)
        {
            target = null;
            if (drivenReference?.Ele == null || drivenReference.Ele.Id <= 0)
            {
                return false;
            }

            if (drivenReference.Ele is LcWorkPlane3d)
            {
                target = new DimensionConstraintTarget
                {
                    ElementId = drivenReference.Ele.Id,
                    NodeType = DriveNodeType.ReferencePlane,
                    Axis = axis
                };
                return true;
            }

            if (drivenReference.Ele is LcLine3d line3d)
            {
                ResolveModelLineConstraintRule(primaryReference, drivenReference, line3d, axis, out var updateMode, out var anchor);
                target = new DimensionConstraintTarget
                {
                    ElementId = drivenReference.Ele.Id,
                    NodeType = DriveNodeType.ModelLine,
                    Axis = axis,
                    UpdateMode = updateMode,
                    Anchor = anchor
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always returns a new template. Its name comes from the constraint type's display name or
        /// the runtime type name, and its source is "AlbeDor". Each resolved target gets a node
        /// keyed "ReferencePlane:{id}" or "ModelLine:{id}" and a forward-only Semantic edge from
        /// the constraint node, with priority 0.
        /// </summary>
        private DriveGraphTemplate BuildConstraintElementTemplate(LcConstraintElement constraintElement, string graphId)
        {
            var builder = new DriveGraphTemplateBuilder(_document);
            var template = builder.CreateTemplate(
                constraintElement.Type?.DispalyName ?? constraintElement.GetType().Name ?? nameof(LcConstraintElement),
                "AlbeDor",
                graphId: graphId);
            var adapter = new DriveGraphAdapter(builder, template);
            var constraintKey = CreateConstraintElementKey(constraintElement.Id, constraintElement.ConstraintKind);
            var constraintMetadata = CreateConstraintElementMetadata(constraintElement);
            var constraintNode = adapter.AddConstraintNode(
                constraintKey,
                constraintElement.ConstraintKind,
                constraintElement.Type?.DispalyName,
                constraintMetadata);

            foreach (var target in ResolveConstraintElementTargets(constraintElement))
            {
                if (target.ElementId <= 0)
                {
                    continue;
                }

                var targetMetadata = CreateConstraintElementTargetMetadata(constraintElement, target);
                var targetNode = target.NodeType switch
                {
                    DriveNodeType.ReferencePlane => adapter.AddReferencePlaneNode(
                        $"ReferencePlane:{target.ElementId}",
                        target.ElementId,
                        "ReferencePlane",
                        null,
                        targetMetadata),
                    DriveNodeType.ModelLine => adapter.AddModelLineNode(
                        $"ModelLine:{target.ElementId}",
                        target.ElementId,
                        null,
                        targetMetadata),
                    _ => null
                };
                if (targetNode != null)
                {
                    _ = GetOrCreateEdge(
                        template,
                        builder,
                        constraintNode,
                        targetNode,
                        DriveEdgeType.Semantic,
                        forwardEnabled: true,
                        backwardEnabled: false,
                        priority: 0,
                        metadata: targetMetadata);
                }
            }

            template.RebuildNodeMap();
            return template;
        }

        /// <summary>
        /// Picks the axis with the largest absolute direction component; ties prefer X, then Y. For
        /// example, (0.6, -0.8, 0) gives "Y", and (0.7071, 0.7071, 0) gives "X". A missing
        /// direction gives "X".
        /// </summary>
        private static string ResolveDimensionAxis(Line3d line)
        {
            var direction = line?.Dir;
            if (direction == null)
            {
                return "X";
            }

            var absX = Math.Abs(direction.X);
            var absY = Math.Abs(direction.Y);
            var absZ = Math.Abs(direction.Z);
            if (absX >= absY && absX >= absZ)
            {
                return "X";
            }

            if (absY >= absX && absY >= absZ)
            {
                return "Y";
            }

            return "Z";
        }

        /// <summary>
        /// The point comes from the reference's global point, else the work plane origin, else the
        /// chosen line endpoint, else the 3D element's position. Any axis other than Y or Z reads
        /// X.
        /// </summary>
        private static bool TryResolveReferenceAxisCoordinate(LcReference reference, string axis, out double axisValue)
        {
            axisValue = 0d;
            if (reference == null)
            {
                return false;
            }

            Vector3 point = null;
            if (reference.GlobalPoint != null)
            {
                point = reference.GlobalPoint.Clone();
            }
            else if (reference.Ele is LcWorkPlane3d workPlaneElement)
            {
                point = workPlaneElement.WorkPlane?.Origin?.Clone();
            }
            else if (reference.Ele is LcLine3d line3d)
            {
                point = ResolveDrivenModelLinePoint(line3d, axis, reference);
            }
            else if (reference.Ele is IElement3d element3d)
            {
                point = element3d.Transform3d?.Position?.Clone();
            }

            if (point == null)
            {
                return false;
            }

            axisValue = axis switch
            {
                "X" => point.X,
                "Y" => point.Y,
                "Z" => point.Z,
                _ => point.X
            };
            return true;
        }

        /// <summary>
        /// When one endpoint is missing, the other is returned. With a global point, the nearer
        /// endpoint wins, with ties going to start. Otherwise the endpoint with the larger absolute
        /// coordinate on the axis wins, so on X, (−2,0,0) to (5,0,0) returns the end.
        /// </summary>
        private static Vector3 ResolveDrivenModelLinePoint(LcLine3d line3d, string axis, LcReference reference)
        {
            if (line3d == null)
            {
                return null;
            }

            var start = line3d.Start?.Clone();
            var end = line3d.End?.Clone();
            if (start == null)
            {
                return end;
            }

            if (end == null)
            {
                return start;
            }

            if (reference?.GlobalPoint != null)
            {
                var distanceToStart = start.DistanceTo(reference.GlobalPoint);
                var distanceToEnd = end.DistanceTo(reference.GlobalPoint);
                return distanceToStart <= distanceToEnd ? start : end;
            }

            var startAxis = GetAxisValue(start, axis);
            var endAxis = GetAxisValue(end, axis);
            return Math.Abs(startAxis) >= Math.Abs(endAxis) ? start : end;
        }

        /// <summary>
        /// The update mode is resolved first because the anchor depends on it.
        /// </summary>
        private static void ResolveModelLineConstraintRule(
            LcReference primaryReference,
            LcReference drivenReference,
            LcLine3d line3d,
            string axis,
            out string updateMode,
            out string anchor)
        {
            updateMode = ResolveModelLineUpdateMode(drivenReference, line3d, axis);
            anchor = ResolveModelLineAnchor(primaryReference, drivenReference, line3d, axis, updateMode);
        }

        /// <summary>
        /// Linear references and references without a global point translate the whole line. So
        /// does a line whose endpoints share the same coordinate on the axis, within FloatEQ
        /// tolerance. For example, on X, (0,0,0) to (0,5,0) gives TranslateWhole, while (0,0,0) to
        /// (5,0,0) with a point gives TranslateEnd.
        /// </summary>
        private static string ResolveModelLineUpdateMode(LcReference drivenReference, LcLine3d line3d, string axis)
        {
            if (drivenReference?.EleRefType == ElementReferenceType.REFERENCE_TYPE_LINEAR)
            {
                return "TranslateWhole";
            }

            if (drivenReference?.GlobalPoint == null)
            {
                return "TranslateWhole";
            }

            var startAxis = GetAxisValue(line3d?.Start, axis);
            var endAxis = GetAxisValue(line3d?.End, axis);
            if (MathEx.FloatEQ(startAxis, endAxis))
            {
                return "TranslateWhole";
            }

            return "TranslateEnd";
        }

        /// <summary>
        /// TranslateWhole and missing endpoints always anchor at Start. With a driven point, the
        /// opposite end is the anchor: on (0,0,0) to (5,0,0), a point at (5,0,0) gives "Start", and
        /// ties give "End". Otherwise the endpoint nearer the primary point, or with the smaller
        /// absolute axis coordinate, is the anchor.
        /// </summary>
        private static string ResolveModelLineAnchor(
            LcReference primaryReference,
            LcReference drivenReference,
            LcLine3d line3d,
            string axis,
            string updateMode)
        {
            if (string.Equals(updateMode, "TranslateWhole", StringComparison.OrdinalIgnoreCase))
            {
                return "Start";
            }

            if (line3d?.Start == null || line3d.End == null)
            {
                return "Start";
            }

            if (drivenReference?.GlobalPoint != null)
            {
                var distanceToStart = line3d.Start.DistanceTo(drivenReference.GlobalPoint);
                var distanceToEnd = line3d.End.DistanceTo(drivenReference.GlobalPoint);
                return distanceToStart <= distanceToEnd ? "End" : "Start";
            }

            if (primaryReference?.GlobalPoint != null)
            {
                var distanceToStart = line3d.Start.DistanceTo(primaryReference.GlobalPoint);
                var distanceToEnd = line3d.End.DistanceTo(primaryReference.GlobalPoint);
                return distanceToStart <= distanceToEnd ? "Start" : "End";
            }

            var startAxis = GetAxisValue(line3d.Start, axis);
            var endAxis = GetAxisValue(line3d.End, axis);
            return Math.Abs(startAxis) <= Math.Abs(endAxis) ? "Start" : "End";
        }

        /// <summary>
        /// A null point reads 0, and any axis other than Y or Z reads X.
        /// </summary>
        private static double GetAxisValue(Vector3 point, string axis)
        {
            if (point == null)
            {
                return 0d;
            }

            return axis switch
            {
                "X" => point.X,
                "Y" => point.Y,
                "Z" => point.Z,
                _ => point.X
            };
        }

        /// <summary>
        /// Always returns a new case-insensitive dictionary. Copying a source whose keys differ
        /// only by case throws, because the Dictionary constructor rejects duplicates under the new
        /// comparer.
        /// </summary>
        private static Dictionary<string, string> CloneMetadata(Dictionary<string, string> metadata)
        {
            if (metadata == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overwrites matching keys and never removes any. A null target or source makes this a
        /// no-op.
        /// </summary>
        private static void MergeMetadata(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (var item in source)
            {
                target[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Shared result of both the dimension and the constraint-element target resolvers.
        /// UpdateMode and Anchor are set only for ModelLine targets.
        /// </summary>
        private sealed class DimensionConstraintTarget
        {
            public long ElementId { get; init; }

            public DriveNodeType NodeType { get; init; }

            public string Axis { get; init; }

            public string UpdateMode { get; init; }

            public string Anchor { get; init; }
        }
    }
}
