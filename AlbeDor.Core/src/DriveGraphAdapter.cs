/*
 * Builds a drive graph template from typed calls for parameters, dimensions, reference planes,
 * constraints, model lines, sketch hosts and Sketch2D entities, turning each into string-keyed
 * nodes and edges. Every node request goes through AddNode to the builder's GetOrCreateNode, and
 * every edge goes through AddEdge to CreateEdge, both against the one template passed to the
 * constructor. Before that, most methods copy the metadata into a new case-insensitive dictionary
 * and fill in ConstraintKind, ConstraintValueSource and SemanticRole defaults, which the caller's
 * own values override. The Link methods request both end nodes by key alone and put the caller's
 * metadata on the edge, not on the nodes. RebuildNodeIndex and AddToDocument hand the template
 * back to the builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlbeDor.Core
{
    public class DriveGraphAdapter
    {
        /// <summary>
        /// Every node, edge, index and document call goes through this builder; the adapter keeps
        /// no graph state of its own beyond the template reference.
        /// </summary>
        private readonly DriveGraphTemplateBuilder _builder;
        /// <summary>
        /// The single template that all calls write into; the same instance is exposed by Template
        /// and passed to the builder on every call.
        /// </summary>
        private readonly DriveGraphTemplate _template;

        /// <summary>
        /// Both arguments are required; a null for either throws ArgumentNullException here rather
        /// than on the first Add call.
        /// </summary>
        public DriveGraphAdapter(DriveGraphTemplateBuilder builder, DriveGraphTemplate template)
        {
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _template = template ?? throw new ArgumentNullException(nameof(template));
        }

        /// <summary>
        /// Returns the live template, so nodes, edges and sketches added later show up through this
        /// same reference.
        /// </summary>
        public DriveGraphTemplate Template => _template;

        /// <summary>
        /// Parameter nodes get no constraint defaults: the metadata reaches the builder exactly as
        /// given, possibly null.
        /// </summary>
        public DriveNodeTemplate AddParameterNode(string key, string name = null, Dictionary<string, string> metadata = null)
        {
            return AddNode(key, DriveNodeType.Parameter, name, metadata);
        }

        /// <summary>
        /// Adds ConstraintKind Dimension, source Parameter and role DimensionExpression, unless the
        /// caller's metadata already has non-blank values under those keys.
        /// </summary>
        public DriveNodeTemplate AddDimensionNode(string key, string name = null, Dictionary<string, string> metadata = null)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.Dimension,
                ConstraintValueSource.Parameter,
                "DimensionExpression");
            return AddNode(key, DriveNodeType.Dimension, name, metadata);
        }

        public DriveNodeTemplate AddDimensionNode(
            string key,
            long dimensionElementId,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            // Copied first, so writing the element id never changes the caller's dictionary.
            metadata = CloneMetadata(metadata);
            // Replaces any DimensionElementId the caller supplied with the id argument.
            metadata["DimensionElementId"] = dimensionElementId.ToString();
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.Dimension,
                ConstraintValueSource.Parameter,
                "DimensionExpression");
            return AddNode(key, DriveNodeType.Dimension, name, metadata);
        }

        /// <summary>
        /// Reference planes default to the ReferencePlaneConstraint kind, with a value that comes
        /// from a dimension.
        /// </summary>
        public DriveNodeTemplate AddReferencePlaneNode(string key, string name = null, Dictionary<string, string> metadata = null)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.ReferencePlaneConstraint,
                ConstraintValueSource.Dimension,
                "ReferencePlaneConstraint");
            return AddNode(key, DriveNodeType.ReferencePlane, name, metadata);
        }

        public DriveNodeTemplate AddReferencePlaneNode(
            string key,
            long referencePlaneElementId,
            string role = null,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            metadata["ReferencePlaneElementId"] = referencePlaneElementId.ToString();
            // A blank role leaves any ReferencePlaneRole already in the caller's metadata as it
            // is; a non-blank role replaces it.
            if (!string.IsNullOrWhiteSpace(role))
            {
                metadata["ReferencePlaneRole"] = role;
            }

            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.ReferencePlaneConstraint,
                ConstraintValueSource.Dimension,
                "ReferencePlaneConstraint");
            return AddNode(key, DriveNodeType.ReferencePlane, name, metadata);
        }

        /// <summary>
        /// The value source and role come from ResolveDefaultValueSource and ResolveSemanticRole.
        /// For a kind such as Lock, the role resolves to an empty string, so no SemanticRole entry
        /// is added and the node carries only the kind and the Dimension source.
        /// </summary>
        public DriveNodeTemplate AddConstraintNode(
            string key,
            ConstraintKind constraintKind,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                constraintKind,
                ResolveDefaultValueSource(constraintKind),
                ResolveSemanticRole(constraintKind));
            return AddNode(key, DriveNodeType.Constraint, name, metadata);
        }

        /// <summary>
        /// Uses the same kind-based defaults as AddConstraintNode, plus optional axis, update-mode
        /// and anchor entries. Each optional entry is written only when it is non-blank, and then
        /// it replaces the caller's value for that key.
        /// </summary>
        public DriveNodeTemplate AddConstraintNodeWithRule(
            string key,
            ConstraintKind constraintKind,
            string axis = null,
            string updateMode = null,
            string anchor = null,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            if (!string.IsNullOrWhiteSpace(axis))
            {
                metadata["ConstraintAxis"] = axis;
            }

            if (!string.IsNullOrWhiteSpace(updateMode))
            {
                metadata["ModelLineUpdateMode"] = updateMode;
            }

            if (!string.IsNullOrWhiteSpace(anchor))
            {
                metadata["ModelLineAnchor"] = anchor;
            }

            metadata = ApplyConstraintSemantics(
                metadata,
                constraintKind,
                ResolveDefaultValueSource(constraintKind),
                ResolveSemanticRole(constraintKind));
            return AddNode(key, DriveNodeType.Constraint, name, metadata);
        }

        public DriveNodeTemplate AddComponentInstanceNode(
            string key,
            long componentInstanceElementId,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            // Formatted with the invariant culture, so the stored id text does not depend on the
            // machine's number format.
            metadata["ComponentInstanceElementId"] = componentInstanceElementId.ToString(CultureInfo.InvariantCulture);
            // Component instances default to the InstanceAlignment kind with the
            // AlignmentConstraint role.
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.InstanceAlignment,
                ConstraintValueSource.Dimension,
                "AlignmentConstraint");
            return AddNode(key, DriveNodeType.ComponentInstance, name, metadata);
        }

        /// <summary>
        /// Model lines are stamped as sketch-profile input whose value source is Direct rather than
        /// a parameter or dimension.
        /// </summary>
        public DriveNodeTemplate AddModelLineNode(string key, string name = null, Dictionary<string, string> metadata = null)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.SketchProfile,
                ConstraintValueSource.Direct,
                "SketchProfileInput");
            return AddNode(key, DriveNodeType.ModelLine, name, metadata);
        }

        /// <summary>
        /// Works like the overload above, but first stores ModelLineElementId, which replaces any
        /// value the caller supplied.
        /// </summary>
        public DriveNodeTemplate AddModelLineNode(
            string key,
            long modelLineElementId,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            metadata["ModelLineElementId"] = modelLineElementId.ToString();
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.SketchProfile,
                ConstraintValueSource.Direct,
                "SketchProfileInput");
            return AddNode(key, DriveNodeType.ModelLine, name, metadata);
        }

        /// <summary>
        /// With no plane, host or role given, only the shared sketch entries are stamped: kind
        /// SketchProfile, source Direct, role Sketch and SketchSemantic LightweightSketch.
        /// </summary>
        public DriveNodeTemplate AddSketchHostNode(string key, string name = null, Dictionary<string, string> metadata = null)
        {
            metadata = ApplySketchSemantics(
                metadata,
                ConstraintValueSource.Direct,
                null,
                null,
                null);
            return AddNode(key, DriveNodeType.SketchHost, name, metadata);
        }

        public DriveNodeTemplate AddSketchHostNode(
            string key,
            string sketchPlaneKey,
            string hostKind = null,
            string profileRole = null,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            // The host-key argument is null here, so the node's own metadata gets the plane key
            // and profile role but no SketchHostKey.
            metadata = ApplySketchSemantics(
                metadata,
                ConstraintValueSource.Direct,
                sketchPlaneKey,
                null,
                profileRole);
            // Written after the sketch stamps, so a non-blank hostKind replaces any SketchHostKind
            // in the caller's metadata.
            if (!string.IsNullOrWhiteSpace(hostKind))
            {
                metadata["SketchHostKind"] = hostKind;
            }

            return AddNode(key, DriveNodeType.SketchHost, name, metadata);
        }

        /// <summary>
        /// Geometry hosts share the SketchProfile kind and Direct source with model lines, but
        /// carry the GeometryHost role.
        /// </summary>
        public DriveNodeTemplate AddGeometryHostNode(string key, string name = null, Dictionary<string, string> metadata = null)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.SketchProfile,
                ConstraintValueSource.Direct,
                "GeometryHost");
            return AddNode(key, DriveNodeType.GeometryHost, name, metadata);
        }

        public DriveNodeTemplate AddGeometryHostNode(
            string key,
            long geometryHostElementId,
            string geometryKind = null,
            string name = null,
            Dictionary<string, string> metadata = null)
        {
            // GeometryHostElementId and an optional GeometryHostKind are written before the
            // defaults are applied; ApplyConstraintSemantics never touches these keys.
            metadata = CloneMetadata(metadata);
            metadata["GeometryHostElementId"] = geometryHostElementId.ToString();
            if (!string.IsNullOrWhiteSpace(geometryKind))
            {
                metadata["GeometryHostKind"] = geometryKind;
            }

            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.SketchProfile,
                ConstraintValueSource.Direct,
                "GeometryHost");
            return AddNode(key, DriveNodeType.GeometryHost, name, metadata);
        }

        public SketchTemplate AddSketch(
            string sketchPlaneKey,
            string sketchHostKey,
            string geometryHostKey = null,
            string profileRole = null,
            Dictionary<string, string> metadata = null)
        {
            // The plane and host keys must be non-blank; the geometry-host key and profile role
            // are optional.
            if (string.IsNullOrWhiteSpace(sketchPlaneKey))
            {
                throw new ArgumentException("sketchPlaneKey 不能为空。", nameof(sketchPlaneKey));
            }

            if (string.IsNullOrWhiteSpace(sketchHostKey))
            {
                throw new ArgumentException("sketchHostKey 不能为空。", nameof(sketchHostKey));
            }

            // The keys are stored in the metadata as well as in the SketchTemplate properties
            // below, so readers of either one see the same values.
            var mergedMetadata = ApplySketchSemantics(
                metadata,
                ConstraintValueSource.Direct,
                sketchPlaneKey,
                sketchHostKey,
                profileRole);
            // A blank geometry-host key adds no GeometryHostKey entry, but the raw value is still
            // assigned to the GeometryHostKey property below.
            if (!string.IsNullOrWhiteSpace(geometryHostKey))
            {
                mergedMetadata["GeometryHostKey"] = geometryHostKey;
            }

            var sketch = new SketchTemplate
            {
                SketchPlaneKey = sketchPlaneKey,
                SketchHostKey = sketchHostKey,
                GeometryHostKey = geometryHostKey,
                ProfileRole = profileRole,
                ConstraintKind = ConstraintKind.SketchProfile,
                ValueSource = ConstraintValueSource.Direct,
                Metadata = mergedMetadata
            };
            // The sketch is registered on the template directly; this method requests no nodes for
            // its plane, host or geometry-host keys.
            _template.AddSketch(sketch);
            return sketch;
        }

        /// <summary>
        /// The metadata argument ends up on the edge. The two end nodes are requested by key alone,
        /// so the parameter node gets no metadata and the dimension node gets only the default
        /// dimension stamps.
        /// </summary>
        public DriveEdgeTemplate LinkParameterToDimension(
            string parameterKey,
            string dimensionKey,
            Dictionary<string, string> metadata = null,
            bool forwardEnabled = true,
            bool backwardEnabled = false,
            int priority = 0)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.Dimension,
                ConstraintValueSource.Parameter,
                "DimensionExpression");
            // The parameter node is requested before the dimension node. A blank dimensionKey
            // therefore throws in AddNode only after the parameter node has already been passed to
            // the builder.
            var parameterNode = AddParameterNode(parameterKey);
            var dimensionNode = AddDimensionNode(dimensionKey);
            return AddEdge(
                parameterNode,
                dimensionNode,
                DriveEdgeType.DirectAssignment,
                metadata,
                forwardEnabled,
                backwardEnabled,
                priority);
        }

        /// <summary>
        /// Unlike the overload above, the element id is stored both on the edge metadata and,
        /// through the AddDimensionNode overload, on the dimension node.
        /// </summary>
        public DriveEdgeTemplate LinkParameterToDimension(
            string parameterKey,
            string dimensionKey,
            long dimensionElementId,
            Dictionary<string, string> metadata = null,
            bool forwardEnabled = true,
            bool backwardEnabled = false,
            int priority = 0)
        {
            metadata = CloneMetadata(metadata);
            metadata["DimensionElementId"] = dimensionElementId.ToString();
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.Dimension,
                ConstraintValueSource.Parameter,
                "DimensionExpression");
            var parameterNode = AddParameterNode(parameterKey);
            var dimensionNode = AddDimensionNode(dimensionKey, dimensionElementId);
            return AddEdge(
                parameterNode,
                dimensionNode,
                DriveEdgeType.DirectAssignment,
                metadata,
                forwardEnabled,
                backwardEnabled,
                priority);
        }

        /// <summary>
        /// The edge metadata carries the sketch stamps plus SketchHostKey and GeometryHostKey; no
        /// plane key or profile role is set here.
        /// </summary>
        public DriveEdgeTemplate LinkSketchHostToGeometryHost(
            string sketchHostKey,
            string geometryHostKey,
            Dictionary<string, string> metadata = null,
            bool forwardEnabled = true,
            bool backwardEnabled = false,
            int priority = 0)
        {
            metadata = ApplySketchSemantics(
                metadata,
                ConstraintValueSource.Direct,
                null,
                sketchHostKey,
                null);
            // Assigned without the blank check used for the sketch keys. A blank geometryHostKey
            // is stored as given and is then rejected when AddGeometryHostNode reaches AddNode.
            metadata["GeometryHostKey"] = geometryHostKey;
            // Both end nodes are requested by key alone, so each gets only its own default stamps
            // and none of the edge metadata.
            var sketchHostNode = AddSketchHostNode(sketchHostKey);
            var geometryHostNode = AddGeometryHostNode(geometryHostKey);
            return AddEdge(
                sketchHostNode,
                geometryHostNode,
                DriveEdgeType.GeometryInput,
                metadata,
                forwardEnabled,
                backwardEnabled,
                priority);
        }

        /// <summary>
        /// The edge runs from the model line to the sketch host as GeometryInput; its metadata
        /// records the SketchHostKey but no model-line key.
        /// </summary>
        public DriveEdgeTemplate LinkModelLineToSketchHost(
            string modelLineKey,
            string sketchHostKey,
            Dictionary<string, string> metadata = null,
            bool forwardEnabled = true,
            bool backwardEnabled = false,
            int priority = 0)
        {
            metadata = ApplySketchSemantics(
                metadata,
                ConstraintValueSource.Direct,
                null,
                sketchHostKey,
                null);
            var modelLineNode = AddModelLineNode(modelLineKey);
            var sketchHostNode = AddSketchHostNode(sketchHostKey);
            return AddEdge(
                modelLineNode,
                sketchHostNode,
                DriveEdgeType.GeometryInput,
                metadata,
                forwardEnabled,
                backwardEnabled,
                priority);
        }

        /// <summary>
        /// Calls ApplyConstraintSemantics directly instead of the sketch helper, so this edge gets
        /// the SketchGeometryLink role and no SketchSemantic entry.
        /// </summary>
        public DriveEdgeTemplate LinkModelLineToGeometryHost(
            string modelLineKey,
            string geometryHostKey,
            Dictionary<string, string> metadata = null,
            bool forwardEnabled = true,
            bool backwardEnabled = false,
            int priority = 0)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.SketchProfile,
                ConstraintValueSource.Direct,
                "SketchGeometryLink");
            // Assigned unconditionally, so GeometryHostKey replaces any value the caller put under
            // that key.
            metadata["GeometryHostKey"] = geometryHostKey;
            var modelLineNode = AddModelLineNode(modelLineKey);
            var geometryHostNode = AddGeometryHostNode(geometryHostKey);
            return AddEdge(
                modelLineNode,
                geometryHostNode,
                DriveEdgeType.GeometryInput,
                metadata,
                forwardEnabled,
                backwardEnabled,
                priority);
        }

        // ---------------- Sketch 2D constraint helpers ----------------

        /// <summary>
        /// 把一条 ModelLine 元素登记为 Sketch2D 的直线实体（带起点/终点 DOF 占位）。
        /// </summary>
        public DriveNodeTemplate AddSketchLineEntityNode(
            string key,
            long modelLineElementId,
            string startDofKey,
            string endDofKey,
            Dictionary<string, string> metadata = null)
        {
            // No constraint defaults are stamped on Sketch2D nodes; SketchEntityId repeats the
            // node key inside the metadata.
            metadata = CloneMetadata(metadata);
            metadata["SketchEntityId"] = key;
            metadata["SketchEntityKind"] = SketchEntityKind.Line.ToString();
            metadata["SketchEntityModelLineElementId"] = modelLineElementId.ToString(CultureInfo.InvariantCulture);
            // The DOF keys are written even when null or blank, so both entries always exist on
            // the entity node.
            metadata["SketchEntityStartDofKey"] = startDofKey;
            metadata["SketchEntityEndDofKey"] = endDofKey;
            // The element id is stored under both SketchEntityModelLineElementId and
            // ModelLineElementId, formatted invariantly, so code reading either key finds it.
            metadata["ModelLineElementId"] = modelLineElementId.ToString(CultureInfo.InvariantCulture);
            // The display name is derived from the key; for example, key L1 gives SketchLine_L1.
            return AddNode(key, DriveNodeType.SketchEntity, $"SketchLine_{key}", metadata);
        }

        /// <summary>登记一个 Sketch 闭合环（外环）。</summary>
        public DriveNodeTemplate AddSketchLoopNode(
            string key,
            string sketchHostKey,
            string geometryHostKey,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            if (!string.IsNullOrWhiteSpace(sketchHostKey))
            {
                metadata["SketchHostKey"] = sketchHostKey;
            }

            if (!string.IsNullOrWhiteSpace(geometryHostKey))
            {
                metadata["GeometryHostKey"] = geometryHostKey;
            }

            // Written last, so it replaces any ProfileRole the caller supplied; every loop created
            // here is recorded as OuterLoop.
            metadata["ProfileRole"] = "OuterLoop";
            return AddNode(key, DriveNodeType.SketchLoop, $"Loop_{key}", metadata);
        }

        /// <summary>登记 Sketch 约束节点。</summary>
        public DriveNodeTemplate AddSketchConstraintNode(
            string key,
            SketchConstraintKind constraintKind,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            // The enum member's name is stored and also used in the node name, which combines the
            // kind with the key.
            metadata["SketchConstraintKind"] = constraintKind.ToString();
            return AddNode(
                key,
                DriveNodeType.SketchConstraint,
                $"SketchConstraint_{constraintKind}_{key}",
                metadata);
        }

        /// <summary>边：SketchLoop(from) → SketchEntity(to)，需要顺序号。</summary>
        public DriveEdgeTemplate LinkSketchLoopToEntity(
            string loopKey,
            string entityKey,
            int order,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            // The order is formatted with the invariant culture so the stored text does not depend
            // on the machine's number format.
            metadata["SketchLoopOrder"] = order.ToString(CultureInfo.InvariantCulture);
            // Both ends are requested with a null name and null metadata; what happens to a node
            // that already exists under these keys depends on GetOrCreateNode.
            var loopNode = AddNode(loopKey, DriveNodeType.SketchLoop, null, null);
            var entityNode = AddNode(entityKey, DriveNodeType.SketchEntity, null, null);
            // The loop order also becomes the edge priority; for example, order 3 gives priority
            // 3.
            return AddEdge(loopNode, entityNode, DriveEdgeType.SketchLoopMember, metadata, forwardEnabled: true, backwardEnabled: false, priority: order);
        }

        /// <summary>边：SketchConstraint(from) → SketchEntity(to)，约束其中的某个变量。</summary>
        public DriveEdgeTemplate LinkSketchConstraintToEntity(
            string constraintKey,
            string entityKey,
            string pointDofKey,
            Dictionary<string, string> metadata = null)
        {
            metadata = CloneMetadata(metadata);
            // A blank pointDofKey adds no SketchConstraintPointDofKey, so the link names the
            // entity without naming any point variable.
            if (!string.IsNullOrWhiteSpace(pointDofKey))
            {
                metadata["SketchConstraintPointDofKey"] = pointDofKey;
            }

            var constraintNode = AddNode(constraintKey, DriveNodeType.SketchConstraint, null, null);
            var entityNode = AddNode(entityKey, DriveNodeType.SketchEntity, null, null);
            return AddEdge(constraintNode, entityNode, DriveEdgeType.SketchConstraintLink, metadata, forwardEnabled: true, backwardEnabled: false, priority: 0);
        }

        /// <summary>边：Dimension(from) → SketchConstraint(to)：驱动该约束的值。</summary>
        public DriveEdgeTemplate LinkDimensionToSketchConstraint(
            string dimensionKey,
            string sketchConstraintKey,
            Dictionary<string, string> metadata = null)
        {
            // The metadata here is neither copied nor stamped; it reaches the builder as the
            // caller's own dictionary, possibly null.
            var dimNode = AddNode(dimensionKey, DriveNodeType.Dimension, null, null);
            var constraintNode = AddNode(sketchConstraintKey, DriveNodeType.SketchConstraint, null, null);
            // Backward flow is always on for this edge, unlike the other Sketch2D links, and its
            // priority is fixed at 10 rather than 0 or the loop order.
            return AddEdge(dimNode, constraintNode, DriveEdgeType.SketchConstraintLink, metadata, forwardEnabled: true, backwardEnabled: true, priority: 10);
        }

        /// <summary>边：SketchLoop(from) → SketchHost(to)（拓扑归属）。</summary>
        public DriveEdgeTemplate LinkSketchLoopToSketchHost(
            string loopKey,
            string sketchHostKey,
            Dictionary<string, string> metadata = null)
        {
            // The loop end gets no metadata, while the host end goes through AddSketchHostNode and
            // gets the sketch stamps; the edge metadata is passed through without being copied.
            var loopNode = AddNode(loopKey, DriveNodeType.SketchLoop, null, null);
            var hostNode = AddSketchHostNode(sketchHostKey);
            return AddEdge(loopNode, hostNode, DriveEdgeType.SketchTopology, metadata, forwardEnabled: true, backwardEnabled: false, priority: 0);
        }

        /// <summary>
        /// Delegates to the builder for this adapter's template; the adapter itself never calls it.
        /// </summary>
        public void RebuildNodeIndex()
        {
            _builder.RebuildNodeIndex(_template);
        }

        /// <summary>
        /// replaceIfExists defaults to true, and the return value is whatever the builder returns
        /// for this template.
        /// </summary>
        public DriveGraphTemplate AddToDocument(bool replaceIfExists = true)
        {
            return _builder.AddToDocument(_template, replaceIfExists);
        }

        private DriveNodeTemplate AddNode(
            string key,
            DriveNodeType nodeType,
            string name,
            Dictionary<string, string> metadata)
        {
            // Blank keys are rejected here, before the builder is reached, for every node request
            // made by this class.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("key 不能为空。", nameof(key));
            }

            // Name and metadata may be null, which is how the Link methods request end nodes by
            // key alone.
            return _builder.GetOrCreateNode(_template, key, nodeType, name, metadata);
        }

        /// <summary>
        /// Only reorders the arguments, because the builder takes the flags and priority before the
        /// metadata.
        /// </summary>
        private DriveEdgeTemplate AddEdge(
            DriveNodeTemplate fromNode,
            DriveNodeTemplate toNode,
            DriveEdgeType edgeType,
            Dictionary<string, string> metadata,
            bool forwardEnabled,
            bool backwardEnabled,
            int priority)
        {
            return _builder.CreateEdge(
                _template,
                fromNode,
                toNode,
                edgeType,
                forwardEnabled,
                backwardEnabled,
                priority,
                metadata);
        }

        /// <summary>
        /// Adds the sketch entries on top of the SketchProfile, Direct and Sketch defaults.
        /// SketchSemantic is always replaced, while plane, host and role are written only when
        /// non-blank and then replace any caller values.
        /// </summary>
        private static Dictionary<string, string> ApplySketchSemantics(
            Dictionary<string, string> metadata,
            ConstraintValueSource valueSource,
            string sketchPlaneKey,
            string sketchHostKey,
            string profileRole)
        {
            metadata = ApplyConstraintSemantics(
                metadata,
                ConstraintKind.SketchProfile,
                valueSource,
                "Sketch");
            metadata["SketchSemantic"] = "LightweightSketch";

            if (!string.IsNullOrWhiteSpace(sketchPlaneKey))
            {
                metadata["SketchPlaneKey"] = sketchPlaneKey;
            }

            if (!string.IsNullOrWhiteSpace(sketchHostKey))
            {
                metadata["SketchHostKey"] = sketchHostKey;
            }

            if (!string.IsNullOrWhiteSpace(profileRole))
            {
                metadata["ProfileRole"] = profileRole;
            }

            return metadata;
        }

        /// <summary>
        /// Returns a new case-insensitive dictionary in which the three semantic keys are filled
        /// only where they are missing or blank, so the caller's values take precedence. For
        /// example, metadata with constraintkind set to Lock passed to AddDimensionNode keeps Lock,
        /// because the lookup ignores case, while ConstraintValueSource becomes Parameter and
        /// SemanticRole becomes DimensionExpression.
        /// </summary>
        private static Dictionary<string, string> ApplyConstraintSemantics(
            Dictionary<string, string> metadata,
            ConstraintKind constraintKind,
            ConstraintValueSource valueSource,
            string semanticRole)
        {
            // The copy makes the case-insensitive comparer apply to the lookups below and leaves
            // the caller's dictionary unchanged.
            metadata = CloneMetadata(metadata);

            if (!metadata.TryGetValue("ConstraintKind", out var existingKind) || string.IsNullOrWhiteSpace(existingKind))
            {
                metadata["ConstraintKind"] = constraintKind.ToString();
            }

            if (!metadata.TryGetValue("ConstraintValueSource", out var existingSource) || string.IsNullOrWhiteSpace(existingSource))
            {
                metadata["ConstraintValueSource"] = valueSource.ToString();
            }

            // An empty role, as ResolveSemanticRole returns for most kinds, skips this step, so no
            // SemanticRole entry is added.
            if (!string.IsNullOrWhiteSpace(semanticRole))
            {
                if (!metadata.TryGetValue("SemanticRole", out var existingRole) || string.IsNullOrWhiteSpace(existingRole))
                {
                    metadata["SemanticRole"] = semanticRole;
                }
            }

            return metadata;
        }

        /// <summary>
        /// Reads ConstraintKind back from metadata, ignoring case in both the key and the enum
        /// name. Null metadata, or a missing, blank or unparseable value, returns defaultKind;
        /// Enum.TryParse also accepts numeric text.
        /// </summary>
        private static ConstraintKind ResolveConstraintKind(
            Dictionary<string, string> metadata,
            ConstraintKind defaultKind)
        {
            if (metadata != null &&
                metadata.TryGetValue("ConstraintKind", out var value) &&
                !string.IsNullOrWhiteSpace(value) &&
                Enum.TryParse<ConstraintKind>(value, true, out var parsed))
            {
                return parsed;
            }

            return defaultKind;
        }

        /// <summary>
        /// Returns Parameter for Dimension, Dimension for the alignment and geometric kinds listed,
        /// and Direct for SketchProfile. Any other kind gives Unknown, which
        /// ApplyConstraintSemantics then stores as that member's name.
        /// </summary>
        private static ConstraintValueSource ResolveDefaultValueSource(ConstraintKind constraintKind)
        {
            switch (constraintKind)
            {
                case ConstraintKind.Dimension:
                    return ConstraintValueSource.Parameter;
                case ConstraintKind.Alignment:
                case ConstraintKind.ReferencePlaneConstraint:
                case ConstraintKind.Lock:
                case ConstraintKind.EqualLength:
                case ConstraintKind.Parallel:
                case ConstraintKind.Perpendicular:
                case ConstraintKind.Tangent:
                case ConstraintKind.Concentric:
                case ConstraintKind.Collinear:
                case ConstraintKind.Coincident:
                case ConstraintKind.FixedAngle:
                case ConstraintKind.InstanceAlignment:
                case ConstraintKind.InstanceOffset:
                    return ConstraintValueSource.Dimension;
                case ConstraintKind.SketchProfile:
                    return ConstraintValueSource.Direct;
                default:
                    return ConstraintValueSource.Unknown;
            }
        }

        /// <summary>
        /// Only five kinds map to a role; every other kind gets string.Empty, which makes
        /// ApplyConstraintSemantics skip SemanticRole.
        /// </summary>
        private static string ResolveSemanticRole(ConstraintKind constraintKind)
        {
            switch (constraintKind)
            {
                case ConstraintKind.Dimension:
                    return "DimensionExpression";
                case ConstraintKind.ReferencePlaneConstraint:
                    return "ReferencePlaneConstraint";
                case ConstraintKind.Alignment:
                case ConstraintKind.InstanceAlignment:
                    return "AlignmentConstraint";
                case ConstraintKind.SketchProfile:
                    return "Sketch";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Always returns a new dictionary with OrdinalIgnoreCase keys, and null becomes an empty
        /// one. Copying a map whose keys differ only by case, such as Axis and axis, throws
        /// ArgumentException from the Dictionary constructor.
        /// </summary>
        private static Dictionary<string, string> CloneMetadata(Dictionary<string, string> metadata)
        {
            return metadata == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);
        }
    }
}
