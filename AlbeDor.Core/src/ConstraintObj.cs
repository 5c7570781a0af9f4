/*
 * Enumerations that classify parametric constraints: the constraint kind, where its value comes
 * from, what sort of geometry it references, and the role that reference plays. Every member has
 * an explicit integer value, and Unknown = 0 is the default for both kind and value source.
 */
using AlbeDor.MathLib;
using System.Threading.Tasks;

namespace AlbeDor.Core
{
    public enum ConstraintKind
    {
        Unknown = 0,
        Alignment = 1,
        Dimension = 2,
        ReferencePlaneConstraint = 3,
        SketchProfile = 4,
        RadialDimension = 5,
        Lock = 6,
        EqualLength = 7,
        Parallel = 8,
        Perpendicular = 9,
        Tangent = 10,
        Concentric = 11,
        Collinear = 12,
        Coincident = 13,
        FixedAngle = 14,
        InstanceAlignment = 15,
        InstanceOffset = 16
    }

    /* 数值计算
     */
    public enum ConstraintValueSource
    {
        Unknown = 0,
        Parameter = 1,
        Formula = 2,
        Dimension = 3,
        Direct = 4
    }

    /* 引用关系
     */
    public enum ConstraintReferenceType
    {
        Element = 0,
        Surface = 1,
        Edge = 2,
        Vertex = 3,
        CenterLine = 4,
        ReferencePlane = 5,
        SketchEntity = 6,
        NestedReference = 7,
        ReferencePort = 8
    }

    public enum ConstraintReferenceRole
    {
        Primary = 0,
        Target = 1,
        Intermediate = 2,
    }
}
