/*
 * Represents one straight segment of a polyline, identified by a polyline reference and a segment
 * index, so it can serve as quad-tree application data and be tested against rectangular areas.
 * segment() fetches the segment's geometry from the polyline on first use and caches it. extents()
 * and isEnclosedBy build on that cache, while startPoint() and endPoint() read the polyline's fit
 * points directly. Neighbour lookup steps the index backward or forward and wraps around when the
 * polyline is closed. intersectWith sorts a pair of segments into disjoint, crossing at one point,
 * or collinear with up to two overlap points.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionPolySegment : RegionQuadTree.AppData
    {
        /// <summary>
        /// segment(), startPoint() and endPoint() throw NullReferenceException when this is null,
        /// while the neighbour lookups just return false.
        /// </summary>
        private RegionPolyline m_pPolyline;
        private bool m_bSelected;
        /// <summary>
        /// Cached line built from the polyline on the first call to segment(); SelfCopyOperator
        /// clears it so a copy fetches the line for its own index.
        /// </summary>
        private RegionLineSeg m_pLineSegment;

        public RegionPolySegment(RegionPolyline pPolyline, int segmentIndex) { m_pPolyline = pPolyline; m_SegmentIndex = segmentIndex; }
        public RegionPolySegment(RegionPolySegment source) { SelfCopyOperator(source); }
        /// <summary>
        /// Copies the polyline, index and selection flag; the identity check stops a self-copy from
        /// dropping the cache for nothing.
        /// </summary>
        public void SelfCopyOperator(RegionPolySegment segment)
        {
            if (this != segment)
            {
                if (m_pLineSegment != null)
                {
                    m_pLineSegment = null;
                }
                m_pPolyline = segment.m_pPolyline;
                m_SegmentIndex = segment.m_SegmentIndex;
                m_bSelected = segment.m_bSelected;
            }
        }
        /// <summary>
        /// Same as SelfCopyOperator but returns this so calls can be chained.
        /// </summary>
        public RegionPolySegment CopyOperator(RegionPolySegment scource)
        {
            SelfCopyOperator(scource);
            return this;
        }

        //! \details
        //! Returns true if this is entirely enclosed by area.
        //! <group Other_Functions>
        public override bool isEnclosedBy(RegionExtents area)
        {
            RegionExtents ext = extents();

            // First check if we are disjoint.
            if (area.isDisjoint(ext))
                return false;

            // Then check if area contains our extents.  If so we are enclosed.
            if (area.contains(ext))
                return true;

            // Not contained, but now check line by line to see if the
            // edges are enclosed.
            RegionPoint2D areaMin = area.minPoint(), areaMax = area.maxPoint();
            // The segment's endpoints drive a parametric clip against area: the segment is P(t) =
            // start + t*(end - start) for t in [0,1].
            RegionLineSeg pLineSeg = this.segment();         // 取得本线段
            if (pLineSeg == null)
                throw new NullReferenceException();
            RegionPoint2D startPoint = pLineSeg.startPoint();
            RegionPoint2D endPoint = pLineSeg.endPoint();

            double interval, exitInterval;
            // enter_time and exit_time bound the part of [0,1] still inside area; each axis can
            // only narrow that range.
            double enter_time = 0, exit_time = 1;
            for (int i = 0; i < 2; i++)
            {
                // On an increasing axis the segment enters at areaMin and leaves at areaMax.
                // Example: start x 0, end x 10, area x in [2,5] gives delta 10, interval 0.2 and
                // exitInterval 0.5.
                if (startPoint[i] < endPoint[i])
                {
                    if (startPoint[i] > areaMax[i] || endPoint[i] < areaMin[i])
                        return false;
                    double delta = endPoint[i] - startPoint[i];
                    interval = (startPoint[i] < areaMin[i]) ? (areaMin[i] - startPoint[i]) / delta : 0;
                    exitInterval = (endPoint[i] > areaMax[i]) ? (areaMax[i] - startPoint[i]) / delta : 1;
                }
                else
                {
                    if (endPoint[i] > startPoint[i] || startPoint[i] < endPoint[i])
                        return false;
                    // On a decreasing axis delta is negative, so entry is at areaMax and exit at
                    // areaMin; start 10, end 0, areaMax 5 gives interval (5-10)/(-10) = 0.5. If
                    // both coordinates are equal and lie within area's range, neither division
                    // runs and the axis keeps [0,1].
                    double delta = endPoint[i] - startPoint[i];
                    interval = (startPoint[i] - areaMax[i]) > 0 ? (areaMax[i] - startPoint[i]) / delta : 0;
                    exitInterval = (endPoint[i] - areaMin[i] < 0) ? (areaMin[i] - startPoint[i]) / delta : 1;
                }
                if (interval > enter_time)
                    enter_time = interval;
                if (exitInterval < exit_time)
                    exit_time = exitInterval;
                // Once the exit parameter comes before the entry parameter, no point of the
                // segment lies inside area on both axes.
                if (exit_time < enter_time)
                    return false;
            }

            // True here means the range [enter_time, exit_time] is non-empty, so part of the
            // segment lies within area, not necessarily all of it.
            return true;
        }
        /// <summary>
        /// Defined as the exact negation of isEnclosedBy, so the two never agree for the same area.
        /// </summary>
        public override bool isDisjoint(RegionExtents area) { return !isEnclosedBy(area); }

        //! \details
        //! Gets the segment index
        //! <group RegionPolySegment_Modification>
        int m_SegmentIndex = -1;
        public int segmentIndex()
        {
            return m_SegmentIndex;
        }
        /// <summary>
        /// Builds the line for m_SegmentIndex once and returns the same object until
        /// SelfCopyOperator clears it.
        /// </summary>
        public RegionLineSeg segment()
        {
            if (m_pLineSegment == null)
            {
                // 构造 LineEntity
                if (m_pPolyline == null)
                {
                    throw new NullReferenceException();
                }
                m_pLineSegment = m_pPolyline.getSegment(m_SegmentIndex);
            }
            return m_pLineSegment;
        }
        /// <summary>
        /// On success prevSegment gets a new object whose selection flag is false; on a false
        /// return the ref argument is left unchanged. On a closed polyline, index 0 wraps to
        /// numSegments()-1.
        /// </summary>
        public bool hasPrevSegment(ref RegionPolySegment prevSegment)
        {
            if (m_pPolyline != null)
            {
                if (m_SegmentIndex > 0)
                {
                    prevSegment = new RegionPolySegment(m_pPolyline, m_SegmentIndex - 1);
                    return true;
                }
                else if (m_pPolyline.isClosed())
                {
                    prevSegment = new RegionPolySegment(m_pPolyline, m_pPolyline.numSegments() - 1);
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// On a closed polyline the last segment wraps to index 0; on an open one the last segment
        /// has no successor.
        /// </summary>
        public bool hasNextSegment(ref RegionPolySegment nextSegment)
        {
            if (m_pPolyline != null)
            {
                if (m_SegmentIndex < m_pPolyline.numSegments() - 1)
                {
                    nextSegment = new RegionPolySegment(m_pPolyline, m_SegmentIndex + 1);
                    return true;
                }
                else if (m_pPolyline.isClosed())
                {
                    nextSegment = new RegionPolySegment(m_pPolyline, 0);
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Returns 0, 1 or 2 and fills xPoint1 first, then xPoint2, so only as many points as the
        /// return value are meaningful. When tol is null it falls back to the global tolerance, and
        /// its equalPoint value drives the box test and the on-segment checks.
        /// </summary>
        public int intersectWith(RegionPolySegment pSegment, ref RegionPoint2D xPoint1, ref RegionPoint2D xPoint2, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            int nIntersections = 0;
            if (pSegment == null) { throw new NullReferenceException(); }
            RegionPoint2D startPoint1 = startPoint(), endPoint1 = endPoint(), startPoint2 = pSegment.startPoint(), endPoint2 = pSegment.endPoint();
            RegionLineSeg pLineSeg1 = new RegionLineSeg(startPoint1, endPoint1);
            RegionLineSeg pLineSeg2 = new RegionLineSeg(startPoint2, endPoint2);
            // The boxes are widened by the point tolerance so segments that just touch still pass
            // the quick rejection.
            RegionExtents ext1 = pLineSeg1.orthoBoundBlock().asExtents(); ext1.swell(tol.equalPoint());
            RegionExtents ext2 = pLineSeg2.orthoBoundBlock().asExtents(); ext2.swell(tol.equalPoint());
            if (ext1.isDisjoint(ext2, tol.equalPoint()))
                return nIntersections;

            // Parallel segments that are not collinear fall through and return 0.
            if (pLineSeg1.isParallelTo(pLineSeg2))
            {
                if (pLineSeg1.isColinearTo(pLineSeg2, tol))
                {
                    double len1 = startPoint1.distanceTo(endPoint1), len2 = startPoint2.distanceTo(endPoint2);
                    // A point P lies on segment AB when |PA| + |PB| equals |AB| within tolerance;
                    // for example A (0,0), B (4,0), P (1,0) gives 1 + 3 = 4. The endpoints of the
                    // other segment are tested against this one first.
                    if (CommonTol.EqualDouble(startPoint2.distanceTo(startPoint1) + startPoint2.distanceTo(endPoint1), len1, tol.equalPoint()))
                    {
                        xPoint1 = startPoint2;
                        ++nIntersections;
                    }
                    if (CommonTol.EqualDouble(endPoint2.distanceTo(startPoint1) + endPoint2.distanceTo(endPoint1), len1, tol.equalPoint()))
                    {
                        if (nIntersections > 0)
                        {
                            xPoint2 = endPoint2;
                            nIntersections = 2;
                        }
                        else
                        {
                            ++nIntersections;
                            xPoint1 = endPoint2;
                        }
                    }
                    // If fewer than two overlap points were found, this segment's endpoints are
                    // tested against the other segment, which covers the case where this segment
                    // lies inside it.
                    if (nIntersections < 2)
                    {
                        if (CommonTol.EqualDouble(startPoint1.distanceTo(startPoint2) + startPoint1.distanceTo(endPoint2), len2, tol.equalPoint()))
                        {
                            if (nIntersections > 0)
                            {
                                xPoint2 = startPoint1;
                                nIntersections = 2;
                            }
                            else
                            {
                                ++nIntersections;
                                xPoint1 = startPoint1;
                            }
                        }
                        if (nIntersections < 2 && CommonTol.EqualDouble(endPoint1.distanceTo(startPoint2) + endPoint1.distanceTo(endPoint2), len2, tol.equalPoint()))
                        {
                            if (nIntersections > 0)
                            {
                                xPoint2 = endPoint1;
                                nIntersections = 2;
                            }
                            else
                                throw new InvalidOperationException();   // 退化成了一个点
                        }
                    }
                    // Two equal points mean the segments share only one endpoint, so the result is
                    // reported as a single intersection.
                    if (nIntersections == 2 && xPoint1.isEqualTo(xPoint2))
                        nIntersections = 1;  // 投影
                }
            }
            else if (pLineSeg1.intersectWith(pLineSeg2, ref xPoint1, tol))
            {
                // For non-parallel segments the line class computes the single crossing and writes
                // it into xPoint1.
                nIntersections = 1;
            }
            return nIntersections;
        }
        /// <summary>
        /// Compares endpoints in either order with isEqualTo; a match returns true, while a
        /// mismatch throws InvalidOperationException instead of returning false.
        /// </summary>
        public bool isOverlappintWith(RegionPolySegment pSegment)
        {
            if (pSegment == null)
            {
                throw new NullReferenceException();
            }
            RegionPoint2D thisStartPoint = startPoint(), thisEndPoint = endPoint();
            RegionPoint2D segmentStartPoint = pSegment.startPoint(), segmentEndPoint = pSegment.endPoint();
            bool bRet = thisStartPoint.isEqualTo(segmentStartPoint) && thisEndPoint.isEqualTo(segmentEndPoint) || thisStartPoint.isEqualTo(segmentEndPoint) && thisEndPoint.isEqualTo(segmentStartPoint);
            if (!bRet)
                throw new InvalidOperationException();
            return bRet;
        }
        /// <summary>
        /// True when the two endpoints coincide under isEqualTo.
        /// </summary>
        public bool isDegenerated()
        {
            return startPoint().isEqualTo(endPoint());
        }

        /// <summary>
        /// Reads fit point idx straight from the polyline, bypassing the cached segment; valid
        /// indices run from 0 to numControlPoints()-1.
        /// </summary>
        public RegionPoint2D startPoint()
        {
            int idx = this.m_SegmentIndex;
            if (m_pPolyline == null)
            {
                throw new NullReferenceException();
            }
            else if (idx >= 0 && idx < m_pPolyline.numControlPoints())
            {
                return m_pPolyline.fitPointAt(idx);
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }
        /// <summary>
        /// The end is fit point idx + 1, so the index must be at most numControlPoints()-2; with 4
        /// control points the last valid index is 2.
        /// </summary>
        public RegionPoint2D endPoint()
        {
            int idx = this.m_SegmentIndex;
            if (m_pPolyline == null)
            {
                throw new NullReferenceException();
            }
            else if (idx >= 0 && idx < m_pPolyline.numControlPoints() - 1)
            {
                return m_pPolyline.fitPointAt(idx + 1);
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }

        //! \details
        //! Returns the extents.
        //! <group AcGe_RegionPolySegment_Getters>
        public override RegionExtents extents()
        {
            // Axis-aligned bounding box of the cached line, which isEnclosedBy uses for its quick
            // disjoint and containment checks.
            RegionLineSeg pLineSeg = segment();
            if (pLineSeg == null)
                throw new InvalidCastException();
            return pLineSeg.orthoBoundBlock().asExtents();
        }
        //! \details
        //! Gets or sets the segment checked state.
        //! <group Other_Functions>
        public void setIsSelected(bool bSelected)
        { m_bSelected = bSelected; }
        public bool isSelected()
        { return m_bSelected; }

        /// <summary>
        /// Returns the polyline reference, which neighbours made by hasPrevSegment and
        /// hasNextSegment also hold.
        /// </summary>
        public RegionPolyline polyline()
        { return m_pPolyline; }
    }
}
