/*
 * A straight-segment curve between two points that reports itself as bridging a gap, with extents
 * taken from the segment's orthogonal bounds.
 */
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Hatch
{
    class RegionBridgeCurve : IRegionBuilder.Curve
    {
        public RegionBridgeCurve(RegionPoint2D startPoint, RegionPoint2D endPoint)
        {
            m_pGeometry = new RegionLineSeg(startPoint, endPoint);
            setExtents((Box2)m_pGeometry.getOrthoExtents());
        }

        public override bool isGapBridge()
        {
            return true;
        }
    }
}
