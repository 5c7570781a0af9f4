/*
 * Computes intersections between two 2D region curves by choosing a specialised intersector object
 * from the kinds of the two curves, keeping it in a single field, and forwarding every query to
 * it. The constructors and both set overloads run the same ordered dispatch, with or without
 * parameter ranges, so one of them must supply the curves before the results mean anything.
 * Copying duplicates the held object through its Copy method. Each query casts the held object to
 * RegionCurveCurveIntImpl and throws NullReferenceException when the field is null or holds some
 * other type.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionCurveCurveInt
    {
        /// <summary>
        /// The single implementation object that every query reaches; it is null after copying from
        /// a source whose field is null, or after set throws part way.
        /// </summary>
        private RegionEntity m_pEntityImpl;

        /// <summary>
        /// Starts with a RegionCurveCurveIntImpl that has no curves, so queries reach an empty
        /// intersector instead of throwing.
        /// </summary>
        public RegionCurveCurveInt()
        {
            m_pEntityImpl = new RegionCurveCurveIntImpl(); ;
        }
        /// <summary>
        /// Stores the given entity as it is, without copying, so the caller and this wrapper share
        /// it; if it is not a RegionCurveCurveIntImpl, every query throws NullReferenceException.
        /// </summary>
        public RegionCurveCurveInt(RegionEntity pEntity)
        {
            m_pEntityImpl = pEntity;
        }
        /// <summary>
        /// Builds an independent copy by calling SelfCopyOperator; a null source throws when its
        /// field is read, and the catch clears the field and rethrows.
        /// </summary>
        public RegionCurveCurveInt(RegionCurveCurveInt source)
        {
            try
            {
                SelfCopyOperator(source);
            }
            catch
            {
                if (m_pEntityImpl != null) { m_pEntityImpl = null; }
                throw;
            }
        }
        /// <summary>
        /// Each branch is tested in order and the first match wins, which matters whenever a pair
        /// fits more than one test. For example, a NURBS curve with a polyline takes the NURBS
        /// branch, while a polyline with a circular arc falls past the arc test and reaches the
        /// polyline-and-anything branch. Two circular arcs, or a composite curve with an elliptical
        /// arc, fall through to the general intersector. A null curve1 throws before any field is
        /// set.
        /// </summary>
        public RegionCurveCurveInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            try
            {
                // A NURBS curve on either side overrides every other kind, so this test has to
                // stay first.
                if (curve1.isKindOf(RegionEntity.Type.kNurbCurve) || curve2.isKindOf(RegionEntity.Type.kNurbCurve))
                {
                    m_pEntityImpl = new RegionNurbCrvCurveInt(curve1, curve2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kPolyline))
                {
                    // Both curves must be polylines; a single polyline is handled further down.
                    m_pEntityImpl = new RegionPolylinePolylineInt(curve1, curve2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
                {
                    // Both curves must be composite; composite paired with any kind other than a
                    // polyline falls to the general case.
                    m_pEntityImpl = new RegionCompositeCurveCompositeCurveInt(curve1, curve2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kPolyline) ||
                         curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
                {
                    // Reached for a composite curve and a polyline in either order; the
                    // implementation receives the curves in the order given.
                    m_pEntityImpl = new RegionPolylineCompositeCurveInt(curve1, curve2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                         curve1.isKindOf(RegionEntity.Type.kCircArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                         curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kCircArc))
                {
                    // Covers ellipse with ellipse and a circular arc with an ellipse in either
                    // order; two circular arcs do not match and go to the general intersector.
                    m_pEntityImpl = new RegionEllipArcEllipArcInt(curve1, curve2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kPolyline) || curve2.isKindOf(RegionEntity.Type.kPolyline))
                {
                    // A polyline with any kind not caught above, such as a circular arc, lands
                    // here, which is why this test comes after the pair-specific ones.
                    m_pEntityImpl = new RegionPolylineCurveInt(curve1, curve2, tol);
                }
                else
                {
                    // Fallback for every remaining pair of kinds.
                    m_pEntityImpl = new RegionCurveCurveIntImpl(curve1, curve2, tol);
                }
            }
            catch
            {
                // Clears the field before rethrowing an exception from the implementation's
                // constructor, so no partly built intersector stays referenced.
                if (m_pEntityImpl != null) { m_pEntityImpl = null; }
                throw;
            }
        }
        /// <summary>
        /// Same dispatch order as the constructor without ranges, with range1 and range2 passed on
        /// so each implementation limits its work to those parameter intervals of curve1 and
        /// curve2.
        /// </summary>
        public RegionCurveCurveInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            try
            {
                if (curve1.isKindOf(RegionEntity.Type.kNurbCurve) || curve2.isKindOf(RegionEntity.Type.kNurbCurve))
                {
                    m_pEntityImpl = new RegionNurbCrvCurveInt(curve1, curve2, range1, range2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kPolyline))
                {
                    m_pEntityImpl = new RegionPolylinePolylineInt(curve1, curve2, range1, range2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
                {
                    m_pEntityImpl = new RegionCompositeCurveCompositeCurveInt(curve1, curve2, range1, range2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kPolyline) ||
                         curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
                {
                    m_pEntityImpl = new RegionPolylineCompositeCurveInt(curve1, curve2, range1, range2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                         curve1.isKindOf(RegionEntity.Type.kCircArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                         curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kCircArc))
                {
                    m_pEntityImpl = new RegionEllipArcEllipArcInt(curve1, curve2, range1, range2, tol);
                }
                else if (curve1.isKindOf(RegionEntity.Type.kPolyline) || curve2.isKindOf(RegionEntity.Type.kPolyline))
                {
                    m_pEntityImpl = new RegionPolylineCurveInt(curve1, curve2, range1, range2, tol);
                }
                else
                {
                    m_pEntityImpl = new RegionCurveCurveIntImpl(curve1, curve2, range1, range2, tol);
                }
            }
            catch
            {
                if (m_pEntityImpl != null) { m_pEntityImpl = null; }
                throw;
            }
        }
        /// <summary>
        /// Replaces the current intersector with one for the new curves and returns this so calls
        /// can be chained. There is no catch here: if the chosen constructor throws, the field
        /// stays null and later queries throw NullReferenceException.
        /// </summary>
        public RegionCurveCurveInt set(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            // Dropping the old intersector first means a failed rebuild cannot leave results from
            // the previous curves visible.
            if (m_pEntityImpl != null) { m_pEntityImpl = null; }
            // Same first-match branch order as the constructors.
            if (curve1.isKindOf(RegionEntity.Type.kNurbCurve) || curve2.isKindOf(RegionEntity.Type.kNurbCurve))
            {
                m_pEntityImpl = new RegionNurbCrvCurveInt(curve1, curve2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kPolyline))
            {
                m_pEntityImpl = new RegionPolylinePolylineInt(curve1, curve2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
            {
                m_pEntityImpl = new RegionCompositeCurveCompositeCurveInt(curve1, curve2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kPolyline) ||
                     curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
            {
                m_pEntityImpl = new RegionPolylineCompositeCurveInt(curve1, curve2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                     curve1.isKindOf(RegionEntity.Type.kCircArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                     curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kCircArc))
            {
                m_pEntityImpl = new RegionEllipArcEllipArcInt(curve1, curve2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kPolyline) || curve2.isKindOf(RegionEntity.Type.kPolyline))
            {
                m_pEntityImpl = new RegionPolylineCurveInt(curve1, curve2, tol);
            }
            else
            {
                m_pEntityImpl = new RegionCurveCurveIntImpl(curve1, curve2, tol);
            }
            return this;
        }
        /// <summary>
        /// Range-limited form of set with the same branch order; range1 applies to curve1 and
        /// range2 to curve2.
        /// </summary>
        public RegionCurveCurveInt set(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            // Cleared first for the same reason as in the set overload without ranges.
            if (m_pEntityImpl != null) { m_pEntityImpl = null; }
            if (curve1.isKindOf(RegionEntity.Type.kNurbCurve) || curve2.isKindOf(RegionEntity.Type.kNurbCurve))
            {
                m_pEntityImpl = new RegionNurbCrvCurveInt(curve1, curve2, range1, range2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kPolyline))
            {
                m_pEntityImpl = new RegionPolylinePolylineInt(curve1, curve2, range1, range2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
            {
                m_pEntityImpl = new RegionCompositeCurveCompositeCurveInt(curve1, curve2, range1, range2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kCompositeCurve) && curve2.isKindOf(RegionEntity.Type.kPolyline) ||
                     curve1.isKindOf(RegionEntity.Type.kPolyline) && curve2.isKindOf(RegionEntity.Type.kCompositeCurve))
            {
                m_pEntityImpl = new RegionPolylineCompositeCurveInt(curve1, curve2, range1, range2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                     curve1.isKindOf(RegionEntity.Type.kCircArc) && curve2.isKindOf(RegionEntity.Type.kEllipArc) ||
                     curve1.isKindOf(RegionEntity.Type.kEllipArc) && curve2.isKindOf(RegionEntity.Type.kCircArc))
            {
                m_pEntityImpl = new RegionEllipArcEllipArcInt(curve1, curve2, range1, range2, tol);
            }
            else if (curve1.isKindOf(RegionEntity.Type.kPolyline) || curve2.isKindOf(RegionEntity.Type.kPolyline))
            {
                m_pEntityImpl = new RegionPolylineCurveInt(curve1, curve2, range1, range2, tol);
            }
            else
            {
                m_pEntityImpl = new RegionCurveCurveIntImpl(curve1, curve2, range1, range2, tol);
            }
            return this;
        }
        /// <summary>
        /// Replaces the held intersector with a Copy of the source's one, or leaves it null when
        /// the source holds none. The field is cleared before the source is read, so passing this
        /// object as its own source leaves it empty.
        /// </summary>
        public void SelfCopyOperator(RegionCurveCurveInt source)
        {
            if (m_pEntityImpl != null) { m_pEntityImpl = null; }
            if (source.m_pEntityImpl != null)
            {
                m_pEntityImpl = source.m_pEntityImpl.Copy();
            }
        }
        /// <summary>
        /// Assignment-style wrapper around SelfCopyOperator that returns this for chaining.
        /// </summary>
        public RegionCurveCurveInt CopyOperator(RegionCurveCurveInt source)
        {
            SelfCopyOperator(source);
            return this;
        }
        /// <summary>
        /// Every query below uses the same guard: the as cast gives null both for a null field and
        /// for a held object of another type, and either case becomes a NullReferenceException.
        /// </summary>
        public RegionCurve curve1()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.curve1();
        }
        /// <summary>
        /// Returns the second curve the held intersector was built with.
        /// </summary>
        public RegionCurve curve2()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.curve2();
        }
        /// <summary>
        /// Both ref intervals are filled in by the implementation; their old contents are handed to
        /// it unchanged.
        /// </summary>
        public void getIntRanges(ref RegionInterval range1, ref RegionInterval range2)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getIntRanges(ref range1, ref range2);
        }
        /// <summary>
        /// Returns the tolerance the implementation holds, which may come from the null default
        /// passed through construction.
        /// </summary>
        public CommonTol tolerance()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.tolerance();
        }
        /// <summary>
        /// The count sets the valid range for intNum in the indexed queries below; any bounds check
        /// happens in the implementation.
        /// </summary>
        public int numIntPoints()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.numIntPoints();
        }
        /// <summary>
        /// intNum is passed through unchanged, so an out-of-range index gets whatever handling the
        /// implementation gives.
        /// </summary>
        public RegionPoint2D intPoint(int intNum)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.intPoint(intNum);
        }
        /// <summary>
        /// The caller's array is passed by ref, so the implementation may fill it or replace it.
        /// </summary>
        public void getIntPoints(ref CommonArray<RegionPoint2D> intPoints)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getIntPoints(ref intPoints);
        }
        /// <summary>
        /// param1 is the parameter on curve1 and param2 on curve2 for the same intersection index.
        /// </summary>
        public void getIntParams(int intNum, ref double param1, ref double param2)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getIntParams(intNum, ref param1, ref param2);
        }
        /// <summary>
        /// Fills the caller's point-on-curve object for the given intersection as seen on curve1.
        /// </summary>
        public void getPointOnCurve1(int intNum, ref RegionPointOnCurve pointOnCurve)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getPointOnCurve1(intNum, ref pointOnCurve);
        }
        /// <summary>
        /// Same as getPointOnCurve1, taken on curve2.
        /// </summary>
        public void getPointOnCurve2(int intNum, ref RegionPointOnCurve pointOnCurve)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getPointOnCurve2(intNum, ref pointOnCurve);
        }
        /// <summary>
        /// Returns two configuration values, one describing curve1 relative to curve2 and the other
        /// curve2 relative to curve1.
        /// </summary>
        public void getIntConfigs(int intNum, ref RegionXPoint.EGeXConfig config1to2, ref RegionXPoint.EGeXConfig config2to1)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getIntConfigs(intNum, ref config1to2, ref config2to1);
        }
        /// <summary>
        /// Answered by the implementation for the given intersection index.
        /// </summary>
        public bool isTangential(int intNum)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.isTangential(intNum);
        }
        public bool isTransversal(int intNum)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.isTransversal(intNum);
        }
        /// <summary>
        /// Returns the tolerance the implementation recorded for one intersection point.
        /// </summary>
        public double intPointTol(int intNum)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.intPointTol(intNum);
        }
        /// <summary>
        /// Overlaps are counted apart from the point intersections, and overlapNum below indexes
        /// into this count.
        /// </summary>
        public int overlapCount()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.overlapCount();
        }
        public bool overlapDirection()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            return self.overlapDirection();
        }
        /// <summary>
        /// Fills one parameter interval on each curve for the given overlap.
        /// </summary>
        public void getOverlapRanges(int overlapNum, ref RegionInterval range1, ref RegionInterval range2)
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.getOverlapRanges(overlapNum, ref range1, ref range2);
        }
        /// <summary>
        /// Swaps the curves inside the held intersector; an entity passed to the wrapping
        /// constructor is shared, so its other holders see the swap too.
        /// </summary>
        public void changeCurveOrder()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.changeCurveOrder();
        }
        /// <summary>
        /// Reorders results inside the held intersector and returns this for chaining.
        /// </summary>
        public RegionCurveCurveInt orderWrt1()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.orderWrt1();
            return this;
        }
        /// <summary>
        /// Counterpart of orderWrt1 that orders with respect to curve2 and also returns this.
        /// </summary>
        public RegionCurveCurveInt orderWrt2()
        {
            RegionCurveCurveIntImpl self = m_pEntityImpl as RegionCurveCurveIntImpl;
            if (self == null) { throw new NullReferenceException(); }
            self.orderWrt2();
            return this;
        }
    }
}
