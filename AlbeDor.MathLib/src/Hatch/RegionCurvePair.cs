/*
 * Holds two region curves and a tolerance as one pair, optionally trimming each curve to a
 * requested parameter range. Every constructor, set and copy operation stores the result of Copy
 * on the incoming curves, not the curves themselves. transformBy and the trimming act on those
 * stored copies. A range is applied by intersecting it with the copy's current interval, and purge
 * clears both references before each reassignment.
 */
namespace AlbeDor.MathLib.Hatch
{
    using static System.Math;
    using MathLib;

    internal class RegionCurvePair
    {
        /// <summary>
        /// Either curve may be null, when a source pair held null or a Copy result is not a
        /// RegionCurve; the methods that use the curves check for null first.
        /// </summary>
        public RegionCurve m_pCurve1;
        public RegionCurve m_pCurve2;
        /// <summary>
        /// Starts as the global tolerance. Constructors replace it with the tol argument, or with
        /// the global tolerance when tol is null.
        /// </summary>
        public CommonTol m_Tolerance = CommonTol.GlobalTol();

        /// <summary>
        /// Self-assignment is ignored. Otherwise both curves are cleared and each non-null source
        /// curve is copied, so a null source curve leaves null here too.
        /// </summary>
        public void SelfCopyOperator(RegionCurvePair curvePair)
        {
            if (this != curvePair)
            {
                purge();
                if (curvePair.m_pCurve1 != null)
                {
                    m_pCurve1 = curvePair.m_pCurve1.Copy() as RegionCurve;
                }
                if (curvePair.m_pCurve2 != null)
                {
                    m_pCurve2 = curvePair.m_pCurve2.Copy() as RegionCurve;
                }
                this.m_Tolerance = curvePair.m_Tolerance;
            }
        }

        public RegionCurvePair() { }

        public RegionCurvePair(RegionCurvePair source)
        {
            SelfCopyOperator(source);
        }

        /// <summary>
        /// Works like SelfCopyOperator but returns this, so assignments can be chained.
        /// </summary>
        public RegionCurvePair CopyOperator(RegionCurvePair curvePair)
        {
            if(this != curvePair)
            {
                this.purge();
                if(curvePair.m_pCurve1 != null)
                {
                    m_pCurve1 = curvePair.m_pCurve1.Copy() as RegionCurve;
                }
                if(curvePair.m_pCurve2 != null)
                {
                    m_pCurve2 = curvePair.m_pCurve2.Copy() as RegionCurve;
                }
                this.m_Tolerance = curvePair.m_Tolerance;
            }

            return this;
        }

