namespace AlbeDor.MathLib.Hatch
{
    // a segment of region curve (oriented)
    /// <summary>
    /// brif 一个区域曲线段（方向）
    /// </summary>
    internal class CurveSegment
    {
        public CurveSegment() { }

        public CurveSegment(RegionCurve pCurve, int index)
        {
            m_pCurve = pCurve;
            m_Index = index;
        }
        public RegionCurve m_pCurve;
        /// <summary>
        /// Stays -1 when the parameterless constructor is used; both fields are public and may be
        /// reassigned freely.
        /// </summary>
        public int m_Index = -1; //指示该RegionCurveSegment属于eloop，是第几条segment
    }
}
