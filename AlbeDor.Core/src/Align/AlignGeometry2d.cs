/*
 * Describes one picked alignment reference in 2D: either a point or a line, plus the location the
 * user picked and optional curve and point indexes. Instances come only from the FromPoint and
 * FromLine factories. The solver rejects any instance whose IsValid is false.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Align
{
    public sealed class AlignGeometry2d
    {
        public AlignGeometryKind2d Kind { get; }

        public Vector2 Point { get; }

        public Line2d Line { get; }

        public Vector2 PickedPoint { get; }

        public int? CurveIndex { get; }

        public int? PointIndex { get; }

        /// <summary>
        /// Private so that each instance is built by a factory. The factory fills only the member
        /// that matches Kind and leaves the other one null.
        /// </summary>
        private AlignGeometry2d(AlignGeometryKind2d kind,
            Vector2 point,
            Line2d line,
            Vector2 pickedPoint,
            int? curveIndex,
            int? pointIndex)
        {
            Kind = kind;
            Point = point;
            Line = line;
            PickedPoint = pickedPoint;
            CurveIndex = curveIndex;
            PointIndex = pointIndex;
        }

        public static AlignGeometry2d FromPoint(Vector2 point, Vector2 pickedPoint, int? curveIndex = null, int? pointIndex = null)
        {
            return new AlignGeometry2d(AlignGeometryKind2d.Point,
                point?.Clone(),
                null,
                pickedPoint?.Clone(),
                curveIndex,
                pointIndex);
        }

        /// <summary>
        /// PointIndex is always null for a line reference.
        /// </summary>
        public static AlignGeometry2d FromLine(Line2d line, Vector2 pickedPoint, int? curveIndex = null)
        {
            return new AlignGeometry2d(AlignGeometryKind2d.Line,
                null,
                line?.Clone() as Line2d,
                pickedPoint?.Clone(),
                curveIndex,
                null);
        }

        /// <summary>
        /// A point needs only a non-null Point, whatever the tolerance. A line needs both ends and
        /// a length above tolerance, so a zero-length segment fails. Any other Kind is invalid.
        /// </summary>
        public bool IsValid(double tolerance = 1E-08)
        {
            if (Kind == AlignGeometryKind2d.Point)
                return Point != null;
            if (Kind == AlignGeometryKind2d.Line)
                return Line?.Start != null && Line.End != null && Line.Length > tolerance;
            return false;
        }
    }
}