        public RegionCurvePair(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            if(tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // A null curve argument throws at Copy. The catch clears whatever was already stored
            // and rethrows.
            try
            {
                m_pCurve1 = curve1.Copy() as RegionCurve;
                m_pCurve2 = curve2.Copy() as RegionCurve;
                m_Tolerance = tol;
            }
            catch
            {
                if (m_pCurve1 != null)
                {
                    m_pCurve1 = null;
                }
                if(m_pCurve2 != null)
                {
                    m_pCurve2 = null;
                }
                throw;
            }
        }

        public RegionCurvePair(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            if(tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            try
            {
                m_pCurve1 = curve1.Copy() as RegionCurve;
                m_pCurve2 = curve2.Copy() as RegionCurve;
                RegionInterval regionInterval = new RegionInterval();
                RegionInterval regionInterval2 = new RegionInterval();
                // A range is applied only to a curve whose copy succeeded; a null copy throws
                // InvalidCastException. The intersection is set only when intersectWith reports an
                // overlap. A curve on [0, 10] given [5, 20] becomes [5, 10].
                if(range1 != null)
                {
                    if(m_pCurve1 == null)
                    {
                        throw new System.InvalidCastException();
                    }
                    m_pCurve1.getInterval(ref regionInterval, false);
                    if(range1.intersectWith(regionInterval, ref regionInterval2))
                    {
                        m_pCurve1.setInterval(regionInterval2);
                    }
                }
                if(range2 != null)
                {
                    if(m_pCurve2 == null)
                    {
                        throw new System.InvalidCastException();
                    }
                    // regionInterval and regionInterval2 are reused for the second curve;
                    // getInterval and intersectWith overwrite them through ref before they are
                    // read.
                    m_pCurve2.getInterval(ref regionInterval, false);
                    if(range2.intersectWith(regionInterval, ref regionInterval2))
                    {
                        m_pCurve2.setInterval(regionInterval2);
                    }
                }
                m_Tolerance = tol;
            }
            catch
            {
                if(m_pCurve1 != null)
                {
                    m_pCurve1 = null;
                }
                if(m_pCurve2 != null)
                {
                    m_pCurve2 = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Curves are compared slot by slot using the tol argument, not m_Tolerance. Two nulls in
        /// the same slot match, and a pair with its curves swapped is not equal.
        /// </summary>
        public bool isEqualTo(RegionCurvePair curvePair, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (m_pCurve1 != null)
            {
                if (curvePair.m_pCurve1 == null || !m_pCurve1.isEqualTo(curvePair.m_pCurve1, tol))
                {
                    return false;
                }
            }
            else if (curvePair.m_pCurve1 != null)
            {
                return false;
            }
            if (m_pCurve2 != null)
            {
                if (curvePair.m_pCurve2 == null || !m_pCurve2.isEqualTo(curvePair.m_pCurve2, tol))
                {
                    return false;
                }
            }
            else if (curvePair.m_pCurve2 != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Transforms the stored copies in place and skips null curves.
        /// </summary>
        public void transformBy(RegionMatrix2D matrix)
        {
            if(m_pCurve1 != null)
            {
                m_pCurve1.transformBy(matrix);
            }
            if(m_pCurve2 != null)
            {
                m_pCurve2.transformBy(matrix);
            }
        }

        /// <summary>
        /// A null curve argument throws at Copy after purge has already cleared both curves.
        /// </summary>
        public void set(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            if(tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            purge();
            m_pCurve1 = curve1.Copy() as RegionCurve;
            m_pCurve2 = curve2.Copy() as RegionCurve;
            m_Tolerance = tol;
        }

        /// <summary>
        /// Uses the same trimming rule as the ranged constructor: each non-null range is
        /// intersected with the copied curve's interval and applied only when they overlap.
        /// </summary>
        public void set(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            if(tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            purge();
            m_pCurve1 = curve1.Copy() as RegionCurve;
            m_pCurve2 = curve2.Copy() as RegionCurve;
            RegionInterval regionInterval = new RegionInterval();
            RegionInterval regionInterval2 = new RegionInterval();
            if (range1 != null)
            {
                if (m_pCurve1 == null)
                {
                    throw new System.InvalidCastException();
                }
                m_pCurve1.getInterval(ref regionInterval, false);
                if (range1.intersectWith(regionInterval, ref regionInterval2))
                {
                    m_pCurve1.setInterval(regionInterval2);
                }
            }
            if (range2 != null)
            {
                if (m_pCurve2 == null)
                {
                    throw new System.InvalidCastException();
                }
                m_pCurve2.getInterval(ref regionInterval, false);
                if (range2.intersectWith(regionInterval, ref regionInterval2))
                {
                    m_pCurve2.setInterval(regionInterval2);
                }
            }
            m_Tolerance = tol;
        }

        /// <summary>
        /// Exchanges the two curve references and leaves the tolerance unchanged.
        /// </summary>
        public void switchOrder()
        {
            RegionUtil.SWAP(ref m_pCurve1, ref m_pCurve2);
        }

        public void purge()
        {
            if(m_pCurve1 != null)
            {
                m_pCurve1 = null;
            }
            if (m_pCurve2 != null)
            {
                m_pCurve2 = null;
            }
        }

        /// <summary>
        /// Returns the stored copy itself, so changes made through it alter the pair.
        /// </summary>
        public RegionCurve curve1()
        {
            return m_pCurve1;
        }

        public RegionCurve curve2()
        {
            return m_pCurve2;
        }

        public CommonTol tolerance()
        {
            return m_Tolerance;
        }

        /// <summary>
        /// A range whose curve is null is left as the caller passed it.
        /// </summary>
        public void getIntRanges(ref RegionInterval range1, ref RegionInterval range2)
        {
            if(m_pCurve1 != null)
            {
                m_pCurve1.getInterval(ref range1, false);
            }
            if(m_pCurve2 != null)
            {
                m_pCurve2.getInterval(ref range2, false);
            }
        }
    }
}
