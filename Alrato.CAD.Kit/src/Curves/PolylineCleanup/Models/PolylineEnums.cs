namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public enum PolylineReadStatus { Success, Unsupported, ReadFailed }

public enum PolylineCleanupDisposition { Ready, Unchanged, Rejected }

public enum PolylineClosureDisposition { Ready, Unchanged, Rejected }

public enum PolylineOpenDisposition { Ready, Unchanged, Rejected }

public enum PolylineFindingKind
{
    InvalidEntityData,
    DegenerateEntity,
    InsufficientVertices,
    NonFiniteCoordinate,
    NumericallyUnrepresentable,
    UnrepresentableMetric,
    MeasurementOverflow,
    DuplicateVertex,
    ZeroLengthEdge,
    BacktrackingEdgePair,
    CollinearOverlap,
    OverlappingEdges,
    EdgeSelfIntersection,
    SelfIntersection,
    SelfContact,
    DegenerateArea,
    ZeroSignedArea
}
