/*
 * Presents an ordered chain of RegionCurve pieces as one curve whose global parameter is arc
 * length from the start of the first piece. updateCurveLengthList caches each piece's length and
 * the running totals, and resets m_Interval to [0, total]. globalToLocalParam finds a piece by
 * binary search over those totals and scales into the piece's own interval, and localToGlobalParam
 * inverts it, so evaluation, length, sampling, splitting and bounding all depend on the caches
 * matching the piece list. m_OwnerOfCurves is kept index-parallel to m_CurveList. On closed chains
 * isInBound wraps parameters, which lets a range run past the last piece back to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// RegionCompositeCurve is a concatenation of a list of curves. It allows you to use a list
    /// of curves as a curve itself. Such a curve is useful for a loop. Each curve has its own 
    /// interval which must be non-zero and the concatenated curve has an interval that is the 
    /// concatenation of the intervals of the individual curves. The parameter of the composite 
    /// curve does not need to be continuous across the child curves, but this could potentially 
    /// lead to uneven parameterizations. For example, one node could have a parameterization of 
    /// [0,1] while an adjacent node has a parameterization of [1,4].
    /// </summary>
    internal class RegionCompositeCurve : RegionCurve
    {
       
        /// <summary>
        /// The list of curves that are concatenated.
        /// </summary>
        private CommonArray<object> m_CurveList = new CommonArray<object>();

        /// <summary>
        /// Parallel to curveList, this list indicates for each curve if the CompositeCurve
        /// owns it.
        /// </summary>
        private CommonArray<int> m_OwnerOfCurves = new CommonArray<int>();

        /// <summary>
        /// The list of the lengths of all the included curves.
        /// </summary>
        private CommonArray<double> m_CurveLengthList = new CommonArray<double>();

        /// <summary>
        /// The list of the accumulated lengths of all the onclosed curves.
        /// </summary>
        private CommonArray<double> m_GrowingLengthList = new CommonArray<double>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public RegionCompositeCurve()
        {
            // No pieces are added, so the length caches stay empty and the curve reports no start
            // or end point until a list is set or appended.
            setInterval();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">source</param>
        public RegionCompositeCurve(RegionCompositeCurve source)
        {
            // Builds a deep copy: SelfCopyOperator copies every piece and marks each copy as
            // owned, so the new chain shares no piece objects with source.
            SelfCopyOperator(source);
        }

        /// <summary>
        /// Constructor using another CommonArray of curves.
        /// </summary>
        /// <param name="curveList">the list of curves that will make up this composite curve</param>
        public RegionCompositeCurve(CommonArray<object> curveList)
        {
            try
            {
                // setCurveList keeps only non-null RegionCurve entries with a non-zero interval
                // and marks each as owned. It then recomputes the length caches, which also resets
                // the interval to [0, total length].
                setCurveList(curveList);
            }
            catch
            {
                for (int i = 0; i < m_CurveList.Count(); i++)
                {
                    if (m_OwnerOfCurves[i] != 0)
                    {
                        m_CurveList[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Constructor using another CommonArray of curves.
        /// </summary>
        /// <param name="curveList">the list of curves that will make up this composite curve</param>
        /// <param name="isOwnerOfCurves"> are the curves be owned</param>
        public RegionCompositeCurve(CommonArray<object> curveList, CommonArray<int> isOwnerOfCurves)
        {
            try
            {
                // Filters the same way as the one-list constructor, but each kept piece takes its
                // owner flag from the same index in isOwnerOfCurves. A count mismatch raises
                // IndexOutOfRangeException inside setCurveList.
                setCurveList(curveList, isOwnerOfCurves);
            }
            catch
            {
                for (int i = 0; i < m_CurveList.Count(); i++)
                {
                    if (m_OwnerOfCurves[i] != 0)
                    {
                        m_CurveList[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Copy source into this composite curve.
        /// </summary>
        /// <param name="source">source</param>
        /// <returns>reference of this object</returns>
        public RegionCompositeCurve CopyOperator(RegionCompositeCurve source)
        {
            // Delegates to SelfCopyOperator and returns this, so the call can be chained like an
            // assignment.
            SelfCopyOperator(source);
            return this;
        }

        /// <summary>
        /// Copy source into this composite curve.
        /// </summary>
        /// <param name="source">source</param>
        public void SelfCopyOperator(RegionCompositeCurve source)
        {
            // The identity check keeps self-assignment from clearing the very lists it is about to
            // read from.
            if (source != this)
            {
                base.SelfCopyOperator(source);
                m_OwnerOfCurves.Clear();
                m_CurveList.Clear();
                // Each source piece is replaced by its own Copy and flagged as owned, whatever
                // ownership the source had. Null entries stay null, so indices keep matching the
                // length caches.
                for (int i = 0; i < source.m_CurveList.Count(); i++)
                {
                    m_OwnerOfCurves.AddLast(1);
                    object subSource = source.m_CurveList.ElementAt(i);
                    RegionCurve subCurSource = subSource as RegionCurve;
                    // Entries that are neither null nor RegionCurve cannot be copied as curves, so
                    // they stop the copy with InvalidCastException.
                    if (subSource != null && subCurSource == null)
                    {
                        throw new InvalidCastException();
                    }
                    
                    m_CurveList.AddLast
                        (subCurSource != null ? subCurSource.Copy() : null);
                }
                // The cached lengths are copied rather than recomputed, so they match the copied
                // pieces without calling length on each one.
                m_CurveLengthList.Clear();
                for (int i = 0; i < source.m_CurveLengthList.Count(); i++)
                {
                    m_CurveLengthList.AddLast(source.m_CurveLengthList.ElementAt(i));
                }
                m_GrowingLengthList.Clear();

                for (int i = 0; i < source.m_GrowingLengthList.Count(); i++)
                {
                    m_GrowingLengthList.AddLast(source.m_GrowingLengthList.ElementAt(i));
                }
                // The source interval is taken as it is, so a trimmed source interval stays
                // trimmed in the copy instead of being reset to [0, total length].
                m_Interval = new RegionInterval(source.m_Interval);
            }
        }

        /// <summary>
        /// Reports kCompositeCurve and otherwise defers to the base class, so checks for a more
        /// general kind still succeed.
        /// </summary>
        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return (entityType == RegionEntity.Type.kCompositeCurve || base.isKindOf(entityType));
        }

        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kCompositeCurve;
        }

        /// <summary>
        /// Copy goes through the copy constructor, so the result is a deep copy whose pieces are
        /// all owned.
        /// </summary>
        public override RegionEntity Copy()
        {
            return new RegionCompositeCurve(this);
        }

        /// <summary>
        /// Removes back-tracking line segments. A line piece that runs opposite to both of its line
        /// neighbours, while those neighbours point the same way, is dropped, and the neighbours
        /// are joined at the midpoint of the gap. Example: before (0,0)-(2,0), piece (2,0)-(1,0),
        /// next (1,0)-(3,0). The midpoint of (2,0) and (1,0) is (1.5,0), so before becomes
        /// (0,0)-(1.5,0), next becomes (1.5,0)-(3,0) and the middle piece goes. Returns true only
        /// when the piece count drops.
        /// </summary>
        public bool simplify(double tol = 1e-06)
        {
            CommonArray<object> tempCurveList = new CommonArray<object>();
            CommonArray<int> tempOwnerList = new CommonArray<int>();
            int n = m_CurveList.Count();
            // With fewer than three pieces no piece can have two separate neighbours, so nothing
            // is attempted.
            if (n < 3) { return false; }
            // For a closed chain the first and last pieces are neighbours of each other. For an
            // open chain each end piece has only one neighbour and is never removed.
            bool first = isClosed();
            RegionCurve sub = null;
            for (int i = 0; i < n; i++)
            {
                sub = m_CurveList.ElementAt(i) as RegionCurve;
                // Null entries are skipped here and so are left out of the rebuilt lists.
                if (sub == null) { continue; }
                RegionEntity.Type type = RegionEntity.Type.kEntity;
                // Only non-degenerate line segments are candidates; a degenerate piece is kept as
                // it is.
                if (sub.isKindOf(RegionEntity.Type.kLineSeg) &&
                    (!sub.isDegenerate(ref type, null) && type != RegionEntity.Type.kPosition))
                {
                    RegionCurve before = null;
                    RegionCurve next = null;
                    if (i == 0)
                    {
                        if (first == true) { before = m_CurveList.ElementAt(n - 1) as RegionCurve; }
                        next = m_CurveList.ElementAt(1) as RegionCurve;
                    }
                    else if (i == n - 1)
                    {
                        if (first == true) { next = m_CurveList.ElementAt(0) as RegionCurve; }
                        before = m_CurveList.ElementAt(n - 2) as RegionCurve;
                    }
                    else
                    {
                        before = m_CurveList.ElementAt(i - 1) as RegionCurve;
                        next = m_CurveList.ElementAt(i + 1) as RegionCurve;
                    }

                    if (before != null && next != null &&
                        (before.isKindOf(RegionEntity.Type.kLineSeg) && next.isKindOf(RegionEntity.Type.kLineSeg)))
                    {
                        RegionLineSeg theBefore = before as RegionLineSeg;
                        RegionLineSeg theNext = next as RegionLineSeg;
                        RegionLineSeg theSub = sub as RegionLineSeg;
                        if (theBefore == null || theNext == null || theSub == null)
                        {
                            throw new InvalidCastException();
                        }

                        //judge whether the line segment is useless
                        RegionVector2D before2Curve = theBefore.direction().normal();
                        RegionVector2D subVec = theSub.direction().normal();
                        RegionVector2D subVec2 = theNext.direction().normal();

                        // Two dot products of unit vectors are tested within tol. Before and next
                        // must be parallel (dot 1), and the middle piece must run opposite to
                        // before (dot -1).
                        if ((CommonTol.EqualDouble(before2Curve.dotProduct(subVec2), 1.0, tol)) &&
                            (CommonTol.EqualDouble(before2Curve.dotProduct(subVec), -1.0, tol)))
                        {
                            // The joint moves to the midpoint between before's end and next's
                            // start. The neighbours are edited in place, so the change is seen
                            // through the shared piece objects, and continue keeps the middle
                            // piece out of the new list.
                            RegionPoint2D temp = new RegionPoint2D((theBefore.endPoint().x + theNext.startPoint().x) / 2,
                                                                    (theBefore.endPoint().y + theNext.startPoint().y) / 2);
                            theBefore.set(theBefore.startPoint(), temp);
                            theNext.set(temp, theNext.endPoint());
                            continue;
                        }
                    }
                }
                // Kept pieces carry their owner flag from the same index, so both lists stay
                // parallel.
                tempCurveList.AddLast(sub);
                tempOwnerList.AddLast(m_OwnerOfCurves.ElementAt(i));
            }

            if (n > tempCurveList.Count())
            {
                // The owner list is rebuilt alongside, so both lists keep the same count. Null
                // pieces are also dropped on this path.
                m_CurveList = tempCurveList;
                m_OwnerOfCurves = tempOwnerList;
                // The pieces changed, so the length caches are rebuilt; this also resets the
                // interval to [0, total length].
                updateCurveLengthList();
                return true;
            }
            return false;
        }

        public override void CopyFrom(RegionEntity pEntity)
        {
            // Only another composite curve can be copied in; any other entity type raises
            // InvalidCastException.
            RegionCompositeCurve source = pEntity as RegionCompositeCurve;
            if (source == null) { throw new InvalidCastException(); }
            SelfCopyOperator(source);
        }

        public override void getNaturalDomain(ref RegionInterval interval)
        {
            // The natural domain is [0, total length], the same interval updateCurveLengthList
            // sets whenever the pieces change.
            interval.set(0, length());
        }

        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            // The type check comes before the cast, so a different kind of entity returns false
            // instead of throwing.
            if (type() != entity.type()) { return false; }
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            RegionCompositeCurve entityCrv = entity as RegionCompositeCurve;
            if (entityCrv == null)
            {
                throw new InvalidCastException();
            }
            // Curves with different intervals or piece counts are unequal without comparing any
            // piece.
            if (m_Interval != entityCrv.m_Interval || m_CurveList.Count() != entityCrv.m_CurveList.Count())
            { return false; }

            // Pieces are compared pairwise by index, so the same loop started at a different piece
            // is reported as unequal.
            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                RegionCurve thisSub = m_CurveList.ElementAt(i) as RegionCurve;
                RegionCurve entitySub = entityCrv.m_CurveList.ElementAt(i) as RegionCurve;
                if (thisSub == null && entitySub != null)
                { return false; }
                if (thisSub != null && entitySub == null)
                { return false; }
                if (thisSub == null && entitySub == null)
                {
                    Console.WriteLine("null curve is equal to another null curve");
                    continue;
                }
                if (thisSub != null && entitySub != null)
                {
                    if (!thisSub.isEqualTo(entitySub))
                    { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Reverses direction in three steps. Every piece reverses its own parameter; then the
        /// piece order, cached lengths and owner flags are reversed together; then the running
        /// totals are rebuilt. m_Interval is left unchanged.
        /// </summary>
        public override void reverseParam()
        {
            int n = m_CurveList.Count();
            for (int i = 0; i < n; i++)
            {
                RegionCurve curve = m_CurveList.ElementAt(i) as RegionCurve;
                if (curve == null)
                {
                    throw new InvalidCastException();
                }
                curve.reverseParam();
            }
            m_CurveList.Reverse();
            m_CurveLengthList.Reverse();
            m_OwnerOfCurves.Reverse();
            // Running totals are rebuilt in place from the reversed lengths, and entry i reads
            // entry i-1 already rewritten in this loop. Lengths 2, 3, 5 become 5, 3, 2, with
            // totals 5, 8, 10.
            for (int i = 0; i < n; i++)
            {
                double dbHigher = i == 0 ? m_CurveLengthList.ElementAt(i) :
                    m_GrowingLengthList.ElementAt(i - 1) + m_CurveLengthList.ElementAt(i);
                m_GrowingLengthList[i] = dbHigher;
            }
        }

        /// <summary>
        /// Searches for the global parameter of the nearest point. The chain's end points seed the
        /// search; then each piece's nearest point is converted to a global parameter and kept if
        /// it is closer and isInBound accepts it. An empty chain has no end points and no pieces,
        /// so it ends in InvalidOperationException.
        /// </summary>
        public override double getClosestPointTo(RegionPoint2D point,CommonTol tol = null)
        {
            if(tol==null) { tol = CommonTol.GlobalTol(); }

            double dbMainParam = 0.0, dbLocalParam = 0.0;
            // A large starting distance that any real candidate beats.
            double dbMinI = 1e+25;
            bool bNotDegCurve = false;

            RegionPoint2D spoint = new RegionPoint2D(), 
                          epoint = new RegionPoint2D();

            if(hasStartPoint(ref spoint) && hasEndPoint(ref epoint) )
            {
                // Seeding with the end points returns an end parameter when the nearest point is
                // an end, whatever the pieces report.
                dbMinI = spoint.distanceTo(point);
                dbMainParam = m_Interval.lowerBound();
                double  dbII = epoint.distanceTo(point);
                if (dbII < dbMinI)
                { 
                    dbMinI = dbII;
                    dbMainParam = m_Interval.upperBound();
                }
                bNotDegCurve = true;
            }

            RegionCurve sub = null;
            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                sub= m_CurveList.ElementAt(i) as RegionCurve;
                if(sub==null)
                {
                    throw new InvalidCastException();
                }
                dbLocalParam = sub.getClosestPointTo(point, tol);
                // The distance is measured on the piece at its local parameter, before that
                // parameter is converted for comparison with other pieces.
                double dbII = point.distanceTo(sub.evalPoint(dbLocalParam));
                dbLocalParam = localToGlobalParam(dbLocalParam, i);
                // isInBound takes the parameter by reference, so on a closed chain a value outside
                // the interval is wrapped into it before being stored.
                if (dbII < dbMinI && isInBound(ref dbLocalParam, tol))
                {
                    dbMinI = dbII;
                    dbMainParam = dbLocalParam;
                    bNotDegCurve = true;
                }
            }
            if (!bNotDegCurve)
            {
                throw new InvalidOperationException();
            }
            return dbMainParam;
        }

        /// <summary>
        /// Chooses among the pieces that have a foot of the normal from point. When several do, the
        /// winner is the one whose global parameter lies closest to the parameter already held in
        /// pointOnCurve, so the incoming value acts as a seed. Only the parameter of pointOnCurve
        /// is written, in the global range.
        /// </summary>
        public override bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            bool bExist = false;
            RegionPointOnCurve thisPoint = new RegionPointOnCurve();
            int minSegParam = 0;

            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                RegionCurve sub = m_CurveList.ElementAt(i) as RegionCurve;
                if (sub == null)
                {
                    throw new InvalidCastException();
                }

                RegionPointOnCurve localPointOnSub = new RegionPointOnCurve(sub);
                if (sub.getNormalPoint(point, ref localPointOnSub, tol))
                {
                    if (!bExist)
                    {
                        thisPoint = localPointOnSub;
                        minSegParam = i;
                        bExist = true;
                    }

                    else//find the closest curve to the point
                    {
                        // Both candidates are compared in global terms because their local
                        // parameters belong to different pieces' ranges.
                        double param01 = thisPoint.parameter();
                        param01 = localToGlobalParam(param01, minSegParam);
                        double param02 = localPointOnSub.parameter();
                        param02 = localToGlobalParam(param02, i);
                        if (Math.Abs(param01 - pointOnCurve.parameter()) > Math.Abs(param02 - pointOnCurve.parameter()))
                        {
                            thisPoint = localPointOnSub;
                            minSegParam = i;
                        }
                    }
                }
            }

            if (bExist)
            {
                double locaParam = thisPoint.parameter();
                locaParam = localToGlobalParam(locaParam, minSegParam);
                pointOnCurve.setParameter(locaParam);
            }
            return bExist;
        }

        /// <summary>
        /// Returns on the first piece, in list order, that reports a tangent point. pointOnCurve is
        /// filled by that piece itself, so its parameter is in that piece's own range.
        /// </summary>
        public override bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                RegionCurve sub = m_CurveList.ElementAt(i) as RegionCurve;
                if (sub == null)
                {
                    throw new InvalidCastException();
                }
                if (sub.getTangentPoint(point, ref pointOnCurve, tol))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Computes the axis-aligned box of the part of the chain covered by crvRange by mapping
        /// the range onto pieces and merging their boxes. A box for the whole interval is kept in
        /// m_pOrthoExtents and reused.
        /// </summary>
        public override RegionBoundBlock orthoBoundBlock(RegionInterval crvRange)
        {
            int segCount = m_CurveList.Count();
            // An empty chain gives a default box.
            if (segCount == 0)
            {
                return new RegionBoundBlock();
            }
            else
            {
                // The stored box is only consulted for the full interval, because boxes of partial
                // ranges are never stored.
                if (m_pOrthoExtents != null && m_pOrthoExtents.isValid(0.0) && crvRange == m_Interval)
                {
                    return new RegionBoundBlock(m_pOrthoExtents.minPoint(), m_pOrthoExtents.maxPoint());
                }

                RegionBoundBlock bb = new RegionBoundBlock();

                RegionInterval localInterval = new RegionInterval();
                // A range whose length equals its own tolerance, within 1e-10, is treated as one
                // parameter. The box is the single evaluated point, and a parameter outside the
                // interval raises ArgumentException.
                if (CommonTol.EqualDouble(crvRange.length(), crvRange.tolerance(), 1e-10))
                {
                    if (m_Interval.contains(crvRange.lowerBound()))
                    {
                        RegionPoint2D evaluatedP = evalPoint(crvRange.lowerBound());
                        bb.set(evaluatedP, evaluatedP);
                        return bb;
                    }
                    else
                        throw new ArgumentException();
                }

                bool locateOnCurve = true;
                RegionInterval range = crvRange;
                // A range other than the full interval is first pulled into the domain and then
                // clipped to it. If nothing remains, locateOnCurve is false and the default box is
                // returned.
                if (range != m_Interval)
                {
                    range = pullInDomain(range, m_Interval);
                    locateOnCurve = range.intersectWith(m_Interval, ref range);
                }

                if (locateOnCurve == true)
                {
                    int startParam = 0, endParam = 0;
                    double localStart = 0, localEnd = 0;
                    // The range becomes a start piece with a local parameter and an end piece with
                    // a local parameter.
                    globalToLocalParamPair(range.lowerBound(), range.upperBound(), ref localStart, ref localEnd, ref startParam, ref endParam);

                    RegionCurve midd = m_CurveList.ElementAt(startParam) as RegionCurve;
                    if (midd == null)
                    {
                        throw new InvalidCastException();
                    }

                    // When both ends lie on one piece, that piece's own box over the local range
                    // is the answer.
                    if (startParam == endParam)
                    {

                        localInterval.set(localStart, localEnd);
                        bb = midd.orthoBoundBlock(localInterval);
                        if (!bb.isBox())
                        { bb.setToBox(true);}
                    }
                    else
                    {
                        // The start piece contributes only the part from localStart to its upper
                        // bound.
                        midd.getInterval(ref localInterval, false);
                        localInterval.setLower(localStart);
                        bb = midd.orthoBoundBlock(localInterval);

                        RegionPoint2D sp = new RegionPoint2D(), ep = new RegionPoint2D();
                        bb.getMinMaxPoints(ref sp, ref ep);
                        RegionExtents extents = new RegionExtents(sp, ep);


                        // In the ordinary case the inner pieces are walked in order, and each adds
                        // its full box through both corners.
                        if (endParam > startParam)
                        {
                            for (int i = startParam + 1; i < endParam; i++)
                            {
                                RegionCurve c = m_CurveList.ElementAt(i) as RegionCurve;
                                if (c == null)
                                {
                                    throw new InvalidCastException();
                                }
                                bb = c.orthoBoundBlock();
                                bb.getMinMaxPoints(ref sp, ref ep);
                                extents.extend(sp);
                                extents.extend(ep);
                            }
                            midd = m_CurveList.ElementAt(endParam) as RegionCurve;
                        }
                        else
                        {
                            // An end piece before the start piece means the range wraps a closed
                            // chain. The pieces after the start up to the last one are merged,
                            // then the pieces from the first up to the end piece. With five
                            // pieces, start 3 and end 1, this merges piece 4 and then piece 0.
                            for (int i = startParam + 1; i < segCount; i++)
                            {
                                RegionCurve c = m_CurveList.ElementAt(i) as RegionCurve;
                                if (c == null)
                                {
                                    throw new InvalidCastException();
                                }
                                bb = c.orthoBoundBlock();
                                bb.getMinMaxPoints(ref sp, ref ep);
                                extents.extend(sp);
                                extents.extend(ep);
                            }
                            for (int i = 0; i < endParam; i++)
                            {
                                RegionCurve c = m_CurveList.ElementAt(i) as RegionCurve;
                                if (c == null)
                                {
                                    throw new InvalidCastException();
                                }
                                bb = c.orthoBoundBlock();
                                bb.getMinMaxPoints(ref sp, ref ep);
                                extents.extend(sp);
                                extents.extend(ep);
                            }
                            midd = m_CurveList.ElementAt(endParam) as RegionCurve;
                        }

                        if (midd == null)
                        {
                            throw new InvalidCastException();
                        }
                        // The end piece contributes only the part from its lower bound to
                        // localEnd; the merged extents then become the result box.
                        midd.getInterval(ref localInterval, false);
                        localInterval.setUpper(localEnd);
                        bb = midd.orthoBoundBlock(localInterval);
                        bb.getMinMaxPoints(ref sp, ref ep);
                        extents.extend(sp);
                        extents.extend(ep);

                        bb.set(extents.minPoint(), extents.maxPoint());
                    }
                     
                    // Only a box computed for the whole interval is stored: the store is created
                    // on first use and overwritten after that.
                    if (crvRange == m_Interval)
                    {
                        RegionPoint2D startPoint01 = new RegionPoint2D(),
                                      endPoint01 = new RegionPoint2D();
                        bb.getMinMaxPoints(ref startPoint01, ref endPoint01);
                        if (m_pOrthoExtents == null)
                        {
                            m_pOrthoExtents = new RegionExtents(startPoint01, endPoint01);

                        }
                        else
                        {
                            m_pOrthoExtents.set(startPoint01, endPoint01);
                        }
                    }

                }
                return bb;
            }
        }

        /// <summary>
        /// Returns on the first piece, in list order, that contains the point, so at a joint shared
        /// by two pieces the earlier piece answers. Its local parameter is converted to the global
        /// range.
        /// </summary>
        public override bool isOn(RegionPoint2D point, ref double param, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            double dbLocalParam = 0.0;
            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                RegionCurve localCurveSub = m_CurveList.ElementAt(i) as RegionCurve; 
                if(localCurveSub==null)
                {
                    throw new InvalidCastException();
                }
                if (localCurveSub.isOn(point, ref dbLocalParam, tol))
                {
                    param = localToGlobalParam(dbLocalParam, i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For a closed chain with a non-zero interval, param is wrapped by whole periods into the
        /// interval and the result is always true; for [0,10], 23 becomes 13 and then 3. A closed
        /// chain of zero length accepts only its lower bound. Open chains only test containment and
        /// leave param unchanged.
        /// </summary>
        public override bool isInBound(ref double param, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            if (isClosed(tol))
            {
                if (!CommonTol.isZero(m_Interval.length(), tol.equalReal()))
                {
                    while (param > m_Interval.upperBound())
                    {
                        param = param - m_Interval.length();
                    }

                    while (param < m_Interval.lowerBound())
                    {
                        param = param + m_Interval.length();
                    }
                    return true;
                }
                else
                {
                    return (CommonTol.EqualDouble(param, m_Interval.lowerBound(), tol.equalReal()));
                }
                
            }
            return m_Interval.contains(param);
        }

        /// <summary>
        /// Any range counts as in bound for a closed chain because its parameters wrap; open chains
        /// test that the range lies inside the interval.
        /// </summary>
        public override bool isInBound(RegionInterval range)
        {
            // If closed return true;
            if (isClosed())
            {
                return true;
            }
            return m_Interval.contains(range);
        }

        /// <summary>
        /// Returns the parameter value of this point on the curve.
        /// </summary>
        public override double paramOf(RegionPoint2D point,CommonTol tol=null)
        {
            // An exact hit from isOn is preferred; otherwise the nearest point's parameter is
            // used, so a point off the curve still gets a parameter.
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            double dbParam = 0.0;
            if (isOn(point, ref dbParam, tol))
            {
                return dbParam;
            }
            return getClosestPointTo(point, tol);
        }

        /// <summary>
        /// With two or more pieces, the chain is closed only while its interval is the full [0,
        /// total length] and the first piece's start equals the last piece's end within tol, so a
        /// trimmed interval reads as open even on a loop. One piece defers to that piece; an empty
        /// chain is open.
        /// </summary>
        public override bool isClosed(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (m_CurveList.Count()>1)
            {
                // distToVertex compares the interval's upper bound with the total length held in
                // the last running total.
                double distToVertex = m_Interval.upperBound() - m_GrowingLengthList[m_CurveList.Count() - 1];
                if (!CommonTol.isZero(m_Interval.lowerBound(), tol.equalReal()) || !CommonTol.isZero(distToVertex, tol.equalReal()))
                {
                    return false;
                }

                RegionCurve startCurve = m_CurveList.ElementAt(0) as RegionCurve;
                RegionCurve endCurve = m_CurveList.ElementAt(m_CurveList.Count() - 1) as RegionCurve;

                if(startCurve==null || endCurve== null)
                {
                    throw new InvalidCastException();
                }
                
                RegionPoint2D s = new RegionPoint2D(), e = new RegionPoint2D();
                return startCurve.hasStartPoint(ref s) && endCurve.hasEndPoint(ref e) && s.isEqualTo(e, tol);
            }
            else if (m_CurveList.Count() == 1)
            {
                RegionCurve curve = m_CurveList.ElementAt(0) as RegionCurve;
                if (curve == null)
                {
                    throw new InvalidCastException();
                }
                return curve.isClosed(tol);
            }
            return false;
        }

        /// <summary>
        /// Judge whether this curve is linear.If the curve is linear, returns the line.
        /// </summary>
        public override bool isLinear(ref RegionLine line, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            // Checks every piece spanned by the interval. Each must be linear itself, and its
            // first derivative at its lower bound must point the same way as the first piece's
            // derivative at the start. line is overwritten by each piece's isLinear call, so it
            // ends up as the last piece's line.
            int sParamSegI = 0, eParamSegI = 0;
            double localSParam = globalToLocalParam(m_Interval.lowerBound(), ref sParamSegI);
            globalToLocalParam(m_Interval.upperBound(), ref eParamSegI);

            CommonArray<RegionVector2D> derivArray = new CommonArray<RegionVector2D>();
            RegionCurve firstSegC = m_CurveList.ElementAt(sParamSegI) as RegionCurve;
            if (firstSegC == null) 
            {
                throw new InvalidCastException(); 
            }
            if (!firstSegC.isLinear(ref line, tol))
            {
                return false;
            }
            // Index 0 of derivArray is taken as the first derivative at the chain's start, the
            // direction every later piece is checked against.
            firstSegC.evalPoint(localSParam, 1, ref derivArray);

            RegionVector2D originalDerive = derivArray[0];

            RegionInterval interval = new RegionInterval();
            RegionCurve segC = null;
            for(int i = sParamSegI + 1; i <= eParamSegI; i++)
            {
                segC = m_CurveList.ElementAt(i) as RegionCurve;
                if (segC == null)
                {
                    throw new InvalidCastException();
                }
                if (!segC.isLinear(ref line, tol))
                {
                    return false;
                }

                segC.getInterval(ref interval);
                // The piece's local lower bound is passed to the piece's own evalPoint.
                segC.evalPoint(interval.lowerBound(), 1, ref derivArray);

                RegionVector2D checkD = derivArray[0];
                int resInt = 0;
                // A piece that is straight but runs in a different or opposite direction ends the
                // check as not linear.
                if (!checkD.isCodirectionalTo(originalDerive, tol, ref resInt))
                {
                    return false;
                }                          
            }
            return true;
        }

        /// <summary>
        /// Calculate the length between two parameters along the curve.
        /// </summary>
        /// <param name="fromParam">start parameter</param>
        /// <param name="toParam">end parameter</param>
        /// <returns>the distance</returns>
        public override double length(double fromParam, double toParam,double tol = 1e-06)
        {
            double dbLength = 0.0;
            // Returns zero for an empty chain. Otherwise the range is split at the pieces: inner
            // pieces use their cached lengths and the two end pieces are measured over their
            // partial local ranges. For lengths 2, 3, 4 and range [1, 7]: piece 0 gives 1, piece 1
            // adds 3, and piece 2 gives 2, for 6.
            if (m_CurveList.Count() > 0)
            {
                int sParamSegI = 0, eParamSegI = 0;
                double sLocalParam = 0.0, eLocalParam = 0.0;
                globalToLocalParamPair(fromParam, toParam, ref sLocalParam, ref eLocalParam, ref sParamSegI, ref eParamSegI);
                RegionInterval  localInterval = new RegionInterval();

                // A start piece at or before the end piece is the forward walk. When start and end
                // are the same piece, one call measures from sLocalParam to eLocalParam.
                if(sParamSegI<= eParamSegI)
                {
                    for (int i = sParamSegI; i <= eParamSegI; i++)
                    {
                        if (i != sParamSegI && i != eParamSegI)
                        {
                            dbLength += m_CurveLengthList.ElementAt(i);
                        }
                        else
                        {
                            RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                            if (localCurve == null)
                            {
                                throw new InvalidCastException();
                            }

                            localCurve.getInterval(ref localInterval);
                            double localstart = i == sParamSegI ? sLocalParam : localInterval.lowerBound();
                            double localend = i == eParamSegI ? eLocalParam : localInterval.upperBound();
                            dbLength += localCurve.length(localstart, localend,tol);
                        }
                       
                    }
                }
                else if(isClosed())
                {
                    for (int i = sParamSegI; i < m_CurveLengthList.Count(); i++)  //original index of segment
                    {
                        if (i != sParamSegI)
                        {
                            dbLength += m_CurveLengthList.ElementAt(i);
                        }
                        else
                        {
                            RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                            if (localCurve == null)
                            {
                                throw new InvalidCastException();
                            }
                            localCurve.getInterval(ref localInterval);
                            double startP = i == sParamSegI ? sLocalParam : localInterval.lowerBound();
                            double endP = localInterval.upperBound();
                            dbLength += localCurve.length(startP, endP,tol);
                        }                     
                    }

                    // The second half of the wrap starts each piece at its lower bound and stops
                    // at eLocalParam on the end piece.
                    for (int i = 0; i <= eParamSegI; i++)
                    {
                        if (i != sParamSegI && i != eParamSegI)
                        {
                            dbLength += m_CurveLengthList.ElementAt(i);
                        }
                        else
                        {
                            RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                            if (localCurve == null)
                            {
                                throw new InvalidCastException();
                            }
                            localCurve.getInterval(ref localInterval);
                            double startP = localInterval.lowerBound();
                            double endP = i == eParamSegI ? eLocalParam : localInterval.upperBound();
                            dbLength += localCurve.length(startP, endP,tol);
                        }
                    }
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            return dbLength;
        }

        public override double paramAtLength(double datumParam,double length,bool bPositiveParamDir = true, double tol = 1e-06)
        {
            // Because the global parameter is arc length, moving by a length is plain addition or
            // subtraction. datumParam is first checked and, on a closed chain, wrapped by
            // isInBound; the result itself is not wrapped or clamped.
            if (!isInBound(ref datumParam)) { throw new ArgumentException(); }
            if (!bPositiveParamDir) { return datumParam - length; }
            return datumParam + length;
        }

        /// <summary>
        /// Returns true if the curve is degenerate
        /// </summary> 
        public override bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            // The chain is degenerate only when every piece is degenerate to the same type, and
            // degenerateType ends as that type. An empty chain returns true and leaves
            // degenerateType as passed in.
            int n = m_CurveList.Count();
            RegionEntity.Type localDegenerType = RegionEntity.Type.kEntity;
            for (int i = 0; i < n; i++)
            {
                RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                if (localCurve == null)
                {
                    throw new InvalidCastException();
                }
                if (!localCurve.isDegenerate(ref localDegenerType, tol))
                {
                    return false;
                }
                // From the second piece on, the type is compared with the one recorded from the
                // previous piece, so one differing piece returns false.
                if (i != 0)
                {
                    if (localDegenerType != degenerateType)
                    {
                        return false;
                    }
                }
                degenerateType = localDegenerType;
            }
            return true;
        }

        /// <summary>
        /// If the curve is degenerate, set the pConvertedEntity to be the converted type,and convert segments to have the same type
        /// </summary>
        public override bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            // Every piece must degenerate to an entity of the same type that isEqualTo the first
            // piece's within tol. The first piece's converted entity is returned through
            // pConvertedEntity; a type or equality mismatch clears it and returns false. An empty
            // chain returns true with it null.
            int n = m_CurveList.Count();
            pConvertedEntity = null;
            RegionEntity localDegenerType = null;
            for (int i = 0; i < n; i++)
            {
                RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                if (localCurve == null)
                {
                    throw new InvalidCastException();
                }
                if (!localCurve.isDegenerate(ref localDegenerType, tol))
                {
                    return false;
                }
                if (i != 0)
                {
                    if (pConvertedEntity == null || localDegenerType == null)
                    {
                        throw new InvalidCastException();
                    }
                    if (localDegenerType.type() != pConvertedEntity.type() || !localDegenerType.isEqualTo(pConvertedEntity, tol))
                    {
                        localDegenerType = null;
                        pConvertedEntity = null;
                        return false;
                    }
                    localDegenerType = null;
                }
                else
                {
                    pConvertedEntity = localDegenerType;
                }
            }
            return true;
        }

        public override bool isInside(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            // Point-in-region test by ray parity, defined only for closed chains; an open chain
            // always reports outside.
            if (!isClosed())
            {
                return false;
            }

            // The ray starts at point and runs along the positive x axis. Each piece's crossings
            // with it are collected by their parameter on the ray.
            RegionRay ray = new RegionRay(point, RegionVector2D.kXAxis());
            RegionCurve pCrv = null;
            double dbParam0 = 0.0, dbParam1 = 0.0;
            // The set merges parameters closer than equalReal, so a ray passing through the joint
            // of two pieces counts that crossing once instead of twice.
            RegionDoubleSet param = new RegionDoubleSet(tol.equalReal());
            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                pCrv = m_CurveList.ElementAt(i) as RegionCurve;
                if (pCrv == null)
                {
                    throw new NullReferenceException();
                }

                RegionCurveCurveInt crvInt = new RegionCurveCurveInt(ray, pCrv, tol);
                int numOf = crvInt.numIntPoints();
                for (int j = 0; j < numOf; j++)
                {
                    crvInt.getIntParams(j, ref dbParam0, ref dbParam1);
                    param.Add(dbParam0);
                }
            }

            CommonArray<double> arrayOfParam = new CommonArray<double>();
            // getArray returns the number of distinct crossings, and an odd count means inside: a
            // ray from a point inside a square crosses one edge, giving 1.
            return param.getArray(ref arrayOfParam) % 2 != 0;
        }

        public override bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1, ref RegionInterval overlapDomain2, CommonTol tol = null)
        {
                 // Finds one run of overlap between this chain and curve and reports it as a
                 // global range on this chain and a range on curve. Curves whose boxes are
                 // disjoint never overlap. Another composite is matched piece against piece; any
                 // other curve is tested against each of this chain's pieces.
                 if (tol == null) { tol = CommonTol.GlobalTol(); }

            //check orthobounding box
            RegionExtents exTC1 = orthoBoundBlock().asExtents();
            RegionExtents exTC2 = curve.orthoBoundBlock().asExtents();
            if (!exTC1.isDisjoint(exTC2,tol.equalPoint()))
            {
                CommonArray<CurveSegment> disjointCurveSegment = new CommonArray<CurveSegment>();

                // Composite against composite: first keep only this chain's pieces whose boxes
                // meet the other curve's box.
                if (type() == curve.type())
                {
                    for (int i = 0; i < m_CurveList.Count(); i++)
                    {
                        RegionCurve c1 = m_CurveList.ElementAt(i) as RegionCurve;
                        if (c1 == null)
                        {
                            throw new InvalidCastException();
                        }
                        if (!exTC2.isDisjoint(c1.getOrthoExtents(), tol.equalPoint()))
                        {
                            disjointCurveSegment.AddLast(new CurveSegment(c1, i));
                        }
                    }

                    if (disjointCurveSegment.Count() != 0)
                    {
                        System.Collections.Generic.Dictionary<int, RegionCurve> segToOverlap = new System.Collections.Generic.Dictionary<int, RegionCurve>();
                        System.Collections.Generic.Dictionary<int, RegionCurve> segToOverlap2 = new System.Collections.Generic.Dictionary<int, RegionCurve>();
                        RegionCompositeCurve curve2 = curve as RegionCompositeCurve;
                        if (curve2 == null)
                        {
                            throw new InvalidCastException();
                        }
                        // Then every pair of pieces whose boxes meet is recorded, keyed by piece
                        // index on each side, so only these candidates are tested for real
                        // overlap.
                        for (int i = 0; i < curve2.m_CurveList.Count(); i++)
                        {
                            RegionCurve c2 = curve2.m_CurveList.ElementAt(i) as RegionCurve;
                            if (c2 == null)
                            {
                                throw new InvalidCastException();
                            }
                            int n = disjointCurveSegment.Count();
                            for (int j = 0; j != n; j++)
                            {
                                CurveSegment a = disjointCurveSegment[j];
                                if (!c2.getOrthoExtents().isDisjoint(a.m_pCurve.getOrthoExtents(), tol.equalPoint()))
                                {
                                    // A piece of this chain whose box touches more than one
                                    // piece of the other chain is stored once.
                                    segToOverlap[a.m_Index] = a.m_pCurve;
                                    segToOverlap2[i] = c2;
                                }
                            }
                        }

                        if (segToOverlap.Count() != 0 && segToOverlap2.Count() != 0)
                        {
                            bool bSecond = false;
                            int begin = -1, end = -1;
                            int begin2 = -1, end2 = -1;
                            double dbParam0Begin = 0.0, dbParam0End = 0.0,
                                dbParam1Begin = 0.0, dbParam1End = 0.0;
                            // The scan grows one run. For each candidate piece of this chain, it
                            // tests the other chain's candidates whose index is past end2, and the
                            // first overlap found extends begin/end and begin2/end2. Once a run
                            // exists, a failed test against a later piece stops the whole scan
                            // through bSecond.
                            foreach (var it in segToOverlap)
                            {
                                int otherIndex = 0;
                                RegionCurve c1 = it.Value;
                                if (c1 == null)
                                {
                                    throw new InvalidCastException();
                                }
                                foreach (var it2 in segToOverlap2)
                                {
                                    RegionCurve c2 = it2.Value;
                                    if (c2 == null)
                                    {
                                        throw new InvalidCastException();
                                    }
                                    otherIndex = it2.Key;
                                    if ((begin2 == -1 || otherIndex > end2))
                                    {
                                        // The piece call writes overlapDomain1 and overlapDomain2
                                        // in the two pieces' local terms; only the bounds at the
                                        // ends of the run are kept.
                                        if (c1.isOverlapWith(c2, ref overlapDomain1, ref overlapDomain2, tol))
                                        {
                                            if (begin == -1)
                                            {
                                                begin = it.Key;
                                                dbParam0Begin = overlapDomain1.lowerBound();
                                            }
                                            end = it.Key;
                                            dbParam0End = overlapDomain1.upperBound();
                                            if (begin2 == -1)
                                            {
                                                begin2 = it2.Key;
                                                dbParam1Begin = overlapDomain2.lowerBound();
                                            }
                                            end2 = it2.Key;
                                            dbParam1End = overlapDomain2.upperBound();
                                            break;
                                        }
                                        else
                                        {
                                            if (end2 != -1)
                                            {
                                                bSecond = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (bSecond)
                                {
                                    break;
                                }
                            }
                            if (end != -1 && end2 != -1)
                            {
                                // The kept local bounds are converted with each chain's own
                                // localToGlobalParam, using the piece index where the run began or
                                // ended.
                                overlapDomain1.set(localToGlobalParam(dbParam0Begin, begin), localToGlobalParam(dbParam0End, end));
                                overlapDomain2.set(curve2.localToGlobalParam(dbParam1Begin, begin2), curve2.localToGlobalParam(dbParam1End, end2));
                                return true;
                            }
                        }
                    }
                    return false;
                }
                else
                {
                    // Other curve types: this chain's pieces are walked in order, and only those
                    // whose boxes meet curve's box are tested. The run starts at the first
                    // overlapping piece and ends before the first later candidate that fails.
                    // domain2 comes straight from the piece calls, in curve's own parameters.
                    int bLocal = -1, bGlobal = -1;
                    RegionInterval lDomain = new RegionInterval();
                    RegionInterval lODomain = new RegionInterval();
                    double param0Begin = 0, param0BeginOrigin = 0;
                    double param0End = 0;
                    
                    double param1End = 0;


                    for (int i = 0; i < m_CurveList.Count(); i++)
                    {
                        RegionCurve c1 = m_CurveList.ElementAt(i) as RegionCurve;
                        if (c1 == null)
                        {
                            throw new InvalidCastException();
                        }
                        if (!exTC2.isDisjoint(c1.getOrthoExtents(), tol.equalPoint()))
                        {
                            if (c1.isOverlapWith(curve, ref lDomain, ref lODomain, tol))
                            {
                                if (bLocal == -1)
                                {
                                    bLocal = i;
                                    param0Begin = lDomain.lowerBound();
                                    param0BeginOrigin = lODomain.lowerBound();
                                }
                                bGlobal = i;
                                param0End = lDomain.upperBound();
                                param1End = lODomain.upperBound();
                            }
                            else
                            {
                                if (bGlobal != -1)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (bGlobal != -1)
                    {
                        overlapDomain1.set(localToGlobalParam(param0Begin, bLocal), localToGlobalParam(param0End, bGlobal));
                        overlapDomain2.set(param0BeginOrigin, param1End);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the curve and the argument curve
        /// overlap completely.
        /// </summary>
        /// <param name="curve">target curve</param>
        /// <param name="tol">tolerance</param>
        /// <returns>indicate whether two curve overlaped completely</returns>
        public override bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null) 
            {
                tol = CommonTol.GlobalTol();
            }
            // An identical reference always matches. Otherwise the chains must share type and
            // closedness, have boxes equal within 0.001 and have the same number of pieces before
            // any piece is compared.
            if(this==curve)
            {
                return true;
            }
            if(type() != curve.type())
            {
                return false;
            }

            bool bClosed = isClosed();

            if (bClosed != curve.isClosed()) { return false; }
            if(!getOrthoExtents().isEqualTo(curve.getOrthoExtents(),0.001)) { return false; }

            RegionCompositeCurve c2 = curve as RegionCompositeCurve;
            if(c2==null)
            {
                throw new InvalidCastException();
            }

            if (m_CurveList.Count() != c2.m_CurveList.Count()) { return false; }

            // Open chains must match in the same order, piece i with piece i.
            if(!bClosed)
            {
                RegionCurve c1, c2Temp;
                for (int i = 0; i < m_CurveList.Count(); i++)
                {
                    c1 = m_CurveList.ElementAt(i) as RegionCurve;
                    c2Temp = c2.m_CurveList.ElementAt(i) as RegionCurve;
                    if (c1 == null || c2Temp == null)
                    {
                        throw new InvalidCastException();
                    }
                    if (!c1.isFullOverlapWith(c2Temp, tol))
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                // Closed chains may start at different pieces. The other chain's piece matching
                // this chain's first piece is found, then both are walked with the other index
                // wrapping. With four pieces, if piece 0 matches other piece 2, pieces 1, 2, 3 are
                // compared with other pieces 3, 0, 1. Only the same direction of travel is tried.
                int index = -1;
                RegionCurve firstSub = m_CurveList[0] as RegionCurve;
                //find the start curve segment and the correspond curve segment
                for (int i = 0; i < m_CurveList.Count(); i++)
                {
                    RegionCurve currentSec = c2.m_CurveList.ElementAt(i) as RegionCurve;
                    if (firstSub == null || currentSec == null)
                    {
                        throw new InvalidCastException();
                    }
                    if (firstSub.isFullOverlapWith(currentSec, tol))
                    {
                       index = i + 1;
                       break;
                    }
                }

                if (index != -1)
                {
                    int index2 = index;

                    for (int i = 1; i < m_CurveList.Count(); i++)
                    {
                        if (index2 == m_CurveList.Count())  
                        {
                            index2 = 0;                          
                        }

                        firstSub = m_CurveList[i] as RegionCurve;
                        RegionCurve subOfSecond = c2.m_CurveList[index2] as RegionCurve;
                        if (firstSub == null || subOfSecond == null)
                        {
                            throw new InvalidCastException();
                        }
                        if (!firstSub.isFullOverlapWith(subOfSecond, tol))
                        {
                            return false;
                        }
                        index2++;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            
        }

        /// <summary>
        /// Compares two sampled point lists for the same shape, and requires equal non-zero counts.
        /// One point must match; two may match in either order. Longer lists must agree on being
        /// closed (first equals last). Closed lists are rotated, and reversed if needed, so
        /// pointArray2 starts at pointArray1's first point and runs the same way; then points are
        /// compared by index. pointArray2 is by reference, so the caller sees it reordered.
        /// </summary>
        private static bool pointsOverlapping(ref CommonArray<RegionPoint2D> pointArray1, ref CommonArray<RegionPoint2D> pointArray2, CommonTol tol)
        {
            if (pointArray1.Count() == pointArray2.Count() && pointArray1.Count() > 0)
            {
                if (pointArray1.Count() == 1)
                {
                    return pointArray1[0].isEqualTo(pointArray2[0], tol);
                }
                else if (pointArray1.Count() == 2)
                {
                    return (pointArray1[0].isEqualTo(pointArray2[0], tol) &&
                                     pointArray1[1].isEqualTo(pointArray2[1], tol)) ||
                                     (pointArray1[0].isEqualTo(pointArray2[1], tol) &&
                                     pointArray1[1].isEqualTo(pointArray2[0], tol));
                    
                }
                else
                {
                    bool b1 = pointArray1[0].isEqualTo(pointArray1[pointArray1.Count() - 1], tol);
                    bool b2 = pointArray2[0].isEqualTo(pointArray2[pointArray2.Count() - 1], tol);
                    if (b1 != b2)
                    {
                        return false;
                    }
                    else
                    {
                        if (b1)
                        {
                            //collinear overlapping clearly
                            RegionPoint2D p2 = new RegionPoint2D();
                            RegionPoint2D p1 = pointArray1[0];
                            int begin = 0;
                            // pointArray2 is searched for pointArray1's first point; pointArray1's
                            // second point then decides the direction.
                            for (int i = 0; i < pointArray2.Count(); i++)
                            {
                                p2 = pointArray2[i];
                                if (p1.isEqualTo(p2, tol))
                                {
                                    begin = i;
                                    if (begin == 0)
                                    {
                                        // At index 0, nothing changes if the second points agree.
                                        // If pointArray1's second point matches the next-to-last
                                        // of pointArray2, the list runs backwards, and reversing
                                        // it keeps the same start because first equals last.
                                        if (pointArray1[1].isEqualTo(pointArray2[1], tol))
                                        {
                                            break;
                                        }
                                        else if (pointArray1[1].isEqualTo(pointArray2[pointArray2.Count() - 2], tol))
                                        {
                                            pointArray2.Reverse();
                                            break;
                                        }
                                        else
                                        { return false; }
                                    }
                                    else
                                    {
                                        CommonArray<RegionPoint2D> temporary = new CommonArray<RegionPoint2D>();
                                        // Forward rotation drops the duplicate closing point,
                                        // takes entries from begin to the end and then from 0 up
                                        // to begin, and closes again. With pointArray1 A,B,C,A and
                                        // pointArray2 B,C,A,B, begin is 2 and the result is
                                        // A,B,C,A.
                                        if (pointArray1[1].isEqualTo(pointArray2[begin + 1], tol))
                                        {
                                            for (int j = begin; j < pointArray2.Count() - 1; j++)
                                            {
                                                temporary.AddLast(pointArray2[j]);
                                            }
                                            for (int j = 0; j < begin; j++)
                                            {
                                                temporary.AddLast(pointArray2[j]);
                                            }
                                            temporary.AddLast(temporary[0]);
                                            pointArray2 = temporary;
                                            break;
                                        }
                                        else if (pointArray1[1].isEqualTo(pointArray2[begin - 1], tol))
                                        {
                                            // Backward rotation walks down from begin to 0, then
                                            // down from the next-to-last point to just past begin,
                                            // and closes again. With pointArray2 B,A,C,B and
                                            // pointArray1 A,B,C,A, begin is 1 and the result is
                                            // A,B,C,A.
                                            for (int j = begin; j >= 0; j--)
                                            {
                                                temporary.AddLast(pointArray2[j]);
                                            }
                                            for (int j = pointArray2.Count() - 2; j > begin; j--)
                                            {
                                                temporary.AddLast(pointArray2[j]);
                                            }
                                            temporary.AddLast(temporary[0]);
                                            pointArray2 = temporary;
                                            break;
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Open lists, and closed lists after reordering, must agree point by point, so
                    // an open list in reverse order does not match.
                    for (int i = 0; i < pointArray1.Count(); i++)
                    {
                        if (!pointArray1[i].isEqualTo(pointArray2[i], tol) )
                        {
                            return false;
                        }
                    }
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Returns true if this curve is fully overlapped by otherCurve.
        /// </summary>
        /// <param name="curve">target curve</param>
        /// <param name="tol">tolerance</param>
        /// <returns>indicate the state of overlapping</returns>
        public override bool isFullyOverlappedBy(RegionCurve curve, CommonTol tol = null)
        {
            if(tol==null) tol = CommonTol.GlobalTol();
            // An identical reference always matches; a different type never does.
            if (this == curve)
            {
                return true;
            }
            if (type() != curve.type())
            {
                return false;
            }

            RegionExtents thisExt = getOrthoExtents();
            RegionExtents curveExt = curve.getOrthoExtents();

            // The other curve must have the same closedness, and its box must contain this one's
            // within equalPoint.
            if(isClosed() != curve.isClosed() || !curveExt.contains(thisExt,tol.equalPoint()))
            {
                return false;
            }

            RegionCompositeCurve c2 = curve as RegionCompositeCurve;
            if (c2 == null)
            {
                throw new InvalidCastException();
            }
            try
            {
                int countThis = m_CurveList.Count(), countNeighbour = c2.m_CurveList.Count();
                
                // The shapes are compared only when this chain has no more pieces than the other.
                // Both are sampled over their whole intervals with 0.01 as the sampling argument
                // and compared with pointsOverlapping; otherwise the result is false.
                if (countThis <= countNeighbour)
                {
                    RegionInterval eInterval = new RegionInterval();
                    RegionInterval nInterval = new RegionInterval();
                    getInterval(ref eInterval);
                    curve.getInterval(ref nInterval);

                    double thickness = 0.01;
                    CommonArray<RegionPoint2D> eArray = new CommonArray<RegionPoint2D>();
                    CommonArray<RegionPoint2D> nArray = new CommonArray<RegionPoint2D>();
                    getSamplePoints(eInterval.lowerBound(), eInterval.upperBound(), thickness, ref eArray);
                    curve.getSamplePoints(nInterval.lowerBound(), nInterval.upperBound(), thickness, ref nArray);

                    return pointsOverlapping(ref eArray, ref nArray, tol);
                    
                }
            }
            catch
            {
               // Any failure while sampling or comparing is reported as InvalidOperationException.
               throw new InvalidOperationException();
            }
            return false;
        }
    
        /// <summary>
        /// Returns true if the curve is a polyline
        /// </summary> 
        public bool isPolyline()
        {
            // True when every piece is a line segment. An empty chain counts as a polyline, and
            // the first piece that is not a line ends the scan.
            bool bPolyLine = true;
            int n = m_CurveList.Count();
            for (int i = 0; i < n; i++)
            {
                RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                if(localCurve == null)
                {
                    throw new InvalidCastException();
                }
                if (!localCurve.isKindOf(RegionEntity.Type.kLineSeg))
                {
                    bPolyLine = false;
                    break;
                }
            }
            return bPolyLine;
        }

        public override void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2)
        {
            // Splits at a global parameter into two new chains of owned copies and leaves this
            // chain unchanged. On a closed chain isInBound first wraps param into the interval; a
            // parameter outside an open chain raises ArgumentException.
            if(!isInBound(ref param)) { throw new ArgumentException(); }

            // A split within 1e-06 of either end gives null on that side and a full copy on the
            // other.
            if (CommonTol.EqualDouble(param,m_Interval.lowerBound(),1e-06))
            {
                pCurve1 = null;
                pCurve2 = Copy() as RegionCurve;
                return;
            }

            if (CommonTol.EqualDouble(param, m_Interval.upperBound(), 1e-06)) 
            { 
                pCurve1 = Copy() as RegionCurve;
                pCurve2 = null; 
                return; 
            }
            
            int segIndex = 0;
            double dbSolvedParam = 0.0;
            // The piece holding param is found. A joint maps to the later piece, so a split
            // exactly at a joint lands on that piece's lower bound.
            dbSolvedParam = globalToLocalParam(param, ref segIndex);
            CommonArray<Object> curveLList = new CommonArray<Object>();
            CommonArray<int> ownerLList = new CommonArray<int>();
           
            RegionInterval interval = new RegionInterval();
            RegionCurve c;
            
            // Pieces before the split piece are copied whole into the first half.
            for (int i = 0; i < segIndex; i++)
            {
                c = m_CurveList.ElementAt(i) as RegionCurve;
                if (c == null)
                {
                    throw new NullReferenceException();
                }
                curveLList.AddLast(c.Copy());
                ownerLList.AddLast(1);
            }

            RegionCurve pSplit2Midd = m_CurveList.ElementAt(segIndex) as RegionCurve;
            if(pSplit2Midd==null)
            {
                throw new InvalidCastException();
            }
            pSplit2Midd.getInterval(ref interval);

            RegionCurve pSplit2Follo = null;
            // At the piece's upper bound the whole piece goes to the first half; at its lower
            // bound a copy starts the second half; otherwise the piece is split at the local
            // parameter. With lengths 2 and 3, param 2 maps to piece 1 at its lower bound, so
            // piece 0 ends the first half and piece 1 starts the second.
            if (interval.isEqualAtUpper(dbSolvedParam))
            {
                curveLList.AddLast(pSplit2Midd.Copy());
                ownerLList.AddLast(1);
            }
            else if (interval.isEqualAtLower( dbSolvedParam))
            {
                pSplit2Follo = pSplit2Midd.Copy() as RegionCurve;
                
            }
            else
            {
                RegionCurve pSplit1Midd1 = null;
                pSplit2Midd.getSplitCurves(dbSolvedParam, ref pSplit1Midd1, ref pSplit2Follo);
                curveLList.AddLast(pSplit1Midd1);
                ownerLList.AddLast(1);
            }

            // The constructor copies the references into its own list, so clearing curveLList
            // right after and reusing it for the second half leaves pCurve1 intact. Zero-length
            // pieces are dropped there.
            pCurve1 = new RegionCompositeCurve(curveLList, ownerLList);

            curveLList.Clear();
            ownerLList.Clear();
            
            int temporary = segIndex + 1, localM = m_CurveList.Count();
            if (pSplit2Follo != null)
            {
                curveLList.AddLast(pSplit2Follo);
                ownerLList.AddLast(1);
            }
            // Pieces after the split piece are copied whole into the second half.
            for (int i = temporary; i < localM; i++)
            {
                c = m_CurveList[i] as RegionCurve;
                if (c == null)
                {
                    throw new InvalidCastException();
                }
                curveLList.AddLast(c.Copy());
                ownerLList.AddLast(1);
            }
            pCurve2 = new RegionCompositeCurve(curveLList, ownerLList);
        }

        public override bool extend(double disToStart, double disFromEnd, CommonTol tol = null)
        {
          if(tol==null) { tol = CommonTol.GlobalTol(); }
            // Lengthens the first piece at its start by disToStart; when the chain has two or more
            // pieces, the last piece is lengthened at its end by disFromEnd.
            if (m_CurveList.Count() > 0)
            {
                RegionCurve c = m_CurveList.ElementAt(0) as RegionCurve;
                if (c == null)
                {
                    return false;
                }

                bool bVal, bL = false;
                bVal = c.extend(disToStart, 0.0,tol);
                if (m_CurveList.Count() > 1)
                {
                    c = m_CurveList.ElementAt(m_CurveList.Count() - 1) as RegionCurve;
                    if(c == null)
                    {
                        if (c != null)
                        {
                            return false;
                        }
                        throw new InvalidCastException();
                    }
                    
                    bL = c.extend(0.0, disFromEnd,tol);
                }

                // If either piece changed, the length caches are rebuilt, which resets the
                // interval to [0, total length] and drops any trim.
                if (bVal || bL)
                {
                    updateCurveLengthList();
                    return true;
                }
            }
            return false;
        }

        public override bool explode(ref CommonArray<Object> explodedCurves,ref CommonArray<int> newExplodedCurves,RegionInterval pInterval = null)
        {
            // Each piece explodes in order into the shared output arrays. The first piece that
            // fails makes the call return false, and output from earlier pieces stays in the
            // arrays.
            for(int i = 0;i < m_CurveList.Count(); i++)
            {
                RegionCurve c = m_CurveList.ElementAt(i) as RegionCurve;
                if(c == null)
                {
                    throw new InvalidCastException();
                }

                if (!c.explode(ref explodedCurves, ref newExplodedCurves, pInterval))
                {
                    return false;
                }
            }
            return true;
        }

        public override void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint,RegionInterval pInterval = null, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            // pInterval, when given, must lie inside the interval or ArgumentException is raised.
            // It is split into a start piece and local parameter and an end piece and local
            // parameter; without it every piece is searched over its whole range.
            if (pInterval != null && !m_Interval.contains(pInterval))
            {
                throw new ArgumentException();
            }
            int segIndexStart = 0, segIndexEnd = 0;
            double dbLocalStart = 0.0;
            double dbLocalEnd = 0.0;

            RegionInterval interval = pInterval;
            RegionCurve curve = null;
            if (interval != null)
            {
                globalToLocalParamPair(interval.lowerBound(), interval.upperBound(), ref dbLocalStart, ref dbLocalEnd, ref segIndexStart, ref segIndexEnd);
            }
            else
            {
                segIndexStart = 0;
                segIndexEnd = m_CurveLengthList.Count() - 1;
            }

            double dbII = 0.0;
            double dbMini = 1e+25;
            
            for(int i=segIndexStart;i <= segIndexEnd; i++)
            {
                interval = new RegionInterval();
                curve = m_CurveList.ElementAt(i) as RegionCurve;
                if (curve == null)
                {
                    throw new InvalidCastException();
                }
                curve.getInterval(ref interval);

                // Only the end pieces of a given range are clipped to their local parameters;
                // inner pieces use their full intervals.
                if (pInterval != null)
                {
                    if (i == segIndexStart)
                    {
                        interval.setLower(dbLocalStart);
                    }
                    if (i == segIndexEnd)
                    {
                        interval.setUpper(dbLocalEnd);
                    }
                }
                RegionPointOnCurve pointOnCurve = new RegionPointOnCurve(curve);
                curve.getLocalClosestPoint(point,ref pointOnCurve,interval,tol);
                dbII = point.distanceTo(pointOnCurve.point2d());

                // The nearest piece result wins, and only its parameter, converted to global, is
                // written to approxPoint.
                if (dbII < dbMini)
                {
                    dbMini = dbII;
                    approxPoint.setParameter(localToGlobalParam(pointOnCurve.parameter(), i));
                }
            }
        }

        /// <summary>
        /// Finds the closest pair of points between this chain and pOtherCurve by searching each
        /// piece of this chain, optionally limited by pInterval1, against the other curve within
        /// pInterval2. approxPointOnOtherCurve must already refer to a curve; a null curve raises
        /// NullReferenceException. tol is passed to the pieces as given.
        /// </summary>
        new public virtual void getLocalClosestPoint(RegionCurve pOtherCurve, ref RegionPointOnCurve approxPointOnThisCurve, ref RegionPointOnCurve approxPointOnOtherCurve,
                                                     RegionInterval pInterval1 = null, RegionInterval pInterval2 = null, CommonTol tol = null)
        {
            int segIndexStart = 0,segIndexEnd = m_CurveList.Count() - 1;
            double dbLocalStart = 0.0, dbLocalEnd = 0.0;
            if (pInterval1 != null)
            {
                globalToLocalParamPair(pInterval1.lowerBound(), pInterval1.upperBound(), ref dbLocalStart, ref dbLocalEnd, ref segIndexStart, ref segIndexEnd);
            }

            double dbII = 0.0;
            double dbMinI = 1e+25;
            double dbMain = 0.0, dbSubMain = 0.0;

            RegionCurve other = approxPointOnOtherCurve.curve();
            if (other == null)
            {
                throw new NullReferenceException();
            }
            RegionPointOnCurve otherPoint = new RegionPointOnCurve(other);

            for (int i = segIndexStart; i <= segIndexEnd; i++)
            {
                RegionCurve sub = m_CurveList.ElementAt(i) as RegionCurve;
                if (sub == null) 
                {
                    throw new InvalidCastException();
                }

                RegionInterval interval = new RegionInterval();
                sub.getInterval(ref interval);
                if (pInterval1 != null && i == segIndexStart)
                {
                    interval.setLower(dbLocalStart);
                }
                if (pInterval1 != null && i == segIndexEnd)
                {
                    interval.setUpper(dbLocalEnd);
                }

                RegionPointOnCurve localPoint = new RegionPointOnCurve(sub);
                // otherPoint is reused by every piece, so its parameter is read at once when this
                // piece gives the best distance.
                sub.getLocalClosestPoint(pOtherCurve, localPoint, otherPoint, interval, pInterval2, tol);
                dbII = localPoint.point2d().distanceTo(otherPoint.point2d());
                if (dbII < dbMinI)
                {
                    dbMinI = dbII; 
                    dbMain = localToGlobalParam(localPoint.parameter(), i);
                    dbSubMain = otherPoint.parameter();
                }
            }

            // Only parameters are set on the two output points. This chain's is global; the other
            // is whatever the winning piece reported for the other curve.
            approxPointOnThisCurve.setParameter(dbMain);
            approxPointOnOtherCurve.setParameter(dbSubMain);
        }

        /// <summary>
        /// Returns true if the curve intersects itself and returns these parameters.
        /// </summary>
        public override bool getSelfIntersections(ref CommonArray<double> paramArray, CommonTol tol = null)
        {
            if(tol==null) {tol= CommonTol.GlobalTol();}
            bool bClosed = isClosed();
            // The point tolerance of the tol object in use is set to 1e-06 here, before any
            // intersection is computed, so the change is visible to the caller's object.
            tol.setEqualPoint(1e-06);
            // paramArray is cleared first, so it holds only this call's results.
            paramArray.Clear();

            RegionDoubleSet params1 = new RegionDoubleSet(tol.equalReal());
            double dbParam0 = 0.0, dbParam1 = 0.0;
            RegionInterval interval0 = new RegionInterval();
            RegionInterval interval1 = new RegionInterval();
            RegionCurve c0 = null, c1 = null;
            RegionEntity.Type fakeCurveType = RegionEntity.Type.kEntity;
            RegionBoundBlock orthoBlock0 = new RegionBoundBlock();
            RegionBoundBlock orthoBlock1 = new RegionBoundBlock();

            //1)step1
            //get the number of curve segments
            int segCount = m_CurveList.Count();

            //if there's no segment then return immediately
            if (segCount == 0)
            {
                return false;
            }

            //2)step2
            //put each curve segment into an array for future use; calculate the orthobounding box for each curve segment
            CommonArray<RegionCurve> notFakeCurveList = new CommonArray<RegionCurve>();
            CommonArray<RegionBoundBlock> orthoBlockList = new CommonArray<RegionBoundBlock>();
            CommonArray<RegionInterval> intervalList = new CommonArray<RegionInterval>();
            for (int i = 0; i < segCount; i++)
            {
                c0 = m_CurveList.ElementAt(i) as RegionCurve;
                if (c0 == null)
                {
                    throw new InvalidCastException();
                }
                // Degenerate pieces are kept as null placeholders, so indices still match the box
                // and interval lists built alongside; they are skipped in the pair loop.
                if (!c0.isDegenerate(ref fakeCurveType) && fakeCurveType != RegionEntity.Type.kPosition)
                {
                    notFakeCurveList.AddLast(c0);
                }
                else
                {
                    RegionCurve fake = null;
                    notFakeCurveList.AddLast(fake);
                }
                orthoBlockList.AddLast(c0.orthoBoundBlock());
                c0.getInterval(ref interval0);
                intervalList.AddLast(interval0);
            }

            //3)step3
            //For every curve segment check whether there's intersection with some other curve segments
            for (int i = 0; i < segCount; i++)
            {
                c0 = notFakeCurveList[i];
                if (c0 == null)
                {
                    continue;
                }

                // First intersect with itself.
                CommonArray<double> internalParams = new CommonArray<double>();
                // Self crossings inside a single piece are added first, converted to global
                // parameters.
                if (c0.getSelfIntersections(ref internalParams, tol))
                {
                    for (int j = 0; j < internalParams.Count(); j++)
                    {
                        params1.Add(localToGlobalParam(internalParams[j], i));
                    }
                }

                // Then intersect with the other parts.
                //first check the orthobounding box to avoid unecessary calculation
                orthoBlock0 = orthoBlockList[i];
                interval0 = intervalList[i];
                // Each unordered pair is tested once, with j running past i. Pairs with disjoint
                // boxes are skipped before the costlier intersection.
                for (int j = i + 1; j < segCount; j++)
                {
                    c1 = notFakeCurveList[j];
                    if (c1 == null)
                    {
                        continue;
                    }

                    orthoBlock1 = orthoBlockList[j];
                    if (orthoBlock0.isDisjoint(orthoBlock1))
                    {
                        continue;
                    }

                    RegionCurveCurveInt crvInt = new RegionCurveCurveInt(c0, c1, tol);
                    int numOf = crvInt.numIntPoints();
                    if (numOf == 0)
                    { 
                        continue;
                    }

                    interval1 = intervalList[j];
                    for (int k = 0; k < numOf; k++)
                    {
                        crvInt.getIntParams(k, ref dbParam0, ref dbParam1);
                        // Intersection parameters outside either piece's interval are ignored.
                        if ((interval0.contains(dbParam0)) == false || (interval1.contains(dbParam1)) == false)
                        {
                            continue;
                        }
                        crvInt.intPoint(k);
                        double dbI = crvInt.intPointTol(k);
                        // Consecutive pieces always meet at their shared joint, the end of i with
                        // the start of i+1. That touch is not a self intersection, so it is
                        // skipped within the intersection's own tolerance.
                        if ((j) == i + 1)
                        {
                            if ((CommonTol.EqualDouble(dbParam0, interval0.upperBound(), dbI) &&
                                   CommonTol.EqualDouble(dbParam1, interval1.lowerBound(), dbI)))
                            {
                                continue;
                            }
                        }

                        // On a closed chain the last piece's end meets the first piece's start in
                        // the same way, so that touch is skipped too.
                        if (bClosed && i == 0 && j == (segCount - 1))
                        {
                            if ((CommonTol.EqualDouble(dbParam0, interval0.lowerBound(), dbI) &&
                                     CommonTol.EqualDouble(dbParam1, interval1.upperBound(), dbI)))
                            {
                                continue;
                            }
                        }

                        // Both sides of a crossing are stored, each converted to the global
                        // parameter of its own piece; the set merges values within equalReal.
                        double dbParamTemporary = localToGlobalParam(dbParam0, i);
                        params1.Add(dbParamTemporary);

                        dbParamTemporary = localToGlobalParam(dbParam1, j);
                        params1.Add(dbParamTemporary);
                    }
                }
            }
            //4)step4
            int m = params1.getArray(ref paramArray);
            
            // Post-filtering: a lone parameter is dropped. Exactly two values at the lower and
            // upper bounds are only the chain's ends meeting, so they are dropped. With more
            // values and both ends present, the first is removed. The result is true when anything
            // remains.
            if(m>0)
            { 
                if(m<2)
                {
                    paramArray.Clear();
                }

                else if ( m== 2)
                {
                    if (CommonTol.EqualDouble(paramArray.First(), m_Interval.lowerBound(), tol.equalReal())
                        && CommonTol.EqualDouble(paramArray.Last(),
                            m_Interval.upperBound(), tol.equalReal()))
                    {
                        paramArray.Clear();
                    }
                }
                else
                {
                    if (CommonTol.EqualDouble(paramArray.First(), m_Interval.lowerBound(), tol.equalReal()) && CommonTol.EqualDouble(paramArray.Last(), m_Interval.upperBound(), tol.equalReal()))
                    {
                        paramArray.RemoveFirst();
                    }
                }
            }
            return paramArray.Count() > 0;
        }

        public override void transformBy(RegionMatrix2D matrix)
        {
            // Transforms every piece. A trimmed interval has its end points transformed alongside
            // and found again afterwards with paramOf, because a transform that changes lengths,
            // such as a scale, moves the arc-length parameters. With total length 5 and interval
            // [1,3], a scale by 2 gives total 10, and the interval becomes [2,6].
            int segCount = m_CurveList.Count();
            // Empty caches are rebuilt first. If they stay empty the chain has no pieces, and
            // there is nothing to transform.
            if (m_GrowingLengthList.Count() == 0)
            {
                updateCurveLengthList();
                if (m_GrowingLengthList.Count() == 0)
                {
                    return;
                }
            }

            double dbLowerBound = 0.0, dbUpperBound = 0.0;
            dbLowerBound = m_Interval.lowerBound();
            dbUpperBound = m_Interval.upperBound();
            // b is true when the interval is the full [0, total length] within 1e-09; then no end
            // points need tracking.
            bool b = CommonTol.isZero(dbLowerBound, 1e-09) && CommonTol.EqualDouble(dbUpperBound, m_GrowingLengthList[m_GrowingLengthList.Count() - 1],
                             1e-09);

            RegionPoint2D sTemp = new RegionPoint2D(),
                eTemp = new RegionPoint2D();

            if (!b)
            {
                sTemp = evalPoint(dbLowerBound);
                eTemp = evalPoint(dbUpperBound);
                sTemp.transformBy(matrix);
                eTemp.transformBy(matrix);
            }

            for (int i = 0; i < segCount; i++)
            {
                RegionCurve curve = m_CurveList.ElementAt(i) as RegionCurve;
                if(curve==null)
                {
                    throw new InvalidCastException();
                }
                curve.transformBy(matrix);
            }

            // Rebuilding the caches resets the interval to [0, new total length], which is the
            // final result when b is true.
            updateCurveLengthList();

            if (!b)
            {
                dbLowerBound = paramOf(sTemp, null);
                dbUpperBound = paramOf(eTemp, null);

                m_Interval.set(dbLowerBound, dbUpperBound);

            }
        }

        public override RegionPoint2D evalPoint(double param)
        {
            // Maps param to a piece and local parameter and evaluates that piece. A parameter
            // outside an open chain raises ArgumentException, while a closed chain wraps it.
            int segNum = 0;
            double dbLocalParam = globalToLocalParam(param, ref segNum);
            RegionCurve subCurve = m_CurveList.ElementAt(segNum) as RegionCurve;
            if(subCurve==null)
            {
                throw new InvalidCastException();
            }
            return subCurve.evalPoint(dbLocalParam);
        }

        public override RegionPoint2D evalPoint(double param, int numDeriv,ref CommonArray<RegionVector2D> derivArray)
        {
            // Same mapping as evalPoint. The derivatives come from the piece with respect to its
            // local parameter, with no scaling to the global one.
            int segNum = 0;
            double dbLocalParam = globalToLocalParam(param, ref segNum);
            RegionCurve subCurve = m_CurveList.ElementAt(segNum) as RegionCurve;
            if (subCurve == null)
            {
                throw new InvalidCastException();
            }
            return subCurve.evalPoint(dbLocalParam, numDeriv, ref derivArray);
        }

        public override bool hasStartPoint(ref RegionPoint2D startPoint)
        {
            // Start and end points are evaluated at the interval's bounds, so a trimmed interval
            // gives the trimmed ends; only an empty chain has none.
            if (m_CurveList.Count() == 0)
            {
                return false;
            }
            startPoint = evalPoint(m_Interval.lowerBound());
            return true;
        }

        public override bool hasEndPoint(ref RegionPoint2D endPoint)
        {
            if (m_CurveList.Count() == 0)
            {
                return false;
            }
            endPoint = evalPoint(m_Interval.upperBound());
            return true;
        }
           
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray)
        {
            // A null parameter array tells the full overload that no parameters are wanted.
            CommonArray<double> aVoid = null;
            getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref aVoid);
        }

        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            // Samples from fromParam to toParam piece by piece and appends the points, and
            // optionally their global parameters, to the arrays; neither array is cleared. A point
            // shared by adjacent pieces is kept once. A start piece after the end piece is
            // accepted only on a closed chain and wraps through the last piece to the first.
            int sParamSegI = 0, eParamSegI = 0;
            double sLocalParam = 0.0, eLocalParam = 0.0;
            globalToLocalParamPair(fromParam, toParam, ref sLocalParam, ref eLocalParam, ref sParamSegI, ref eParamSegI);
            RegionInterval interval = new RegionInterval();
            try
            {
                CommonArray<RegionPoint2D> array = new CommonArray<RegionPoint2D>();
                CommonArray<double> otherParams = new CommonArray<double>();
                if (sParamSegI <= eParamSegI)
                {
                    for (int i = sParamSegI; i <= eParamSegI; i++)
                    {
                        RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                        if (localCurve == null)
                        {
                            throw new InvalidCastException();
                        }

                            localCurve.getInterval(ref interval);
                            double thisSParam = i == sParamSegI ? sLocalParam : interval.lowerBound();
                            double thisEParam = i == eParamSegI ? eLocalParam : interval.upperBound();

                            array.Clear();
                            otherParams.Clear();
                            localCurve.getSamplePoints(thisSParam, thisEParam, approxEps, ref array, ref otherParams);

                            // In the forward walk, a piece's first point that equals the last
                            // collected point is dropped from the piece's batch, with its
                            // parameter, before appending.
                            if (array.Count() != 0 && pointArray.Count() != 0
                                && array.First().isEqualTo(pointArray.Last()))
                            {
                                array.RemoveFirst();
                                if (paramArray != null)
                                {
                                    otherParams.RemoveFirst();
                                }
                            }

                            for (int j = 0; j < array.Count; j++)
                            {
                                pointArray.AddLast(array.ElementAt(j));
                            }

                            if (paramArray != null)
                            {
                                int otherCount = otherParams.Count();
                                for (int j = 0; j < otherCount; j++)
                                {
                                    // Piece parameters are converted with the index of the piece
                                    // that produced them.
                                    paramArray.AddLast(localToGlobalParam(otherParams.ElementAt(j), i));
                                }
                            }
                    }
                }
                else if (isClosed())
                {
                    int i = 0;
                    for (i = sParamSegI; i < m_CurveList.Count(); i++)
                    {
                        RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                        if (localCurve == null)
                        {
                            throw new InvalidCastException();
                        }
                        localCurve.getInterval(ref interval);

                        double thisSParam = i == sParamSegI ? sLocalParam : interval.lowerBound();
                        double thisEParam = interval.upperBound();

                        array.Clear();
                        otherParams.Clear();
                        // In the wrapping branch the pieces write into the array and otherParams
                        // buffers, and their parameters are converted to global ones below.
                        localCurve.getSamplePoints(thisSParam, thisEParam, approxEps, ref array, ref otherParams);

                        // In the wrapping walk the duplicate is removed from the collected output
                        // instead, with its parameter, before the whole batch is appended.
                        if (array.Count() != 0 && pointArray.Count() != 0
                            && array.First().isEqualTo(pointArray.Last()))
                        {
                            pointArray.RemoveLast();
                            if (paramArray != null)
                            {
                                paramArray.RemoveLast();
                            }
                        }

                        for (int j = 0; j < array.Count(); j++)
                        {
                            pointArray.AddLast(array[j]);
                        }

                        if (paramArray != null)
                        {
                            for (int j = 0, n = otherParams.Count(); j < n; j++)
                            {
                                paramArray.AddLast(localToGlobalParam(otherParams[j], i));
                            }
                        }
                    }

                    // The second half of the wrap starts at piece 0's lower bound and carries on
                    // past the joint between the last and first pieces.
                    for (i = 0; i <= eParamSegI; i++)
                    {
                        RegionCurve localCurve = m_CurveList.ElementAt(i) as RegionCurve;
                        if (localCurve == null)
                        {
                            throw new InvalidCastException();
                        }
                        localCurve.getInterval(ref interval);

                        double thisSParam = interval.lowerBound();
                        double thisEParam = i == eParamSegI ? eLocalParam : interval.upperBound();

                        array.Clear();
                        otherParams.Clear();
                        localCurve.getSamplePoints(thisSParam, thisEParam, approxEps, ref array, ref otherParams);

                        if (array.Count() != 0 && pointArray.Count() != 0
                            && array.First().isEqualTo(pointArray.Last()))
                        {
                            pointArray.RemoveLast();
                            if (paramArray != null)
                            {
                                paramArray.RemoveLast();
                            }
                        }

                        for (int j = 0; j < array.Count(); j++)
                        {
                            pointArray.AddLast(array[j]);
                        }

                        if (paramArray != null)
                        {
                            for (int j = 0, n = otherParams.Count(); j < n; j++)
                            {
                                paramArray.AddLast(localToGlobalParam(otherParams[j], i));
                            }
                        }
                    }
                }
                else
                {
                    throw new ArgumentException();
                }
            }

            catch
            {
                // Any exception inside the walk, including the ArgumentException for an open
                // chain, is reported as InvalidOperationException.
                throw new InvalidOperationException();
            }
        }

        public override void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            // Clear output array.
            pointArray.Clear();

            // Fewer than one sample leaves the array empty.
            if (numSamplePoints < 1)
            {
                return;
            }

            // Points sit at equal arc-length steps because the global parameter is arc length: 5
            // samples over length 8 step by 2, giving the start and four more points up to the
            // end. With one sample the step divides by zero, but the loop runs zero times and only
            // the start is returned.
            double dbLenth = length(m_Interval.lowerBound(), m_Interval.upperBound(), 1e-06);
            int number = numSamplePoints - 1;
            double incre = dbLenth / number;

            pointArray.AddLast(evalPoint(m_Interval.lowerBound()));

            double myStart = m_Interval.lowerBound() + incre;
            for (int i = 0; i < number; i++)
            {
                pointArray.AddLast(evalPoint(myStart));
                myStart += incre;
            }
        }

        public override RegionCurve getSubCurve(double fromParam, double toParam)
        {
            RegionCurve thisCurve = null;
            // Ranges shorter than 1e-09, or reversed, give null.
            if(toParam< fromParam+1e-09)
            { return thisCurve; }

            int sParamSegI = 0, eParamSegI = 0;
            double sLocalParam = 0.0, eLocalParam = 0.0;
            globalToLocalParamPair(fromParam, toParam, ref sLocalParam, ref eLocalParam, ref sParamSegI, ref eParamSegI);
            CommonArray<Object> curveLList = new CommonArray<Object>();

            /*now,we have gotten the param seg parameters,then check whether they on the same curve,if 
            they are on the same curve,then we calculate the subCurve of this curve,we just use the local
            parameters to get the subcurve.
            */
            if (sParamSegI == eParamSegI)
            {
                // When both ends fall in one piece, the result is a copy of that piece with its
                // interval set to the local range, not a composite.
                RegionCurve curve = m_CurveList.ElementAt(sParamSegI) as RegionCurve;
                if (curve == null)
                {
                    throw new InvalidCastException();
                }
                RegionCurve sameNum = curve.Copy() as RegionCurve;
                if (sameNum == null)
                {
                    throw new InvalidCastException();
                }
                sameNum.setInterval(new RegionInterval(sLocalParam, eLocalParam, 1e-09));
                return sameNum;
            }

            /*In this case, we use the subcurve of the first base curve segment,and the subcurve of the second base curve segment
                and them we then get the base curve sub-sequence of this curve.
            */

            RegionInterval localUsage = new RegionInterval();
            int curveCount = m_CurveList.Count();
            bool noLargerThanStart = false;
            // Pieces are walked from the start piece up to, but not including, the end piece, with
            // the index stepping modulo the count.
            for (int i = sParamSegI; i != eParamSegI; i = (i + 1) % curveCount)
            {
                RegionCurve curve = m_CurveList.ElementAt(i) as RegionCurve;
                if (curve == null)
                {
                    throw new InvalidCastException();
                }
               
                RegionCurve sameLocal = curve.Copy() as RegionCurve;
                if (sameLocal == null)
                {
                    throw new InvalidCastException();
                }
                sameLocal.getInterval(ref localUsage);

                // The start piece is trimmed to begin at sLocalParam when that lies strictly
                // inside it. If it lies at or past the upper bound less the tolerance, the piece
                // is left out and noLargerThanStart is set.
                if (i == sParamSegI)
                {
                    if(sLocalParam>localUsage.lowerBound()
                        && sLocalParam < localUsage.upperBound() - localUsage.tolerance())
                    {
                        sameLocal.setInterval(new RegionInterval(sLocalParam, localUsage.upperBound(),
                                                                                    1e-09));
                    }
                    else if(!(sLocalParam < localUsage.upperBound() - localUsage.tolerance()))
                    {
                        sameLocal = null;
                        noLargerThanStart = true;
                        continue;
                    }
                }
                curveLList.AddLast(sameLocal);
            }

            RegionCurve midd = m_CurveList.ElementAt(eParamSegI) as RegionCurve;
            if (midd == null)
            {
                throw new InvalidCastException();
            }

            RegionCurve middCopy = midd.Copy() as RegionCurve;
            if (middCopy == null) { throw new InvalidCastException() ; }
            RegionCurve pCrvA = middCopy;

            pCrvA.getInterval(ref localUsage);
            // The end piece is kept up to eLocalParam when that lies past its lower bound;
            // otherwise it is left out.
            if (eLocalParam > localUsage.lowerBound()&& eLocalParam < localUsage.upperBound() + localUsage.tolerance())
            {
                pCrvA.setInterval(new RegionInterval(localUsage.lowerBound(), eLocalParam, 1e-09));
                curveLList.AddLast(pCrvA);
            }
            else 
            { 
                pCrvA = null;
                if (noLargerThanStart && eParamSegI - sParamSegI == 1)
                {
                    RegionCurve first = m_CurveList.ElementAt(sParamSegI) as RegionCurve;
                    if (first == null)
                    {
                        throw new InvalidCastException();
                    }

                    RegionCurve firstCopy = first.Copy() as RegionCurve;
                    if (firstCopy == null)
                    {
                        throw new InvalidCastException();
                    }
                    firstCopy.getInterval(ref localUsage);
                    firstCopy.setInterval(new RegionInterval(sLocalParam, localUsage.upperBound(),1e-09));
                    curveLList.AddLast(firstCopy);
                }
            }

            // The collected copies form a new chain through setCurveList, which owns them and
            // restarts the parameter at 0, with interval [0, sub length].
            thisCurve = new RegionCompositeCurve(curveLList);

            return thisCurve;
        }

        /// <summary>
        /// Return in what way the composite curve is continuous.
        /// </summary>
        public override int continuityAt(double param)
        {
            // Returns -1 outside the interval. Inside a piece, the piece answers. At a joint, the
            // derivative arrays of the two pieces at their shared end, up to second order, are
            // compared and the number of matching entries is returned; pieces whose first and
            // second derivatives both agree give 2.
            if(m_Interval.contains(param))
            {
                int segNum = 0;
                double dbLocalParam = globalToLocalParam(param, ref segNum);
                RegionCurve segCurve = m_CurveList.ElementAt(segNum) as RegionCurve;
                if (segCurve == null)
                {
                    throw new InvalidCastException();
                }

                // A joint maps to the later piece at its lower bound, so a parameter on a joint is
                // normally handled here and compared with the previous piece. The first piece's
                // start has no predecessor and defers to the piece.
                if (CommonTol.EqualDouble(segCurve.startParam(), dbLocalParam, m_Interval.tolerance()))
                {
                    if(segNum>0)
                    {
                        CommonArray<RegionVector2D> aLeftDeri = new CommonArray<RegionVector2D>();
                        CommonArray<RegionVector2D> aRightDeri = new CommonArray<RegionVector2D>();
                        RegionCurve neighboCurve = m_CurveList.ElementAt(segNum - 1) as RegionCurve;
                        if(neighboCurve==null)
                        {
                            throw new InvalidCastException();
                        }
                        // Each piece is evaluated at its own end that lies on the joint.
                        neighboCurve.evalPoint(neighboCurve.endParam(), 2, ref aLeftDeri); 
                        segCurve.evalPoint(segCurve.startParam(), 2, ref aRightDeri);
                        int k = 0;
                        // When both sides return the same number of derivatives, each pair is
                        // compared; otherwise only index 1 is compared.
                        if (aLeftDeri.Count() == aRightDeri.Count())
                        {
                            for(int i=0;i<aLeftDeri.Count();i++)
                            {
                                if (aLeftDeri.ElementAt(i).isEqualTo(aRightDeri.ElementAt(i)))
                                {
                                    k++;
                                }
                            }
                        }
                        else if(aLeftDeri.ElementAt(1).isEqualTo(aRightDeri.ElementAt(1)))
                        { k++; }
                        return k;
                    }
                    return segCurve.continuityAt(dbLocalParam);
                }
                else if(CommonTol.EqualDouble(segCurve.endParam(), dbLocalParam, m_Interval.tolerance()))
                {
                    // At a piece's end the next piece is the neighbour; the last piece's end
                    // defers to the piece.
                    if (segNum != m_CurveList.Count() - 1)
                    {
                        CommonArray<RegionVector2D> aLeftDeri = new CommonArray<RegionVector2D>();
                        CommonArray<RegionVector2D> aRightDeri = new CommonArray<RegionVector2D>();
                        RegionCurve neighboCurve = m_CurveList.ElementAt(segNum + 1) as RegionCurve;
                        if (neighboCurve == null)
                        {
                            throw new InvalidCastException();
                        }
                        neighboCurve.evalPoint(neighboCurve.startParam(), 2, ref aLeftDeri);
                        segCurve.evalPoint(segCurve.endParam(), 2, ref aRightDeri); 
                        int k = 0;
                        if (aLeftDeri.Count() == aRightDeri.Count())
                        {
                            for (int i = 0; i < aLeftDeri.Count(); i++)
                            {
                                if (aLeftDeri.ElementAt(i).isEqualTo(aRightDeri.ElementAt(i)))
                                {
                                    k++;
                                }
                            }
                        }
                        else if (aLeftDeri.ElementAt(1).isEqualTo(aRightDeri.ElementAt(1)))
                        { k++; } 
                        return k;
                    }
                    return segCurve.continuityAt(dbLocalParam); 
                }
                else
                {
                    return segCurve.continuityAt(dbLocalParam);
                }
            }
            return -1;
        }

        /// <summary>
        /// Join with the argument composite curve at end of this.
        /// The other curve is emptied after the join operation.
        /// Returns false if the end point of this is not equal
        /// to the start point of curve to be added.
        /// </summary>
        public bool joinWith(RegionCompositeCurve curve)
        {
            // Both chains must be open and this chain's end must equal curve's start; otherwise
            // false is returned with nothing changed. The piece references and owner flags move
            // into this chain, and curve's piece and owner lists are emptied.
            if (isClosed() || curve.isClosed()) { return false; }
            RegionPoint2D sP = new RegionPoint2D(),
                          eP = new RegionPoint2D();
            hasEndPoint(ref eP);
            curve.hasStartPoint(ref sP);
            if(!eP.isEqualTo(sP)) { return false; }

            RegionCompositeCurve temporary = curve;
            for (int i = 0; i < temporary.m_CurveList.Count(); i++)
            {
                m_CurveList.AddLast(temporary.m_CurveList.ElementAt(i));
            }
            temporary.m_CurveList.Clear();
            for (int i = 0;i < temporary.m_OwnerOfCurves.Count; i++)
            {
                m_OwnerOfCurves.AddLast(temporary.m_OwnerOfCurves.ElementAt(i));
            }
            temporary.m_OwnerOfCurves.Clear();
            // Recomputing resets this chain's interval to [0, combined length].
            updateCurveLengthList();
            return true;
        }

        /// <summary>
        /// Sets the curve list calling it is automatically the owner of
        /// all the curves in the CommonArray.
        /// </summary>
        public void setCurveList(CommonArray<Object> curveList)
        {
            RegionCurve c = null;
            for (int i = 0; i < m_OwnerOfCurves.Count(); i++)
            {
                if (m_OwnerOfCurves.ElementAt(i) != 0)
                {
                    c = m_CurveList.ElementAt(i) as RegionCurve;
                    if (c != null)
                    {
                        c = null;
                    }
                }
            }
            // The old pieces are dropped from both lists before the new ones are added.
            m_CurveList.Clear();
            m_OwnerOfCurves.Clear();
            RegionInterval interval = new RegionInterval();
            for (int i = 0; i < curveList.Count(); i++)
            {
                c = curveList.ElementAt(i) as RegionCurve;
                // Entries that are null or not RegionCurve are skipped, so the stored list can be
                // shorter than curveList.
                if (c == null) { continue; }

                c.getInterval(ref interval);
                // Pieces whose interval bounds coincide within that interval's tolerance are
                // skipped, so every stored piece has a non-zero local interval, which the
                // parameter conversions divide by.
                if (CommonTol.EqualDouble(interval.lowerBound(), interval.upperBound(), interval.tolerance()))
                { continue; }
                m_CurveList.AddLast(c);
                m_OwnerOfCurves.AddLast(1);
            }
            // Every stored piece is owned, and the caches and interval are rebuilt.
            updateCurveLengthList();
        }

        /// <summary>
        /// Sets the curve list and the owner array
        /// </summary>
        public void setCurveList(CommonArray<Object> curveList, CommonArray<int> isOwnerOfCurves)
        {
            // The two arrays pair by index, so their counts must match; a mismatch raises
            // IndexOutOfRangeException before anything changes.
            if (curveList.Count() != isOwnerOfCurves.Count()) { throw new IndexOutOfRangeException(); }
            RegionCurve c = null;
            for (int i = 0; i < m_OwnerOfCurves.Count(); i++)
            {
                if (m_OwnerOfCurves.ElementAt(i) != 0)
                {
                    c = m_CurveList.ElementAt(i) as RegionCurve;
                    if (c != null)
                    {
                        c = null;
                    }
                }
            }
            m_CurveList.Clear();
            m_OwnerOfCurves.Clear();
            RegionInterval interval = new RegionInterval();
            for (int i = 0; i < curveList.Count(); i++)
            {
                c = curveList.ElementAt(i) as RegionCurve;
                if (c == null) { continue; }

                c.getInterval(ref interval);
                if (CommonTol.EqualDouble(interval.lowerBound(), interval.upperBound(), interval.tolerance()))
                { continue; }
                m_CurveList.AddLast(c);
                // The owner flag is read at the same index as the piece, so skipped entries do not
                // shift the pairing.
                m_OwnerOfCurves.AddLast(isOwnerOfCurves.ElementAt(i));
            }
            updateCurveLengthList();
        }

        /// <summary>
        /// Appends the given array of curve segments.
        /// </summary>
        public void appendCurveList(CommonArray<Object> curveList)
        {
            RegionInterval interval = new RegionInterval();
            RegionCurve c = null;
            // Appends after the existing pieces with the same filtering as setCurveList, and each
            // appended piece is owned. The caches are then rebuilt, which resets the interval to
            // [0, total length].
            for (int i = 0; i < curveList.Count(); i++)
            {
                c = curveList.ElementAt(i) as RegionCurve;
                if (c == null) { continue; }
                c.getInterval(ref interval);
                if (CommonTol.EqualDouble(interval.lowerBound(), interval.upperBound(), interval.tolerance()))
                { continue; }
                m_CurveList.AddLast(c);
                m_OwnerOfCurves.AddLast(1);
            }
            updateCurveLengthList();
        }

        /// <summary>
        /// Appends the given array of curves with their ownership.
        /// </summary>
        public void appendCurveList(CommonArray<Object> curveList, CommonArray<int> isOwnerOfCurves)
        {
            // Counts must match, so that the owner flag at each index belongs to the piece at that
            // index.
            if (curveList.Count() != isOwnerOfCurves.Count()) { throw new IndexOutOfRangeException(); }
            RegionInterval interval = new RegionInterval();
            RegionCurve c = null;
            for (int i = 0; i < curveList.Count(); i++)
            {
                c = curveList.ElementAt(i) as RegionCurve;
                if (c == null) { continue; }
                c.getInterval(ref interval);
                if (CommonTol.EqualDouble(interval.lowerBound(), interval.upperBound(), interval.tolerance()))
                { continue; }
                m_CurveList.AddLast(c);
                m_OwnerOfCurves.AddLast(isOwnerOfCurves.ElementAt(i));
            }
            updateCurveLengthList();
        }

        /// <summary>
        /// Gets the curve list.
        /// </summary>
        public void getCurveList(ref CommonArray<Object> curveList)
        {
           
            // curveList receives this chain's own internal list rather than a copy, so changes
            // made through it change this chain without updating the length caches. An empty chain
            // leaves curveList as it was.
            if (m_CurveList.Count() != 0)
            {
                curveList = m_CurveList;
            }
        }

        /// <summary>
        /// Gets the curve list contained in the area.
        /// </summary>
        public int getCurveList (RegionExtents area, ref List <RegionCurveSegment> curveList)
        {
            // Collects the pieces whose boxes meet area, each wrapped with its index; the output
            // is cleared first and its count is returned.
            curveList.Clear();

            RegionExtents blockExtents = orthoBoundBlock(m_Interval).asExtents();
            // A chain whose whole box misses area contributes nothing.
            if (area.isDisjoint(blockExtents, 0.0)) 
            {
              return 0;
            }

            //not only need to check overlapping, but also need 1 double check after the extents of all parts were calculated in the following codes.
            //if the outside extents do not contain all parts, but the extents of some parts are within the inside extents, then wrong code will be used.
            bool bCheckBoundary = !area.contains(blockExtents, 0.0); 

            RegionInterval interval= new RegionInterval(m_Interval);
            double locaStart = 0.0, locaEnd = 0.0;
            int startSegIndex = 0, endSegIndex = m_CurveList.Count();

            // For a partial curve, the interval is mapped to a start piece and an inclusive end
            // piece, and the end is then made exclusive; a full curve spans every piece.
            if (!isFullCurve())
            {
                globalToLocalParamPair(interval.lowerBound(), interval.upperBound(), ref locaStart, ref locaEnd, ref startSegIndex, ref endSegIndex);
                endSegIndex++;
            }
            else
            {
                locaStart = interval.lowerBound();
                locaEnd = interval.upperBound();
            }
            
            if (startSegIndex < endSegIndex)
            {
                RegionCurve thisCurve = m_CurveList.ElementAt(startSegIndex) as RegionCurve;

                if (thisCurve == null)
                {
                    throw new NullReferenceException();
                }

                // With a single piece, the box is taken between both local bounds; otherwise the
                // first piece is taken from its start parameter to its upper bound.
                if (startSegIndex == endSegIndex - 1)
                {
                    interval.set(locaStart, locaEnd);
                }
                else
                {
                    thisCurve.getInterval(ref interval);
                    interval.set(locaStart, interval.upperBound());
                }
                blockExtents = thisCurve.orthoBoundBlock(interval).asExtents();

                // When area holds the whole chain, bCheckBoundary is false and every piece in
                // range is added without its own box test.
                if (!bCheckBoundary || !area.isDisjoint(blockExtents, 0.0))
                {
                    curveList.Add(new RegionCurveSegment(thisCurve, startSegIndex++, false));
                }

                // The last piece, clipped at locaEnd, is added before the inner pieces, so the
                // output order is first, last, then the pieces between them.
                if (startSegIndex < endSegIndex)
                {
                    thisCurve = m_CurveList.ElementAt(--endSegIndex) as RegionCurve;
                    if (thisCurve == null)
                    {
                        throw new NullReferenceException();
                    }
                    thisCurve.getInterval(ref interval);
                    interval.set(interval.lowerBound(), locaEnd);
                    blockExtents = thisCurve.orthoBoundBlock(interval).asExtents();
                    
                    if (!bCheckBoundary || !area.isDisjoint(blockExtents, 0.0))
                    {
                        curveList.Add(new RegionCurveSegment( thisCurve, endSegIndex, false));
                    }

                    // Inner pieces are tested with their full extents.
                    for (int i = startSegIndex; i < endSegIndex; i++)
                    {
                        thisCurve = m_CurveList.ElementAt(i) as RegionCurve ;
                        if (thisCurve == null)
                        {
                            throw new NullReferenceException();
                        }
                        blockExtents = thisCurve.getOrthoExtents();
                        if (!bCheckBoundary || !area.isDisjoint(blockExtents, 0.0))
                        {
                            curveList.Add(new RegionCurveSegment(thisCurve, i, false));
                        }
                    }
                }
            }
            return curveList.Count();
        }

        /// <summary>
        /// Get the number of curve segments in the composite.
        /// </summary>
        public int numOfCurves()
        {
            return m_CurveList.Count();
        }

        /// <summary>
        /// Converts the parameter 'param' in the global frame for the composite
        /// curve to a local parameter on the nested curve.
        /// </summary>
        public double globalToLocalParam(double param, ref int segNum)
        {
            // Throws ArgumentException for an empty chain or a parameter out of bound; on a closed
            // chain param is wrapped first.
            if((!isInBound(ref param))||m_CurveList.Count()==0){ throw new ArgumentException(); }

            RegionInterval interval = new RegionInterval();
            getInterval(ref interval);
            RegionCurve curve = null;

            double indicateNumber  = 0.0;//给定的参数按照所占整个函数长度的比例计算而给出间接量

            int no = indexOfCurveContainsParam(param);//已经确定给定的参数落在某一给定的分段上了。
            if (no != -1)
            {
                segNum = no;
                curve = m_CurveList.ElementAt(no) as RegionCurve;
                if (curve == null)
                {
                    throw new InvalidCastException();
                }
                curve.getInterval(ref interval);
                // The distance into the piece, param minus the previous running total, is scaled
                // by local interval length over piece length. With lengths 2 and 3, totals 2 and
                // 5, and piece 1 on local [0,1], param 3.5 gives 0 + 1 × (3.5 − 2) / 3 = 0.5.
                indicateNumber = interval.lowerBound() + interval.length() * 
                                 (param - (no > 0 ? m_GrowingLengthList.ElementAt(no - 1) : 0)) 
                                / m_CurveLengthList.ElementAt(no);
            }
            else
            {
                throw new ArgumentException();
            }
            return indicateNumber;
        }

        /// <summary>
        /// Converts the local parameter 'param' in the local frame for the curve
        /// V[segNum] in the composite curve to the global parameter.
        /// </summary>
        public double localToGlobalParam(double param, int segNum)
        {
            // segNum must index a cached length, so it is checked against the length list.
            if (segNum < 0 || segNum >= m_CurveLengthList.Count())
            {
                throw new ArgumentException();
            }

            RegionCurve curve = m_CurveList.ElementAt(segNum) as RegionCurve;
            if (curve == null)
            {
                throw new InvalidCastException();
            }
            RegionInterval interval = new RegionInterval();
            curve.getInterval(ref interval);

            // The first piece's lower bound and the last piece's upper bound map exactly to the
            // interval's bounds, within the piece interval's tolerance, so the chain's ends land
            // on the interval bounds even when it is trimmed.
            if (segNum == 0)
            {
                if (CommonTol.EqualDouble(param, interval.lowerBound(), interval.tolerance()))
                {
                    return m_Interval.lowerBound();
                }
            }

            if (segNum == m_CurveList.Count() - 1)
            {
                if (CommonTol.EqualDouble(param, interval.upperBound(), interval.tolerance()))
                {
                    return m_Interval.upperBound();
                }
            }

            // Otherwise the inverse of globalToLocalParam: with lengths 2 and 3 and piece 1 on
            // local [0,1], local 0.5 gives 3 × 0.5 / 1 + 2 = 3.5.
            return m_CurveLengthList.ElementAt(segNum) * (param - interval.lowerBound()) / interval.length()
                   + (segNum > 0 ? m_GrowingLengthList.ElementAt(segNum - 1) : 0);
        }

        /// <summary>
        /// Converts local parameters to global values according to global parameters
        /// </summary>
        public bool globalToLocalParamPair(double sGlobalParam, double eGlobalParam, ref double sLocalParam, ref double eLocalParam,
                                          ref int sSegIndex, ref int eSegIndex)
        {
            RegionInterval globalInterval = new RegionInterval(sGlobalParam,eGlobalParam,1e-09);
            
            // Returns false and leaves every output untouched when the range does not lie inside
            // the interval.
            if (!m_Interval.contains(globalInterval))
            { 
              return false; 
            }
           
            // A zero-length range maps both ends to the same piece and local parameter.
            if (CommonTol.isZero(globalInterval.length(), m_Interval.tolerance()))
            {
                sLocalParam = eLocalParam = globalToLocalParam(sGlobalParam, ref sSegIndex);
                eSegIndex = sSegIndex;
            }
            else
            {
                sLocalParam = globalToLocalParam(sGlobalParam, ref sSegIndex);
                eLocalParam = globalToLocalParam(eGlobalParam, ref eSegIndex);
                // Across several pieces, an end sitting exactly on a joint moves onto the piece
                // inside the range. A start at its piece's upper bound goes to the next piece's
                // lower bound; an end at its piece's lower bound goes to the previous piece's
                // upper bound. With lengths 2 and 3 and range [0, 2], the end moves to piece 0's
                // upper bound.
                if (eSegIndex > sSegIndex)
                {
                    RegionCurve localCurveTemp = m_CurveList.ElementAt(sSegIndex) as RegionCurve;
                    if (localCurveTemp != null)
                    {
                        localCurveTemp.getInterval(ref globalInterval);
                        if (CommonTol.EqualDouble(sLocalParam, globalInterval.upperBound(), globalInterval.tolerance()))
                        {
                            localCurveTemp = m_CurveList.ElementAt(++sSegIndex) as RegionCurve;
                            if (localCurveTemp != null)
                            {
                                localCurveTemp.getInterval(ref globalInterval);
                                sLocalParam = globalInterval.lowerBound();
                            }
                        }
                    }

                    if (eSegIndex > sSegIndex)
                    {
                        localCurveTemp = m_CurveList.ElementAt(eSegIndex) as RegionCurve;
                        if (localCurveTemp != null)
                        {
                            localCurveTemp.getInterval(ref globalInterval);
                            if (CommonTol.EqualDouble(eLocalParam, globalInterval.lowerBound(), globalInterval.tolerance()))
                            {
                                localCurveTemp = m_CurveList.ElementAt(--eSegIndex) as RegionCurve;
                                if (localCurveTemp != null)
                                {
                                    localCurveTemp.getInterval(ref globalInterval);
                                    eLocalParam = globalInterval.upperBound();
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the index of segment curve contains the composite start param.
        /// </summary>
        public int startCurveIndex()
        {
            // Index of the piece holding the interval's lower bound; with a trimmed interval this
            // need not be 0.
            return indexOfCurveContainsParam(m_Interval.lowerBound());
        }

        /// <summary>
        /// Returns the index of segment curve contains the composite end param.
        /// </summary>
        public int endCurveIndex()
        {
            return indexOfCurveContainsParam(m_Interval.upperBound());
        }

        private double length()
        {
            // Total length of the chain is the last running total, or zero when the caches are
            // empty.
            if (m_GrowingLengthList.Count() <= 0)
            {
                return 0.0;
            }
            return m_GrowingLengthList.Last();
        }

       /// <summary>
       /// Collects each piece's start point and, after the last piece, its end point, appending to
       /// pointArray without clearing it; n pieces give n + 1 points.
       /// </summary>
       private void getFitPoints(ref CommonArray<RegionPoint2D> pointArray)
        {
            RegionPoint2D point = new RegionPoint2D();

            RegionCurve crvSegment = null;
            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                crvSegment = m_CurveList.ElementAt(i) as RegionCurve;
                if (crvSegment == null)
                {
                    throw new InvalidCastException();
                }
                crvSegment.hasStartPoint(ref point);
                pointArray.AddLast(point);

                if (i == m_CurveList.Count() - 1)
                {
                    crvSegment.hasEndPoint(ref point);
                    pointArray.AddLast(point);
                }
            }
        }

        /// <summary>
        /// Binary search over the running totals. Piece k covers the open span from the total
        /// before k, less the interval tolerance, up to its own running total, so a value exactly
        /// on a joint belongs to the later piece. With lengths 2 and 3, param 2 gives piece 1,
        /// param 0 gives piece 0, and param 5 returns the last piece. An empty chain returns -1.
        /// </summary>
        private int indexOfCurveContainsParam(double param)
        {
            if (m_CurveLengthList.Count() > 0)
            {
                int left = 0;
                int right = m_CurveLengthList.Count();
                double high = 0.0;
                double low = 0.0;
                while (left < right)
                {
                    int mid = left + (right - left) / 2;

                    high = m_GrowingLengthList.ElementAt(mid);
                    low = m_GrowingLengthList.ElementAt(mid) - m_CurveLengthList.ElementAt(mid) - m_Interval.tolerance();
                    if (param < high && param > low)
                    {
                        return mid;
                    }
                    // Values within tolerance below a running total search to the right, which
                    // sends a joint to the later piece.
                    if (param > high-m_Interval.tolerance())
                    {
                        left = mid + 1;
                    }
                    else
                    {
                        right = mid;
                    }
                }

                // When the search runs past the last piece the value is at or beyond the end, so
                // the last piece is returned; when it runs off the left, the first piece is
                // returned.
                if (left == m_CurveLengthList.Count())
                {
                    return right-1;
                }
                if(right==0)
                {
                    return 0;
                }
            }
            return -1;
        }

        private int numOfCurveSegments(RegionInterval interval, ref CommonArray<double> paramList)
        {
            int startSegIndex = 0, endSegIndex = 0;
            double dbSLocal = 0.0, dbELocal = 0.0;
            globalToLocalParamPair(interval.lowerBound(), interval.upperBound(), ref dbSLocal, ref dbELocal, ref startSegIndex, ref endSegIndex);
            double dbParamSum = 0.0;
            // The lengths of the pieces before the start piece are summed, giving the global
            // parameter where the start piece begins.
            for (int i = 0; i < startSegIndex; i++)
            {
                dbParamSum += m_CurveLengthList[i];
            }
            if (!CommonTol.EqualDouble(dbSLocal, m_CurveLengthList[startSegIndex], 1e-09))
            {
                paramList.AddLast(interval.lowerBound());
            }
            for (int i = startSegIndex; i < endSegIndex; i++)
            {
                dbParamSum += m_CurveLengthList[i];
                paramList.AddLast(dbParamSum);
            }
            if (!CommonTol.isZero(dbELocal,1e-09))
            {
                paramList.AddLast(interval.upperBound());
            }

            return paramList.Count() - 1;
        }

        /// <summary>
        /// Rebuilds both length caches from the pieces and resets the interval to [0, total
        /// length], overwriting any trim. Pieces of length 2, 3 and 4 give lengths 2, 3, 4, running
        /// totals 2, 5, 9 and interval [0, 9]. A null or non-curve entry raises
        /// InvalidCastException.
        /// </summary>
        private void updateCurveLengthList()
        {
            m_CurveLengthList.Clear();
            m_GrowingLengthList.Clear();
            m_Interval.set(0, 0);
            double dbGrowingLen = 0.0;
            double dbLength = 0.0;
            RegionCurve c = null;

            for (int i = 0; i < m_CurveList.Count(); i++)
            {
                c = m_CurveList.ElementAt(i) as RegionCurve;
                if (c == null)
                {
                    throw new InvalidCastException();
                }
                // Each piece's length is computed with a 1e-06 tolerance.
                dbLength = c.length(1e-06);
                dbGrowingLen += dbLength;

                m_CurveLengthList.AddLast(dbLength);
                m_GrowingLengthList.AddLast(dbGrowingLen);

                m_Interval.setUpper(m_Interval.upperBound() + dbLength);

            }
        }

        /// <summary>
        /// Appends one length and its running total. The running-total list must already have an
        /// entry, and the interval is not widened here.
        /// </summary>
        private void appendValueToLengthLists(double value)
        {
            m_CurveLengthList.AddLast(value);
            m_GrowingLengthList.AddLast(m_GrowingLengthList.ElementAt(m_GrowingLengthList.Count() - 1) + value);
        }

        /// <summary>
        /// Adds a piece with its owner flag and appends its length to the caches without rebuilding
        /// them.
        /// </summary>
        private void appendCurve(RegionCurve pCurve, int owner)
        {
            m_CurveList.AddLast(pCurve);
            m_OwnerOfCurves.AddLast(owner);

            if (pCurve == null)
            {
                throw new NullReferenceException();
            }
            appendValueToLengthLists(pCurve.length(1e-06));
        }

        /// <summary>
        /// Empties the piece, owner and both length lists; the interval is left unchanged.
        /// </summary>
        private void clearLists()
        {
            m_CurveList.Clear();
            m_OwnerOfCurves.Clear();
            m_CurveLengthList.Clear();
            m_GrowingLengthList.Clear();
        }

        /// <summary>
        /// Like joinWith, except that when this chain's last piece and curve's first piece continue
        /// each other, they are merged into one piece first. Line segments must be codirectional;
        /// circular arcs must share centre, radius and orientation; any other shared type raises
        /// NotImplementedException. Pieces of different types are appended unmerged.
        /// </summary>
        private bool joinWithEx(RegionCompositeCurve curve)
        {
            if (isClosed() || curve.isClosed()) { return false; }

            RegionPoint2D otherStart = new RegionPoint2D(),
                          thisEnd = new RegionPoint2D();
            hasEndPoint(ref thisEnd);
            curve.hasStartPoint(ref otherStart);
            if (!thisEnd.isEqualTo(otherStart)) 
            {
                return false; 
            }
            RegionCompositeCurve other = curve;

            RegionCurve firstC = m_CurveList.Last() as RegionCurve;
            RegionCurve secondC = other.m_CurveList.First() as RegionCurve;
            if (firstC == null || secondC == null)
            {
                throw new InvalidCastException();
            }
            RegionEntity.Type kwTypeFirst = firstC.type(), kwTypepSecond = secondC.type();
            if (kwTypeFirst == kwTypepSecond)
            {
                bool bCheckDir = false;
                switch (kwTypeFirst)
                {
                    case RegionEntity.Type.kLineSeg:
                        RegionLineSeg sub1 = firstC as RegionLineSeg;
                        RegionLineSeg sub2 = secondC as RegionLineSeg;
                        if(sub1==null || sub2==null)
                        {
                            throw new InvalidCastException();
                        }
                        bCheckDir = (sub1.direction().isCodirectionalTo(sub2.direction(), CommonTol.GlobalTol()));
                        break;
                    case RegionEntity.Type.kCircArc:
                        RegionCircArc c1 = firstC as RegionCircArc;
                        RegionCircArc c2 = secondC as RegionCircArc;
                        if(c1==null || c2==null)
                        {
                            throw new InvalidCastException();
                        }
                        bCheckDir = c1.center().isEqualTo(c2.center())==true &&
                                    CommonTol.EqualDouble(c1.radius(), c2.radius(), CommonTol.GlobalTol().equalReal()) &&
                                    c1.isClockWise() == c2.isClockWise();
                        break;
                    default:
                        throw new NotImplementedException();
                }
                if(bCheckDir)
                {
                    RegionInterval interval1 = new RegionInterval();
                    RegionInterval interval2 = new RegionInterval();
                    firstC.getInterval(ref interval1);
                    secondC.getInterval(ref interval2);

                    // The merged piece keeps its lower bound, and its upper bound grows by the
                    // second piece's interval length, so [0,2] followed by [0,3] becomes [0,5].
                    // The second piece and its owner flag are then removed from curve.
                    double dbL = 0.0, dbU = 0.0;
                    interval1.getBounds(ref dbL, ref dbU);
                    interval1.setUpper(dbU + interval2.length());
                    firstC.setInterval(interval1);

                    other.m_CurveList.RemoveFirst();
                    if (other.m_OwnerOfCurves.First() != 0)
                    {
                        secondC = null;
                    }
                    other.m_OwnerOfCurves.RemoveFirst();
                }
            }

            // The remaining pieces and flags move across, curve's lists are emptied, and this
            // chain's caches and interval are rebuilt.
            for (int i = 0; i < other.m_CurveList.Count(); i++)
            {
                m_CurveList.AddLast(other.m_CurveList.ElementAt(i));
            }
            other.m_CurveList.Clear();
            for (int i = 0; i < other.m_OwnerOfCurves.Count(); i++)
            {
                m_OwnerOfCurves.AddLast( other.m_OwnerOfCurves.ElementAt(i));
            }
            other.m_OwnerOfCurves.Clear();
            updateCurveLengthList();
            return true;
        }

        private void removeSubCurveAt(int index)
        {
            // Removes the piece and its owner flag at index, which must lie inside the list or
            // IndexOutOfRangeException is raised. The length caches are not updated here.
            if (index >= 0 && index < m_CurveList.length())
            {
                if (m_OwnerOfCurves.ElementAt(index) != 0)
                {
                    m_CurveList[index] = null;
                }
                m_CurveList.removeAt(index);
                m_OwnerOfCurves.removeAt(index);
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }

        private void insertSubCurveAt(int index, RegionCurve pCurve, int owner)
        {
            // Inserts before an existing entry. index must be less than the current count, so this
            // cannot append at the end. The length caches are not updated here.
            if (index >= 0 && index < m_CurveList.length())
            {
                m_CurveList.insertAt(index, pCurve);
                m_OwnerOfCurves.insertAt(index, owner);
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }        
    }
}
