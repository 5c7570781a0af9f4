/*
 * Enumerations that classify the edges and nodes of a drive graph and report the outcome of a
 * linear solve. Every member carries an explicit integer, so reordering members leaves stored or
 * compared values unchanged.
 */
namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// 驱动图边类型
    /// </summary>
    public enum DriveEdgeKind
    {
        /// <summary>
        /// Values 0 to 17 run without gaps, so casting any int in that range gives a named member.
        /// </summary>
        FormulaDependency = 0,
        DimensionLabel = 1,
        ArrayCountLabel = 2,
        ArraySpacingLabel = 3,
        DimensionDrivesTarget = 4,
        AlignmentDrivesTarget = 5,
        EqualityDistributes = 6,
        SketchLockToPlane = 7,
        ImplicitAttachment = 8,
        SketchDrivesGeometry = 9,
        ParameterDrivesProperty = 10,
        VisibilityControl = 11,
        FamilyTypeSwitch = 12,
        ParameterToNested = 13,
        AlignmentToPosition = 14,
        NestedDeformation = 15,
        ArrayGeneratesMembers = 16,
        ReportingReadback = 17,
    }

    /// <summary>
    /// 驱动图节点类型
    /// </summary>
    public enum DriveNodeKind
    {
        /// <summary>
        /// Node kinds 0 to 18 are contiguous, and Parameter, as 0, is what an unset DriveNodeKind
        /// field holds.
        /// </summary>
        Parameter = 0,
        LabeledDimension = 1,
        LockedDimension = 2,
        UnlabeledDimension = 3,
        EqualityConstraint = 4,
        AlignmentConstraint = 5,
        AngularDimension = 6,
        RadialDimension = 7,
        ReferencePlane = 8,
        ReferenceLine = 9,
        SketchLine = 10,
        SketchArc = 11,
        ModelLine = 12,
        GeometryHost = 13,
        BooleanOperation = 14,
        NestedInstance = 15,
        ParameterAssociation = 16,
        LinearArray = 17,
        RadialArray = 18,
    }

    /// <summary>
    /// 线性求解状态
    /// </summary>
    public enum LinearSolveStatus
    {
        /// <summary>
        /// Solved is 0 and is therefore the value of a default-initialized LinearSolveStatus.
        /// </summary>
        Solved = 0,
        Underconstrained = 1,
        Overconstrained = 2,
        Empty = 3,
    }
}
