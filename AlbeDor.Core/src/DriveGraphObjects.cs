/*
 * Vocabulary for a parametric drive graph. The enums name the kinds of node, edge and entity, why
 * an edit entered the graph, who owns and may write a value, how hard a relation binds, how much
 * to rebuild and how a solve ended. DriveGraphSemantics adds string constants for metadata keys
 * and for fixed values. No type here has behaviour. Every enum member has an explicit number, so
 * reordering the source keeps each value, but changing a number changes the meaning of any value
 * already held as that number. Most enums start at Unknown = 0, so a value never set reads as
 * Unknown rather than as a real kind.
 */
using System;
using System.Diagnostics;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Kinds of node in the parametric dependency graph.
    /// </summary>
    public enum DriveNodeType
    {
        /// <summary>
        /// Zero is a real kind here: default(DriveNodeType) is Parameter, so a field never assigned
        /// reads as a parameter node.
        /// </summary>
        Parameter = 0,
        Dimension = 1,
        ReferencePlane = 2,
        Constraint = 3,
        ModelLine = 4,
        GeometryHost = 5,
        SketchHost = 6,
        PropertyTarget = 7,
        SymbolPropertyTarget = 8,
        SketchEntity = 9,
        SketchLoop = 10,
        SketchConstraint = 11,
        ComponentInstance = 12,
    }

    /// <summary>
    /// Kinds of edge in the graph, telling how one node drives another.
    /// </summary>
    public enum DriveEdgeType
    {
        /// <summary>
        /// Zero is DirectAssignment, so an edge type left at its default reads as a direct
        /// assignment rather than as unknown.
        /// </summary>
        DirectAssignment = 0,
        DimensionDrive = 1,
        Constraint = 2,
        GeometryInput = 3,
        Formula = 4,
        SketchTopology = 5,
        SketchConstraintLink = 6,
        SketchLoopMember = 7,
        Semantic = 8,
        AxisAlignment = 9,
    }

    /// <summary>
    /// Why an edit entered the graph; the value 4 is not used, so keep numbers as they stand.
    /// </summary>
    public enum DriveIntentKind
    {
        Unknown = 0,
        ApplyParameters = 1,
        EditBoundProperty = 2,
        MoveReferencePlane = 3,
        EditGeometryHost = 5,
        DeleteElement = 6,
        DuplicateElements = 7,
        UndoRedo = 8,
        RepairGraph = 9,
        /// <summary>
        /// Highest value is 10, but with the gap there are only ten members, so member count and
        /// highest value differ.
        /// </summary>
        EditComponentBaseCurve = 10,
    }

    /// <summary>
    /// Kind of degree of freedom a node carries; X, Y and Z cover single coordinate axes.
    /// </summary>
    public enum DriveDofKind
    {
        Unknown = 0,
        Scalar = 1,
        Length = 2,
        Angle = 3,
        Offset = 4,
        Bool = 5,
        Enum = 6,
        /// <summary>
        /// The three coordinate kinds take 7, 8 and 9 in X, Y, Z order, so CoordinateX + 1 is
        /// CoordinateY and CoordinateX + 2 is CoordinateZ.
        /// </summary>
        CoordinateX = 7,
        CoordinateY = 8,
        CoordinateZ = 9,
        DerivedDisplay = 10,
        /// <summary>
        /// NormalOffset (11) and Offset (4) are separate members, so a check for one does not match
        /// the other.
        /// </summary>
        NormalOffset = 11,
    }

    /// <summary>
    /// Who may write a value: nobody in particular, the graph, older code, or an outside owner.
    /// </summary>
    public enum DriveOwnership
    {
        /// <summary>
        /// Free is the default, so a value whose ownership was never set counts as free.
        /// </summary>
        Free = 0,
        GraphOwned = 1,
        LegacyOwned = 2,
        ExternalOwned = 3,
    }

    /// <summary>
    /// What a relation means: a formula, a display value, a driven write, a constraint or a
    /// rebuild.
    /// </summary>
    public enum DriveRelationKind
    {
        Unknown = 0,
        Expression = 1,
        Display = 2,
        /// <summary>
        /// DrivenWrite is 3 here, while 3 in DriveWriterPolicy is DerivedOnly; the relation enums
        /// share no numbering with each other.
        /// </summary>
        DrivenWrite = 3,
        Constraint = 4,
        Reconstruction = 5,
        SketchConstraint = 6,
    }

    /// <summary>
    /// How strictly a relation binds: Hard must hold, Soft may give way, Advisory only informs.
    /// </summary>
    public enum DriveRelationHardness
    {
        Unknown = 0,
        /// <summary>
        /// From Hard (1) to Advisory (3), a smaller non-zero number means a stricter binding, while
        /// 0 means the hardness is unknown.
        /// </summary>
        Hard = 1,
        Soft = 2,
        Advisory = 3,
    }

    /// <summary>
    /// How a value may be written: directly, only by the solver, only as derived output, or not at
    /// all.
    /// </summary>
    public enum DriveWriterPolicy
    {
        Unknown = 0,
        DirectWrite = 1,
        SolverWrite = 2,
        DerivedOnly = 3,
        ReadOnly = 4,
    }

    /// <summary>
    /// How much to rebuild after a solve: nothing, only the affected parts, or the whole component.
    /// </summary>
    public enum DriveRebuildPolicy
    {
        /// <summary>
        /// None is the default, so a rebuild policy never set asks for no rebuild.
        /// </summary>
        None = 0,
        Incremental = 1,
        FullComponent = 2,
    }

    /// <summary>
    /// Outcome of a graph solve; all values past Satisfied report a partial or failed result.
    /// </summary>
    public enum DriveSolveStatus
    {
        Unknown = 0,
        /// <summary>
        /// Satisfied is 1, not 0, so a status left at its default reads as Unknown, never as
        /// success.
        /// </summary>
        Satisfied = 1,
        PartiallySolved = 2,
        UnderConstrained = 3,
        OverConstrained = 4,
        WriterConflict = 5,
        DomainViolation = 6,
        ReconstructionFailure = 7,
        RejectedByPolicy = 8,
        Failed = 9,
    }

    /// <summary>
    /// Solve strategy: propagation along edges, constraint solving, or both together.
    /// </summary>
    public enum DriveSolveStrategy
    {
        Unknown = 0,
        PropagationOnly = 1,
        ConstraintOnly = 2,
        /// <summary>
        /// Hybrid is 3, which equals PropagationOnly (1) plus ConstraintOnly (2), but the enum has
        /// no Flags attribute, so Hybrid is one value and not a combination of the other two.
        /// </summary>
        Hybrid = 3,
    }

    /// <summary>
    /// Values rise with seriousness, so ordinary enum comparison gives Info &lt; Warning &lt;
    /// Error, and a test such as severity &gt;= Warning picks both warnings and errors.
    /// </summary>
    public enum DriveDiagnosticSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }

    /// <summary>
    /// Numbered apart from DriveNodeType, so the two enums cannot be cast to each other by value.
    /// </summary>
    public enum DriveEntityKind
    {
        /// <summary>
        /// Example of the offset: ComponentInstance is 14 here but 12 in DriveNodeType, and
        /// Parameter is 1 here but 0 there. A conversion has to go by name. Formula (2) has no
        /// member of that name in DriveNodeType.
        /// </summary>
        Unknown = 0,
        Parameter = 1,
        Formula = 2,
        Dimension = 3,
        Constraint = 4,
        ReferencePlane = 5,
        ModelLine = 6,
        SketchHost = 7,
        GeometryHost = 8,
        PropertyTarget = 9,
        SymbolPropertyTarget = 10,
        SketchEntity = 11,
        SketchLoop = 12,
        SketchConstraint = 13,
        ComponentInstance = 14,
    }

    /// <summary>
    /// Keys and fixed values for graph node and edge metadata; they are stored as text, so renaming
    /// one breaks lookups of saved data.
    /// </summary>
    public static class DriveGraphSemantics
    {
        /// <summary>
        /// Each key's text is its member name without the MetadataKey suffix, so
        /// DimensionElementIdMetadataKey is "DimensionElementId". GraphUsageMetadataKey and
        /// WorkPlaneSketchPlaneElementIdMetadataKey are the exceptions.
        /// </summary>
        public const string DimensionElementIdMetadataKey = "DimensionElementId";
        public const string ReferencePlaneElementIdMetadataKey = "ReferencePlaneElementId";
        public const string GeometryHostElementIdMetadataKey = "GeometryHostElementId";
        public const string ModelLineElementIdMetadataKey = "ModelLineElementId";
        public const string ModelLineUpdateModeMetadataKey = "ModelLineUpdateMode";
        public const string ModelLineUpdateAxisMetadataKey = "ModelLineUpdateAxis";
        public const string ModelLineAnchorMetadataKey = "ModelLineAnchor";
        public const string ComponentInstanceElementIdMetadataKey = "ComponentInstanceElementId";
        /// <summary>
        /// Source and target keys for a link between two component instances; the plain
        /// ComponentInstanceElementId key above is a third, separate key.
        /// </summary>
        public const string SourceComponentInstanceElementIdMetadataKey = "SourceComponentInstanceElementId";
        public const string TargetComponentInstanceElementIdMetadataKey = "TargetComponentInstanceElementId";
        public const string ComponentInstanceAxisMetadataKey = "ComponentInstanceAxis";
        public const string ComponentInstancePositionValueMetadataKey = "ComponentInstancePositionValue";
        public const string InstanceAlignmentOffsetMetadataKey = "InstanceAlignmentOffset";
        public const string NestedReferenceStableRepresentationMetadataKey = "NestedReferenceStableRepresentation";
        public const string RevitFamilyInstanceIdMetadataKey = "RevitFamilyInstanceId";
        public const string PropertyElementIdMetadataKey = "PropertyElementId";
        public const string PropertyNumberMetadataKey = "PropertyNumber";
        public const string ConstraintElementIdMetadataKey = "ConstraintElementId";
        /// <summary>
        /// Definition and symbol are identified by UUID text, while the keys above hold element
        /// ids.
        /// </summary>
        public const string ComponentDefinitionUuidMetadataKey = "ComponentDefinitionUuid";
        public const string ComponentSymbolUuidMetadataKey = "ComponentSymbolUuid";

        /// <summary>参数绑定归属标记；MVP 仅保留构件 Symbol 绑定。</summary>
        public const string SymbolBindingOwnerMetadataKey = "SymbolBindingOwner";

        /// <summary>边/节点用途标记；MVP 借用标注显示值边使用以驱动右圆心坐标构件实例绑定。</summary>
        public const string GraphUsageMetadataKey = "Usage";

        /// <summary>
        /// Has no MetadataKey suffix, like the value constants further down, and its text equals
        /// its name after the GraphUsage prefix.
        /// </summary>
        public const string GraphUsageDocumentDimensionLabelMvp = "DocumentDimensionLabelMvp";

        /// <summary>是否启用延迟传播、程序化编辑及重构调度的调试轨迹。可在 Debug/Release 中切换；关闭时不记录、不进 Dump。</summary>
        public const bool EnableDriveGraphDebugTrace = true;
        /// <summary>
        /// Separate from ConstraintAxisMetadataKey and ComponentInstanceAxisMetadataKey, though all
        /// three name an axis.
        /// </summary>
        public const string ReferencePlaneAxisMetadataKey = "ReferencePlaneAxis";
        /// <summary>
        /// A normal takes three keys, one per coordinate, and the base origin below does the same,
        /// so rebuilding either vector reads all three.
        /// </summary>
        public const string ReferencePlaneNormalXMetadataKey = "ReferencePlaneNormalX";
        public const string ReferencePlaneNormalYMetadataKey = "ReferencePlaneNormalY";
        public const string ReferencePlaneNormalZMetadataKey = "ReferencePlaneNormalZ";
        public const string ReferencePlaneOffsetMetadataKey = "ReferencePlaneOffset";
        public const string ReferencePlaneBaseOriginXMetadataKey = "ReferencePlaneBaseOriginX";
        public const string ReferencePlaneBaseOriginYMetadataKey = "ReferencePlaneBaseOriginY";
        public const string ReferencePlaneBaseOriginZMetadataKey = "ReferencePlaneBaseOriginZ";
        public const string ReferencePlaneDrivenByDimensionMetadataKey = "ReferencePlaneDrivenByDimension";
        public const string ReferencePlaneDrivenByAlignmentMetadataKey = "ReferencePlaneDrivenByAlignment";
        public const string SourceReferencePlaneElementIdMetadataKey = "SourceReferencePlaneElementId";
        public const string TargetReferencePlaneElementIdMetadataKey = "TargetReferencePlaneElementId";
        public const string SourceRevitReferencePlaneIdMetadataKey = "SourceRevitReferencePlaneId";
        public const string TargetRevitReferencePlaneIdMetadataKey = "TargetRevitReferencePlaneId";
        public const string SourceRevitConstraintIdMetadataKey = "SourceRevitConstraintId";
        public const string ReferencePlaneRoleMetadataKey = "ReferencePlaneRole";
        public const string ReferencePlaneConstraintValueMetadataKey = "ReferencePlaneConstraintValue";
        public const string ReferencePlaneSketchRoleMetadataKey = "ReferencePlaneSketchRole";
        public const string ConstraintAxisMetadataKey = "ConstraintAxis";
        public const string ConstraintModeMetadataKey = "ConstraintMode";
        public const string ConstraintNodeRoleMetadataKey = "ConstraintNodeRole";
        public const string ConstraintBaseAxisValueMetadataKey = "ConstraintBaseAxisValue";
        public const string ConstraintBaseOffsetMetadataKey = "ConstraintBaseOffset";
        /// <summary>
        /// Direction sign for reference-plane constraints; sketch constraints have their own
        /// SketchConstraintDirectionSignMetadataKey further down.
        /// </summary>
        public const string ConstraintValueDirectionSignMetadataKey = "ConstraintValueDirectionSign";
        public const string SketchPlaneKeyMetadataKey = "SketchPlaneKey";
        public const string SketchHostKeyMetadataKey = "SketchHostKey";
        public const string GeometryHostKeyMetadataKey = "GeometryHostKey";
        public const string SketchHostKindMetadataKey = "SketchHostKind";
        public const string GeometryHostKindMetadataKey = "GeometryHostKind";
        public const string ProfileRoleMetadataKey = "ProfileRole";
        public const string ConstraintKindMetadataKey = "ConstraintKind";
        public const string ConstraintValueSourceMetadataKey = "ConstraintValueSource";
        public const string DimensionRoleMetadataKey = "DimensionRole";
        public const string ParameterParticipatesInPropagationMetadataKey = "ParameterParticipatesInPropagation";
        public const string SemanticRoleMetadataKey = "SemanticRole";
        public const string BridgeKindMetadataKey = "BridgeKind";
        public const string SketchSemanticMetadataKey = "SketchSemantic";
        /// <summary>
        /// A value constant, not a key. Its text "LightweightSketch" reverses the word order of its
        /// name, so searching by name and searching by text can miss each other.
        /// </summary>
        public const string SketchSemanticLightweight = "LightweightSketch";

        public const string ProjectionSourceMetadataKey = "ProjectionSource";
        /// <summary>
        /// Value constant whose text "DriveGraphTemplate" does not follow its name. To trace where
        /// it is used, search for the text rather than the member name.
        /// </summary>
        public const string ProjectionSourceTemplate = "DriveGraphTemplate";
        public const string TemplateGraphIdMetadataKey = "TemplateGraphId";
        public const string TemplateNodeIdMetadataKey = "TemplateNodeId";
        public const string ProjectedSlotMetadataKey = "ProjectedSlot";
        public const string WorkPlaneOriginMetadataKey = "WorkPlaneOrigin";
        public const string WorkPlaneSourceKindMetadataKey = "WorkPlaneSourceKind";
        public const string WorkPlanePrimaryRoleMetadataKey = "WorkPlanePrimaryRole";
        /// <summary>
        /// Exception to the suffix rule: the text has no WorkPlane prefix, so a key text built from
        /// the member name minus its suffix would not match it.
        /// </summary>
        public const string WorkPlaneSketchPlaneElementIdMetadataKey = "SketchPlaneElementId";

        /// <summary>
        /// Source-kind and primary-role values share the same two texts, "ReferencePlane" and
        /// "SketchPlane"; which one a string means depends only on the key it was read under.
        /// </summary>
        public const string WorkPlaneSourceKindReferencePlane = "ReferencePlane";
        public const string WorkPlaneSourceKindSketchPlane = "SketchPlane";
        public const string WorkPlanePrimaryRoleReferencePlane = "ReferencePlane";
        public const string WorkPlanePrimaryRoleSketchPlane = "SketchPlane";

        /// <summary>
        /// Values for ModelLineUpdateModeMetadataKey: move one end only, or the whole line.
        /// </summary>
        public const string ModelLineUpdateModeTranslateEnd = "TranslateEnd";
        public const string ModelLineUpdateModeTranslateWhole = "TranslateWhole";
        /// <summary>
        /// Values for ModelLineAnchorMetadataKey: which end of the model line is anchored.
        /// </summary>
        public const string ModelLineAnchorStart = "Start";
        public const string ModelLineAnchorEnd = "End";
        /// <summary>
        /// Axis letters as one upper-case character each, so a case-sensitive comparison with "x"
        /// does not match AxisX.
        /// </summary>
        public const string AxisX = "X";
        public const string AxisY = "Y";
        public const string AxisZ = "Z";

        /// <summary>
        /// Semantic role values drop the SemanticRole prefix of their names; for example,
        /// SemanticRoleSketch is just "Sketch".
        /// </summary>
        public const string SemanticRoleDimensionExpression = "DimensionExpression";
        public const string SemanticRoleDimensionConstraintBridge = "DimensionConstraintBridge";
        public const string SemanticRoleReferencePlaneConstraint = "ReferencePlaneConstraint";
        public const string SemanticRoleAlignmentConstraint = "AlignmentConstraint";
        public const string SemanticRoleSketch = "Sketch";
        public const string SemanticRoleSketchProfileInput = "SketchProfileInput";
        public const string SemanticRoleSketchGeometryLink = "SketchGeometryLink";
        /// <summary>
        /// Its text "GeometryHost" is the same as the DriveNodeType and DriveEntityKind member
        /// names, so DriveNodeType.GeometryHost.ToString() yields exactly this string.
        /// </summary>
        public const string SemanticRoleGeometryHost = "GeometryHost";
        public const string SemanticRolePropertyBinding = "PropertyBinding";
        public const string SemanticRoleSymbolPropertyBinding = "SymbolPropertyBinding";
        public const string SymbolBindingOwnerSymbol = "Symbol";
        public const string BridgeKindExpressionToSemantic = "ExpressionToSemantic";

        public const string SketchEntityIdMetadataKey = "SketchEntityId";
        public const string SketchEntityKindMetadataKey = "SketchEntityKind";
        public const string SketchLoopIdMetadataKey = "SketchLoopId";
        public const string SketchConstraintKindMetadataKey = "SketchConstraintKind";
        public const string SketchEntityModelLineElementIdMetadataKey = "SketchEntityModelLineElementId";
        /// <summary>
        /// Start and end of a sketch entity each get their own DoF key, so the two ends are tracked
        /// apart.
        /// </summary>
        public const string SketchEntityStartDofKeyMetadataKey = "SketchEntityStartDofKey";
        public const string SketchEntityEndDofKeyMetadataKey = "SketchEntityEndDofKey";
        public const string SketchLoopOrderMetadataKey = "SketchLoopOrder";
        /// <summary>
        /// Point DoFs take one key per coordinate, X, Y and Z, in the same order as the coordinate
        /// kinds in DriveDofKind.
        /// </summary>
        public const string SketchPointDofXMetadataKey = "SketchPointDofX";
        public const string SketchPointDofYMetadataKey = "SketchPointDofY";
        public const string SketchPointDofZMetadataKey = "SketchPointDofZ";
        /// <summary>
        /// A sketch constraint refers to a point DoF and a base DoF by key. Its direction is a sign
        /// plus the three components below.
        /// </summary>
        public const string SketchConstraintPointDofKeyMetadataKey = "SketchConstraintPointDofKey";
        public const string SketchConstraintBaseDofKeyMetadataKey = "SketchConstraintBaseDofKey";
        public const string SketchConstraintDirectionSignMetadataKey = "SketchConstraintDirectionSign";
        public const string SketchConstraintDirectionXMetadataKey = "SketchConstraintDirectionX";
        public const string SketchConstraintDirectionYMetadataKey = "SketchConstraintDirectionY";
        public const string SketchConstraintDirectionZMetadataKey = "SketchConstraintDirectionZ";
        /// <summary>
        /// Arc keys: a radius and two element ids, one for the centre and one for the arc itself.
        /// </summary>
        public const string ArcRadiusMetadataKey = "ArcRadius";
        public const string ArcCenterElementIdMetadataKey = "ArcCenterElementId";
        public const string ArcElementIdMetadataKey = "ArcElementId";
    }
}
