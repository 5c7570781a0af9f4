namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// A spline curve held as its polyline approximation (sampled within ApproxEps), so every
    /// curve query runs on that polyline.
    /// </summary>
    internal class RegionNurbCurve : RegionPolyline
    {
        /// <summary>
        /// Largest distance allowed between the curve and its polyline.
        /// </summary>
        public const double ApproxEps = 1e-4;

        /// <summary>
        /// Extension is measured either as an absolute length or as a percentage of the curve.
        /// </summary>
        public enum ExtendType { kAbsoluteDistance, kRelativePercentage }
        public enum EndExtension { kOnStart, kOnEnd, kOnBoth }
        /// <summary>
        /// End conditions for fitting a spline through points, set for each end or as closed.
        /// </summary>
        public enum BoundaryCondition { kBothConic, kBothNatual, kBothVector, kClosed, kVectorAndConic, kConicAndVector }

        public class ControlPolygon
        {
        }

        public RegionNurbCurve(CommonArray<RegionPoint2D> points) : base(points)
        {
        }

        public RegionNurbCurve(RegionNurbCurve source) : base(source)
        {
        }

        public RegionNurbCurve(RegionEllipArc curve) : base(curve, ApproxEps)
        {
        }

        public RegionNurbCurve(RegionCubicSplineCurve curve) : base(curve, ApproxEps)
        {
        }

        public override RegionEntity.Type type() { return RegionEntity.Type.kNurbCurve; }

        public override RegionEntity Copy() { return new RegionNurbCurve(this); }

        /// <summary>
        /// The curve moved sideways by distance, to the left of its direction for a positive
        /// distance; null when it has fewer than two points.
        /// </summary>
        public RegionCurve offset(double distance, CommonTol tol)
        {
            var points = new CommonArray<RegionPoint2D>();
            for (int i = 0; i < m_ControlPoints.length(); i++)
            {
                points.append(new RegionPoint2D(m_ControlPoints[i]));
            }
            var offsetPoints = RegionUtil.icrbGetPolylineOffsetCurve(points, distance);
            return offsetPoints == null ? null : new RegionNurbCurve(offsetPoints);
        }

        /// <summary>
        /// Joins the end back to the start when they are apart.
        /// </summary>
        public void makeClosed()
        {
            int count = m_ControlPoints.length();
            if (count < 2 || isClosed(null)) return;
            m_ControlPoints.append(new RegionPoint2D(m_ControlPoints[0]));
            updateKnotVector();
        }
    }
}
