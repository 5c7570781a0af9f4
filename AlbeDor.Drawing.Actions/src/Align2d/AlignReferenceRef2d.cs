/*
 * Describes a picked 2D alignment reference through a value key and a richer pick record. The key
 * holds the owner, source and optional container ids, the scope, the kind and the optional curve
 * and point indexes. The record adds the elements themselves, the source-to-world matrix, the
 * geometry, the picked point and the editable role.
 */
using AlbeDor.Core;
using AlbeDor.Core.Align;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing.Actions.Align2d
{
    /// <summary>
    /// As a record this key compares by value, so two picks with equal ids, scope, kind and indexes
    /// are equal keys.
    /// </summary>
    public sealed record AlignCommandRefKey2d(
        long OwnerElementId,
        long SourceElementId,
        long? ContainerRefId,
        AlignReferenceScope2d Scope,
        AlignRefKind2d Kind,
        int? CurveIndex,
        int? PointIndex);

    public sealed class AlignPickRef2d
    {
        public AlignCommandRefKey2d CommandRefKey { get; init; }

        public LcElement OwnerElement { get; init; }

        public LcElement SourceElement { get; init; }

        public LcContainerRef ContainerRef { get; init; }

        public Matrix3 SourceToWorld { get; init; }

        public AlignReferenceScope2d Scope { get; init; }

        public AlignRefKind2d Kind { get; init; }

        public AlignGeometry2d Geometry { get; init; }

        public Vector2 PickedPoint { get; init; }

        public AlignEditableRole EditableRole { get; init; }

        public int? CurveIndex { get; init; }

        public int? PointIndex { get; init; }

        /// <summary>
        /// True for the four point kinds (endpoint, midpoint, center point and plain point), and
        /// false for every other kind.
        /// </summary>
        public bool IsEndpointLike => Kind == AlignRefKind2d.Endpoint
                                      || Kind == AlignRefKind2d.Midpoint
                                      || Kind == AlignRefKind2d.CenterPoint
                                      || Kind == AlignRefKind2d.Point;
    }
}
