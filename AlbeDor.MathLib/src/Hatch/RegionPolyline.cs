/*
 * Models a first-degree curve through an ordered list of 2D points, pairing point i with knot i so
 * that any parameter inside a knot span maps to a linear blend of that span's two points. Most
 * edits call updateKnotVector, whose full form fills the knots with running chord length from
 * zero, resets the interval to the whole knot range and sets m_bParamByLength. The length queries
 * and parameter conversions then either treat a parameter difference as a distance or scale it by
 * knot gap over chord length, according to that flag. Lookups find a span with findSegment or a
 * linear knot scan and interpolate, so a parameter on a shared knot resolves to the earlier or the
 * later span depending on the method. Simplifying, joining, extending, splitting, sub-curves and
 * merging of offset pieces rebuild points and knots together, while the cached start and end
 * segment indices and the segment quad tree are reset by invalidateCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static AlbeDor.MathLib.Hatch.RegionQuadTree;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Members index points and knots with the same index; getSamplePoints and getLocalClosestPoint
    /// throw InvalidOperationException when the point count and the knot count differ.
    /// </summary>
    class RegionPolyline : RegionSplineEnt
    {
        public static bool debug_mode = true;

        private int MAX_SUBDIVIDE_LEVEL = 30;

        private void debug_check_knot(string m)
        {
            if (debug_mode == false) return;
            var s = $"--{m} checkknot: ";
            for (int i = 0; i < m_KnotVector.logicalLength(); i++)
            {
                s += " ";
                if (m_KnotVector[i] <= 1.0)
                    s += m_KnotVector[i].ToString("0.#####");
                else
                    s += m_KnotVector[i].ToString("#.#####");
            }
            Console.WriteLine(s);
        }

        /// <summary>
        /// Ordered vertices; segment i runs from point i to point i+1 and spans knots i to i+1. The
        /// public edit helpers rebuild the knots afterwards, but the array itself is also handed
        /// out by fitPoints and getFitPoints, and getSamplePoints can return it directly.
        /// </summary>
        protected CommonArray<RegionPoint2D> m_ControlPoints = new CommonArray<RegionPoint2D>();
        /// <summary>
        /// True when every knot gap equals the chord length of its segment, which lets
        /// localToGlobalParam, getClosestPointTo, length and paramAtLength use a parameter
        /// difference as a distance. A full knot rebuild sets it to true; a partial rebuild and set
        /// with explicit knots recompute it by comparing gaps with chord lengths.
        /// </summary>
        private bool m_bParamByLength = true;
        /// <summary>
        /// Lazily cached results of startIndex and endIndex, where -1 means not yet computed.
        /// invalidateCache resets both to -1, and SelfCopyOperator takes the source's values.
        /// </summary>
        private int m_StartIndex = -1;
        private int m_EndIndex = -1;

        /// <summary>
        /// Spatial index over segments, built by makeSegmentTree and discarded by purgeSegmentTree,
        /// invalidateCache and SelfCopyOperator, so a later query has to build it afresh.
        /// </summary>
        private RegionPolyline.SegmentTree m_pSegmentTree;

        public RegionPolyline() { }
        /// <summary>
        /// Delegates to SelfCopyOperator, which copies points, flags and cached indices but not the
        /// segment tree.
        /// </summary>
        public RegionPolyline(RegionPolyline source) { SelfCopyOperator(source); }
        /// <summary>
        /// Builds knots from the given points as running chord length. With an empty array nothing
        /// is added and updateKnotVector returns early, leaving knots and interval untouched.
        /// </summary>
        public RegionPolyline(CommonArray<RegionPoint2D> points)
        {
            int count = points.length();
            if (count != 0)
            {
                m_ControlPoints.clear();
                for (int i = 0; i < count; i++) { m_ControlPoints.AddLast(new RegionPoint2D(points[i])); }
            }
            this.updateKnotVector();
        }
        /// <summary>
        /// With knots supplied, set throws when the point and knot counts differ; this form
        /// recomputes the by-length flag from the knots, while the next one takes bParamByLength as
        /// given.
        /// </summary>
        public RegionPolyline(RegionKnotVector knots, CommonArray<RegionPoint2D> points) { this.set(points, knots); }
        public RegionPolyline(RegionKnotVector knots, CommonArray<RegionPoint2D> points, bool bParamByLength) { this.set(points, knots, bParamByLength); }
        /// <summary>
        /// Approximates another curve by sampling its whole interval at approxEps and using the
        /// samples as vertices. The knots are then rebuilt as chord length from zero, so parameter
        /// values on the result generally differ from those on the source curve.
        /// </summary>
        public RegionPolyline(RegionCurve curve, double approxEps)
        {
            RegionInterval interval = new RegionInterval();
            curve.getInterval(ref interval);
            curve.getSamplePoints(interval.lowerBound(), interval.upperBound(), approxEps, ref this.m_ControlPoints);
            this.updateKnotVector();
        }
        /// <summary>
        /// Self-assignment is skipped. Points go into a newly constructed array, the segment tree
        /// is dropped instead of shared, and the cached start and end segment indices are carried
        /// over from the source.
        /// </summary>
        public void SelfCopyOperator(RegionPolyline source)
        {
            if (source != this)
            {
                // Inherited state is copied by the base class before the polyline's own fields.
                base.SelfCopyOperator(source);
                if (this.m_pSegmentTree != null)
                {
                    this.m_pSegmentTree = null;
                }
                this.m_StartIndex = source.m_StartIndex;
                this.m_EndIndex = source.m_EndIndex;
                this.m_bParamByLength = source.m_bParamByLength;
                this.m_ControlPoints = new CommonArray<RegionPoint2D>(source.m_ControlPoints);
            }
        }
        /// <summary>
        /// Returns this so that assignments can be chained.
        /// </summary>
        public RegionPolyline CopyOperator(RegionPolyline source) { SelfCopyOperator(source); return this; }

        /// <summary>
        /// Thins the vertices in two passes. The first keeps a point only when it lies farther than
        /// minSegmentSize from the previously kept point, plus the last point. The second, run only
        /// when the shape test below exceeds divisionTolerance, applies dpSimplify with
        /// divisionTolerance as an absolute distance and writes the result back; the first-pass
        /// list reaches m_ControlPoints only through that branch. The first point is read
        /// unconditionally, so the curve needs at least one point.
        /// </summary>
        public void simplify(double minSegmentSize, double divisionTolerance = 0.01)
        {
            int size = m_ControlPoints.size();
            CommonArray<RegionPoint2D> tempPoints = new CommonArray<RegionPoint2D>();
            tempPoints.append(m_ControlPoints[0]);
            double minSegmentSizeSqrd = minSegmentSize * minSegmentSize;
            int i = 1, start = 0;
            while (i < size)
            {
                // Distance is measured to the last kept point, not the immediate predecessor, so a
                // run of tiny steps cannot survive by being short one at a time. With
                // minSegmentSize 1 on x = 0, 0.4, 0.8, 1.2: 0.4 and 0.8 are within 1 of 0 and
                // dropped, 1.2 is kept. Squared lengths avoid square roots.
                if ((m_ControlPoints[i] - m_ControlPoints[start]).lengthSqrd() <= minSegmentSizeSqrd) { i++; continue; }
                tempPoints.append(m_ControlPoints[i]);
                start = i;
                i++;
            }
            // When the final point was dropped as too close it is appended anyway, so the curve
            // still ends where it did; a kept final point leaves start at the last index and is
            // not added twice.
            if (start < m_ControlPoints.size() - 1)
                tempPoints.append(m_ControlPoints[m_ControlPoints.size() - 1]);
            // Shape test: distance from the extents' corner (min x, max y) to the diagonal from
            // the min to the max corner, divided by the diagonal length. For extents 0..4 by 0..3
            // the diagonal is 5 long and the corner (0,3) is 2.4 from it, giving 0.48. Extents
            // with zero width or zero height put the corner on the diagonal, giving 0, so such
            // flat curves skip the second pass.
            RegionExtents ext = getOrthoExtents();
            RegionLineSeg diagnol = new RegionLineSeg(ext.minPoint(), ext.maxPoint());
            RegionPoint2D midPt = new RegionPoint2D(ext.minPoint().x, ext.maxPoint().y);
            var dist = midPt.distanceTo(diagnol.closestPointTo(midPt)) / diagnol.length();
            if (dist > divisionTolerance)
            {
                int total = tempPoints.size();
                CommonArray<int> marker = new CommonArray<int>();
                marker.resize(total, 0);
                marker.setAll(0);
                // divisionTolerance now also serves as the absolute distance bound for dpSimplify,
                // squared to match its squared distances; 0.01 becomes 0.0001.
                minSegmentSizeSqrd = divisionTolerance * divisionTolerance;
                // Both ends are kept; dpSimplify only marks interior points.
                marker[0] = marker[total - 1] = 1;
                // count ends up as the number of interior points marked, excluding the two ends,
                // and is passed to setPhysicalLength before the marked points are appended.
                int count = 0;
                dpSimplify(tempPoints, 0, total - 1, minSegmentSizeSqrd, ref marker, ref count);
                m_ControlPoints.clear();
                m_ControlPoints.setPhysicalLength(count);
                i = 0;
                while (i < total)
                {
                    if (marker[i] != 0)
                    {
                        // A marked point equal to the last one appended is skipped, so no
                        // zero-length segment is created.
                        if (i == 0 || ((i > 0) && !m_ControlPoints[m_ControlPoints.size() - 1].isEqualTo(tempPoints[i])))
                            m_ControlPoints.append(tempPoints[i]);
                    }
                    i++;
                }
                // A closed curve is reclosed by appending its first point when the kept last point
                // no longer equals it.
                if (this.isClosed() == true)
                {
                    if (m_ControlPoints.size() > 0 && !m_ControlPoints[m_ControlPoints.size() - 1].isEqualTo(m_ControlPoints[0]))
                        m_ControlPoints.append(m_ControlPoints[0]);
                }
                // Rebuilding knots from zero by chord length also resets the interval to the whole
                // curve.
                this.updateKnotVector();
            }
        }

        /// <summary>
        /// Recursive Douglas–Peucker step over points sIndex to eIndex: the interior point farthest
        /// from the chord is marked and both sub-ranges, which share that point, are processed in
        /// turn; a range whose farthest point is within tolerance keeps no interior points. With
        /// tolSqrd 0.0001 on (0,0), (1,0.5), (2,0), the middle point is 0.5 from the chord, 0.25
        /// squared, so it is marked. Recursion depth grows with the length of a chain of marked
        /// points.
        /// </summary>
        private static void dpSimplify(CommonArray<RegionPoint2D> points, int sIndex, int eIndex, double tolSqrd, ref CommonArray<int> markers, ref int count)
        {
            if (eIndex <= sIndex + 1) // there is nothing to simplify
                return;
            double maxDistSqrd = 0;
            int idx = sIndex;
            var seg = new RegionLineSeg(points[sIndex], points[eIndex]);
            for (int i = sIndex + 1; i < eIndex; i++)
            {
                double distSqrd = (points[i] - seg.closestPointTo(points[i])).lengthSqrd();
                // Only a strictly larger distance replaces the best, so among equally far points
                // the first wins and points lying exactly on the chord are never chosen.
                if (distSqrd <= maxDistSqrd) continue;
                idx = i;
                maxDistSqrd = distSqrd;
            }
            // idx stays at sIndex only when every interior distance is zero, which this test then
            // rejects.
            if (maxDistSqrd > tolSqrd)
            {
                markers[idx] = 1;
                count++;
                dpSimplify(points, sIndex, idx, tolSqrd, ref markers, ref count);
                dpSimplify(points, idx, eIndex, tolSqrd, ref markers, ref count);
            }
        }

        /// <summary>
        /// Appends another open polyline's points after this one's. Either curve being closed
        /// throws, and a joint that does not match within the global tolerance throws
        /// InvalidOperationException. An empty argument leaves this curve unchanged; an empty
        /// receiver becomes a copy of the argument.
        /// </summary>
        public void joinWith(RegionPolyline polyline)
        {
            if (this.isClosed() || polyline.isClosed())
                throw new InvalidOperationException();
            RegionPolyline pPolyline = polyline;
            if (pPolyline.numControlPoints() == 0) return;
            if (m_ControlPoints.size() > 0)
            {
                RegionPoint2D pt1 = m_ControlPoints[m_ControlPoints.size() - 1];
                RegionPoint2D point = pPolyline.m_ControlPoints[0];
                if (!pt1.isEqualTo(point, CommonTol.GlobalTol()))
                    throw new InvalidOperationException();
                // Starts at 1 because the argument's first point coincides with this curve's last
                // point; the knots are then rebuilt for the whole curve, which also resets any
                // trimmed interval.
                for (int i = 1; i < pPolyline.numControlPoints(); i++)
                    m_ControlPoints.append(pPolyline.fitPointAt(i));
                this.updateKnotVector();
            }
            else { this.SelfCopyOperator(pPolyline); }
        }
        #region // overrides of RegionCurve

        public override bool isKindOf(Type entityType)
        {
            // Matches its own type or anything the base class accepts.
            return entityType == RegionPolyline.Type.kPolyline || base.isKindOf(entityType);
        }
        public override RegionEntity.Type type() { return RegionEntity.Type.kPolyline; }
        public override RegionEntity Copy() { return new RegionPolyline(this); }
        /// <summary>
        /// Any entity that is not a RegionPolyline is rejected with InvalidCastException before
        /// copying.
        /// </summary>
        public override void CopyFrom(RegionEntity pEntity)
        {
            RegionPolyline pPolyline = pEntity as RegionPolyline;
            if (pPolyline == null)
                throw new System.InvalidCastException();
            this.SelfCopyOperator(pPolyline);
        }

        /// <summary>
        /// Applies a matrix while keeping the trimmed portion. The current start and end points and
        /// their segments are captured first, each vertex is transformed and the knots are rebuilt
        /// by chord length, and then the transformed start and end points are mapped back to
        /// parameters on the same segments. Under a uniform scale of 2, a start parameter of 1 on
        /// segment 0 of a length-parameterized curve becomes 2.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix)
        {
            int pointCount = m_ControlPoints.length();
            RegionPoint2D tPt1 = this.startPoint();
            RegionPoint2D tPt2 = this.endPoint();
            // Segments are looked up before the transform because findSegment reads the old knots.
            int startSegment = this.findSegment(this.startParam());
            int endSegment = this.findSegment(this.endParam());
            tPt1.transformBy(matrix);
            tPt2.transformBy(matrix);
            for (int index = 0; index < pointCount; ++index)
                m_ControlPoints[index].transformBy(matrix);
            // Rebuilding the knots resets the interval to the whole curve, which the last lines
            // replace with the mapped parameters.
            this.updateKnotVector();
            double param1 = this.paramOf(tPt1, startSegment);
            double param2 = this.paramOf(tPt2, endSegment);
            m_Interval.set(param1, param2);
        }

        /// <summary>
        /// Brute-force projection onto each segment, keeping the first segment at strictly smallest
        /// distance. The foot's distance from the segment start becomes a parameter: added directly
        /// when parameterized by length, otherwise scaled by knot gap over chord length, so knots
        /// [0,10] on a 5-unit segment turn a foot 2 units in into 4. A result outside the interval
        /// of a trimmed curve is replaced by the start or end parameter, whichever point is nearer.
        /// </summary>
        public override double getClosestPointTo(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            double closestParam = 0.0;
            // Sentinel larger than any expected distance, so the first segment's distance replaces
            // it.
            double minDistance = 1E+25;
            for (int i = 0; i < this.m_ControlPoints.length() - 1; ++i)
            {
                RegionPoint2D closestPointTo = new RegionLineSeg(m_ControlPoints[i], m_ControlPoints[i + 1]).closestPointTo(point, tol);
                double distanceTo = point.distanceTo(closestPointTo);
                if (distanceTo < minDistance)
                {
                    closestParam = m_KnotVector[i];
                    if (this.m_bParamByLength)
                        closestParam += closestPointTo.distanceTo(m_ControlPoints[i]);
                    else
                        closestParam += closestPointTo.distanceTo(m_ControlPoints[i]) * (m_KnotVector[i + 1] - m_KnotVector[i]) / m_ControlPoints[i].distanceTo(m_ControlPoints[i + 1]);
                    minDistance = distanceTo;
                }
            }
            var iv = new RegionInterval();
            this.getInterval(ref iv);
            if (!iv.contains(closestParam))
            {
                RegionPoint2D pt1 = this.startPoint();
                RegionPoint2D pt2 = this.endPoint();
                closestParam = point.distanceTo(pt1) < point.distanceTo(pt2) ? this.startParam() : this.endParam();
            }
            return closestParam;
        }
        /// <summary>
        /// Finds a parameter whose point is the perpendicular foot of the query point on some
        /// segment. along is the signed distance of the projection from the segment start and must
        /// fall within the segment, extended by the real tolerance at both ends. The first segment
        /// whose parameter lies in the interval is reported, not the nearest. For segment
        /// (0,0)-(4,0) with knots [2,6], point (1,3) gives along 1 and parameter 3.
        /// </summary>
        public override bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            RegionInterval interval = new RegionInterval();
            this.getInterval(ref interval);
            double length;
            for (int i = 0; i < this.m_ControlPoints.length() - 1; ++i)
            {
                RegionVector2D regionVector2D = this.m_ControlPoints[i + 1] - this.m_ControlPoints[i];
                length = regionVector2D.length();
                double along = regionVector2D.dotProduct(point - this.m_ControlPoints[i]) / length;
                // The tolerance stretches each segment slightly at both ends, so a foot exactly on
                // a shared vertex is still accepted.
                if (along > -tol.equalReal() && along < length + tol.equalReal())
                {
                    double param = m_bParamByLength ? this.m_KnotVector[i] + along : m_KnotVector[i] + (m_KnotVector[i + 1] - m_KnotVector[i]) * along / length;
                    if (interval.contains(param))
                    {
                        pointOnCurve.setParameter(param);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scans for the first segment whose RegionLine holds the point, then reports the knot of
        /// that segment's nearer end vertex if it lies in the interval; the result is a vertex
        /// parameter, not the point's own parameter. Returns false when no segment qualifies.
        /// </summary>
        public override bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            RegionInterval interval = new RegionInterval();
            this.getInterval(ref interval);
            RegionLine segment = new RegionLine();
            for (int i = 0; i < this.m_ControlPoints.length() - 1; ++i)
            {
                segment.set(m_ControlPoints[i], m_ControlPoints[i + 1]);
                if (segment.isOn(point, tol))
                {
                    double distToStart = point.distanceTo(this.m_ControlPoints[i]);
                    double distToEnd = point.distanceTo(this.m_ControlPoints[i + 1]);
                    double nearerKnot = distToStart < distToEnd ? this.m_KnotVector[i] : this.m_KnotVector[i + 1];
                    if (interval.contains(nearerKnot))
                    {
                        pointOnCurve.setParameter(nearerKnot);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Vertex order is reversed after the base call, so the first vertex becomes the last.
        /// </summary>
        public override void reverseParam()
        {
            base.reverseParam();
            this.m_ControlPoints.reverse();
        }

        /// <summary>
        /// Bounding box of the part of the curve within range clipped to the interval; a disjoint
        /// range gives an empty block. Requests for exactly the current interval reuse or refresh
        /// the cached extents. The box covers the two end points plus every vertex between them:
        /// with knots [0,1,2,3] and range [0.5,2.5], findSegment gives 0 and 2, so vertices 1 and 2
        /// are added.
        /// </summary>
        public override RegionBoundBlock orthoBoundBlock(RegionInterval range)
        {
            RegionInterval validRange = new RegionInterval();
            if (!m_Interval.intersectWith(range, ref validRange))
                return new RegionBoundBlock();
            if (this.m_pOrthoExtents != null && m_pOrthoExtents.isValid() && range == m_Interval)
                return new RegionBoundBlock(m_pOrthoExtents.minPoint(), m_pOrthoExtents.maxPoint());
            RegionExtents extents = new RegionExtents();
            if (this.m_ControlPoints.length() != 0)
            {
                // At the first or last knot the stored vertex is used directly instead of
                // interpolating.
                RegionPoint2D pt1 = CommonTol.EqualDouble(validRange.lowerBound(), this.m_KnotVector[0], 1e-9) ? this.m_ControlPoints[0] : this.evalPoint(validRange.lowerBound());
                RegionPoint2D pt2 = CommonTol.EqualDouble(validRange.upperBound(), this.m_KnotVector[this.m_KnotVector.length() - 1], 1e-9) ? this.m_ControlPoints[this.m_ControlPoints.length() - 1] : this.evalPoint(validRange.upperBound());
                extents.extend(pt1);
                extents.extend(pt2);
                int first = this.findSegment(validRange.lowerBound()) + 1;
                int last = this.findSegment(validRange.upperBound()) + 1;
                for (int i = first; i < last; i++)
                    extents.extend(this.m_ControlPoints[i]);
                // Only full-interval results are cached; a partial range never overwrites the
                // cache.
                if (range == m_Interval)
                {
                    if (this.m_pOrthoExtents == null)
                        this.m_pOrthoExtents = new RegionExtents(extents);
                    else
                        this.m_pOrthoExtents = extents;
                }
            }
            return new RegionBoundBlock(extents);
        }

        /// <summary>
        /// Locates the first segment that geometrically contains the point, throwing when none
        /// does, and converts using that segment's knots.
        /// </summary>
        public override double paramOf(RegionPoint2D point, CommonTol tol = null)
        {
            int segment = this.findSegment(point, tol);
            if (segment < 0) throw new System.InvalidOperationException();
            return this.paramOf(point, segment);
        }
        /// <summary>
        /// Types are compared first, so a different entity type yields false rather than the cast
        /// exception. Equality then needs the same by-length flag, the same point count, base
        /// equality, and each pair of points equal within tol in the same order.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            if (type() != entity.type())
                return false;
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            var pPolyline = entity as RegionPolyline;
            if (pPolyline == null)
                throw new System.InvalidCastException();
            if ((m_bParamByLength != pPolyline.m_bParamByLength) ||
                m_ControlPoints.size() != pPolyline.m_ControlPoints.size() || !base.isEqualTo(pPolyline, tol))
                return false;
            for (int i = 0; i < m_ControlPoints.size(); i++)
            {
                if (!m_ControlPoints[i].isEqualTo(pPolyline.m_ControlPoints[i], tol))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Arc length between two parameters. The range is clipped to the interval; a reversed
        /// range, empty knots or no overlap give 0. Length-parameterized curves return the
        /// parameter difference. Otherwise the knots are walked: the span holding fromParam
        /// contributes the distance from its point to the span end, later spans their full chord,
        /// and the span holding toParam the distance from its start to the toParam point.
        /// </summary>
        public override double length(double fromParam, double toParam, double tol = 1E-06)
        {
            RegionInterval iv1 = new RegionInterval(), iv2 = new RegionInterval();
            RegionInterval interval = new RegionInterval(fromParam, toParam);
            this.getInterval(ref iv1);
            if (toParam < fromParam || this.m_KnotVector.isEmpty() || !interval.intersectWith(iv1, ref iv2))
                return 0.0;
            fromParam = iv2.lowerBound();
            toParam = iv2.upperBound();
            if (this.m_bParamByLength)
                return toParam - fromParam;
            double length = 0.0;
            bool startFound = false;
            for (int index = 0; index < this.m_KnotVector.logicalLength() - 1; ++index)
            {
                if (!startFound)
                {
                    // Worked example: points (0,0), (3,0), (3,4) with knots [0,1,2], from 0.5 to
                    // 1.5. Span 0 holds 0.5, whose point (1.5,0) is 1.5 from (3,0); span 1 holds
                    // 1.5, whose point (3,2) is 2 from (3,0); the total is 3.5.
                    if (fromParam > this.m_KnotVector[index] - tol && fromParam < this.m_KnotVector[index + 1] + tol)
                    {
                        double fraction = (fromParam - this.m_KnotVector[index]) / (this.m_KnotVector[index + 1] - this.m_KnotVector[index]);
                        length = this.m_ControlPoints[index + 1].distanceTo(m_ControlPoints[index] + fraction * (m_ControlPoints[index + 1] - m_ControlPoints[index]));
                        startFound = true;
                    }
                }
                else if (toParam > this.m_KnotVector[index] - tol && toParam < this.m_KnotVector[index + 1] + tol)
                {
                    double fraction = (toParam - this.m_KnotVector[index]) / (this.m_KnotVector[index + 1] - this.m_KnotVector[index]);
                    length += m_ControlPoints[index].distanceTo(m_ControlPoints[index] + fraction * (m_ControlPoints[index + 1] - m_ControlPoints[index]));
                    break;
                }
                else
                    length += this.m_ControlPoints[index].distanceTo(this.m_ControlPoints[index + 1]);
            }
            return length;
        }
        /// <summary>
        /// Sums distances between samples of the current interval; for a full curve getSamplePoints
        /// returns the vertices themselves, so the result is the sum of the chord lengths.
        /// </summary>
        public virtual double length()
        {
            var pts = new CommonArray<RegionPoint2D>();
            getSamplePoints(startParam(), endParam(), 1E-9, ref pts);
            double len = 0.0;
            for (int i = 0; i < pts.size() - 1; ++i)
            {
                len += pts[i].distanceTo(pts[i + 1]);
            }
            return len;
        }
        /// <summary>
        /// Parameter reached by moving a given distance from datumParam along the curve. A datum
        /// below the interval is raised to the lower bound, while one above it returns 0.0.
        /// Length-parameterized curves simply add or subtract, without clamping at the ends.
        /// Otherwise the datum becomes an arc-length coordinate through a chord-length table, is
        /// moved and clamped at the ends, and is mapped back into the real knots by linear
        /// interpolation in the span that holds it.
        /// </summary>
        public override double paramAtLength(double datumParam, double length, bool bPositiveParamDir = true, double tol = 1E-06)
        {
            RegionInterval interval = new RegionInterval();
            this.getInterval(ref interval);
            if (!interval.contains(datumParam))
            {
                if (interval.lowerBound() > datumParam)
                    datumParam = interval.lowerBound();
                else
                    return 0.0;
            }
            if (m_bParamByLength)
            {
                if (!bPositiveParamDir)
                    return datumParam - length;
                return datumParam + length;
            }
            int segment = this.findSegment(datumParam);
            int index = segment + 1;
            // param1 first holds the datum's fraction within its span, then becomes its arc-length
            // coordinate.
            double param1 = (datumParam - this.m_KnotVector[segment]) / (this.m_KnotVector[index] - m_KnotVector[segment]);
            if (!this.m_bParamByLength)
            {
                // asTempVec receives 0 and the running chord lengths from parameterizedByLength,
                // one arc-length value per vertex aligned with the real knots.
                RegionKnotVector asTempVec = new RegionKnotVector(1e-09);
                this.parameterizedByLength(ref asTempVec);
                param1 = asTempVec[segment] + param1 * (asTempVec[index] - asTempVec[segment]);
                // Worked example: knots [0,10,20] over two 5-unit chords, so asTempVec is
                // [0,5,10]. Datum 5 lies in span 0 at fraction 0.5, arc 2.5; moving forward 5
                // gives 7.5, found in arc span 1 (5 to 10), which maps to 10 + 2.5 * 10 / 5 = 15.
                if (bPositiveParamDir)
                {
                    param1 += length;
                    int lastIndex = asTempVec.logicalLength() - 1;
                    if (param1 > asTempVec[lastIndex]) { param1 = this.m_KnotVector[lastIndex]; }
                    else
                    {
                        int secSegment;
                        // Scans down from the last knot to the highest arc-length knot not above
                        // param1, so secSegment is the span that contains it.
                        for (secSegment = lastIndex; secSegment >= segment && param1 < asTempVec[secSegment]; --secSegment) ;
                        int secIndex = secSegment + 1;
                        param1 = this.m_KnotVector[secSegment] + (param1 - asTempVec[secSegment]) * (this.m_KnotVector[secIndex] - this.m_KnotVector[secSegment]) / (asTempVec[secIndex] - asTempVec[secSegment]);
                    }
                }
                else
                {
                    // Backward from datum 15 in the same example: arc 7.5, minus 5 gives 2.5; the
                    // scan stops at index 1, so span 0 applies and the result is 0 + 2.5 * 10 / 5
                    // = 5.
                    param1 -= length;
                    if (param1 < asTempVec[0]) { param1 = this.m_KnotVector[0]; }
                    else
                    {
                        int secSegment;
                        // Scans up to the first arc-length knot at or above param1, capped at the
                        // datum's span; the span used is the one ending at that knot.
                        for (secSegment = 0; secSegment < segment && param1 > asTempVec[secSegment]; ++secSegment) ;
                        int secIndex = secSegment - 1;
                        param1 = this.m_KnotVector[secIndex] + (param1 - asTempVec[secIndex]) * (this.m_KnotVector[secSegment] - this.m_KnotVector[secIndex]) / (asTempVec[secSegment] - asTempVec[secIndex]);
                    }
                }
            }
            else if (bPositiveParamDir)
            {
                param1 += length;
                double param2 = this.m_KnotVector[m_KnotVector.logicalLength() - 1];
                if (param1 > param2)
                    param1 = param2;
            }
            else
            {
                param1 -= length;
                if (param1 < this.m_KnotVector[0])
                    param1 = this.m_KnotVector[0];
            }
            return param1;
        }
        public override bool isRational() { return false; }
        /// <summary>
        /// Classifies the point layout: no points returns false without setting the type; one
        /// point, or all points equal within tol, is a point; two points are a point or a line
        /// segment; three or more are a line segment when every point is collinear with the first
        /// point and the first point differing from it, otherwise a polyline and false. Points that
        /// double back along one line still count as a line segment.
        /// </summary>
        public override bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            int pointCount = m_ControlPoints.length();
            if (pointCount == 0)
                return false;
            if (pointCount == 1)
            {
                degenerateType = RegionEntity.Type.kPointEnt;
                return true;
            }
            // Two points report degenerate whatever they are, as a line segment when distinct.
            if (pointCount == 2)
            {
                if (m_ControlPoints[0].isEqualTo(m_ControlPoints[1], tol))
                    degenerateType = RegionEntity.Type.kPointEnt;
                else
                    degenerateType = RegionEntity.Type.kLineSeg;
                return true;
            }
            bool bEqualPt = true;
            RegionPoint2D pt = m_ControlPoints[0];
            for (int i = 1; i < pointCount; i++)
            {
                if (!pt.isEqualTo(m_ControlPoints[i], tol))
                {
                    bEqualPt = false;
                    break;
                }
            }
            if (bEqualPt)
            {
                degenerateType = RegionEntity.Type.kPointEnt;
                return true;
            }
            // twopt is the first point differing from the first point; each later point is tested
            // for collinearity against those two.
            bool bHasTwoPoints = false;
            RegionPoint2D twopt = new RegionPoint2D();
            for (int i = 1; i < pointCount; i++)
            {
                if (!bHasTwoPoints)
                {
                    if (pt.isEqualTo(m_ControlPoints[i], tol) == false)
                    {
                        twopt = m_ControlPoints[i];
                        bHasTwoPoints = true;
                    }
                    continue;
                }
                if (!pt.isColinearWith(twopt, m_ControlPoints[i], tol))
                {
                    degenerateType = RegionEntity.Type.kPolyline;
                    return false;
                }
            }
            degenerateType = RegionEntity.Type.kLineSeg;
            return true;
        }
        /// <summary>
        /// Same classification as the type-based overload, but builds the replacement entity: a
        /// RegionPosition at the first point or a RegionLineSeg. A non-collinear layout returns
        /// false with pConvertedEntity left null.
        /// </summary>
        public override bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            pConvertedEntity = null;
            int pointCount = m_ControlPoints.length();
            if (pointCount == 0)
                return false;
            if (pointCount == 1)
            {
                pConvertedEntity = new RegionPosition(m_ControlPoints[0]);
                return true;
            }
            if (pointCount == 2)
            {
                if (m_ControlPoints[0].isEqualTo(m_ControlPoints[1], tol))
                    pConvertedEntity = new RegionPosition(m_ControlPoints[0]);
                else
                    pConvertedEntity = new RegionLineSeg(m_ControlPoints[0], m_ControlPoints[1]);
                return true;
            }
            bool bEqualPt = true;
            RegionPoint2D pt = m_ControlPoints[0];
            for (int i = 1; i < pointCount; i++)
            {
                if (!pt.isEqualTo(m_ControlPoints[i], tol))
                {
                    bEqualPt = false;
                    break;
                }
            }
            if (bEqualPt)
            {
                pConvertedEntity = new RegionPosition(m_ControlPoints[0]);
                return true;
            }
            // For collinear layouts the line runs from the first point to the first distinct
            // point, and its interval is widened by the parameter of each later point as this
            // polyline's paramOf computes it.
            RegionPoint2D twopt = new RegionPoint2D();
            RegionInterval range = new RegionInterval();
            RegionLineSeg pLine = null;
            for (int i = 1; i < pointCount; i++)
            {
                if (pLine == null)
                {
                    if (!pt.isEqualTo(m_ControlPoints[i], tol))
                    {
                        twopt = m_ControlPoints[i];
                        pLine = new RegionLineSeg(pt, twopt);
                        pLine.getInterval(ref range);
                    }
                    continue;
                }
                if (!pLine.isOn(m_ControlPoints[i], tol))
                    return false;
                range.extends(paramOf(m_ControlPoints[i], tol));
            }
            if (pLine != null)
            {
                pLine.setInterval(range);
                pConvertedEntity = pLine;
            }
            return true;
        }

        /// <summary>
        /// tol is not used; the check is against the stored interval alone.
        /// </summary>
        public override bool isInBound(ref double param, CommonTol tol = null) { return m_Interval.contains(param); }
        public override bool isInBound(RegionInterval range) { return m_Interval.contains(range); }

        /// <summary>
        /// Splits at a parameter into two polylines whose knots keep this curve's values rather
        /// than restarting at zero. Outside the interval or with no points both outputs stay null.
        /// At the first knot the whole curve is copied into pCurve2 with pCurve1 null, and at the
        /// last knot into pCurve1 with pCurve2 null.
        /// </summary>
        public override void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2)
        {
            pCurve1 = pCurve2 = null;
            RegionInterval interval = new RegionInterval();
            this.getInterval(ref interval);
            if (!interval.contains(param) || this.m_ControlPoints.length() == 0) return;
            if (CommonTol.EqualDouble(param, m_KnotVector[0], 1e-09)) { pCurve2 = this.Copy() as RegionCurve; return; }
            if (CommonTol.EqualDouble(param, this.m_KnotVector[m_KnotVector.logicalLength() - 1], 1E-09)) { pCurve1 = this.Copy() as RegionCurve; return; }
            bool bCreatingControlPoints = true;
            CommonArray<RegionPoint2D> curveElements1 = new CommonArray<RegionPoint2D>();
            CommonArray<RegionPoint2D> curveElements2 = new CommonArray<RegionPoint2D>();
            RegionKnotVector knots1 = new RegionKnotVector(1e-09);
            RegionKnotVector knots2 = new RegionKnotVector(1e-09);
            // Points and knots go into the first half until the span holding param. With knots
            // [0,1,2] and param 1.5, the first half gets p0, p1 and the point at 1.5 (knots 0, 1,
            // 1.5); the second gets that point and p2 (knots 1.5, 2).
            for (int index = 0; index < this.m_KnotVector.logicalLength(); index++)
            {
                if (bCreatingControlPoints)
                {
                    curveElements1.append(m_ControlPoints[index]);
                    knots1.append(m_KnotVector[index]);
                    if (param > this.m_KnotVector[index] - 1e-09 && param < this.m_KnotVector[index + 1] + 1e-09)
                    {
                        // A param strictly inside the span adds the interpolated point to both
                        // halves; a param at the span's start knot instead starts the second half
                        // with that existing vertex, on which the first half already ends.
                        if (param > this.m_KnotVector[index] + 1e-09)
                        {
                            RegionPoint2D pt = this.evalPoint(index, param);
                            double knot = param;
                            curveElements1.append(pt);
                            knots1.append(knot);
                            curveElements2.append(pt);
                            knots2.append(knot);
                        }
                        else
                        {
                            curveElements2.append(m_ControlPoints[index]);
                            knots2.append(m_KnotVector[index]);
                        }
                        bCreatingControlPoints = false;
                    }
                }
                else
                {
                    curveElements2.append(m_ControlPoints[index]);
                    knots2.append(m_KnotVector[index]);
                }
            }
            // Constructing with explicit knots lets set recompute the by-length flag from the
            // copied knots.
            pCurve1 = new RegionPolyline(knots1, curveElements1);
            pCurve1.getInterval(ref interval);
            // The first half's interval starts at the parameter of this curve's start point, and
            // the second half's ends at that of this curve's end point, as seen from the new half.
            interval.setLower(pCurve1.paramOf(this.startPoint()));
            pCurve1.setInterval(interval);
            pCurve2 = new RegionPolyline(knots2, curveElements2);
            pCurve2.getInterval(ref interval);
            interval.set(interval.lowerBound(), pCurve2.paramOf(this.endPoint()));
            pCurve2.setInterval(interval);
        }
        /// <summary>
        /// Breaks the curve into RegionLineSeg pieces in explodedCurves, appending a 1 to
        /// newExplodedCurves for each piece added in the loop. Without an interval every segment
        /// becomes a piece, zero-length ones included. With an interval, the range is clipped to
        /// the curve's interval and knot range and the loop cuts pieces at the clipped parameters
        /// through the private evalPoint. An empty curve or a disjoint interval returns false.
        /// </summary>
        public override bool explode(ref CommonArray<object> explodedCurves, ref CommonArray<int> newExplodedCurves, RegionInterval pInterval = null)
        {
            if (this.m_ControlPoints.length() == 0)
                return false;
            if (pInterval == null)
            {
                for (int i = 0; i < this.m_ControlPoints.length() - 1; ++i)
                {
                    explodedCurves.append(new RegionLineSeg(m_ControlPoints[i], m_ControlPoints[i + 1]));
                    newExplodedCurves.append(1);
                }
            }
            else
            {
                RegionInterval range = new RegionInterval();
                RegionInterval interval = new RegionInterval();
                this.getInterval(ref range);
                if (!range.intersectWith(pInterval, ref interval))
                    return false;
                double param1 = interval.lowerBound();
                if (param1 < this.m_KnotVector[0])
                    param1 = this.m_KnotVector[0];
                double param2 = interval.upperBound();
                int index1 = this.m_KnotVector.logicalLength() - 1;
                if (param2 > this.m_KnotVector[index1])
                    param2 = this.m_KnotVector[index1];
                bool startFound = false;
                for (int index2 = 0; index2 < this.m_ControlPoints.length() - 1; ++index2)
                {
                    if (!startFound)
                    {
                        if (param1 > this.m_KnotVector[index2 + 1] - this.m_KnotVector.tolerance() && param1 < this.m_KnotVector[index2 + 1] + this.m_KnotVector.tolerance())
                        {
                            explodedCurves.append(new RegionLineSeg(this.evalPoint(index2, param1), this.m_ControlPoints[index2 + 1]));
                            newExplodedCurves.append(1);
                            startFound = true;
                        }
                    }
                    else
                    {
                        if (param2 > this.m_KnotVector[index2 + 1] - this.m_KnotVector.tolerance() && param2 < this.m_KnotVector[index2 + 1] + this.m_KnotVector.tolerance())
                        {
                            explodedCurves.append(new RegionLineSeg(this.m_ControlPoints[index2], this.evalPoint(index2, param2)));
                            break;
                        }
                        explodedCurves.append(new RegionLineSeg(this.m_ControlPoints[index2], this.m_ControlPoints[index2 + 1]));
                        newExplodedCurves.append(1);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Lengthens the ends along their end segments: the first point moves backwards along the
        /// first segment by disToStart, the last forwards along the last segment by disFromEnd, and
        /// each end knot moves by that distance scaled by knot gap over chord length. For first
        /// segment (0,0)-(2,0) with knots 0 and 2, disToStart 1 makes the point (-1,0) and the knot
        /// -1, so knots may go below zero. Non-positive distances and zero-length end segments
        /// leave that end alone.
        /// </summary>
        public override bool extend(double disToStart, double disFromEnd, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            // Fewer than two points, or both distances zero within the point tolerance, return
            // false without touching the interval.
            if (m_ControlPoints.length() < 2 || CommonTol.isZero(disToStart, tol.equalPoint()) && CommonTol.isZero(disFromEnd, tol.equalPoint()))
                return false;
            bool result = false;
            if (disToStart > 0.0)
            {
                double distanceTo = m_ControlPoints[0].distanceTo(m_ControlPoints[1]);
                if (!CommonTol.isZero(distanceTo, tol.equalPoint()))
                {
                    m_ControlPoints[0] = m_ControlPoints[0] + disToStart * (m_ControlPoints[0] - m_ControlPoints[1]) / distanceTo;
                    m_KnotVector[0] = m_KnotVector[0] + disToStart * (m_KnotVector[0] - m_KnotVector[1]) / distanceTo;
                    result = true;
                }
            }
            if (disFromEnd > 0.0)
            {
                double distanceTo = this.m_ControlPoints[this.m_ControlPoints.size() - 1].distanceTo(m_ControlPoints[this.m_ControlPoints.size() - 2]);
                if (!CommonTol.isZero(distanceTo, tol.equalPoint()))
                {
                    int index1 = this.m_ControlPoints.size() - 1;
                    int index2 = this.m_ControlPoints.size() - 2;
                    m_ControlPoints[index1] += disFromEnd * (m_ControlPoints[index1] - m_ControlPoints[index2]) / distanceTo;
                    m_KnotVector[index1] += disFromEnd * (m_KnotVector[index1] - m_KnotVector[index2]) / distanceTo;
                    result = true;
                }
            }
            // The interval is reset to the whole knot range even when neither end moved, so any
            // trim is dropped.
            m_Interval.set(m_KnotVector[0], m_KnotVector[m_KnotVector.length() - 1]);
            return result;
        }
        /// <summary>
        /// Closest point restricted to part of the curve. The range is clipped to pInterval, both
        /// bounds become segment and local-parameter pairs, and one RegionLineSeg is reused:
        /// limited to start at param1 on the first segment, full on middle ones, and limited to end
        /// at param2 on the last. The nearest candidate, ties keeping the earlier segment, is
        /// converted back with localToGlobalParam. A disjoint pInterval or reversed segments return
        /// without setting approxPoint.
        /// </summary>
        public override void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint, RegionInterval pInterval = null, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            // Requires one knot per vertex; a mismatch throws before any lookup.
            if (m_ControlPoints.length() != m_KnotVector.logicalLength())
                throw new System.InvalidOperationException();
            RegionInterval range1 = new RegionInterval(), range2 = new RegionInterval();
            this.getInterval(ref range1);
            if (pInterval != null)
            {
                if (!range1.intersectWith(pInterval, ref range2))
                    return;
            }
            else
                range2 = range1;
            int segment1 = 0;
            int segment2 = 0;
            double param1 = this.globalToLocalParam(range2.lowerBound(), ref segment1);
            double param2 = this.globalToLocalParam(range2.upperBound(), ref segment2);
            if (segment2 < segment1)
                return;
            RegionLineSeg pLine = new RegionLineSeg(this.m_ControlPoints[segment1], this.m_ControlPoints[segment1 + 1]);
            // pLin refers to the same object as pLine, so each later pLine.set changes the segment
            // pLin evaluates.
            RegionLinearEnt pLin = pLine;
            if (segment1 == segment2)
                pLin.setInterval(new RegionInterval(param1, param2));
            else
            {
                RegionInterval interval = new RegionInterval();
                pLin.getInterval(ref interval);
                pLin.setInterval(new RegionInterval(param1, interval.upperBound()));
            }
            double actParam1 = pLin.getClosestPointTo(point, tol);
            int actSegment = segment1;
            if (segment2 > segment1)
            {
                RegionPoint2D pt1 = pLin.evalPoint(actParam1);
                double distanceTo = point.distanceTo(pt1);
                for (int index = segment1 + 1; index < segment2; ++index)
                {
                    pLine.set(this.m_ControlPoints[index], this.m_ControlPoints[index + 1]);
                    double actParam2 = pLin.getClosestPointTo(point, tol);
                    RegionPoint2D pt2 = pLin.evalPoint(actParam2);
                    double distToPt2 = point.distanceTo(pt2);
                    if (distToPt2 < distanceTo)
                    {
                        actSegment = index;
                        actParam1 = actParam2;
                        distanceTo = distToPt2;
                    }
                }
                pLine.set(this.m_ControlPoints[segment2], this.m_ControlPoints[segment2 + 1]);
                RegionInterval interval = new RegionInterval();
                pLin.getInterval(ref interval);
                pLin.setInterval(new RegionInterval(interval.lowerBound(), param2));
                double actParam3 = pLin.getClosestPointTo(point, tol);
                RegionPoint2D pt3 = pLin.evalPoint(actParam3);
                double distToPt3 = point.distanceTo(pt3);
                if (distToPt3 < distanceTo)
                {
                    actSegment = segment2;
                    actParam1 = actParam3;
                }
            }
            approxPoint.setParameter(this.localToGlobalParam(actParam1, actSegment));
        }
        /// <summary>
        /// Closest points between this curve and another. This curve is sampled over range1 with
        /// the real tolerance. Another polyline is sampled too, and both point and parameter lists
        /// go to RegionUtil.icrbGetClosestPoint, whose parameters are written out directly. For
        /// other curve kinds each pair of consecutive samples becomes a RegionLineSeg queried
        /// against the other curve, keeping the strictly closest result; the winning sample index
        /// and local parameter are mapped back through localToGlobalParam.
        /// </summary>
        public virtual void getLocalClosestPoint(
          RegionCurve pOtherCurve,
          ref RegionPointOnCurve approxPointOnThisCurve,
          ref RegionPointOnCurve approxPointOnOtherCurve,
          RegionInterval pInterval1 = null,
          RegionInterval pInterval2 = null,
          CommonTol tol = null)
        {
            // range1 falls back to the stored interval and range2 to the other curve's interval
            // when no explicit range is given.
            RegionInterval range1 = pInterval1 != null ? pInterval1 : m_Interval;
            RegionInterval range2 = new RegionInterval();
            if (pOtherCurve == null)
                throw new System.NullReferenceException();
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            if (pInterval2 != null)
                range2 = pInterval2;
            else
                pOtherCurve.getInterval(ref range2);
            CommonArray<RegionPoint2D> pointArray1 = new CommonArray<RegionPoint2D>();
            CommonArray<RegionPoint2D> pointArray2 = new CommonArray<RegionPoint2D>();
            CommonArray<double> paramArray1 = new CommonArray<double>();
            CommonArray<double> paramArray2 = new CommonArray<double>();
            this.getSamplePoints(range1.lowerBound(), range1.upperBound(), tol.equalReal(), ref pointArray1, ref paramArray1);
            if (pOtherCurve.isKindOf(RegionPolyline.Type.kPolyline))
            {
                pOtherCurve.getSamplePoints(range2.lowerBound(), range2.upperBound(), tol.equalReal(), ref pointArray2, ref paramArray2);
                double minDis = 0.0;
                double actualParameter1 = 0.0;
                double actualParameter2 = 0.0;
                if (paramArray1 == null) { throw new NullReferenceException(); }
                RegionUtil.icrbGetClosestPoint(pointArray1, ref pointArray2, paramArray1, paramArray2, ref actualParameter1, ref actualParameter2, ref minDis);
                approxPointOnThisCurve.setParameter(actualParameter1);
                approxPointOnOtherCurve.setParameter(actualParameter2);
            }
            else
            {
                int actSegment = 0;
                double actParam1 = 0.0, pActParam1 = 0.0;
                double distanceTo = 1e25;
                for (int i = 0; i < pointArray1.size() - 1; ++i)
                {
                    RegionLineSeg pThisPolyline = new RegionLineSeg(pointArray1[i], pointArray1[i + 1]);
                    pThisPolyline.getLocalClosestPoint(pOtherCurve, approxPointOnThisCurve, approxPointOnOtherCurve, pInterval1, pInterval2, tol);
                    double distance = approxPointOnThisCurve.point2d().distanceTo(approxPointOnOtherCurve.point2d());
                    if (distance < distanceTo)
                    {
                        actSegment = i;
                        actParam1 = approxPointOnThisCurve.parameter();
                        pActParam1 = approxPointOnOtherCurve.parameter();
                        distanceTo = distance;
                    }
                }
                approxPointOnThisCurve.setParameter(this.localToGlobalParam(actParam1, actSegment));
                approxPointOnOtherCurve.setParameter(pActParam1);
            }
        }

        /// <summary>
        /// Collects parameters where the curve crosses itself. A closed curve needs at least four
        /// points and an open one three, otherwise the result is false with an empty array. When
        /// makeSegmentTree reports success, the segments of each quad-tree leaf are intersected
        /// among themselves and the results appended; otherwise every segment in the interval is
        /// intersected pairwise in one call. Returns whether any parameter was found.
        /// </summary>
        public override bool getSelfIntersections(ref CommonArray<double> paramArray, CommonTol tol = null)
        {
            paramArray.clear();
            bool isClosed = this.isClosed();
            if (isClosed && m_ControlPoints.size() < 4 || !isClosed && m_ControlPoints.size() < 3)
                return false;
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            bool isSucceeded = false;
            if (this.makeSegmentTree())
            {
                CommonArray<RegionQuadTree.Node> leaveNodes = new CommonArray<RegionQuadTree.Node>();
                if (m_pSegmentTree == null) { throw new NullReferenceException(); }
                m_pSegmentTree.getLeafNodeData(ref leaveNodes);
                if (leaveNodes.size() != 0)
                {
                    for (int i = 0; i < leaveNodes.size(); i++)
                    {
                        RegionQuadTree.Node node = leaveNodes[i];
                        if (node == null) { throw new NullReferenceException(); }
                        CommonArray<RegionPolySegment> polySegments = new CommonArray<RegionPolySegment>();
                        CommonArray<RegionQuadTree.AppData> nodeData = new CommonArray<RegionQuadTree.AppData>();
                        node.getData(ref nodeData);
                        for (int j = 0; j < nodeData.Count(); j++)
                        {
                            polySegments.append(nodeData[j] as RegionPolySegment);
                        }
                        CommonArray<double> params1 = new CommonArray<double>();
                        bool isIntersect = this.computeSegmentIntersections(polySegments, tol, ref params1);
                        if (isIntersect)
                        {
                            paramArray.append(params1);
                        }
                    }
                    isSucceeded = paramArray.size() > 0;
                }
            }
            else
            {
                CommonArray<RegionPolySegment> polySegments = new CommonArray<RegionPolySegment>();
                if (this.getSegments(m_Interval, ref polySegments) > 0)
                {
                    isSucceeded = this.computeSegmentIntersections(polySegments, tol, ref paramArray);
                    // The temporary segment wrappers are released by nulling the list entries
                    // after use.
                    for (int i = 0; i < polySegments.size(); i++)
                    {
                        if (polySegments[i] == null) { throw new NullReferenceException(); }
                        polySegments[i] = null;
                    }
                }
            }
            return isSucceeded;
        }
        private bool computeIntersections(CommonArray<RegionPolySegment> polySegments1, CommonArray<RegionPolySegment> polySegments2, ref CommonArray<double> paramArray)
        {
            return paramArray.size() > 0;
        }

        #endregion
        #region hasStartPoint and hasEndPoint overrides
        /// <summary>
        /// Reports the point at startParam when it is not before the first knot, allowing the fit
        /// tolerance. At the first knot the stored first vertex is returned instead of
        /// interpolating; otherwise the point is evaluated. Empty knots give false and leave
        /// startPoint as passed.
        /// </summary>
        public override bool hasStartPoint(ref RegionPoint2D startPoint)
        {
            if (m_KnotVector.length() != 0 && this.startParam() > m_KnotVector[0] - m_FitTolerance.equalReal())
            {
                if (CommonTol.EqualDouble(startParam(), m_KnotVector[0], m_FitTolerance.equalReal()))
                    startPoint = m_ControlPoints[0];
                else
                    startPoint = evalPoint(startParam());
                return true;
            }
            return false;
        }
        /// <summary>
        /// Mirror of hasStartPoint for the end: the end parameter must not exceed the last knot by
        /// more than the fit tolerance, and at the last knot the stored last vertex is returned.
        /// </summary>
        public override bool hasEndPoint(ref RegionPoint2D endPoint)
        {
            var param = this.endParam();
            var lastParam = m_KnotVector[m_KnotVector.length() - 1];
            if (m_KnotVector.length() != 0 && param < lastParam + m_FitTolerance.equalReal())
            {
                if (CommonTol.EqualDouble(param, lastParam, m_FitTolerance.equalReal()))
                    endPoint = m_ControlPoints[m_ControlPoints.length() - 1];
                else
                    endPoint = evalPoint(param);
                return true;
            }
            return false;
        }

        #endregion
        #region Evaluators and samplers

        /// <summary>
        /// Point at a parameter by linear interpolation in the first span whose knot range, widened
        /// by the knot tolerance, holds it, so at a shared knot the earlier span wins. Spans whose
        /// two knots are equal are skipped, avoiding a zero denominator. A parameter outside the
        /// interval returns a default-constructed point. Points (0,0), (4,0) with knots [0,2] map
        /// param 1 to (2,0).
        /// </summary>
        public override RegionPoint2D evalPoint(double param)
        {
            RegionInterval interval = new RegionInterval();
            this.getInterval(ref interval);
            RegionPoint2D pt = new RegionPoint2D();
            var pType = RegionEntity.Type.kEntity;
            if (this.isDegenerate(ref pType) && pType == RegionEntity.Type.kPosition)
                pt = m_ControlPoints[0];
            else
            {
                if (interval.contains(param))
                {
                    for (int spanIndex = 0; spanIndex < m_KnotVector.logicalLength() - 1; spanIndex++)
                    {
                        double segStart = m_KnotVector[spanIndex];
                        double segEnd = m_KnotVector[spanIndex + 1];
                        if (!CommonTol.EqualDouble(segStart, segEnd, m_KnotVector.tolerance()) &&
                            param > segStart - m_KnotVector.tolerance() &&
                            param < segEnd + m_KnotVector.tolerance())
                        {
                            pt = (m_ControlPoints[spanIndex] + (param - segStart) * (
                                m_ControlPoints[spanIndex + 1] - m_ControlPoints[spanIndex]) / (segEnd - segStart));
                            break;
                        }
                    }
                }
            }
            return pt;
        }

        /// <summary>
        /// Evaluates the point and derivatives together. derivArray is cleared first; numDeriv 1
        /// appends segVec.normal() for the containing span, and numDeriv 2 or more also appends a
        /// default-constructed vector, with nothing added beyond that. Unlike the single-argument
        /// overload, spans with equal knots are not skipped, and an out-of-interval parameter
        /// returns a default point with an empty derivArray.
        /// </summary>
        public override RegionPoint2D evalPoint(double param, int numDeriv, ref CommonArray<RegionVector2D> derivArray)
        {
            if (derivArray != null) { derivArray.clear(); }
            RegionInterval interval = new RegionInterval();
            this.getInterval(ref interval);
            RegionPoint2D pt = new RegionPoint2D();
            if (interval.contains(param))
            {
                for (int spanIndex = 0; spanIndex < m_KnotVector.logicalLength() - 1; spanIndex++)
                {
                    double segStart = m_KnotVector[spanIndex];
                    double segEnd = m_KnotVector[spanIndex + 1];
                    if (param > segStart - m_KnotVector.tolerance() &&
                        param < segEnd + m_KnotVector.tolerance())
                    {
                        RegionVector2D segVec = m_ControlPoints[spanIndex + 1] - m_ControlPoints[spanIndex];
                        pt = m_ControlPoints[spanIndex] + (param - segStart) * segVec / (segEnd - segStart);
                        if (numDeriv <= 0) break;
                        // A positive numDeriv with a null derivArray throws here.
                        if (derivArray == null) { throw new NullReferenceException(); }
                        derivArray.append(segVec.normal());
                        if (numDeriv <= 1) break;
                        derivArray.append(new RegionVector2D());
                        break;
                    }
                }
            }
            return pt;
        }

        /// <summary>
        /// Passes a null parameter list, so only points are collected.
        /// </summary>
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray)
        {
            CommonArray<double> paramArray = null;
            getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref paramArray);
        }
        /// <summary>
        /// Points of the curve over fromParam to toParam clipped to the interval; no overlap leaves
        /// the outputs untouched, and a knot count differing from the point count throws. When the
        /// clipped range spans the whole knot range, pointArray is set to the internal vertex array
        /// and the knots are copied into paramArray. Otherwise the start point, the interior
        /// vertices and the end point are appended, with consecutive duplicates skipped.
        /// </summary>
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            RegionInterval range1 = new RegionInterval(fromParam, toParam);
            RegionInterval range2 = new RegionInterval();
            if (!m_Interval.intersectWith(range1, ref range2))
                return;
            if (m_KnotVector.length() != m_ControlPoints.length()) { throw new InvalidOperationException(); }
            if (CommonTol.EqualDouble(range2.length(), m_KnotVector[m_KnotVector.length() - 1] - m_KnotVector[0], m_KnotVector.tolerance()))
            {
                // Assigns the internal array, not a copy; changes made through pointArray
                // afterwards alter this curve's vertices without updating its knots.
                pointArray = m_ControlPoints;
                if (paramArray != null)
                {
                    paramArray.resize(m_KnotVector.length(), 0);
                    double[] knots = m_KnotVector.asArrayPtrConst();
                    paramArray.copy(0, new CommonArray<double>(knots), 0, m_KnotVector.length());
                }
            }
            else
            {
                fromParam = range2.lowerBound();
                toParam = range2.upperBound();
                if (m_ControlPoints.length() != 0)
                {
                    bool bFoundFirstPoint = false;
                    int count = m_KnotVector.logicalLength() - 1;
                    // Example: knots [0,1,2] and range [0.5,1.5] give the point at 0.5, vertex 1
                    // with parameter 1, and the point at 1.5, after which the loop stops.
                    for (int i = 0; i < count; i++)
                    {
                        double s = m_KnotVector[i];
                        double e = m_KnotVector[i + 1];
                        if (!bFoundFirstPoint)
                        {
                            if (fromParam <= s - m_KnotVector.tolerance() || fromParam >= e + m_KnotVector.tolerance()) { continue; }
                            if (paramArray != null) { paramArray.append(fromParam); }
                            double fraction = (fromParam - s) / (e - s);
                            pointArray.append(m_ControlPoints[i] + fraction * (m_ControlPoints[i + 1] - m_ControlPoints[i]));
                            bFoundFirstPoint = true;
                        }
                        // toParam must lie below the span's end knot by more than 1e-9, so a range
                        // ending exactly on a knot is finished by appending that knot's vertex in
                        // the step below.
                        if (toParam > m_KnotVector[i] - 1E-09 && toParam < m_KnotVector[i + 1] - 1E-09)
                        {
                            double fraction = (toParam - s) / (e - s);
                            RegionPoint2D point = m_ControlPoints[i] + fraction * (m_ControlPoints[i + 1] - m_ControlPoints[i]);
                            // An end point equal to the last appended point is not repeated, and
                            // its parameter is not recorded either.
                            if (point.isEqualTo(pointArray[pointArray.size() - 1])) { break; }
                            pointArray.append(point);
                            if (paramArray != null) { paramArray.append(toParam); }
                            break;
                        }
                        var iPsice = m_ControlPoints[i + 1];
                        if (!iPsice.isEqualTo(pointArray[pointArray.size() - 1]))
                        {
                            pointArray.append(iPsice);
                            if (paramArray != null) paramArray.append(e);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fills pointArray with numSamplePoints points, starting from the first vertex, one step
        /// apart where the step is the interval length divided by numSamplePoints - 1. knot holds
        /// the parameter distance still to travel to the next sample and is carried across spans;
        /// zero-length spans are skipped. For (0,0)-(4,0) with knots [0,4] and three samples the
        /// step is 2 and the points are (0,0), (2,0), (4,0).
        /// </summary>
        public override void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            if (numSamplePoints <= 0 || this.m_ControlPoints.length() == 0)
                return;
            pointArray.setPhysicalLength(numSamplePoints);
            pointArray.append(m_ControlPoints[0]);
            if (numSamplePoints <= 1)
                return;
            int length = numSamplePoints - 1;
            double step = (-this.m_Interval.lowerBound() + this.m_Interval.upperBound()) / length;
            double knot = step;
            int logicalLength = this.m_ControlPoints.length();
            if (logicalLength <= 0)
                return;
            for (int b = 1; b < logicalLength; ++b)
            {
                double segLength = (-this.m_KnotVector[b - 1] + this.m_KnotVector[b]);
                if (!CommonTol.isZero(segLength, m_KnotVector.tolerance()))
                {
                    // When the remaining distance lands on the vertex within tolerance, the vertex
                    // itself becomes the sample and the count restarts with a full step.
                    if (CommonTol.EqualDouble(knot, segLength, m_KnotVector.tolerance()))
                    {
                        pointArray.append(m_ControlPoints[b]);
                        knot = step;
                    }
                    else if (segLength > knot)
                    {
                        double fraction;
                        double remainder;
                        // Emits every sample falling in this span, stopping once less than one
                        // step of the span remains; knot then becomes the part of a step to carry
                        // into the next span.
                        while (true)
                        {
                            fraction = knot / segLength;
                            pointArray.append(m_ControlPoints[b - 1] + fraction * (m_ControlPoints[b] - m_ControlPoints[b - 1]));
                            remainder = segLength - knot;
                            if (!(remainder > step - m_KnotVector.tolerance()))
                                break;
                            knot += step;
                        }
                        knot = step - remainder;
                    }
                    else
                    {
                        // A next sample beyond the last vertex throws instead of being dropped;
                        // otherwise the span length is subtracted and the search continues in the
                        // next span.
                        if (b == logicalLength - 1)
                            throw new InvalidOperationException();
                        knot -= segLength;
                    }
                }
            }
        }
        #endregion
        #region NURBS methods

        /// <summary>
        /// Every segment is a straight line between two vertices.
        /// </summary>
        public override int degree() { return 1; }
        public override bool hasFitData() { return m_ControlPoints.size() > 0; }

        /// <summary>
        /// Returns 0 for every knot index whatever the geometry, and ignores tol.
        /// </summary>
        public override int continuityAtKnot(int i, CommonTol tol = null) { return 0; }
        /// <summary>
        /// Gives -1 outside the interval, 0 at either end or on a knot, and 1 anywhere else inside.
        /// </summary>
        public override int continuityAt(double param)
        {
            if (this.m_Interval.contains(param))
            {
                if (CommonTol.EqualDouble(param, m_Interval.lowerBound(), m_Interval.tolerance()) ||
                    CommonTol.EqualDouble(param, m_Interval.upperBound(), m_Interval.tolerance()) ||
                    m_KnotVector.isOn(param))
                    return 0;
                return 1;
            }
            return -1;
        }
        #endregion
        /// <summary>
        /// Replaces one vertex and rebuilds knots from that index onward, leaving earlier knots as
        /// they were. With points (0,0), (3,0), (3,4) and knots [0,3,7], moving point 1 to (0,4)
        /// gives knot 1 = 4 and knot 2 = 4 + 3 = 7. An index outside the point list throws
        /// InvalidOperationException.
        /// </summary>
        public override void setControlPointAt(int i, RegionPoint2D point)
        {
            if (i >= 0 && i < m_ControlPoints.length())
            {
                m_ControlPoints.setAt(i, point);
                int? index = i;
                this.updateKnotVector(ref index);
            }
            else { throw new InvalidOperationException(); }
        }
        public override RegionPoint2D controlPointAt(int i)
        {
            if (i >= 0 && i < this.m_ControlPoints.length())
                return m_ControlPoints[i];
            throw new InvalidOperationException();
        }
        public override int numControlPoints() { return this.m_ControlPoints.size(); }
        public override void setKnotAt(int i, double value) { }

        /// <summary>
        /// Replaces points and, optionally, knots. With knots, the counts must match, the knots are
        /// copied, the interval is set to their range and the by-length flag is recomputed; without
        /// knots, the knots are rebuilt by chord length from zero.
        /// </summary>
        public void set(CommonArray<RegionPoint2D> points, RegionKnotVector knots = null)
        {
            m_ControlPoints = new CommonArray<RegionPoint2D>(points);
            if (knots != null)
            {
                if (points.size() != knots.length()) throw new System.InvalidOperationException();
                m_KnotVector.SelfCopyOperator(knots);
                this.updateInterval();
                m_bParamByLength = this.isParameterizedByLength(true);
            }
            else
                this.updateKnotVector();
        }
        /// <summary>
        /// Like the two-argument form with knots required, but the by-length flag is taken as given
        /// rather than checked, and it then drives the by-length shortcuts in other methods
        /// regardless of the knot values.
        /// </summary>
        public void set(CommonArray<RegionPoint2D> points, RegionKnotVector knots, bool bParamByLength)
        {
            m_ControlPoints = new CommonArray<RegionPoint2D>(points);
            if (points.size() != knots.length()) throw new System.InvalidOperationException();
            m_KnotVector.SelfCopyOperator(knots);
            this.updateInterval();
            m_bParamByLength = bParamByLength;
        }
        /// <summary>
        /// Hands out the internal array; changes through it bypass updateKnotVector.
        /// </summary>
        public void getFitPoints(ref CommonArray<RegionPoint2D> points)
        {
            points = m_ControlPoints;
        }
        public CommonArray<RegionPoint2D> fitPoints() { return this.m_ControlPoints; }
        /// <summary>
        /// Valid indices are 1 to count - 1, so nothing can be inserted before the first point; an
        /// out-of-range index returns false. Knots are fully rebuilt, which drops any trim.
        /// </summary>
        public bool insertFitPointBefore(int index, RegionPoint2D point)
        {
            if (index < 1 || index >= this.m_ControlPoints.length())
                return false;
            m_ControlPoints.insertAt(index, point);
            this.updateKnotVector();
            return true;
        }
        /// <summary>
        /// Valid indices are 0 to count - 2, so nothing can be inserted after the last point; the
        /// new point goes at index + 1.
        /// </summary>
        public bool insertFitPointAfter(int index, RegionPoint2D point)
        {
            if (index < 0 || index >= this.m_ControlPoints.length() - 1)
                return false;
            m_ControlPoints.insertAt(index + 1, point);
            this.updateKnotVector();
            return true;
        }
        /// <summary>
        /// Returns the removed point and rebuilds knots; an index outside the list throws
        /// IndexOutOfRangeException.
        /// </summary>
        public RegionPoint2D removeFitPointAt(int index)
        {
            if (index >= 0 && index < this.m_ControlPoints.length())
            {
                RegionPoint2D pt = m_ControlPoints[index];
                m_ControlPoints.removeAt(index);
                this.updateKnotVector();
                return pt;
            }
            throw new System.IndexOutOfRangeException();
        }
        /// <summary>
        /// Parameter of a point taken to lie on segment i: knot i plus the knot gap scaled by the
        /// point's distance from vertex i over the segment length. Distance rather than signed
        /// projection is used, and on segment 0 a point behind the first vertex returns 0.0.
        /// Segment (0,0)-(4,0) with knots [10,18] maps (1,0) to 10 + 8 * 1 / 4 = 12. An i outside
        /// the segments returns 0.0.
        /// </summary>
        public double paramOf(RegionPoint2D point, int i)
        {
            if (i >= 0 && i < this.m_ControlPoints.length() - 1)
            {
                RegionVector2D vector2D1 = point - this.m_ControlPoints[i];
                RegionVector2D vector2D2 = this.m_ControlPoints[i + 1] - this.m_ControlPoints[i];
                double len1 = vector2D1.length();
                if (len1 > 0.0)
                {
                    if (i == 0 && vector2D1.dotProduct(vector2D2) < 0.0)
                        return 0.0;
                    return this.m_KnotVector[i] + (this.m_KnotVector[i + 1] - this.m_KnotVector[i]) * len1 / vector2D2.length();
                }
                // Reached only when len1 is not positive, so a point on vertex i returns knot i.
                if (len1 <= 1E-09)
                    return this.m_KnotVector[i];
                throw new System.InvalidOperationException();
            }
            return 0.0;
        }
        /// <summary>
        /// Each append rebuilds all knots, so adding n points one at a time costs time quadratic in
        /// n.
        /// </summary>
        public void appendFitPoint(RegionPoint2D point)
        {
            this.m_ControlPoints.append(point);
            this.updateKnotVector();
        }
        public RegionSplineEnt setFitPointAt(int i, RegionPoint2D point)
        {
            this.setControlPointAt(i, point);
            return this;
        }
        public RegionPoint2D fitPointAt(int i)
        {
            return this.controlPointAt(i);
        }
        public int numFitPoints()
        {
            return this.numControlPoints();
        }
        /// <summary>
        /// A null index requests the full rebuild from zero.
        /// </summary>
        public void updateKnotVector()
        {
            int? index = null;
            this.updateKnotVector(ref index);
        }
        /// <summary>
        /// Recomputes knots as cumulative chord length. With no index, knots are rebuilt from zero;
        /// with an index, the knots from that index on are reset from their predecessors. The
        /// curve is then marked as parameterized by length if its knots now are, and the interval
        /// is reset to the first and last knot.
        /// </summary>
        public void updateKnotVector(ref int? index)
        {
            int logicalLength = this.m_ControlPoints.length();
            // With no points the knots, interval and flag stay as they were.
            if (logicalLength == 0)
                return;
            RegionPoint2D b;
            // An index past the current knot count throws, so a partial rebuild cannot lengthen
            // the knot vector; knot 0 is not recomputed on this path, so a value such as the -1
            // left by extend survives.
            if (index.HasValue)
            {
                if (index.Value < 0 || index.Value >= m_KnotVector.length())
                    throw new System.InvalidOperationException();
                for (int i = Math.Max(index.Value, 1); i < logicalLength; ++i)
                    m_KnotVector[i] = m_KnotVector[i - 1] + m_ControlPoints[i - 1].distanceTo(m_ControlPoints[i]);
            }
            else
            {
                // Resizes the knot vector to one knot per point before filling it.
                m_KnotVector.setLogicalLength(logicalLength);
                m_KnotVector[0] = 0.0;
                double total = 0.0;
                b = m_ControlPoints[0];
                for (int i = 1; i < logicalLength; ++i)
                {
                    total += b.distanceTo(m_ControlPoints[i]);
                    m_KnotVector[i] = total;
                    b = m_ControlPoints[i];
                }
            }
            updateInterval();
            // A full rebuild makes the curve length-parameterized by construction; a partial one
            // keeps the earlier knots, so the flag has to be recomputed.
            m_bParamByLength = !index.HasValue || this.isParameterizedByLength(true);
        }

        /// <summary>
        /// Without bReevaluate returns the stored flag. With it the flag is recomputed and stored:
        /// false when knot and point counts differ, otherwise true only if each knot gap equals its
        /// chord length within 1e-9. A constant offset is allowed, so knots [5,8] over a 3-unit
        /// segment count as by length.
        /// </summary>
        public bool isParameterizedByLength(bool bReevaluate = false)
        {
            if (bReevaluate)
            {
                if (this.m_KnotVector.length() != this.m_ControlPoints.size())
                {
                    this.m_bParamByLength = false;
                }
                else
                {
                    this.m_bParamByLength = true;
                    for (int index = 1; index < this.m_KnotVector.length(); ++index)
                    {
                        double lhs = this.m_ControlPoints[index].distanceTo(this.m_ControlPoints[index - 1]);
                        if (!CommonTol.EqualDouble(this.m_KnotVector[index] - this.m_KnotVector[index - 1], lhs, 1e-9))
                        {
                            this.m_bParamByLength = false;
                            break;
                        }
                    }
                }
            }
            return this.m_bParamByLength;
        }

        /// <summary>
        /// Returns the last segment whose knot range, widened by tol's real tolerance, contains
        /// param, or -1. With knots [0,1,2], param 1 matches both segments and gives 1, param 2
        /// gives 1, and param 2.5 gives -1 at small tolerances.
        /// </summary>
        public int findSegment(double param, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            int segmentCount = this.m_ControlPoints.length() - 1;
            int segment = -1;
            for (int index = 0; index < segmentCount; ++index)
            {
                if (param > m_KnotVector[index] - tol.equalReal() && param < m_KnotVector[index + 1] + tol.equalReal())
                    segment = index;
            }
            return segment;
        }

        /// <summary>
        /// Geometric lookup returning the first segment on which the point lies within tol, so a
        /// shared vertex resolves to the earlier segment; -1 when none.
        /// </summary>
        public int findSegment(RegionPoint2D point, CommonTol tol = null)
        {
            for (int length = this.m_ControlPoints.length() - 1, index = 0; index < length; ++index)
            {
                RegionLineSeg segment = this.getSegment(index);
                if (segment != null)
                {
                    double actParam = 0.0;
                    bool onSegment = segment.isOn(point, ref actParam, tol);
                    segment = null;
                    if (onSegment)
                        return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Computed once and kept in m_StartIndex. When the start parameter coincides with the
        /// found segment's end knot, the index moves on by one.
        /// </summary>
        public int startIndex()
        {
            if (this.m_StartIndex == -1)
            {
                double param = this.startParam();
                this.m_StartIndex = this.findSegment(param);
                if (this.m_StartIndex < this.m_KnotVector.length() - 1 && CommonTol.EqualDouble(param, this.m_KnotVector[this.m_StartIndex + 1], this.m_KnotVector.tolerance()))
                    ++this.m_StartIndex;
            }
            return this.m_StartIndex;
        }
        /// <summary>
        /// Cached lookup of the segment holding endParam; a -1 result is recomputed on the next
        /// call because -1 marks the cache as empty.
        /// </summary>
        public int endIndex()
        {
            if (this.m_EndIndex == -1)
                this.m_EndIndex = this.findSegment(this.endParam());
            return this.m_EndIndex;
        }
        /// <summary>
        /// Turns a distance along a segment into a curve parameter: by-length curves add it to the
        /// segment's start knot, others scale it by knot gap over chord length. Knots [0,10] over a
        /// 5-unit segment map local 2 to 4. A negative segment throws.
        /// </summary>
        public double localToGlobalParam(double localParam, int segment)
        {
            if (segment < 0 || segment > this.numSegments())
                throw new System.InvalidOperationException();
            if (this.m_bParamByLength)
                return this.m_KnotVector[segment] + localParam;
            return this.m_KnotVector[segment] + localParam * (this.m_KnotVector[segment + 1] - this.m_KnotVector[segment]) / this.m_ControlPoints[segment].distanceTo(this.m_ControlPoints[segment + 1]);
        }
        /// <summary>
        /// Splits a curve parameter into a segment index and an offset from that segment's start
        /// knot. Parameters outside the interval throw. The first knot maps to segment 0 with
        /// offset 0, and the last knot to the last segment. Otherwise the first span whose start
        /// knot minus tolerance lies below the parameter and whose end knot lies above it is
        /// chosen: knots [0,3,7] map 5 to segment 1, offset 2, in unscaled knot units.
        /// </summary>
        public double globalToLocalParam(double globalParam, ref int segment)
        {
            if (!this.isInBound(ref globalParam))
                throw new System.InvalidOperationException();
            int logicalLength = this.m_ControlPoints.length();
            if (logicalLength < 1)
            {
                segment = -1;
                return 0.0;
            }
            if (CommonTol.EqualDouble(globalParam, m_KnotVector[0], m_Interval.tolerance()))
            {
                segment = 0;
                return 0.0;
            }
            if (CommonTol.EqualDouble(globalParam, this.m_KnotVector[m_KnotVector.length() - 1], m_Interval.tolerance()))
            {
                segment = m_KnotVector.length() - 2;
                return this.m_KnotVector[m_KnotVector.length() - 1];
            }
            segment = -1;
            int count = this.m_ControlPoints.length();
            for (int index = 0; index < count - 1; ++index)
            {
                if (globalParam > m_KnotVector[index] - m_Interval.tolerance() && globalParam < m_KnotVector[index + 1])
                {
                    segment = index;
                    return globalParam - m_KnotVector[index];
                }
            }
            return 0.0;
        }
        /// <summary>
        /// Wraps the segments overlapping interval as RegionPolySegment objects and returns their
        /// count. An interval differing from the stored one is first intersected with it, returning
        /// 0 when disjoint. When the overlap equals the natural domain every segment is listed;
        /// otherwise the segments from the one holding the lower bound to the one holding the upper
        /// bound are appended in ascending order. Any exception inside is rethrown as
        /// InvalidOperationException.
        /// </summary>
        public int getSegments(RegionInterval interval, ref CommonArray<RegionPolySegment> segments)
        {
            segments.Clear();
            try
            {
                RegionInterval commonIv = new RegionInterval();
                RegionInterval naturalIv = new RegionInterval();
                if (interval != m_Interval)
                {
                    if (!m_Interval.intersectWith(interval, ref commonIv)) { return 0; }
                }
                else
                    commonIv = interval;
                this.getNaturalDomain(ref naturalIv);
                if (commonIv != naturalIv)
                {
                    int startSeg = this.findSegment(commonIv.lowerBound());
                    int endSeg = this.findSegment(commonIv.upperBound());
                    if (startSeg <= endSeg)
                    {
                        segments.append(new RegionPolySegment(this, startSeg));
                        if (startSeg < endSeg)
                        {
                            RegionPolySegment pLastSeg = new RegionPolySegment(this, endSeg);
                            if ((endSeg - startSeg) > 1)
                            {
                                startSeg++;
                                for (int i = startSeg; i < endSeg; i++)
                                    segments.append(new RegionPolySegment(this, i));
                            }
                            segments.append(pLastSeg);
                        }
                    }
                }
                else
                {
                    int numSegs = this.numSegments();
                    for (int i = 0; i < numSegs; i++)
                        segments.append(new RegionPolySegment(this, i));
                }
            }
            catch { throw new System.InvalidOperationException(); }
            return segments.Count();
        }
        /// <summary>
        /// Builds a new RegionLineSeg on each call, or returns null for an index outside the
        /// segments.
        /// </summary>
        public RegionLineSeg getSegment(int index)
        {
            RegionLineSeg regionLineSeg = null;
            if (index >= 0 && index < this.m_ControlPoints.length() - 1)
                regionLineSeg = new RegionLineSeg(this.m_ControlPoints[index], this.m_ControlPoints[index + 1]);
            return regionLineSeg;
        }
        /// <summary>
        /// Zero for empty or single-point curves, otherwise one less than the point count.
        /// </summary>
        public int numSegments()
        {
            if (this.numFitPoints() <= 1)
                return 0;
            return this.numFitPoints() - 1;
        }
        /// <summary>
        /// Global knot range of one segment; a negative index throws.
        /// </summary>
        public RegionInterval getSegmentGlobalInterval(int index)
        {
            if (index < 0 || index > this.numSegments())
                throw new System.InvalidOperationException();
            return new RegionInterval(this.knotAt(index), this.knotAt(index + 1));
        }

        /// <summary>
        /// Ray-casting containment test: only closed curves are considered, a point on any segment
        /// counts as outside, and an odd number of hits on the +x ray means inside. For the square
        /// (0,0), (2,0), (2,2), (0,2), (0,0), the point (1,1) hits only the right edge at (2,1),
        /// one crossing, so it is inside.
        /// </summary>
        public override bool isInside(RegionPoint2D point, CommonTol tol = null)
        {
            int crossings = 0;
            if (this.isClosed(tol))
            {
                RegionRay pRay = new RegionRay(point, RegionVector2D.kXAxis());
                RegionPoint2D actUintInt = new RegionPoint2D();
                CommonArray<RegionPoint2D> pPtInt = new CommonArray<RegionPoint2D>();
                for (int i = 0; i < this.m_ControlPoints.length() - 1; ++i)
                {
                    RegionLineSeg segment = new RegionLineSeg(m_ControlPoints[i], m_ControlPoints[i + 1]);
                    if (segment.isOn(point, tol))
                        return false;
                    if (pRay.intersectWith(segment, ref actUintInt, tol))
                        pPtInt.append(actUintInt);
                }
                crossings = pPtInt.length();
                // A ray through a vertex is hit by both adjoining segments; matching neighbouring
                // hits scanned in the loop lower the count, as does a first hit equal to the last
                // at the closing vertex.
                if (crossings > 1)
                {
                    for (int i = 0; i < pPtInt.length() - 2; i++)
                    {
                        if (pPtInt.at(i).isEqualTo(pPtInt.at(i + 1), tol))
                            crossings--;
                    }
                    if (pPtInt.First().isEqualTo(pPtInt.Last(), null))
                        crossings--;
                }
            }
            return crossings % 2 != 0;
        }

        /// <summary>
        /// Whether this open curve lies entirely on another polyline or composite curve. The same
        /// object gives true; other curve types, a curve without segments, a closed curve, or
        /// extents not contained in the other's extents give false. Any exception inside is
        /// rethrown as InvalidOperationException.
        /// </summary>
        public override bool isFullyOverlappedBy(RegionCurve curve, CommonTol tol = null)
        {
            if (this == curve)
                return true;
            if (curve.type() != RegionPolyline.Type.kPolyline && curve.type() != RegionPolyline.Type.kCompositeCurve || this.numSegments() == 0)
                return false;
            RegionExtents orthoExtents = this.getOrthoExtents();
            RegionExtents extents = curve.getOrthoExtents();
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            if (this.isClosed() || !extents.contains(orthoExtents, tol.equalPoint()))
                return false;
            try
            {
                if (curve.type() == RegionEntity.Type.kPolyline)
                {
                    RegionPolyline pOtherPolyline = curve as RegionPolyline;
                    if (pOtherPolyline == null) { throw new InvalidCastException(); }
                    // A polyline cannot be covered by one with fewer points. With two points, some
                    // segment of the other must contain both end points.
                    if (this.numFitPoints() > pOtherPolyline.numFitPoints())
                        return false;
                    double actParam = 0.0;
                    RegionPoint2D startPoint = this.startPoint();
                    RegionPoint2D endPoint = this.endPoint();
                    if (this.numFitPoints() == 2)
                    {
                        for (int index = 0; index < pOtherPolyline.numFitPoints() - 1; ++index)
                        {
                            RegionLineSeg regionLineSeg = new RegionLineSeg(pOtherPolyline.fitPointAt(index), pOtherPolyline.fitPointAt(index + 1));
                            if (regionLineSeg.isOn(startPoint, ref actParam, tol) && regionLineSeg.isOn(endPoint, ref actParam, tol))
                                return true;
                        }
                        return false;
                    }
                    else
                    {
                        // For three or more points, this curve's second point must match a vertex
                        // of the other after its first, each following interior point must match
                        // the next vertex of the other (wrapping to index 1 when the other is
                        // closed), and the start and end points must lie on the segments just
                        // before and after the matched run.
                        int firstMatchIndex = -1;
                        int lastMatchIndex = -1;
                        RegionPoint2D point2d1 = this.fitPointAt(1);
                        for (int index = 0; index < pOtherPolyline.numFitPoints() - 1; ++index)
                        {
                            if (point2d1.isEqualTo(pOtherPolyline.fitPointAt(index), tol))
                            {
                                firstMatchIndex = index;
                                break;
                            }
                        }
                        if (firstMatchIndex > 0)
                        {
                            int otherIndex = firstMatchIndex + 1;
                            for (int index = 2; index < this.numFitPoints() - 1; ++index)
                            {
                                if (otherIndex == pOtherPolyline.numFitPoints())
                                {
                                    if (!pOtherPolyline.isClosed())
                                        return false;
                                    otherIndex = 1;
                                }
                                if (!this.fitPointAt(index).isEqualTo(pOtherPolyline.fitPointAt(otherIndex), tol))
                                    return false;
                                ++otherIndex;
                            }
                            lastMatchIndex = otherIndex - 1;
                            if (lastMatchIndex >= pOtherPolyline.numFitPoints() - 1) return false;
                            RegionLineSeg regionLineSeg = new RegionLineSeg(pOtherPolyline.fitPointAt(firstMatchIndex - 1), pOtherPolyline.fitPointAt(firstMatchIndex));
                            if (!regionLineSeg.isOn(startPoint, ref actParam, tol))
                            {
                                return false;
                            }
                            else
                            {
                                regionLineSeg.set(pOtherPolyline.fitPointAt(lastMatchIndex), pOtherPolyline.fitPointAt(lastMatchIndex + 1));
                                if (!regionLineSeg.isOn(endPoint, ref actParam, tol)) return false;
                            }
                        }
                        else
                            return false;
                    }
                    return true;
                }
                // For a composite curve the first and last segments must each be covered by some
                // member curve, and those members' indices must lie as far apart as there are
                // segments; when the first one comes earlier, each middle segment must be covered
                // by the member in the matching position between them.
                RegionCompositeCurve pCompCurve = curve as RegionCompositeCurve;
                if (pCompCurve == null) { throw new System.InvalidCastException(); }
                CommonArray<object> curveList = new CommonArray<object>();
                pCompCurve.getCurveList(ref curveList);
                int count = curveList.size();
                if (count < this.numSegments()) return false;
                RegionLineSeg regionLineSeg1 = this.getSegment(0);
                if (regionLineSeg1 == null) { throw new System.InvalidCastException(); }
                RegionLineSeg regionLineSeg2 = this.getSegment(this.numSegments() - 1);
                if (regionLineSeg2 == null) { throw new System.InvalidCastException(); }
                if (regionLineSeg1 != regionLineSeg2)
                {
                    RegionCurve regionCurve = null;
                    int index1 = -1;
                    int index2 = -1;
                    for (int index3 = 0; index3 < count; ++index3)
                    {
                        regionCurve = curveList[index3] as RegionCurve;
                        if (regionCurve == null)
                            throw new InvalidCastException();
                        if (index1 == -1 && regionLineSeg1.isFullyOverlappedBy(regionCurve, tol))
                            index1 = index3;
                        if (index2 == -1 && regionLineSeg2.isFullyOverlappedBy(regionCurve, tol))
                            index2 = index3;
                        if (index1 != -1 && index2 != -1)
                            break;
                    }
                    if (index1 == -1 || index2 == -1 || Math.Abs(index2 - index1) + 1 != this.numSegments()) return false;
                    if (index1 < index2)
                    {
                        int index1_1 = 1;
                        for (int index3 = index1 + 1; index3 < index2; ++index3)
                        {
                            RegionLineSeg segment = this.getSegment(index1_1);
                            RegionCurve curve1 = curveList[index3] as RegionCurve;
                            if (segment == null || curve1 == null)
                                throw new InvalidCastException();
                            if (!segment.isFullyOverlappedBy(curve1, tol))
                                return false;
                            ++index1_1;
                        }
                    }
                    else
                    {
                        int index1_1 = 1;
                        for (int index3 = index2 - 1; index3 > index1; --index3)
                        {
                            RegionLineSeg segment = this.getSegment(index1_1);
                            RegionCurve curve1 = curveList[index3] as RegionCurve;
                            if (segment == null || curve1 == null)
                                throw new InvalidCastException();
                            if (!segment.isFullyOverlappedBy(curve1, tol))
                                return false;
                            ++index1_1;
                        }
                    }
                    return true;
                }
                for (int index = 0; index < count; ++index)
                {
                    RegionCurve curve1 = curveList[index] as RegionCurve;
                    if (curve1 == null)
                        throw new InvalidCastException();
                    if (regionLineSeg1.isFullyOverlappedBy(curve1, tol))
                        return true;
                }
            }
            catch { throw new System.InvalidOperationException(); }
            return false;
        }
        /// <summary>
        /// Finds parameter ranges where this curve and another coincide. Both domains are
        /// invalidated first, and disjoint bounding boxes return false early. Against a linear
        /// entity the segments from startIndex to endIndex are tested in turn, and the first
        /// overlap is converted to this curve's parameters, clipped to the interval at the end
        /// segments, returning true. Polyline segments and line-segment members of composite curves
        /// go through that linear case with results merged into the two domains; other curve types
        /// go to the base class.
        /// </summary>
        public override bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1, ref RegionInterval overlapDomain2, CommonTol tol = null)
        {
            if (tol == null) { tol = CommonTol.GlobalTol(); }
            overlapDomain1.invalidate();
            overlapDomain2.invalidate();
            RegionExtents ext1 = this.orthoBoundBlock().asExtents();
            RegionExtents ext2 = curve.orthoBoundBlock().asExtents();
            if (ext1.isDisjoint(ext2, tol.equalPoint())) return false;
            if (curve.isKindOf(RegionLinearEnt.Type.kLinearEnt))
            {
                int startSeg = this.startIndex();
                int endSeg = this.endIndex();
                for (int i = startSeg; i <= endSeg; i++)
                {
                    RegionLineSeg pSeg = this.getSegment(i);
                    if (pSeg != null)
                    {
                        bool bOverlap = pSeg.isOverlapWith(curve, ref overlapDomain1, ref overlapDomain2, tol);
                        pSeg = null;
                        if (bOverlap)
                        {
                            // The segment reports a local range, which localToGlobalRange turns
                            // into this curve's parameters.
                            overlapDomain1 = localToGlobalRange(overlapDomain1, i);
                            if (i == startSeg || i == endSeg)
                            {
                                if (!overlapDomain1.intersectWith(m_Interval, ref overlapDomain1))
                                    throw new InvalidOperationException();
                            }
                            return true;
                        }
                    }
                }
            }
            else if (curve.isKindOf(RegionSplineEnt.Type.kPolyline))
            {
                RegionPolyline pOtherPolyline = curve as RegionPolyline;
                if (pOtherPolyline == null) { throw new InvalidCastException(); }
                int startSeg2 = pOtherPolyline.startIndex();
                int endSeg2 = pOtherPolyline.endIndex() + 1;
                for (int j = startSeg2; j < endSeg2; j++)
                {
                    RegionLineSeg pSeg2 = new RegionLineSeg(pOtherPolyline.m_ControlPoints[j], pOtherPolyline.m_ControlPoints[j + 1]);
                    RegionInterval iv1 = new RegionInterval();
                    RegionInterval iv2 = new RegionInterval();
                    if (this.isOverlapWith(pSeg2, ref iv1, ref iv2, tol))
                    {
                        iv2 = pOtherPolyline.localToGlobalRange(iv2, j);
                        if (j == startSeg2 || j == endSeg2)
                        {
                            if (!iv2.intersectWith(pOtherPolyline.m_Interval, ref iv2))
                                throw new InvalidOperationException();
                        }
                        RegionInterval pOverlap1 = overlapDomain1;
                        if (!pOverlap1.isValid())
                            pOverlap1 = iv1;
                        else if (!pOverlap1.intersectWith(iv1, ref pOverlap1))
                            return true;
                        else
                            pOverlap1.getMerge(iv1, ref pOverlap1);
                        RegionInterval pOverlap2 = overlapDomain2;
                        if (!pOverlap2.isValid())
                            pOverlap2 = iv2;
                        else if (!pOverlap2.intersectWith(iv2, ref pOverlap2))
                            return true;
                        else
                            pOverlap2.getMerge(iv2, ref pOverlap2);
                        overlapDomain1 = pOverlap1;
                        overlapDomain2 = pOverlap2;
                    }
                }
            }
            else if (curve.isKindOf(RegionCurve.Type.kCompositeCurve))
            {
                RegionCompositeCurve pCompCurve = curve as RegionCompositeCurve;
                if (pCompCurve == null) { throw new InvalidCastException(); }
                RegionInterval compInterval = new RegionInterval();
                pCompCurve.getInterval(ref compInterval);
                CommonArray<object> curveList = new CommonArray<object>();
                pCompCurve.getCurveList(ref curveList);
                int start = pCompCurve.startCurveIndex();
                int end = pCompCurve.endCurveIndex() + 1;
                for (int i1 = start; i1 < end; i1++)
                {
                    RegionCurve pCurve = (RegionCurve)curveList[i1];
                    if (pCurve == null) { throw new InvalidCastException(); }
                    if (pCurve.type() == RegionLinearEnt.Type.kLineSeg)
                    {
                        RegionInterval iv1 = new RegionInterval();
                        RegionInterval iv2 = new RegionInterval();
                        if (this.isOverlapWith(pCurve, ref iv1, ref iv2, tol))
                        {
                            double actParam1 = pCompCurve.localToGlobalParam(iv2.lowerBound(), i1);
                            double actParam2 = pCompCurve.localToGlobalParam(iv2.upperBound(), i1);
                            RegionInterval range = new RegionInterval(actParam1, actParam2);
                            if (i1 == start || i1 == end)
                            {
                                if (!range.intersectWith(compInterval, ref range))
                                    throw new InvalidOperationException();
                            }
                            RegionInterval pOverlap1 = overlapDomain1;
                            if (!pOverlap1.isValid())
                                pOverlap1 = iv1;
                            else if (!pOverlap1.intersectWith(iv1, ref pOverlap1))
                                return true;
                            else
                                pOverlap1.getMerge(iv1, ref pOverlap1);
                            RegionInterval pOverlap2 = overlapDomain2;
                            if (!pOverlap2.isValid())
                                pOverlap2 = iv2;
                            else if (!pOverlap2.intersectWith(compInterval, ref pOverlap2))
                                return true;
                            else
                                pOverlap2.getMerge(compInterval, ref pOverlap2);
                            overlapDomain1 = pOverlap1;
                            overlapDomain2 = pOverlap2;
                        }
                    }
                }
            }
            else
                return base.isOverlapWith(curve, ref overlapDomain1, ref overlapDomain2, tol);
            return false;
        }
        /// <summary>
        /// Extracts the part between two parameters as a new entity. Asking for the stored interval
        /// when it equals the natural domain returns a copy. The range is clipped to the interval,
        /// and zero length gives null. The evaluated start point, the vertices between, and the
        /// evaluated end point form the result: more than two points make a new polyline whose
        /// knots restart at zero, two make a RegionLineSeg, fewer give null.
        /// </summary>
        public override RegionCurve getSubCurve(double fromParam, double toParam)
        {
            RegionInterval range = new RegionInterval();
            RegionInterval other = new RegionInterval();
            RegionInterval validRange = new RegionInterval(fromParam, toParam);
            getNaturalDomain(ref other);
            if (m_Interval == validRange && m_Interval == other) { return Copy() as RegionCurve; }
            m_Interval.intersectWith(validRange, ref range);
            if (CommonTol.isZero(range.length(), m_KnotVector.tolerance()))
                return null;
            CommonArray<RegionPoint2D> tPs = new CommonArray<RegionPoint2D>();
            tPs.append(evalPoint(range.lowerBound()));
            double[] knots = m_KnotVector.asArrayPtrConst();
            bool beginingControlPts = false;
            int count = m_KnotVector.length() - 1;
            // Example: knots [0,1,2,3] and range [0.5,2.5] collect the point at 0.5, vertices 1
            // and 2, then the point at 2.5. A range inside a single span stops before adding any
            // vertex.
            for (int i = 0; i < count; i++)
            {
                if (beginingControlPts)
                {
                    tPs.append(m_ControlPoints[i]);
                    if (range.upperBound() < knots[(i + 1)] - m_KnotVector.tolerance()) { break; }
                    continue;
                }
                if (range.lowerBound() > knots[i] - m_KnotVector.tolerance() && range.lowerBound() < knots[(i + 1)] - m_KnotVector.tolerance())
                {
                    if (range.upperBound() <= knots[(i + 1)] - m_KnotVector.tolerance()) { break; }
                    beginingControlPts = true;
                }
            }
            RegionPoint2D pt = evalPoint(range.upperBound());
            var last = tPs[tPs.size() - 1];
            if (!pt.isEqualTo(last)) { tPs.append(pt); }
            int curveElementCount = tPs.size();
            if (curveElementCount > 2)
                return new RegionPolyline(tPs);
            if (curveElementCount == 2)
                return new RegionLineSeg(tPs[0], tPs[1]);
            return null;
        }
        /// <summary>
        /// Joins open offset polylines that meet end to end. Every entry is cast to RegionPolyline,
        /// so another curve type throws InvalidCastException. The first entry and closed ones are
        /// kept as they are; each later open curve is compared with the curves gathered so far, and
        /// on a shared end point the two are merged by appending one's points to the other,
        /// reversing one when they meet start-to-start or end-to-end. Returns true when the curve
        /// count changed, after writing the merged list back into offsetCurves.
        /// </summary>
        public virtual bool refineOffsetCurves(ref CommonArray<RegionCurve> offsetCurves)
        {
            bool isRefined = false;
            if (offsetCurves.size() != 0)
            {
                CommonTol tol = CommonTol.GlobalTol();
                CommonArray<RegionCurve> newOffsetCurves = new CommonArray<RegionCurve>();
                for (int index1 = 0; index1 < offsetCurves.size(); ++index1)
                {
                    RegionCurve curve1 = offsetCurves[index1];
                    if (curve1 == null) { throw new NullReferenceException(); }
                    RegionPolyline pPoly1 = (RegionPolyline)curve1;
                    if (pPoly1 == null) { throw new NullReferenceException(); }
                    if (index1 == 0 || curve1.isClosed())
                    {
                        newOffsetCurves.append(curve1);
                    }
                    else
                    {
                        RegionPoint2D pStart1 = new RegionPoint2D(), pEnd1 = new RegionPoint2D(), pStart2 = new RegionPoint2D(), pEnd2 = new RegionPoint2D();
                        curve1.hasStartPoint(ref pStart1);
                        curve1.hasEndPoint(ref pEnd1);
                        // An open curve whose start and end coincide throws
                        // InvalidOperationException.
                        if (pStart1.isEqualTo(pEnd1)) { throw new InvalidOperationException(); }
                        for (LinkedListNode<RegionCurve> node = newOffsetCurves.First, nextNode = null; node != null; node = nextNode)
                        {
                            nextNode = node.Next;
                            RegionCurve curve2 = node.Value;
                            if (curve2 == null) { throw new NullReferenceException(); }
                            curve2.hasStartPoint(ref pStart2);
                            RegionPolyline pPoly2 = (RegionPolyline)curve2;
                            if (pPoly2 == null) { throw new NullReferenceException(); }
                            curve2.hasEndPoint(ref pEnd2);
                            if (pStart2.isEqualTo(pEnd2)) { throw new InvalidOperationException(); }
                            // The gathered curve ends where the current one starts: the current
                            // points go onto its end, it is removed from the list and carried
                            // forward as the current curve, and the combined start is taken from
                            // it.
                            if (pEnd2.isEqualTo(pStart1, tol))
                            {
                                for (int i = 0; i < pPoly1.numFitPoints(); i++) { pPoly2.appendFitPoint(pPoly1.fitPointAt(i)); }
                                LinkedListNode<RegionCurve> next = node.Next;
                                newOffsetCurves.Remove(node);
                                node = next;
                                curve1 = null;
                                curve1 = curve2;
                                pStart1 = pStart2;
                            }
                            else if (pEnd1.isEqualTo(pStart2, tol))
                            {
                                // The current curve ends where the gathered one starts: the
                                // gathered points are appended to the current curve, the gathered
                                // one is removed, and the combined end moves to its end.
                                for (int i = 0; i < pPoly2.numFitPoints(); i++) { pPoly1.appendFitPoint(pPoly2.fitPointAt(i)); }
                                LinkedListNode<RegionCurve> next = node.Next;
                                newOffsetCurves.Remove(node);
                                node = next;
                                curve2 = null;
                                pEnd1 = pEnd2;
                            }
                            else if (pEnd2.isEqualTo(pEnd1, tol))
                            {
                                // Both curves end at the same point: the current curve is reversed
                                // so its points can follow the gathered curve's end.
                                pPoly1.reverseParam();
                                for (int i = 0; i < pPoly1.numFitPoints(); i++) { pPoly2.appendFitPoint(pPoly1.fitPointAt(i)); }
                                LinkedListNode<RegionCurve> next = node.Next;
                                newOffsetCurves.Remove(node);
                                node = next;
                                curve1 = null;
                                curve1 = curve2;
                                pEnd1 = pStart1;
                                pStart1 = pStart2;
                            }
                            else if (pStart1.isEqualTo(pStart2, tol))
                            {
                                // Both curves start at the same point: the current curve is
                                // reversed and the gathered points follow it.
                                pPoly1.reverseParam();
                                for (int i = 0; i < pPoly2.numFitPoints(); i++) { pPoly1.appendFitPoint(pPoly2.fitPointAt(i)); }
                                LinkedListNode<RegionCurve> next = node.Next;
                                newOffsetCurves.Remove(node);
                                node = next;
                                curve2 = null;
                                pStart1 = pEnd1;
                                pEnd1 = pEnd2;
                            }
                        }
                        newOffsetCurves.append(curve1);
                    }
                }
                if (newOffsetCurves.size() != 0)
                {
                    // The result counts as refined only when merging reduced the number of curves.
                    isRefined = newOffsetCurves.size() != offsetCurves.size();
                    if (isRefined)
                        offsetCurves.resize(newOffsetCurves.size(), null);
                    for (int i = 0; i < newOffsetCurves.Count(); i++) { offsetCurves[i] = newOffsetCurves[i]; }
                    newOffsetCurves.clear();
                }
            }
            return isRefined;
        }

        /// <summary>
        /// Resets the cached segment indices and drops the segment tree before calling the base
        /// implementation.
        /// </summary>
        public override void invalidateCache()
        {
            this.m_StartIndex = m_EndIndex = -1;
            if (this.m_pSegmentTree != null)
            {
                this.m_pSegmentTree = null;
            }
            base.invalidateCache();
        }
        /// <summary>
        /// Fills the table with 0 followed by the running length at each later point.
        /// </summary>
        private void parameterizedByLength(ref RegionKnotVector knotVector)
        {
            // Values are appended to whatever the table already holds, so callers pass a fresh
            // one; points (0,0), (3,0), (3,4) give 0, 3, 7.
            if (m_ControlPoints.length() != 0)
            {
                knotVector.append(0.0);
                int segmentCount = m_ControlPoints.length() - 1;
                double total = 0.0;
                for (int index = 0; index < segmentCount; ++index)
                    knotVector.append(total += m_ControlPoints[index].distanceTo(m_ControlPoints[index + 1]));
            }
        }
        /// <summary>
        /// Interpolates within a given segment without any range check, so a parameter outside its
        /// knots extrapolates along the segment's line.
        /// </summary>
        private RegionPoint2D evalPoint(int segment, double param)
        {
            double fraction = (param - this.m_KnotVector[segment]) / (this.m_KnotVector[segment + 1] - this.m_KnotVector[segment]);
            return this.m_ControlPoints[segment] + fraction * (this.m_ControlPoints[segment + 1] - this.m_ControlPoints[segment]);
        }
        /// <summary>
        /// Maps both ends of a local interval on one segment to curve parameters; an invalid
        /// interval or a negative index throws.
        /// </summary>
        private RegionInterval localToGlobalRange(RegionInterval interval, int index)
        {
            if (index < 0 || index > this.numSegments() || !interval.isValid())
                throw new System.InvalidOperationException();
            double actParam2 = this.localToGlobalParam(interval.lowerBound(), index);
            double actParam1 = this.localToGlobalParam(interval.upperBound(), index);
            return new RegionInterval(actParam2, actParam1);
        }
        /// <summary>
        /// Empty knots leave the interval unchanged; otherwise it spans the first to the last knot,
        /// replacing any trim.
        /// </summary>
        private void updateInterval()
        {
            int logicalLength = this.m_KnotVector.length();
            if (logicalLength == 0)
                return;
            this.setInterval(new RegionInterval(m_KnotVector[0], this.m_KnotVector[logicalLength - 1]));
        }
        /// <summary>
        /// Discards any existing tree first. Curves with fewer than 10 points build none and return
        /// false, which sends getSelfIntersections and the area-based getSegments to their linear
        /// scans.
        /// </summary>
        private bool makeSegmentTree()
        {
            this.purgeSegmentTree();
            if (this.m_ControlPoints.size() < 10)
                return false;
            bool bSucceeded = false;
            try
            {
                this.m_pSegmentTree = new RegionPolyline.SegmentTree(this, bSucceeded);
                if (!bSucceeded)
                    this.m_pSegmentTree = null;
            }
            catch
            {
                if (this.m_pSegmentTree != null)
                    this.m_pSegmentTree = null;
            }
            return bSucceeded;
        }
        private void purgeSegmentTree() { if (m_pSegmentTree != null) { m_pSegmentTree = null; } }
        private bool computeSelfIntersections(CommonArray<RegionPolySegment> polySegments, int subdivideLevel, ref CommonArray<double> paramArray)
        {
            int size = polySegments.size();
            if (subdivideLevel != MAX_SUBDIVIDE_LEVEL && size >= 10)
            {
                int size1 = (int)System.Math.Ceiling(size / 2.0);
                int size2 = size - size1;
                CommonArray <RegionPolySegment> polySegments1 = new CommonArray<RegionPolySegment>();
                polySegments1.resize(size1, null);
                polySegments1.copy(0, polySegments, 0, size1);
                CommonArray<RegionPolySegment> polySegments2 = new CommonArray<RegionPolySegment>();
                polySegments2.resize(size2, null);
                polySegments2.copy(0, polySegments, size1, size2);
                computeSelfIntersections(polySegments1, subdivideLevel + 1, ref paramArray);
                computeSelfIntersections(polySegments2, subdivideLevel + 1, ref paramArray);
            }
            return paramArray.size() > 0;
        }

        /// <summary>
        /// Intersects each pair of listed segments whose extents touch and stores both crossing
        /// parameters, converted to curve parameters, in a set that merges values within the real
        /// tolerance. Hits at a shared joint are ignored: between segments with consecutive
        /// indices, and for a closed curve between the first and last listed segments at the
        /// closing vertex. Returns whether any parameter remains after the end-point filtering
        /// below.
        /// </summary>
        private bool computeSegmentIntersections(CommonArray<RegionPolySegment> polySegments, CommonTol tol, ref CommonArray<double> paramArray)
        {
            paramArray.Clear();
            if (polySegments.size() < 2) { return false; }
            bool isClosed = this.isClosed(tol);
            RegionInterval iv1 = new RegionInterval();
            RegionInterval iv2 = new RegionInterval();
            RegionExtents ext1 = new RegionExtents();
            RegionExtents ext2 = new RegionExtents();
            RegionPolySegment pPolySegment = null;
            RegionPolySegment pOtherPolySegment = null;
            RegionDoubleSet dblSet = new RegionDoubleSet(tol.equalReal());
            for (int i = 0; i < polySegments.size(); i++)
            {
                pPolySegment = polySegments[i];
                if (pPolySegment == null) { throw new InvalidCastException(); }
                ext1 = pPolySegment.extents();
                RegionLineSeg pLine1 = pPolySegment.segment();
                if (pLine1 == null) { throw new NullReferenceException(); }
                pLine1.getInterval(ref iv1);
                for (int j = i + 1; j < polySegments.size(); j++)
                {
                    pOtherPolySegment = polySegments[j];
                    if (pOtherPolySegment == null) { throw new InvalidCastException(); }
                    ext2 = pOtherPolySegment.extents();
                    if (pPolySegment != pOtherPolySegment && !ext1.isDisjoint(ext2, tol.equalPoint()))
                    {
                        RegionLineSeg pLine2 = pOtherPolySegment.segment();
                        if (pLine2 == null) { throw new NullReferenceException(); }
                        pLine2.getInterval(ref iv2);
                        CommonArray<double> params1 = new CommonArray<double>();
                        CommonArray<double> params2 = new CommonArray<double>();
                        if (pLine1.intersectWith(pLine2, ref params1, ref params2, tol))
                        {
                            for (int k = 0; k < params1.size(); k++)
                            {
                                double param1 = params1[k], param2 = params2[k];
                                // The first and last listed segments of a closed curve meet at the
                                // closing vertex; a hit at the first segment's start or the last
                                // segment's end is that joint.
                                if (isClosed && pPolySegment == polySegments[0] && pOtherPolySegment == polySegments[polySegments.size() - 1])
                                {
                                    if (!CommonTol.EqualDouble(params1[k], iv1.lowerBound(), tol.equalReal()) && !CommonTol.EqualDouble(params2[k], iv2.upperBound(), tol.equalReal()))
                                    {
                                        dblSet.insert(this.localToGlobalParam(param1, pPolySegment.segmentIndex()));
                                        dblSet.insert(this.localToGlobalParam(param2, pOtherPolySegment.segmentIndex()));
                                    }
                                }
                                else if (pOtherPolySegment.segmentIndex() == pPolySegment.segmentIndex() + 1)
                                {
                                    // Consecutive segments share a vertex; a hit at the first
                                    // one's end or the second one's start is that vertex and is
                                    // skipped.
                                    if (!CommonTol.EqualDouble(params1[k], iv1.upperBound(), tol.equalReal()) && !CommonTol.EqualDouble(params2[k], iv2.lowerBound(), tol.equalReal()))
                                    {
                                        dblSet.insert(this.localToGlobalParam(param1, pPolySegment.segmentIndex()));
                                        dblSet.insert(this.localToGlobalParam(param2, pOtherPolySegment.segmentIndex()));
                                    }
                                }
                                else
                                {
                                    dblSet.insert(this.localToGlobalParam(param1, pPolySegment.segmentIndex()));
                                    dblSet.insert(this.localToGlobalParam(param2, pOtherPolySegment.segmentIndex()));
                                }
                            }
                        }
                    }
                }
            }
            // Each crossing contributes a parameter on both segments, so a lone value throws
            // InvalidOperationException. Two values equal to the interval's ends are the closing
            // vertex and are cleared; with more values, a first and last at the ends cause the
            // first to be dropped.
            int size = dblSet.getArray(ref paramArray);
            if (size > 0)
            {
                if (size < 2)
                {
                    throw new InvalidOperationException();
                }
                else if (size == 2)
                {
                    if (CommonTol.EqualDouble(paramArray.First(), this.m_Interval.lowerBound(), tol.equalReal()) &&
                        CommonTol.EqualDouble(paramArray.Last(), this.m_Interval.upperBound(), tol.equalReal()))
                        paramArray.Clear();
                }
                else
                {
                    if (CommonTol.EqualDouble(paramArray.First(), this.m_Interval.lowerBound(), tol.equalReal()) &&
                        CommonTol.EqualDouble(paramArray.Last(), this.m_Interval.upperBound(), tol.equalReal()))
                        paramArray.RemoveFirst();
                }
            }
            return paramArray.size() > 0;
        }

        /// <summary>
        /// Collects segments whose bounding boxes touch area and returns their count. The segment
        /// tree answers when makeSegmentTree succeeds; otherwise each segment is tested directly.
        /// For a trimmed curve the first and last segments are shortened to the actual start and
        /// end points before their box test and are added before the middle ones, so the output is
        /// then not in index order.
        /// </summary>
        public int getSegments(RegionExtents area, ref System.Collections.Generic.List<RegionPolySegment> segments)
        {
            segments.Clear();
            if (this.makeSegmentTree())
            {
                if (this.m_pSegmentTree == null) { throw new NullReferenceException(); }
                this.m_pSegmentTree.getSegments(area, ref segments);
            }
            else
            {
                RegionExtents extents = new RegionExtents();
                RegionLineSeg pSeg = null;
                if (!this.isFullCurve())
                {
                    int startSeg = this.findSegment(this.startParam());
                    int endSeg = this.findSegment(this.endParam());
                    if (startSeg <= endSeg)
                    {
                        RegionPoint2D startPt = this.startPoint();
                        RegionPoint2D endPt = this.endPoint();
                        pSeg = this.getSegment(startSeg);
                        if (pSeg == null) { throw new NullReferenceException(); }
                        // Only this local line is shortened; the RegionPolySegment added is built
                        // from the curve and the index.
                        if (!startPt.isEqualTo(pSeg.startPoint()))
                            pSeg.set(startPt, pSeg.endPoint());
                        extents = pSeg.orthoBoundBlock().asExtents();
                        if (!area.isDisjoint(extents))
                            segments.Add(new RegionPolySegment(this, startSeg));
                        else
                            pSeg = null;
                        if (startSeg < endSeg)
                        {
                            pSeg = this.getSegment(endSeg);
                            if (pSeg == null) { throw new NullReferenceException(); }
                            if (!endPt.isEqualTo(pSeg.endPoint()))
                                pSeg.set(pSeg.startPoint(), endPt);
                            extents = pSeg.orthoBoundBlock().asExtents();
                            if (!area.isDisjoint(extents))
                                segments.Add(new RegionPolySegment(this, endSeg));
                            else
                                pSeg = null;
                            if ((endSeg - startSeg) > 1)
                            {
                                startSeg++;
                                for (int i = startSeg; i < endSeg; i++)
                                {
                                    pSeg = this.getSegment(i);
                                    if (pSeg == null) { throw new NullReferenceException(); }
                                    extents = pSeg.orthoBoundBlock().asExtents();
                                    if (!area.isDisjoint(extents))
                                        segments.Add(new RegionPolySegment(this, i));
                                    pSeg = null;
                                }
                            }
                        }
                    }
                }
                else
                {
                    int numSegs = this.numSegments();
                    for (int i = 0; i < numSegs; i++)
                    {
                        pSeg = this.getSegment(i);
                        if (pSeg == null) { throw new NullReferenceException(); }
                        if (!area.isDisjoint(pSeg.orthoBoundBlock().asExtents()))
                            segments.Add(new RegionPolySegment(this, i));
                        pSeg = null;
                    }
                }
            }
            return segments.Count();
        }

        /// <summary>
        /// Quad-tree index of a polyline's segments, with its depth chosen from the segment count;
        /// segments the tree accepts are also kept in m_Segments.
        /// </summary>
        private class SegmentTree
        {
            private RegionQuadTree m_pTree;
            private CommonArray<RegionPolySegment> m_Segments = new CommonArray<RegionPolySegment>();

            /// <summary>
            /// Creates a quad tree over the curve's box enlarged by swell(0.01) through
            /// createObject with 2 and 30, then narrows its depth through setDepth. Curves with
            /// fewer than 44 segments in range are refused. For a trimmed curve the start, end and
            /// then middle segments are inserted; otherwise every segment in order. An exception
            /// nulls the stored segment entries.
            /// </summary>
            public SegmentTree(RegionPolyline pPolyline, bool bSucceeded)
            {
                try
                {
                    if (pPolyline == null) { throw new NullReferenceException(); }
                    RegionPolyline pPolyline2 = pPolyline;
                    if (pPolyline == null) { throw new InvalidCastException(); }
                    RegionExtents rangeExtents = pPolyline2.orthoBoundBlock().asExtents();
                    rangeExtents.swell(0.01);
                    this.m_pTree = RegionQuadTree.createObject(rangeExtents, 2, 30);
                    int numSegments = 0;
                    RegionLineSeg pSeg = null;
                    if (!pPolyline.isFullCurve())
                    {
                        int startSeg = pPolyline.findSegment(pPolyline.startParam());
                        int endSeg = pPolyline.findSegment(pPolyline.endParam());
                        numSegments = endSeg - startSeg + 1;
                        if (!this.setDepth(numSegments))
                        {
                            bSucceeded = false;
                            return;
                        }
                        if (startSeg <= endSeg)
                        {
                            RegionPoint2D startPt = pPolyline.startPoint();
                            RegionPoint2D endPt = pPolyline.endPoint();
                            pSeg = pPolyline.getSegment(startSeg);
                            if (pSeg == null) { throw new NullReferenceException(); }
                            if (!startPt.isEqualTo(pSeg.startPoint()))
                                pSeg.set(startPt, pSeg.endPoint());
                            this.addSegment(pPolyline, startSeg);
                            if (startSeg < endSeg)
                            {
                                pSeg = pPolyline.getSegment(endSeg);
                                if (pSeg == null) { throw new NullReferenceException(); }
                                if (!endPt.isEqualTo(pSeg.endPoint()))
                                    pSeg.set(pSeg.startPoint(), endPt);
                                this.addSegment(pPolyline, endSeg);
                                if ((endSeg - startSeg) > 1)
                                {
                                    startSeg++;
                                    for (int i = startSeg; i < endSeg; i++)
                                        this.addSegment(pPolyline, i);
                                }
                            }
                        }
                    }
                    else
                    {
                        numSegments = pPolyline.numSegments();
                        if (!this.setDepth(numSegments))
                        {
                            bSucceeded = false;
                            return;
                        }
                        for (int i = 0; i < numSegments; i++)
                            this.addSegment(pPolyline, i);
                    }
                    bSucceeded = true;
                }
                catch
                {
                    for (int i = 0; i < m_Segments.size(); i++)
                        m_Segments[i] = null;
                    bSucceeded = false;
                }
            }
            /// <summary>
            /// Picks the depth from a quarter of the segment count: up to 43 segments refuse the
            /// tree, 44 to 87 give depths (2, 3), 88 to 343 give (2, 4), and 344 or more give (2,
            /// 5). For 100 segments the quarter is 25, hence (2, 4). A missing tree returns false.
            /// </summary>
            public bool setDepth(int numOfSegments)
            {
                if (this.m_pTree == null)
                    return false;
                int quarterCount = (int)Math.Floor((double)numOfSegments / 4.0);
                if (quarterCount > 10)
                {
                    if (quarterCount <= 21)
                        this.m_pTree.setDepth(2, 3);
                    else if (quarterCount > 21 && quarterCount <= 85)
                        this.m_pTree.setDepth(2, 4);
                    else if (quarterCount > 85)
                        this.m_pTree.setDepth(2, 5);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Both depth accessors return 0 when no tree exists.
            /// </summary>
            public int minDepth()
            {
                if (this.m_pTree == null)
                    return 0;
                return this.m_pTree.minDepth();
            }
            public int maxDepth()
            {
                if (this.m_pTree == null)
                    return 0;
                return this.m_pTree.maxDepth();
            }
            /// <summary>
            /// Wraps the segment index; the wrapper is kept only if the tree accepts it, and a
            /// missing tree throws NullReferenceException.
            /// </summary>
            public void addSegment(RegionPolyline pPolyline, int segmentIndex)
            {
                RegionPolySegment pSeg = new RegionPolySegment(pPolyline, segmentIndex);
                if (this.m_pTree == null) { throw new NullReferenceException(); }
                if (this.m_pTree.insertData(pSeg))
                {
                    this.m_Segments.append(pSeg);
                }
                else
                    pSeg = null;
            }

            /// <summary>
            /// Appends copies of the stored segments whose tree data falls in area, clearing each
            /// stored segment's selected flag first. Returns false when no tree exists, nothing
            /// matches, or an item is not a RegionPolySegment; in the last case the items already
            /// added stay in the output.
            /// </summary>
            public bool getSegments(RegionExtents area, ref System.Collections.Generic.List<RegionPolySegment> segments)
            {
                if (m_pTree == null) { return false; }
                CommonArray<RegionQuadTree.AppData> validData = new CommonArray<RegionQuadTree.AppData>();
                m_pTree.getData(area, ref validData);
                if (validData.size() == 0) { return false; }
                RegionPolySegment pPolySegment = null;
                for (int i = 0; i < validData.size(); i++)
                {
                    pPolySegment = validData[i] as RegionPolySegment;
                    if (pPolySegment == null) { return false; }
                    pPolySegment.setIsSelected(false);
                    segments.Add(new RegionPolySegment(pPolySegment));
                }
                return true;
            }

            /// <summary>
            /// Passes the tree's leaf nodes through; with no tree it throws NullReferenceException.
            /// </summary>
            public void getLeafNodeData(ref CommonArray<RegionQuadTree.Node> leaveNodes)
            {
                if (m_pTree != null)
                {
                    m_pTree.getLeafNodeData(ref leaveNodes);
                    return;
                }
                throw new NullReferenceException();
            }

        }
    }
}
