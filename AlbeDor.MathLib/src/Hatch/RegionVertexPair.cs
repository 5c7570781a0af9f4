/*
 * Pairs two vertices as a gap candidate, as RegionVertexList.findVertexGaps builds them.
 * isInBetween tests a third vertex against the segment joining the pair. isEqualTo compares two
 * pairs by instance, ignoring order, and isOverlapWith compares their segments.
 */
namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 顶点对
    /// </summary>
    class RegionVertexPair
    {
        /// <summary>
        /// Fixed two-slot array. Either slot may be null, in which case distance returns 0 and each
        /// test returns false.
        /// </summary>
        private RegionVertex[] m_pVertices = new RegionVertex[2];
        public RegionVertexPair()
        {
            m_pVertices[0] = m_pVertices[1] = null;
        }
        //顶点对
        public RegionVertexPair(RegionVertex pVertex1, RegionVertex pVertex2)
        {
            m_pVertices[0] = pVertex1;
            m_pVertices[1] = pVertex2;
        }
        //求顶点对
        public RegionVertex vertex1()
        {
            return m_pVertices[0];
        }
        public RegionVertex vertex2()
        {
            return m_pVertices[1];
        }
        //返回顶点对距离
        private double distance()
        {
            if (m_pVertices[0] == null || m_pVertices[1] == null)
            {
                return 0;
            }
            return m_pVertices[0].point().distanceTo(m_pVertices[1].point());
        }
        public bool isInBetween(RegionVertex pVertex)
        {
            // Vertices at either endpoint location are rejected first, so a pair never counts its
            // own vertices as lying between.
            if (pVertex != null && m_pVertices[0] != null && m_pVertices[1] != null &&
                pVertex.point() != m_pVertices[0].point() && pVertex.point() != m_pVertices[1].point())
            {
                //创建线段
                RegionLineSeg pLinSeg = new RegionLineSeg(m_pVertices[0].point(), m_pVertices[1].point());
                double startParam = 0;
                //取上距离
                if (pLinSeg.isOn(pVertex.point(), ref startParam, null))
                {
                    RegionInterval pInterval = new RegionInterval();
                    pLinSeg.getInterval(ref pInterval, false);

                    // Strict comparisons exclude both segment ends, so only interior points count.
                    // For example, with an interval of [0,1], a parameter of 0.5 passes while 0 or
                    // 1 does not.
                    return (startParam > pInterval.lowerBound() && startParam < pInterval.upperBound());
                }
            }
            return false;
        }
        public bool isValid()
        {
            return (m_pVertices[0] != null && m_pVertices[1] != null);
        }
        //求相同点
        public bool isEqualTo(RegionVertexPair pair)
        {
            // Order does not matter: (A,B) equals (B,A). Vertices are compared by instance, not by
            // location.
            return ((ReferenceEquals(m_pVertices[0], pair.m_pVertices[0]) && ReferenceEquals(m_pVertices[1], pair.m_pVertices[1])) ||
                    (ReferenceEquals(m_pVertices[0], pair.m_pVertices[1]) && ReferenceEquals(m_pVertices[1], pair.m_pVertices[0])));
        }
        //求合并点
        public bool isOverlapWith(RegionVertexPair pair)
        {
            //check overlapping
            if (m_pVertices[0] != null && m_pVertices[1] != null &&
                pair.m_pVertices[0] != null && pair.m_pVertices[1] != null)
            {
                RegionLineSeg pLineSeg = new RegionLineSeg(m_pVertices[0].point(), m_pVertices[1].point());
                RegionLineSeg pLineSeg2 = new RegionLineSeg(pair.m_pVertices[0].point(), pair.m_pVertices[1].point());

                RegionLinearEnt pOverlapObject = null;
                // The overlap segment is discarded; only the yes/no answer is returned.
                return pLineSeg.isOverlapWith(pLineSeg2, ref pOverlapObject, null);
            }
            return false;
        }
    }
}
