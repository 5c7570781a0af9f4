namespace AlbeDor.MathLib.Hatch
{
    // a segment of region curve (oriented)
    /// <summary>
    /// brif 区域曲线段
    /// </summary>
    internal class RegionCurveSegment
    {
        public RegionCurveSegment()
        {

        }


        /// <summary>
        /// Passing -1 as index matches the unset state of the parameterless constructor; the owner
        /// flag defaults to false when omitted.
        /// </summary>
        public RegionCurveSegment(RegionCurve pCurve, int index, bool bOwner = false)
        {
            set(pCurve, index, bOwner);
        }

        /// <summary>
        /// brief Set
        /// </summary>
        /// <param name="pCurve"></param>
        /// <param name="index"></param>
        /// <param name="bOwner"></param>
        public void set(RegionCurve pCurve, int index, bool bOwner = false)
        {
            m_pCurve = pCurve;
            m_Index = index;
            m_bOwner = bOwner;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <returns></returns>
        public RegionCurve curve() { return m_pCurve; }

        /// <summary>
        /// Get
        /// </summary>
        /// <returns></returns>
        public int index() { return m_Index; }

        /// <summary>
        /// Get
        /// </summary>
        /// <returns></returns>
        public bool isOwner() { return m_bOwner; }

        RegionCurve m_pCurve;
        /// <summary>
        /// True when this segment belongs to the current loop.
        /// </summary>
        bool m_bOwner; // 当前segment所属eloop


        /// <summary>
        /// Stays -1 until set is called, so -1 marks a segment not yet placed in a loop; otherwise
        /// it is the segment's position in its loop.
        /// </summary>
        int m_Index = -1; //指示该RegionCurveSegment属于eloop，是第几条segment
    }
}
