/*
 * Enums that classify the parts of a boundary representation (edge curves, face surfaces, loops
 * and trims) and label validation findings by code, severity and target, plus a parallel set of
 * Rhino-prefixed curve, face and loop kinds. The Brep- and Rhino-prefixed sets list similar names
 * in different orders and with different numbers, so converting between them must go by name, not
 * by casting the integer. Members without explicit values are numbered by position, so inserting
 * one in the middle shifts every later value.
 */
namespace AlbeDor.MathLib.Brep
{
    public enum BrepEdgeType
    {
        Line,
        Arc,
        Circle,
        EllipseArc,
        Ellipse,
        Nurbs,
        Polyline,
        Helix,
        Other
    }

    public enum BrepFaceType
    {
        Plane,
        Cylinder,
        Cone,
        Sphere,
        Torus,
        Nurbs,
        Revolved,
        Extruded,
        Other
    }

    public enum BrepLoopType
    {
        Unknown = 0,
        Outer = 1,
        Inner = 2,
        Slit = 3,
        Curve = 4,
        /// <summary>
        /// CurveOnSurface is an alias with the same value, 4, as Curve, so the two compare equal
        /// and formatting the value may print either name; PointOnSurface and Point likewise share
        /// 5.
        /// </summary>
        CurveOnSurface = Curve,
        Point = 5,
        PointOnSurface = Point
    }

    /// <summary>
    /// What a trim is: an ordinary curve on the surface, a seam, a singular point, a slit, or a
    /// point on the surface.
    /// </summary>
    public enum BrepTrimType
    {
        CurveOnSurface,
        Seam,
        Singular,
        Slit,
        PointOnSurface
    }

    public enum BrepTrimIsoStatus
    {
        None = 0,
        IsoU = 1,
        /// <summary>
        /// X and Y alias IsoU (1) and IsoV (2). The enum has no [Flags], so ORing IsoU and IsoV
        /// gives 3, which is West, not a combined status.
        /// </summary>
        X = IsoU,
        IsoV = 2,
        Y = IsoV,
        West = 3,
        South = 4,
        East = 5,
        North = 6,
        IsoBoth = 7
    }

    /// <summary>
    /// The codes have no explicit values, so their integers follow declaration order, and any code
    /// stored as a number changes if a member is inserted or reordered.
    /// </summary>
    public enum BrepValidationIssueCode
    {
        BrepIsNull,
        SolidMustBeClosed,
        NullSurface,
        NullVertex,
        VertexIndexMismatch,
        VertexPointNull,
        VertexEdgeReferencesNull,
        VertexReferencesMissingEdge,
        VertexReferencesWrongEdge,
        VertexEdgeBackReferenceMissing,
        VertexOpenEdgeReferenceDuplicated,
        VertexClosedEdgeReferenceRepeatedTooManyTimes,
        NullEdge,
        EdgeIndexMismatch,
        EdgeEndpointNull,
        EdgeInvalidParameterDomain,
        EdgeEndpointNotInBrep,
        EdgeEndpointBackReferenceMissing,
        EdgeTrimReferencesNull,
        EdgeTrimReferenceDuplicated,
        EdgeReferencesMissingTrim,
        EdgeReferencesWrongTrim,
        NullTrim,
        TrimIndexMismatch,
        TrimBrepBackReferenceWrong,
        TrimReferenceOutOfRange,
        TrimCurveNull,
        TrimInvalidParameterDomain,
        TrimLoopMissingOrWrongBrep,
        TrimLoopBackReferenceMissing,
        TrimFaceMissingOrWrongBrep,
        TrimFaceLoopBackReferenceMissing,
        TrimTypeInvalidForLoop,
        SingularTrimHasEdge,
        SingularTrimInvalidState,
        PointOnSurfaceTrimInvalidState,
        TrimMissingRequiredEdgeOrVertices,
        TrimEdgeMissing,
        TrimEdgeBackReferenceMissing,
        TrimEndpointsDoNotMatchEdge,
        TrimDirectionDoesNotMatchEdge,
        SeamTrimInvalidPair,
        NullLoop,
        LoopIndexMismatch,
        LoopBrepBackReferenceWrong,
        LoopFaceMissing,
        LoopTrimReferenceInvalid,
        LoopTrimReferenceDuplicated,
        LoopReferencesMissingTrim,
        LoopReferencesWrongTrim,
        LoopTrimFaceMissing,
        BoundaryLoopNotClosed,
        LoopUvContinuityBroken,
        LoopSpecificRuleFailed,
        LegacyLoopEdgeInvalid,
        LegacyLoopNotClosed,
        NullFace,
        FaceIndexMismatch,
        FaceBrepBackReferenceWrong,
        FaceReferenceOutOfRange,
        FaceSurfaceNull,
        FaceLoopReferenceInvalid,
        FaceLoopReferenceDuplicated,
        FaceReferencesMissingLoop,
        FaceReferencesWrongLoop,
        FaceLoopTypeInvalid,
        FaceTrimReferenceWrongFace,
        FaceOuterLoopInvalid,
        FaceHasNoUsableLoops,
        FaceOuterLoopCountInvalid,
        FaceBoundaryLoopNotClosed,
        FaceLoopWindingInvalid
    }

    public enum BrepValidationSeverity
    {
        /// <summary>
        /// Error is 0, so an unset severity reads as Error.
        /// </summary>
        Error,
        Warning
    }

    public enum BrepValidationTargetKind
    {
        Brep,
        Surface,
        Vertex,
        Edge,
        Trim,
        Loop,
        Face,
        Curve2d
    }

    public enum RhinoCurveType
    {
        Unknown,
        Line,
        Arc,
        Circle,
        Ellipse,
        EllipseArc,
        Nurbs,
        Polyline,
        Helix
    }

    public enum RhinoFaceType
    {
        /// <summary>
        /// Other comes first here (0) but last in BrepFaceType (8), so casting BrepFaceType.Plane
        /// (0) would give Other.
        /// </summary>
        Other,
        Plane,
        Cylinder,
        Cone,
        Sphere,
        Torus,
        Nurbs,
        Revolved,
        Extruded
    }

    public enum RhinoLoopType
    {
        Unknown,
        Outer,
        Inner,
        /// <summary>
        /// Point is 3 and Curve is 4 here, while BrepLoopType.Point is 5, so casting
        /// BrepLoopType.Point yields a value with no name in this enum.
        /// </summary>
        Point,
        Curve
    }
}
