/*
 * Represents one directed chain of curve segments in a region builder, together with the links
 * that place it in a graph: start and end vertices and covertices, previous and next paths of a
 * loop chain, and a partner path that covers the same curves in reverse. Intersection passes
 * record cut parameters on the segments, and split then consumes those records to break the chain
 * into new paths, so computeIntersections or computeSelfIntersections must run before split.
 * closePath walks the next links and appends each path into this one, bridging any remaining gap
 * with a flagged segment. Point and segment classification cast rays and use crossing parity, and
 * identity numbers from a shared counter drive equality, hashing and ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlbeDor.Compatibility;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Random;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Being a LinkedList of segments, node order is traversal order: each segment is expected to
    /// start where the previous one ends, which the segment-list constructor and isValid check
    /// within a tolerance. Equality, hashing and ordering use only the identity number, never the
    /// segments.
    /// </summary>
    internal class RegionPath : LinkedList<RegionSegment>, RegionObject, IRegionBuilder.Path, IComparable<RegionPath>
    {
        /// <summary>
        /// Path covering the same curves in the opposite direction. setPartner keeps the link
        /// symmetric, and the split methods re-pair partners crosswise after a cut.
        /// </summary>
        private RegionPath m_pPartner;
        /// <summary>
        /// Set by closePath on a path's partner to the loop that the path was merged into;
        /// isFullOverlapWith treats a path and its partner loop as matching at once.
        /// </summary>
        private RegionPath m_pPartnerLoop;
        /// <summary>
        /// Vertices at the two ends. The end vertex keeps a count of paths ending at it, which
        /// setEndVertex maintains; the start vertex holds an attachment that releasePath undoes.
        /// </summary>
        private RegionVertex m_pStartVertex;
        private RegionVertex m_pEndVertex;
        private RegionCovertex m_pStartCovertex;
        private RegionCovertex m_pEndCovertex;
        /// <summary>
        /// Neighbours in a chain of paths that closePath walks through next(); unlink splices a
        /// path out of it and linkTo joins two.
        /// </summary>
        private RegionPath m_pPrevious;
        private RegionPath m_pNext;
        /// <summary>
        /// Cached result of getPointEnclosed. purge clears it, and split clears it when the path
        /// stops being closed.
        /// </summary>
        private RegionPoint2D m_pPointEnclosed;
        /// <summary>
        /// Set when an intersection pass finds at least one cut; isSplittable reports it and resets
        /// it for an empty path.
        /// </summary>
        private bool m_bSplittable;
        /// <summary>
        /// Copied onto every piece that split and splitAt create.
        /// </summary>
        private PathClass m_PathClass;
        private bool m_bClosed;
        private bool m_bMarked;
        /// <summary>
        /// Set by the segment-list constructor when some segment does not start where the previous
        /// one ends.
        /// </summary>
        private bool m_bHasGap;
        /// <summary>
        /// Marks a closed path whose cut lies on its start/end seam: splitAt sets it when asked to
        /// cut at an end point, and split sets it when a single closed segment yields no new path.
        /// </summary>
        private bool m_bSplitAtSeam;
        /// <summary>
        /// Drawn from the shared counter at construction and overwritten by setLoopIndex.
        /// </summary>
        private int m_Identity;

        public int identity()
        {
            return this.m_Identity;
        }

        /// <summary>
        /// Reverses segment order in place by swapping the values of nodes walking inward from both
        /// ends, so the node objects themselves stay in the list. With five segments the pairs at
        /// positions (0,4) and (1,3) swap and the middle one stays. Each segment keeps its own
        /// direction; reverseDirection reverses those afterwards.
        /// </summary>
        public new void Reverse()
        {
            LinkedListNode<RegionSegment> nodeBegin = First;
            LinkedListNode<RegionSegment> nodeEnd = Last;

            for (int i = 0, j = Count - 1; i < j; i++, j--)
            {
                if (nodeBegin == null || nodeEnd == null)
                {
                    break;
                }

                RegionSegment temp = nodeBegin.Value;
                nodeBegin.Value = nodeEnd.Value;
                nodeEnd.Value = temp;

                nodeBegin = nodeBegin.Next;
                nodeEnd = nodeEnd.Previous;
            }
        }

        /// <summary>
        /// Collection handed out by overlappingPaths and cleared by purge.
        /// </summary>
        private CommonArray<RegionPath> m_OverlappingPaths = new CommonArray<RegionPath>();
        /// <summary>
        /// Direction for the ray in isOnLeft; a zero-length direction makes isOnLeft fall back to
        /// the x axis.
        /// </summary>
        private RegionVector2D m_RayShotDir = new RegionVector2D();
        /// <summary>
        /// Bounding box of all segments. addSegment and append widen it, updateExtents rebuilds it
        /// with loose or tight segment boxes as asked, and purge invalidates it.
        /// </summary>
        private RegionExtents m_Extents = new RegionExtents();
        /// <summary>
        /// Tolerance used by the ray and line intersection queries; the constructors replace it
        /// with the given value or the global one.
        /// </summary>
        private CommonTol m_Tolerance = CommonTol.GlobalTol();


        /// <summary>
        /// Creates an empty, open path that keeps the global tolerance from the field initializer;
        /// splitAt builds its tail pieces this way.
        /// </summary>
        public RegionPath()
        {
            // Pre-increment gives each new path the next number of the shared counter, so
            // identities follow creation order.
            m_Identity = ++RegionObjectIds.s_PathId;
        }

        public void push_back (RegionSegment v)
        {
            AddLast(v);
        }

        /// <summary>
        /// Mirrors a container erase: the following node is read before Remove, because a removed
        /// LinkedListNode no longer links to its neighbours.
        /// </summary>
        private LinkedListNode<RegionSegment> erase(LinkedListNode<RegionSegment> node)
        {
            if (node == null) throw new NullReferenceException();
            LinkedListNode<RegionSegment> nextNode = node.Next;
            base.Remove(node);
            return nextNode;
        }

        /// <summary>
        /// Wraps one segment. The closed flag comes from the segment, the box stays as initialized
        /// until updateExtents runs, and a null segment throws.
        /// </summary>
        public RegionPath(RegionSegment pSegment, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            m_Tolerance = tol;

            m_Identity = ++RegionObjectIds.s_PathId;

            if (pSegment != null)
            {
                m_bClosed = pSegment.isClosed();
                AddLast(pSegment);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public RegionPath(bool bClose, CommonTol tol = null)
        {

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            m_Tolerance = tol;

            m_Identity = ++RegionObjectIds.s_PathId;

            m_bClosed = bClose;
        }

        /// <summary>
        /// Copies the given segments through the base constructor, then scans them once for
        /// continuity and once to build the box from each segment's extents. An empty list throws
        /// NullReferenceException after the copy, and so does any null segment.
        /// </summary>
        public RegionPath(LinkedList<RegionSegment> segments, bool bClose, PathClass pathClass, CommonTol tol = null)
            : base(segments)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            m_Tolerance = tol;
            m_bClosed = bClose;
            m_PathClass = pathClass;

            m_Identity = ++RegionObjectIds.s_PathId;

            var iter = segments.First;
            if (iter == null)
            {
                throw new NullReferenceException();
            }
            var pFirstSeg = iter.Value;
            iter = iter.Next;
            var pPrevSeg = pFirstSeg;
            if (pPrevSeg == null)
            {
                throw new NullReferenceException();
            }

            RegionPoint2D currPoint = pPrevSeg.endPoint();
            RegionPoint2D point;
            RegionSegment pSeg;
            // Continuity scan: the first joint whose start differs from the previous end within
            // tol sets m_bHasGap and stops the scan. For A (0,0)-(1,0), B (1,0)-(1,1) and C
            // (2,1)-(2,2), the joint from B to C fails at (1,1) against (2,1). The closing joint
            // from the last end back to the first start is not checked.
            while (iter != null)
            {
                pSeg = iter.Value;
                if (pSeg == null)
                {
                    throw new NullReferenceException();
                }

                point = pSeg.startPoint();
                if (currPoint.isEqualTo(point, tol) == false)
                {
                    m_bHasGap = true;
                    break;
                }
                currPoint = pSeg.endPoint();
                iter = iter.Next;
            }

            foreach (var seg in this)
            {
                if (seg == null)
                {
                    throw new NullReferenceException();
                }

                m_Extents.unitedWith(seg.getExtents());
            }
        }

        /// <summary>
        /// Wraps a curve as one forward segment. When the segment comes back null the constructor
        /// returns at once and leaves an empty path, which create detects with isNull; otherwise
        /// the tolerance, identity, closed flag and box come from the segment.
        /// </summary>
        public RegionPath(IRegionBuilder.Curve spCurve, CommonTol tol = null)
        {
            RegionSegment pSeg = new RegionSegment(spCurve, tol, IRegionBuilder.Curve.Dir.kForward);
            if (pSeg == null) throw new InvalidCastException();

            if (pSeg.isNull())
            {
                return;
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            m_Tolerance = tol;

            m_Identity = ++RegionObjectIds.s_PathId;

            m_bClosed = pSeg.isClosed();
            m_Extents = pSeg.extents();

            AddLast(pSeg);
        }

        /// <summary>
        /// Two paths are equal only when their identity numbers match; the same segments held by
        /// two paths do not make them equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            RegionPath personObj = obj as RegionPath;
            if (personObj == null)
                return false;
            else
                return (m_Identity == ((RegionPath)obj).m_Identity);
        }

        /// <summary>
        /// The hash is the identity, so calling setLoopIndex on a path held in a hashed collection
        /// changes its hash while it sits there.
        /// </summary>
        public override int GetHashCode()
        {
            return m_Identity;
        }

        /// <summary>
        /// Orders by identity, which is creation order unless setLoopIndex rewrote it; a null
        /// argument sorts before any path.
        /// </summary>
        public int CompareTo(RegionPath obj)
        {
            if (obj == null) return 1;
            if (m_Identity == obj.m_Identity) return 0;
            if (m_Identity > obj.m_Identity) return 1;
            if (m_Identity < obj.m_Identity) return -1;
            return 0;
        }

        #region iterator

        private int size()
        {
            return this.Count();
        }

        #endregion

        #region static function

        /// <summary>
        /// Builds a path from a curve; when the curve yields an empty segment, the empty path still
        /// receives the closed flag of the curve's forward geometry.
        /// </summary>
        public static new RegionPath create(IRegionBuilder.Curve spCurve, CommonTol tol = null)
        {
            RegionPath p = new RegionPath(spCurve, null);
            if (p.isNull())
            {
                p.m_bClosed = spCurve.geometry(IRegionBuilder.Curve.Dir.kForward).isClosed(null);
            }

            return p;
        }

        #endregion

        #region member function

        /// <summary>
        /// Extends the first segment at its start and the last at its end by dis; for a one-segment
        /// path both calls act on the same segment. A failure on the start side returns false
        /// before the end side is tried, and the box is not refreshed.
        /// </summary>
        public bool extendEndPoints(double dis, CommonTol tol = null)
        {
            RegionSegment s1 = this.First();
            RegionSegment s2 = this.Last();

            if (s1 != null)
            {
                if (s1.extendStartPoint(dis, tol) == false)
                {
                    return false;
                }
            }


            if (s2 != null)
            {
                if (s2.extendEndPoint(dis, tol) == false)
                {
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Appends a clone of every segment to the given list without clearing it, so earlier
        /// content of that list is kept.
        /// </summary>
        public void copySegments(ref LinkedList<RegionSegment> segments)
        {
            for (var i = First; i != null; i = i.Next)
            {
                segments.AddLast(i.Value.clone());
            }
        }

        public virtual RegionObject.ClassType type()
        {
            return RegionObject.ClassType.kPath;
        }


        /// <summary>
        /// Intersects each segment, limited to its own parameter range, with the ray and keeps only
        /// hits whose segment parameter isOutOfBound accepts. The ray parameters go into a set that
        /// merges values within equalReal, so a hit at a joint seen from both neighbouring segments
        /// counts once: A ending and B starting at ray parameter 2.0 leave one entry. Any exception
        /// from a segment becomes an InvalidOperationException, and the result tells whether any
        /// parameter remains.
        /// </summary>
        public bool getRayHitPoints(RegionRay ray, ref CommonArray<double> rayParamHitPoints)
        {
            RegionDoubleSet hitPoints = new RegionDoubleSet(m_Tolerance.equalReal());

            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }
                try
                {
                    RegionCurveCurveInt ccIntersector = new RegionCurveCurveInt(pSeg.geometry(),
                        ray, new RegionInterval(pSeg.start(), pSeg.end(), 1e-09),
                        null, m_Tolerance);
                    int numOfPoints = ccIntersector.numIntPoints();
                    if (numOfPoints != 0)
                    {
                        double iParam1 = 0;
                        double iParam2 = 0;
                        for (int j = 0; j < numOfPoints; j++)
                        {
                            ccIntersector.getIntParams(j, ref iParam1, ref iParam2);
                            if (pSeg.isOutOfBound(ref iParam1) == false)
                            {
                                hitPoints.insert(iParam2);
                            }
                        }
                    }
                }
                catch
                {
                    throw new InvalidOperationException();
                }
            }

            return hitPoints.getArray(ref rayParamHitPoints) > 0;
        }

        public bool getIntersections(RegionLine line, ref CommonArray<RegionPoint2D> intPoints)
        {
            CommonArray<double> paramArray = null;

            return getIntersections(line, ref intPoints, ref paramArray);
        }

        /// <summary>
        /// Same gathering as getRayHitPoints against a full line, but the merged line parameters
        /// are turned into points by evaluating the line. Both outputs are cleared first, and the
        /// parameter array is only handed back when the caller passed a non-null one, which the
        /// two-argument overload does not.
        /// </summary>
        public bool getIntersections(RegionLine line, ref CommonArray<RegionPoint2D> intPoints, ref CommonArray<double> intParamArray)
        {
            intPoints.clear();
            if (intParamArray != null)
                intParamArray.clear();

            RegionDoubleSet paramSet = new RegionDoubleSet(m_Tolerance.equalReal());

            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                try
                {
                    RegionCurveCurveInt ccIntersector = new RegionCurveCurveInt(pSeg.geometry(),
                        line, new RegionInterval(pSeg.start(), pSeg.end(), 1e-09),
                        null, m_Tolerance);
                    int numOfPoints = ccIntersector.numIntPoints();
                    if (numOfPoints != 0)
                    {
                        double iParam1 = 0, iParam2 = 0;
                        for (int j = 0; j < numOfPoints; j++)
                        {
                            ccIntersector.getIntParams(j, ref iParam1, ref iParam2);
                            if (!pSeg.isOutOfBound(ref iParam1, true))
                            {
                                paramSet.insert(iParam2);
                            }
                        }
                    }
                }
                catch
                {
                    throw new InvalidOperationException();
                }
            }

            var paramArray = new CommonArray<double>();
            paramSet.getArray(ref paramArray);
            for (var i = 0; i < paramArray.size(); i++)
            {
                intPoints.append(line.evalPoint(paramArray[i]));
            }
            if (intParamArray != null)
                intParamArray = paramArray;

            return intPoints.size() > 0;
        }

        /// <summary>
        /// Returns the first accepted hit in segment order and then in intersector order, evaluated
        /// on the circle at the circle's parameter; it is the first one found, not the nearest.
        /// </summary>
        public bool getFirstIntersection(RegionCircArc circle, ref RegionPoint2D intPoint)
        {
            for (LinkedListNode<RegionSegment> i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                try
                {
                    RegionCurveCurveInt ccIntersector = new RegionCurveCurveInt(pSeg.geometry(),
                        circle, new RegionInterval(pSeg.start(), pSeg.end(), 1e-09),
                        null, m_Tolerance);
                    int numOfPoints = ccIntersector.numIntPoints();
                    if (numOfPoints != 0)
                    {
                        double iParam1 = 0, iParam2 = 0;
                        for (int j = 0; j < numOfPoints; j++)
                        {
                            ccIntersector.getIntParams(j, ref iParam1, ref iParam2);
                            if (pSeg.isOutOfBound(ref iParam1) == false)
                            {
                                intPoint = circle.evalPoint(iParam2);
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    throw new InvalidOperationException();
                }
            }
            return false;
        }

        /// <summary>
        /// Records cuts between this path and another on both paths' segments through every segment
        /// pair, after a quick reject when the boxes are apart. If no pair reports a hit, end
        /// points touching the other path's interior become cuts instead: when the other path ends
        /// at (1,0) on this path running from (0,0) to (2,0), this path gets a cut there and the
        /// count is 1. Any cut marks both paths splittable.
        /// </summary>
        public int computeIntersections(RegionPath pOtherPath, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            int numOfInt = 0;
            if (m_Extents.isDisjoint(pOtherPath.extents(), tol.equalPoint()))
                return numOfInt;

            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                for (var j = pOtherPath.First; j != null; j = j.Next)
                {
                    RegionSegment pOtherSeg = j.Value;
                    if (pOtherSeg == null)
                    {
                        throw new InvalidOperationException();
                    }

                    numOfInt += pSeg.computeIntersections(pOtherSeg, tol);
                }
            }



            // Fallback for paths that only touch end to interior; insertIntPointOnCurve ignores
            // points equal to its own ends, so shared end points add nothing.
            if (numOfInt == 0)
            {
                RegionPoint2D startPoint, endPoint;
                RegionPoint2D otherStartPoint = new RegionPoint2D(), otherEndPoint = new RegionPoint2D();

                startPoint = new RegionPoint2D();
                endPoint = new RegionPoint2D();
                getEndPoints(ref startPoint, ref endPoint);
                pOtherPath.getEndPoints(ref otherStartPoint, ref otherEndPoint);

                if (insertIntPointOnCurve(otherStartPoint, tol))
                    numOfInt++;
                if (insertIntPointOnCurve(otherEndPoint, tol))
                    numOfInt++;
                if (pOtherPath.insertIntPointOnCurve(startPoint, tol))
                    numOfInt++;
                if (pOtherPath.insertIntPointOnCurve(endPoint, tol))
                    numOfInt++;
            }

            if (numOfInt != 0)
            {
                m_bSplittable = true;
                pOtherPath.m_bSplittable = true;
            }

            return numOfInt;
        }

        /// <summary>
        /// Sums computeIntersections against every path of the list, after one box reject against
        /// the whole list's extents.
        /// </summary>
        public int computeIntersections(RegionPathList pPathList, CommonTol tol = null)
        {
            int numOfInt = 0;

            if (!m_Extents.isDisjoint(pPathList.extents(), tol.equalPoint()))
            {
                for (var j = pPathList.First; j != null; j = j.Next)
                {
                    RegionPath pCurrPath = j.Value;
                    if (pCurrPath == null)
                    {
                        throw new InvalidOperationException();
                    }

                    numOfInt += computeIntersections(pCurrPath, tol);
                }

            }

            return numOfInt;
        }

        /// <summary>
        /// Collects the points recorded on the segments into one array. The first segment's array
        /// object replaces the caller's, and later points are appended only when find does not
        /// already locate them.
        /// </summary>
        public void getIntersections(ref CommonArray<RegionPoint2D> intPoints)
        {
            intPoints.clear();
            RegionDoubleSet paramSet = new RegionDoubleSet(m_Tolerance.equalReal());

            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                CommonArray<RegionPoint2D> segIntPts = new CommonArray<RegionPoint2D>();
                pSeg.getIntersections(ref segIntPts);

                if (i == First)
                {
                    intPoints = segIntPts;
                }
                else
                {
                    int index = -1;
                    for (int j = 0; j < segIntPts.size(); j++)
                    {
                        if (intPoints.find(segIntPts[j], ref index) == false)
                        {
                            intPoints.append(segIntPts[j]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds crossings of the path with itself and records them as cuts in three steps: each
        /// segment against itself, then removal of hits that merely mark the path's own ends, then
        /// every pair of segments. The total counts each recorded cut, so one crossing between two
        /// segments adds 2.
        /// </summary>
        public int computeSelfIntersections(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            int numOfInt = 0;

            int size = this.size();
            if (size > 0)
            {
                CommonArray<RegionSegment> pSegSet = new CommonArray<RegionSegment>();

                for (var i = First; i != null; i = i.Next)
                {
                    RegionSegment pSeg = i.Value;
                    pSegSet.append(pSeg);

                    // Self crossings of a single curve: each parameter is brought into the
                    // segment's range by isInBound, written back, and recorded only when it is in
                    // bound.
                    CommonArray<double> ints = new CommonArray<double>();
                    if (pSeg.geometry().getSelfIntersections(ref ints, tol))
                    {
                        for (int j = 0; j < ints.size(); j++)
                        {
                            double t = ints[j];
                            bool bInBound = pSeg.isInBound(ref t);
                            ints[j] = t;

                            if (bInBound)
                            {
                                if (pSeg.addIntersection(t, tol.equalReal()))
                                {
                                    ++numOfInt;
                                }
                            }
                        }
                    }
                }

                // End cleanup for the first step. On a closed path, exactly two hits lying at the
                // first segment's start and the last segment's end are the seam itself, so both
                // are removed and the count drops to 0. On an open path, hits at either end are
                // removed one by one.
                if (numOfInt > 0)
                {
                    RegionSegment pFirstSeg = this.First();
                    RegionSegment pLastSeg = size > 1 ? this.Last() : pFirstSeg;


                    if (isClosed())
                    {
                        if (pFirstSeg.hasIntersectionAtStart() &&
                            pLastSeg.hasIntersectionAtEnd() && numOfInt == 2)
                        {
                            pFirstSeg.removeFirstIntersection();
                            pLastSeg.removeLastIntersection();
                            numOfInt = 0;
                        }
                    }
                    else
                    {
                        if (pFirstSeg.hasIntersectionAtStart() && pFirstSeg.removeFirstIntersection())
                            --numOfInt;
                        if (pLastSeg.hasIntersectionAtEnd() && pLastSeg.removeLastIntersection())
                            --numOfInt;
                    }

                    m_bSplittable = numOfInt > 0;
                }

                // Pairwise step. Neighbours always meet at their joint, so a hit at the end of the
                // earlier and the start of the later segment is skipped; on a closed path the
                // first and last segments also meet where the loop closes. Both tests run for
                // neighbours, so a two-segment loop skips both of its joints.
                if (size > 1)
                {
                    RegionSegment pSeg1 = null;
                    RegionSegment pSeg2 = null;

                    for (int i = 0; i < pSegSet.size(); i++)
                    {
                        pSeg1 = pSegSet[i];
                        for (int j = i + 1; j < pSegSet.size(); j++)
                        {
                            pSeg2 = pSegSet[j];
                            CommonArray<double> m_SegIntPoints1 = new CommonArray<double>();
                            CommonArray<double> m_SegIntPoints2 = new CommonArray<double>();
                            if (pSeg1.getIntersections(pSeg2, ref m_SegIntPoints1, ref m_SegIntPoints2, tol) != 0)
                            {
                                RegionUtil.miniAssert(m_SegIntPoints1.size() == m_SegIntPoints2.size());
                                if (j == i + 1)
                                {
                                    for (int k = 0; k < m_SegIntPoints1.size(); k++)
                                    {
                                        if (CommonTol.EqualDouble(m_SegIntPoints1[k], pSeg1.end(), tol.equalReal())
                                            && CommonTol.EqualDouble(m_SegIntPoints2[k], pSeg2.start(), tol.equalReal()))
                                            continue;
                                        if (isClosed() && i == 0 && j == pSegSet.size() - 1
                                            && CommonTol.EqualDouble(m_SegIntPoints1[k], pSeg1.start(), tol.equalReal())
                                            && CommonTol.EqualDouble(m_SegIntPoints2[k], pSeg2.end(), tol.equalReal()))
                                            continue;

                                        bool bAdd1, bAdd2;
                                        bAdd1 = pSeg1.addIntersection(m_SegIntPoints1[k], tol.equalReal());
                                        // The second segment only receives the cut when the first
                                        // accepted it, and the count grows by 2 only when both
                                        // did.
                                        bAdd2 = bAdd1 && pSeg2.addIntersection(m_SegIntPoints2[k], tol.equalReal());
                                        if (bAdd1 && bAdd2)
                                        {
                                            numOfInt += 2;
                                        }
                                    }
                                }
                                else if (isClosed() && i == 0 && j == pSegSet.size() - 1)
                                {
                                    for (int k = 0; k < m_SegIntPoints1.size(); k++)
                                    {
                                        if (CommonTol.EqualDouble(m_SegIntPoints1[k], pSeg1.start(), tol.equalReal())
                                            && CommonTol.EqualDouble(m_SegIntPoints2[k], pSeg2.end(), tol.equalReal()))
                                            continue;

                                        bool bAdd1, bAdd2;
                                        bAdd1 = pSeg1.addIntersection(m_SegIntPoints1[k], tol.equalReal());
                                        bAdd2 = bAdd1 && pSeg2.addIntersection(m_SegIntPoints2[k], tol.equalReal());
                                        if (bAdd1 && bAdd2)
                                        {
                                            numOfInt += 2;
                                        }
                                    }
                                }
                                else
                                {
                                    // Segments that are not neighbours share no joint, so every
                                    // hit is recorded on both, and each adds 2 whatever
                                    // addIntersection returns.
                                    for (int k = 0; k < m_SegIntPoints1.size(); k++)
                                    {
                                        pSeg1.addIntersection(m_SegIntPoints1[k], tol.equalReal());
                                        pSeg2.addIntersection(m_SegIntPoints2[k], tol.equalReal());
                                    }
                                    numOfInt += 2 * m_SegIntPoints1.size();
                                }
                            }
                        }
                    }
                }

                pSegSet.clear();
            }

            if (numOfInt != 0)
            {
                m_bSplittable = true;
            }

            return numOfInt;
        }

        /// <summary>
        /// Lets each segment refine its recorded cuts with the given tolerance and returns how many
        /// remain over the whole path.
        /// </summary>
        public int refineIntersections(double tol = 0.0)
        {
            int numOfInt = 0;
            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                pSeg.refineIntersections(tol);

                numOfInt += pSeg.numOfIntersections();
            }

            return numOfInt;
        }

        public void purgeIntersections()
        {
            for (var i = First; i != null; i = i.Next)
            {
                i.Value.purgeIntersections();
            }
        }

        /// <summary>
        /// Cuts the path at the parameters recorded on its segments. This path keeps one piece and
        /// every other piece is appended to newPaths, which is cleared first; pieces inherit the
        /// path class, and at the end the closed flags of all pieces are recomputed from their end
        /// points. Returns false for an empty path or when a single segment yields no pieces.
        /// </summary>
        public bool split(ref LinkedList<RegionPath> newPaths, CommonTol tol = null)
        {
            newPaths.Clear();

            int size = this.size();
            if (size != 0)
            {
                RegionPath pNewPath1 = null;
                RegionSegment pSeg = null;
                RegionSegment pFirstSeg = this.First();
                RegionSegment pLastSeg = this.Last();
                bool bWasClosed = this.isClosed();
                // A closed path with a cut at its very start or end already has its seam cut, so
                // the pieces on both sides of the seam are not joined.
                bool bIsSeamRemoved = bWasClosed && (pFirstSeg.hasIntersectionAtStart() || pLastSeg.hasIntersectionAtEnd());

                if (size == 1)
                {
                    pSeg = pFirstSeg;
                    RegionUtil.miniAssert(pSeg != null);

                    LinkedList<RegionSegment> newSegments = new LinkedList<RegionSegment>();
                    if (pSeg.subdivide(ref newSegments) && newSegments.Count() != 0)
                    {
                        bool bUsePath1 = false;
                        RegionSegment pNewSegment = null;

                        // Closed single segment with an intact seam: the first and last pieces
                        // meet at the seam and are joined back into this path, tail first, while
                        // the middle pieces become new paths. A circle cut at a and b gives
                        // [start,a], [a,b] and [b,end]: [a,b] becomes a new path and this path now
                        // runs from b through the seam to a.
                        if (bWasClosed && !bIsSeamRemoved)
                        {
                            RegionSegment pFirstSeg1 = newSegments.First();
                            RegionUtil.miniAssert(pFirstSeg1 != null);
                            newSegments.RemoveFirst();

                            RegionUtil.miniAssert(newSegments.Count() > 0);
                            RegionSegment pTailSeg = newSegments.Last();
                            RegionUtil.miniAssert(pTailSeg != null);
                            newSegments.RemoveLast();

                            for (var iter = newSegments.First; iter != null; iter = iter.Next)
                            {
                                pNewSegment = iter.Value;
                                pNewPath1 = new RegionPath(pNewSegment, null);
                                pNewPath1.updateExtents(true);
                                pNewPath1.setPathClass(m_PathClass);

                                RegionPoint2D pathStart = new RegionPoint2D();
                                RegionPoint2D pathEnd = new RegionPoint2D();
                                pNewPath1.getEndPoints(ref pathStart, ref pathEnd);
                                pNewPath1.m_bClosed = pathStart.isEqualTo(pathEnd, tol);

                                newPaths.AddLast(pNewPath1);
                                bUsePath1 = true;
                            }

                            // If an earlier split already opened the seam, only the head stays
                            // here and the tail becomes a separate path.
                            bool bOldSeam = m_bSplitAtSeam;
                            purge();
                            if (!bOldSeam)
                            {
                                addSegment(pTailSeg);
                                addSegment(pFirstSeg1);
                            }
                            else
                            {
                                addSegment(pFirstSeg1);
                                pNewPath1 = new RegionPath(pTailSeg, null);
                                pNewPath1.updateExtents(true);
                                pNewPath1.setPathClass(m_PathClass);
                                newPaths.AddLast(pNewPath1);
                            }
                        }
                        else
                        {
                            // Open or seam-cut single segment: the first piece stays in this path
                            // and each later piece becomes a new path.
                            purge();
                            int i = 0;
                            var iter = newSegments.First;
                            while (iter != null)
                            {
                                pNewSegment = iter.Value;
                                if (i == 0)
                                {
                                    this.addSegment(pNewSegment);
                                }
                                else
                                {
                                    pNewPath1 = new RegionPath(pNewSegment, null);
                                    pNewPath1.setPathClass(m_PathClass);
                                    newPaths.AddLast(pNewPath1);
                                    bUsePath1 = true;
                                }

                                iter = iter.Next;
                                i++;
                            }
                        }

                        // No new path came out, so the only cut lay on the seam; the flag records
                        // that.
                        if (!bUsePath1)
                        {
                            m_bSplitAtSeam = true;
                        }

                        this.updateExtents(true);
                        newSegments.Clear();
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Several segments: pieces are assembled while walking. pNewPath2 is the piece
                    // being built and pNewPath1 the first piece, held back from newPaths because
                    // this path takes it over. A segment that starts with a cut begins a new
                    // piece, and one that ends with a cut closes the current piece.
                    int iErrTimes = 0;

                    RegionPath pNewPath2 = null;
                    bool bClosed = isClosed();
                    bool bHasSeam = false;
                    if (bClosed)
                    {
                        if (First.Value.hasIntersectionAtStart()
                            || Last.Value.hasIntersectionAtEnd())
                        {
                            bHasSeam = true;
                        }
                    }

                    for (var iter = First; iter != null;)
                    {
                        // Hard cap on iterations; past 10000 the walk throws instead of
                        // continuing.
                        if (iErrTimes++ > 10000)
                        {
                            throw new InvalidOperationException();
                        }

                        pSeg = iter.Value;
                        if (pSeg == null)
                        {
                            RegionUtil.miniAssert(pSeg != null);
                            continue;
                        }

                        bool bHasIntAtStart = pSeg.hasIntersectionAtStart();
                        bool bHasIntAtEnd = pSeg.hasIntersectionAtEnd();

                        RegionSegment pNewSegment = null;
                        LinkedList<RegionSegment> newSegments = new LinkedList<RegionSegment>();

                        // No cut inside this segment: it joins the current piece whole, or starts
                        // one.
                        if (!(pSeg.subdivide(ref newSegments)
                              && newSegments.Count() != 0))
                        {
                            pNewSegment = pSeg;
                            if (pNewPath2 == null || bHasIntAtStart)
                            {
                                pNewPath2 = new RegionPath(pNewSegment, null);
                                pNewPath2.setPathClass(m_PathClass);
                                pNewPath2.updateExtents(true);
                                if (pNewPath1 != null)
                                {
                                    newPaths.AddLast(pNewPath2);
                                }
                                else
                                {
                                    pNewPath1 = pNewPath2;
                                }
                            }
                            else
                            {
                                pNewPath2.AddLast(pNewSegment);
                            }
                        }
                        else
                        {

                            // Cut segment: its first sub-piece finishes the current piece, every
                            // further sub-piece becomes its own path, and the last of these stays
                            // open for following segments unless the original segment also ends in
                            // a cut.
                            pNewSegment = newSegments.First();
                            newSegments.RemoveFirst();

                            if (pNewPath2 == null || bHasIntAtStart)
                            {
                                pNewPath2 = new RegionPath(pNewSegment, null);
                                pNewPath2.setPathClass(m_PathClass);
                                pNewPath2.updateExtents(true);
                                if (pNewPath1 != null)
                                {
                                    newPaths.AddLast(pNewPath2);
                                }
                                else
                                {
                                    pNewPath1 = pNewPath2;
                                }
                            }
                            else
                            {
                                pNewPath2.AddLast(pNewSegment);
                                pNewPath2.updateExtents(true);
                            }

                            pNewPath2 = null;
                            for (var iter2 = newSegments.First; iter2 != null; iter2 = iter2.Next)
                            {
                                pNewSegment = iter2.Value;
                                RegionUtil.miniAssert(pNewSegment.numOfIntersections() == 0);
                                try
                                {
                                    pNewPath2 = new RegionPath(pNewSegment, null);
                                    pNewPath2.setPathClass(m_PathClass);
                                    pNewPath2.updateExtents(true);
                                    newPaths.AddLast(pNewPath2);
                                }
                                catch
                                {
                                    throw new InvalidOperationException();
                                }
                            }
                            if (bHasIntAtEnd)
                            {
                                pNewPath2 = null;
                            }
                        }

                        // The original node leaves this list once its parts are placed.
                        var tmpIer = iter.Next;
                        base.Remove(iter);
                        iter = tmpIer;
                    }

                    // With the seam already cut, the last piece must not wrap round into the
                    // first.
                    if (m_bSplitAtSeam)
                    {
                        pNewPath2 = null;
                    }

                    purge();

                    // Closed path: the last piece runs into the seam and continues in the first
                    // piece, so it is taken back from newPaths and put in front of the first piece
                    // inside this path.
                    if (bClosed && pNewPath2 != null)
                    {
                        newPaths.RemoveLast();
                        append(pNewPath2);
                        pNewPath2 = null;
                    }

                    RegionUtil.miniAssert(pNewPath1 != null);
                    append(pNewPath1);
                    pNewPath1 = null;

                    this.updateExtents(true);
                }

                RegionPoint2D eStart = new RegionPoint2D();
                RegionPoint2D eEnd = new RegionPoint2D();

                getEndPoints(ref eStart, ref eEnd);
                // The kept piece is closed only if its ends meet; once open it drops the seam flag
                // and the cached enclosed point.
                m_bClosed = eStart.isEqualTo(eEnd, tol);

                if (!m_bClosed)
                {
                    if (m_bSplitAtSeam)
                    {
                        m_bSplitAtSeam = false;
                    }

                    if (m_pPointEnclosed != null)
                    {
                        m_pPointEnclosed = null;
                    }
                }

                RegionPoint2D ptStart = new RegionPoint2D();
                RegionPoint2D pEnd = new RegionPoint2D();
                foreach (RegionPath iter in newPaths)
                {
                    RegionPath curPath = iter;
                    curPath.getEndPoints(ref ptStart, ref pEnd);
                    curPath.m_bClosed = ptStart.isEqualTo(pEnd, tol);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Records a cut wherever a given point lies on a segment, after a box test, then splits if
        /// any cut was accepted. A point at a joint may be recorded on both neighbouring segments.
        /// </summary>
        public bool split(CommonArray<RegionPoint2D> points, ref LinkedList<RegionPath> newPaths, CommonTol tol = null)
        {
            double iParam = 0;

            RegionPoint2D point;
            RegionExtents segExtents;

            int numOfInt = 0;
            for (var i = First; i != null; i = i.Next)
            {
                var pSeg = i.Value;
                segExtents = pSeg.getExtents();
                for (int j = 0; j < points.size(); j++)
                {
                    point = points[j];
                    if (segExtents.contains(point, tol.equalPoint())
                        && pSeg.isOn(point, ref iParam, tol)
                        && pSeg.addIntersection(iParam, tol.equalReal()))
                        ++numOfInt;
                }
            }

            if (numOfInt != 0)
                return split(ref newPaths, tol);

            return false;
        }

        /// <summary>
        /// Cuts this path at a point and ties the two halves to a new vertex there. This path keeps
        /// the part from its start to the point; pNewPath takes the rest and the old end vertex
        /// and, when this path has a successor, is placed between them in the chain. For A to B cut
        /// at P, this path runs A to P and pNewPath P to B.
        /// </summary>
        public bool split(RegionPoint2D point, ref RegionPath pNewPath, ref RegionVertex pNewVertex, CommonTol tol = null)
        {

            pNewVertex = null;
            bool bWasClosed = m_bClosed;

            pNewPath = splitAt(point, tol);

            if (pNewPath != null)
            {
                pNewVertex = new RegionVertex(point);
                pNewPath.setStartVertex(pNewVertex);
                // Giving the tail the old end vertex before moving this path's end leaves that
                // vertex's end count unchanged overall.
                pNewPath.setEndVertex(m_pEndVertex);
                this.setEndVertex(pNewVertex);

                if (!(pNewVertex.attachPath(pNewPath, true)))
                {
                    throw new InvalidOperationException();
                }

                if (m_pNext != null)
                {
                    m_pNext.setPrevious(pNewPath);
                    pNewPath.setNext(m_pNext);
                    setNext(pNewPath);
                    pNewPath.setPrevious(this);
                }

                // The partner runs B to A, so cutting it at P leaves it as B to P and yields a
                // piece P to A that ends at this path's start vertex. Partners are then paired
                // crosswise: P to B with B to P, and P to A with A to P.
                if (m_pPartner != null)
                {
                    RegionPath pNewPath2 = m_pPartner.splitAt(point, tol);

                    // The partner could not be cut at the same point. The segments moved into the
                    // new piece (the cut one joined up again), the closed flag, the earlier end
                    // vertex, links and vertex attachment are restored so that both paths match
                    // again.
                    if (pNewPath2 == null)
                    {
                        //undo
                        foreach (var pSeg in pNewPath)
                        {
                            if (pSeg != pNewPath.First.Value || !Last.Value.merge(pSeg))
                                AddLast(pSeg);
                        }
                        m_bClosed = bWasClosed;
                        setEndVertex(pNewPath.endVertex());
                        pNewPath.setEndVertex(null);

                        setNext(pNewPath.next());
                        pNewPath.setNext(null);
                        if (m_pNext != null)
                        {
                            m_pNext.setPrevious(this);
                        }

                        pNewPath.setPrevious(null);

                        pNewVertex.releasePath(pNewPath);

                        pNewPath = null;

                        pNewVertex.release(false);
                        pNewVertex = null;

                        return false;
                    }

                    pNewPath2.setStartVertex(pNewVertex);
                    pNewPath2.setEndVertex(m_pStartVertex);
                    RegionUtil.miniAssert(m_pPartner.m_pStartVertex == pNewPath.m_pEndVertex);
                    m_pPartner.setEndVertex(pNewVertex);

                    pNewPath.setPartner(m_pPartner);
                    pNewPath2.setPartner(this);

                    if (!(pNewVertex.attachPath(pNewPath2, true)))
                    {
                        throw new InvalidOperationException();
                    }

                    if (m_pPartner.next() != null)
                    {
                        m_pPartner.next().setPrevious(pNewPath2);
                        pNewPath2.setNext(m_pPartner.next());
                        m_pPartner.setNext(pNewPath2);
                        pNewPath2.setPrevious(m_pPartner);
                    }

                    if (pNewPath.endVertex() != null)
                    {
                        pNewPath.endVertex().updatePathExtents();
                    }
                }

                if (m_pStartVertex != null)
                {
                    m_pStartVertex.updatePathExtents();
                }

                return true;
            }
            else
            {
                // splitAt found nothing to cut. A closed, unattached path whose seam lies at the
                // point gets one new vertex as both start and end, and this counts as a split.
                if (isClosed() && m_bSplitAtSeam &&
                    m_pPartner == null && m_pStartVertex == null && m_pEndVertex == null)
                {
                    pNewVertex = new RegionVertex(point);
                    setStartVertex(pNewVertex);
                    setEndVertex(pNewVertex);
                    if (!pNewVertex.attachPath(this, true))
                    {
                        throw new InvalidOperationException();
                    }

                    RegionUtil.miniAssert(startVertex() == pNewVertex);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like the point overload, but it reuses an existing vertex and copies the path class to
        /// the new piece. A vertex already at either end means no cut and returns false.
        /// </summary>
        public bool split(RegionVertex pVertex, ref RegionPath pNewPath, CommonTol tol = null)
        {

            if (pVertex == m_pStartVertex || pVertex == m_pEndVertex)
            {
                pNewPath = null;
                return false;
            }

            bool bWasClosed = m_bClosed;
            pNewPath = splitAt(pVertex.point(), tol);

            if (pNewPath != null)
            {
                pNewPath.setPathClass(m_PathClass);
                pNewPath.setStartVertex(pVertex);
                pNewPath.setEndVertex(m_pEndVertex);
                setEndVertex(pVertex);

                if (!(pVertex.attachPath(pNewPath, true)))
                {
                    throw new InvalidOperationException();
                }

                if (m_pNext != null)
                {
                    m_pNext.setPrevious(pNewPath);
                    pNewPath.setNext(m_pNext);
                    setNext(pNewPath);
                    pNewPath.setPrevious(this);
                }

                if (m_pPartner != null)
                {
                    RegionPath pNewPath2 = m_pPartner.splitAt(pVertex.point(), tol);
                    if (pNewPath2 == null)
                    {
                        //undo
                        foreach (var pSeg in pNewPath)
                        {
                            if (pSeg != pNewPath.First.Value || !Last.Value.merge(pSeg))
                                AddLast(pSeg);
                        }
                        m_bClosed = bWasClosed;
                        setEndVertex(pNewPath.endVertex());
                        pNewPath.setEndVertex(null);

                        setNext(pNewPath.next());
                        if (m_pNext != null)
                        {
                            m_pNext.setPrevious(this);
                        }
                        pNewPath.setPrevious(this);

                        pVertex.releasePath(pNewPath);
                        pNewPath = null;

                        return false;
                    }

                    pNewPath2.setStartVertex(pVertex);
                    pNewPath2.setEndVertex(m_pStartVertex);
                    RegionUtil.miniAssert(m_pPartner.m_pStartVertex == pNewPath.m_pEndVertex);
                    m_pPartner.setEndVertex(pVertex);

                    pNewPath.setPartner(m_pPartner);
                    pNewPath2.setPartner(this);
                    if (!(pVertex.attachPath(pNewPath2, true)))
                    {
                        throw new System.InvalidOperationException();
                    }

                    if (m_pPartner.next() != null)
                    {
                        m_pPartner.next().setPrevious(pNewPath2);
                        pNewPath2.setNext(m_pPartner.next());
                        m_pPartner.setNext(pNewPath2);
                        pNewPath2.setPrevious(m_pPartner);
                    }

                    if (pNewPath.endVertex() != null)
                        pNewPath.endVertex().updatePathExtents();
                }

                if (m_pStartVertex != null)
                    m_pStartVertex.updatePathExtents();

                return true;
            }
            else
            {
                // No cut: a closed path without a seam takes the vertex as both of its ends, which
                // must be its first attachment.
                if (isClosed() && !hasSeam())
                {
                    RegionUtil.miniAssert(m_pPartner == null && m_pStartVertex == null && m_pEndVertex == null);
                    setStartVertex(pVertex);
                    setEndVertex(pVertex);
                    if (!pVertex.attachPath(this, true))
                    {
                        throw new InvalidOperationException();
                    }
                    
                    RegionUtil.miniAssert(startVertex() == pVertex);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the parts of trimmedPathList that lie inside this closed path and, with kOuter
        /// island detection, thins them further against the nested loops among them. Returns the
        /// number of cuts made by the first clip only.
        /// </summary>
        public int clip(ref RegionPathList trimmedPathList,
            IRegionBuilder.IslandDetection islandDetection, ref RegionPathList result,
            CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionPathList temp = new RegionPathList();
            int totalNumberOfTrimmed = clip(ref trimmedPathList, ref temp, true, tol);

            // kOuter: the kept paths are separated into outer and inner lists. When both are
            // non-empty, the outer paths are ordered by size if there are several, and each outer
            // path in turn clips the inner list keeping what lies outside it. The private clip
            // drains the list it receives, so the inner list is replaced by what survives each
            // round, and the rounds stop once nothing is left.
            if (islandDetection == IRegionBuilder.IslandDetection.kOuter)
            {
                if (temp.size() > 0)
                {
                    RegionPathList outerPathList = new RegionPathList();
                    RegionPathList innerPathList = new RegionPathList();
                    temp.separate(ref outerPathList, ref innerPathList);

                    if (innerPathList.size() > 0 && outerPathList.size() > 0)
                    {
                        if (outerPathList.size() > 1)
                        {
                            outerPathList.sortBasedOnSize();
                        }

                        foreach (var j in outerPathList)
                        {
                            RegionPath pOuterPath = j;

                            RegionPathList pathList = new RegionPathList();
                            pOuterPath.clip(ref innerPathList, ref pathList, false, tol);


                            if (pathList.size() <= 0)
                            {
                                break;
                            }

                            innerPathList = pathList;
                        }
                    }

                    if (outerPathList.size() > 0)
                    {
                        result.append(outerPathList);
                    }

                    if (innerPathList.size() > 0)
                    {
                        result.append(innerPathList);
                    }
                }
            }
            else
            {
                // Other island modes hand back the first clip as it is, replacing the caller's
                // list object.
                result = temp;
            }

            return totalNumberOfTrimmed;
        }

        /// <summary>
        /// For a closed path with no partner and no vertices, cuts it at its self crossings and
        /// keeps in this path the loop that contains point; other pieces that do not enclose this
        /// loop go to enclosedPaths. Returns true for such a path, with or without crossings, and
        /// false for any other.
        /// </summary>
        public bool refineClosedPath(RegionPoint2D point, CommonTol tol, ref RegionPathList enclosedPaths)
        {
            if (isClosed() && m_pPartner == null && m_pStartVertex == null && m_pEndVertex == null)
            {
                if (computeSelfIntersections(tol) != 0)
                {
                    bool bFound = false;

                    LinkedList<RegionPath> newPaths = new LinkedList<RegionPath>();
                    if (split(ref newPaths, tol))
                    {
                        if (m_bClosed && classifyPoint(point, tol) == PosClass.kInPath)
                        {
                            bFound = true;
                        }

                        // Search order: this path after the split, then each closed piece, then a
                        // full region build around point over all pieces.
                        if (!bFound)
                        {
                            var iter = newPaths.First;
                            while (iter != null)
                            {
                                RegionPath pCurrPath = iter.Value;
                                if (pCurrPath.isClosed())
                                {
                                    PosClass posClass = pCurrPath.classifyPoint(point, tol);

                                    var tmpIter = iter.Next;
                                    // Each closed piece leaves newPaths once it has been tested,
                                    // whether or not it contains point.
                                    newPaths.Remove(iter);
                                    iter = tmpIter;
                                    if (posClass == PosClass.kInPath)
                                    {
                                        // swapTo moves the piece's segments and closed flag into
                                        // this path and leaves the piece empty.
                                        pCurrPath.swapTo(this);

                                        newPaths.Remove(pCurrPath);
                                        pCurrPath = null;

                                        bFound = true;
                                        break;
                                    }

                                    pCurrPath = null;
                                }
                                else
                                {
                                    iter = iter.Next;
                                }
                            }
                        }

                        if (!bFound)
                        {
                            // No single piece contains point: the builder assembles a loop from
                            // the pieces and its outer path becomes this path; failure of either
                            // step throws.
                            RegionBuilder regBuilder = new RegionBuilder(tol);
                            if (regBuilder.computeRegions(new RegionPathList(newPaths), point, IRegionBuilder.IslandDetection.kIgnore, m_Extents,
                                null) == IRegionBuilder.ErrorCode.eOk)
                            {
                                var pOuter = regBuilder.isOuterPathFound();
                                RegionUtil.miniAssert(pOuter != null);
                                if (pOuter != null)
                                {
                                    pOuter.swapTo(this);
                                }
                                else
                                {
                                    throw new InvalidOperationException();
                                }
                            }
                            else
                            {
                                throw new InvalidOperationException();
                            }
                        }

                        var iter2 = newPaths.First;

                        while (iter2 != null)
                        {
                            var segPath = iter2.Value;

                            if (segPath.isEnclosing(this, tol))
                            {
                                segPath = null;
                            }
                            else
                            {
                                enclosedPaths.push_back(segPath);
                            }

                            iter2 = iter2.Next;
                        }

                        newPaths.Clear();

                        return true;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Appends a segment and widens the extents. While the path has no end vertex, the previous
        /// segment may first try merge with the new one; when it takes it in, nothing is appended.
        /// </summary>
        public void addSegment(RegionSegment pSegment)
        {
            if (pSegment == null)
            {
                throw new InvalidOperationException();
            }

            if (this.size() > 0)
            {
                RegionSegment pLastSeg = this.Last();
                if (pLastSeg != null)
                {
                    RegionPoint2D lastSegStart = new RegionPoint2D();
                    RegionPoint2D lastSegEnd = new RegionPoint2D();
                    RegionPoint2D startPoint = new RegionPoint2D();
                    RegionPoint2D endPoint = new RegionPoint2D();

                    pLastSeg.getEndPoints(ref lastSegStart, ref lastSegEnd);
                    pSegment.getEndPoints(ref startPoint, ref endPoint);

                    if (lastSegEnd.isEqualTo(startPoint, RegionBuilder.Object().tolerance()) == false)
                    {
                        double gap = lastSegEnd.distanceTo(startPoint);
                    }

                    if (m_pEndVertex == null && pLastSeg.merge(pSegment))
                    {
                        pLastSeg.updateExtents(false);
                        // The last segment now runs on over the new one, which is not added itself.
                        m_Extents.unitedWith(pSegment.extents());
                        pSegment = null;
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }


            if (pSegment != null)
            {
                AddLast(pSegment);
                m_Extents.unitedWith(pSegment.extents());
            }
        }

        /// <summary>
        /// Turns the chain starting at this path into one loop: each path reached through next()
        /// has its start vertex released, its vertices cleared and its segments appended, until the
        /// walk returns here or runs out. An unclosed result gets a bridge segment from end to
        /// start. Returns false when the loop's box has zero width or zero height.
        /// </summary>
        public bool closePath(ref RegionPath pLast, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // This path's partner, and the partner of each absorbed path, point back at this loop
            // through m_pPartnerLoop.
            if (m_pPartner != null)
            {
                RegionUtil.miniAssert(m_pPartnerLoop == null);
                m_pPartner.m_pPartnerLoop = this;
            }

            RegionPath pCurrentPath, pNextPath;
            pCurrentPath = next();
            m_pStartVertex.releasePath(this);
            // A path already closed on itself needs no walk.
            if (pCurrentPath == this && isClosed())
            {
                if (m_pPartner != null)
                    m_pPartner.m_pPartnerLoop = this;
                return true;
            }

            try
            {
                int count;
                // The cap on steps grows with the builder's vertex count: 4 vertices allow 50
                // steps.
                int MaxNumofPaths = 10 * RegionBuilder.Object().numOfVertices() + 10;
                for (count = 0; count < MaxNumofPaths; ++count)
                {
                    if (pCurrentPath == null || pCurrentPath == this)
                        break;

                    pNextPath = pCurrentPath.next();

                    // Reaching pLast drops this loop's own vertices and covertices and moves the
                    // caller's pLast on to that path's partner.
                    if (pCurrentPath == pLast)
                    {
                        if (m_pStartVertex != null)
                        {
                            m_pStartVertex.releasePath(this);
                            setStartCovertex(null);
                            setEndCovertex(null);
                            setStartVertex(null);
                            setEndVertex(null);
                        }
                        if (pNextPath != null)
                        {
                            pNextPath = null;
                        }
                        pLast = pLast.m_pPartner;
                    }

                    if (pCurrentPath.m_pPartner != null)
                    {
                        pCurrentPath.m_pPartner.m_pPartnerLoop = this;
                    }

                    // This loop keeps its own partner loop only while every absorbed path carries
                    // the same one; a missing or different one clears it.
                    if (pCurrentPath.m_pPartnerLoop != null)
                    {
                        if (m_pPartnerLoop != null && m_pPartnerLoop != pCurrentPath.m_pPartnerLoop)
                        {
                            m_pPartnerLoop = null;
                        }
                    }
                    else
                    {
                        if (m_pPartnerLoop != null)
                        {
                            m_pPartnerLoop = null;
                        }
                    }

                    pCurrentPath.m_pStartVertex.releasePath(pCurrentPath);
                    pCurrentPath.setStartVertex(null);
                    pCurrentPath.setEndVertex(null);
                    append(pCurrentPath);
                    pCurrentPath = null;

                    pCurrentPath = pNextPath;

                    if (count == MaxNumofPaths - 1)
                    {
                        RegionUtil.miniAssert(count < MaxNumofPaths - 1);
                    }
                }
                RegionPoint2D ptStart = new RegionPoint2D();
                RegionPoint2D ptEnd = new RegionPoint2D();
                getEndPoints(ref ptStart, ref ptEnd);

                // Closure is judged with a copy of the tolerance whose point tolerance is 0.0001,
                // so the caller's tolerance is untouched.
                CommonTol tolerance = new CommonTol(tol);
                tolerance.setEqualPoint(0.0001);

                m_bClosed = ptStart.isEqualTo(ptEnd, tolerance);

                // Gap left: a straight bridge from end to start closes it, flagged as a gap bridge
                // so classifyPoint skips it, and the end vertex becomes the start vertex.
                if (!m_bClosed)
                {
                    RegionSegment pBridgeSeg = new RegionSegment(
                        new RegionBridgeCurve(ptEnd, ptStart), m_Tolerance, IRegionBuilder.Curve.Dir.kForward);
                    pBridgeSeg.setAsGapBridge(true);

                    addSegment(pBridgeSeg);
                    
                    setEndVertex(startVertex());
                    m_bClosed = true;
                }

                updateExtents(true);
            }
            catch
            {
                throw new InvalidOperationException();
            }

            if ((CommonTol.isZero(m_Extents.xInterval().length(), tol.equalPoint())) ||
               (CommonTol.isZero(m_Extents.yInterval().length(), tol.equalPoint())))
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Turns a path whose two ends share one vertex into a free closed loop by dropping its
        /// vertices and covertices. Returns true, also when both vertices are null, and false when
        /// they differ.
        /// </summary>
        public bool closePathWithSeam()
        {
            if (m_pStartVertex == m_pEndVertex)
            {
                setStartCovertex(null);
                setEndCovertex(null);
                setStartVertex(null);

                setEndVertex(null);
                m_bClosed = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enumerable.First throws on an empty path rather than returning null; lastSegment behaves
        /// the same way through Last.
        /// </summary>
        public virtual RegionSegment firstSegment()
        {
            return this.First();
        }

        public virtual RegionSegment secondSegment()
        {
            RegionSegment pSeg = null;
            if (this.Count() > 1)
            {
                pSeg = First.Next.Value;
            }
            return pSeg;
        }

        public virtual RegionSegment lastSegment()
        {

            return this.Last();
        }

        /// <summary>
        /// Stores the start vertex without any counting; attachment and release go through the
        /// vertex itself.
        /// </summary>
        public void setStartVertex(RegionVertex pVertex)
        {
            if (this.m_pStartVertex == pVertex)
                return; // nothing to do
            this.m_pStartVertex = pVertex;
        }

        public RegionVertex startVertex()
        {
            return m_pStartVertex;
        }

        /// <summary>
        /// Keeps each vertex's end count right: moving the end from V1 to V2 decrements V1 and
        /// increments V2, and setting the same vertex again changes nothing, so no vertex is
        /// counted twice.
        /// </summary>
        public void setEndVertex(RegionVertex pVertex)
        {
            if (pVertex == m_pEndVertex)
                return; // nothing to do
            if (m_pEndVertex != null)
                m_pEndVertex.decEndCount();
            if (pVertex != null)
                pVertex.incEndCount();
            this.m_pEndVertex = pVertex;
        }

        public RegionVertex endVertex()
        {
            return m_pEndVertex;
        }

        public void setStartCovertex(RegionCovertex pCovertex)
        {
            m_pStartCovertex = pCovertex;
        }

        public RegionCovertex startCovertex()
        {
            return m_pStartCovertex;
        }

        /// <summary>
        /// An end covertex must arrive marked as a start covertex; it is relabelled to the end
        /// location and pointed at this path before being stored.
        /// </summary>
        public void setEndCovertex(RegionCovertex pCovertex)
        {
            if (pCovertex != null)
            {
                RegionUtil.miniAssert(pCovertex.isStartCovertex());
                pCovertex.setLocation(RegionCovertex.Location.kEnd);
                pCovertex.setPath(this);

                partner();
            }
            m_pEndCovertex = pCovertex;
        }

        public RegionCovertex endCovertex()
        {
            return m_pEndCovertex;
        }

        /// <summary>
        /// Moves every segment of pNextPath onto the end of this path. Its first segment goes
        /// through addSegment and may merge into this path's last segment; the rest are copied in
        /// order, and pNextPath is left empty and unlinked from its chain and partner. This path
        /// takes over its end vertex and recomputes the closed flag. A null or empty path changes
        /// nothing, and the call throws, after moving segments and end vertex, when this path has a
        /// next link.
        /// </summary>
        public void append(RegionPath pNextPath)
        {
            if (pNextPath == null || pNextPath.Count() == 0)
            {
                return;
            }

            {
                var pNewFirstSeg = pNextPath.First();
                pNextPath.RemoveFirst();
                addSegment(pNewFirstSeg);
            }


            if (pNextPath.size() != 0)
            {
                insert(null, pNextPath.First, pNextPath.Last);
                pNextPath.Clear();
                // Clear leaves the other path's box field in place, so it still widens this box.
                m_Extents.unitedWith(pNextPath.m_Extents);
            }

            setEndVertex(pNextPath.m_pEndVertex);

            if (m_pNext != null)
            {
                throw (new InvalidOperationException());
            }

            pNextPath.unlink();

            RegionPoint2D ptStart = new RegionPoint2D();
            RegionPoint2D ptEnd = new RegionPoint2D();
            this.getEndPoints(ref ptStart, ref ptEnd);
            m_bClosed = ptStart.isEqualTo(ptEnd, null);
        }

        /// <summary>
        /// Makes this path follow pPath. Throws when pPath already has a successor or this path a
        /// predecessor; linking a path to itself does nothing.
        /// </summary>
        public void linkTo(RegionPath pPath)
        {
            if (pPath == this) return;

            if (pPath.m_pNext != null || m_pPrevious != null)
            {
                throw new InvalidOperationException();
            }

            setPrevious(pPath);

            if (pPath != null)
            {
                pPath.setNext(this);
            }
        }

        /// <summary>
        /// Splices this path out of its chain by joining its neighbours to each other. When both
        /// links name the same path, or are both null, that path's links are cleared instead:
        /// unlinking B from the two-path ring of A and B leaves A with no links rather than linked
        /// to itself. The partner link is dropped on both sides unless bIncludePartner is false.
        /// </summary>
        public void unlink(bool bIncludePartner = true)
        {
            if (m_pPrevious != m_pNext)
            {
                if (m_pPrevious != null)
                {
                    m_pPrevious.setNext(m_pNext);
                }
                if (m_pNext != null)
                {
                    m_pNext.setPrevious(m_pPrevious);
                }
            }
            else
            {
                if (m_pPrevious != null)
                {
                    m_pPrevious.setNext(null);
                    m_pPrevious.setPrevious(null);
                }
            }

            setPrevious(null);
            setNext(null);

            if (bIncludePartner)
            {
                setPartner(null);
            }
        }

        public void markIt(bool bMark)
        {
            m_bMarked = bMark;
        }

        public bool isMarked()
        {
            return m_bMarked;
        }

        /// <summary>
        /// Moves all segments and the closed flag into pPath after purging it, then purges this
        /// path. purge first detaches pPath from its vertices, chain and partner, and finally
        /// leaves this path empty; the target's box stays invalid until extents or updateExtents
        /// rebuilds it.
        /// </summary>
        public bool swapTo(RegionPath pPath)
        {
            if (pPath != null)
            {
                pPath.purge();
                foreach (var seg in this)
                {
                    pPath.AddLast(seg);
                }
                pPath.m_bClosed = m_bClosed;

                // Nulling node values in purge touches only this list's nodes; the target holds
                // the same segments in nodes of its own.
                purge();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Marks the path closed when its end points lie closer than tol; it never clears the flag.
        /// </summary>
        public void wrapUp(double tol)
        {
            if (this.Count() != 0)
            {
                RegionPoint2D ptStart = new RegionPoint2D();
                RegionPoint2D ptEnd = new RegionPoint2D();

                getEndPoints(ref ptStart, ref ptEnd);

                if (ptStart.distanceTo(ptEnd) < tol)
                {
                    m_bClosed = true;
                }
            }
        }

        public void setPathClass(PathClass pathClass)
        {
            m_PathClass = pathClass;
        }

        public PathClass pathClass()
        {
            return m_PathClass;
        }

        /// <summary>
        /// Builds the partner, a path over the same curves in reverse: segments are taken from last
        /// to first and each wrapped as a reversed segment. It starts at this path's end vertex and
        /// ends at its start vertex, so for A to B over s1 then s2 the partner runs B to A over
        /// reversed s2 then reversed s1. Both vertices are required, and an existing partner is
        /// kept as it is.
        /// </summary>
        public IRegionBuilder.ErrorCode createPartner(CommonTol rTolerance = null)
        {
            if (rTolerance == null)
            {
                rTolerance = CommonTol.GlobalTol();
            }

            if (m_pStartVertex == null || m_pEndVertex == null)
            {
                return IRegionBuilder.ErrorCode.eNullVertex;
            }

            try
            {
                if (m_pPartner == null)
                {
                    RegionPath partner = null;
                    try
                    {
                        partner = new RegionPath(m_bClosed, rTolerance);
                    }
                    catch
                    {
                        if (partner == null)
                        {
                            return IRegionBuilder.ErrorCode.eOutOfMemory;
                        }
                        partner = null;
                        return IRegionBuilder.ErrorCode.eUnknownError;
                    }

                    RegionSegment currSegment = null;
                    for (var segment = Last; segment != null; segment = segment.Previous)
                    {
                        currSegment = segment.Value;
                        RegionUtil.miniAssert(currSegment != null);
                        if (currSegment != null)
                        {
                            // A segment whose start parameter exceeds its end is asserted on and
                            // left out of the partner.
                            if (currSegment.start() > currSegment.end())
                            {
                                RegionUtil.miniAssert(false);
                            }
                            else
                            {
                                RegionSegment parntSegment = null;
                                try
                                {
                                    IRegionBuilder.Curve.Dir opposite = IRegionBuilder.Curve.Dir.kReversed;
                                    parntSegment = new RegionSegment(currSegment, opposite);
                                }
                                catch
                                {
                                    throw new InvalidOperationException();
                                }

                                partner.addSegment(parntSegment);
                            }
                        }
                    }

                    // The partner must attach to this path's end vertex; when the vertex refuses
                    // it, the partner is dropped and eOverlapPath returned.
                    if (m_pEndVertex.attachPath(partner, true) == true)
                    {
                        RegionUtil.miniAssert(m_pStartVertex != null);
                        partner.setEndVertex(m_pStartVertex);

                        RegionUtil.miniAssert(m_pEndVertex != null);
                        partner.setStartVertex(m_pEndVertex);

                        setPartner(partner);
                    }
                    else
                    {
                        partner = null;
                        return IRegionBuilder.ErrorCode.eOverlapPath;
                    }
                }

                return IRegionBuilder.ErrorCode.eOk;
            }
            catch
            {
                throw new InvalidOperationException();
            }
        }

        public RegionPath partner()
        {
            return m_pPartner;
        }

        public RegionPath partnerLoop()
        {
            return m_pPartnerLoop;
        }

        public void setPrevious(RegionPath pPrevPath)
        {
            m_pPrevious = pPrevPath;
        }

        public RegionPath previous()
        {
            return m_pPrevious;
        }

        public void setNext(RegionPath pNextPath)
        {
            m_pNext = pNextPath;
        }

        public RegionPath next()
        {
            return m_pNext;
        }

        public void setTolerance(CommonTol tol)
        {
            m_Tolerance = tol;
        }

        public CommonTol tolerance()
        {
            return m_Tolerance;
        }

        /// <summary>
        /// No tangent is computed because a null tangent reference is passed on.
        /// </summary>
        public RegionPoint2D closestPointTo(RegionPoint2D point, ref double distance)
        {
            RegionVector2D tangent = null;
            return closestPointTo(point, ref distance, ref tangent);
        }

        /// <summary>
        /// Finds the nearest point of the path by taking each segment's local closest point within
        /// its parameter range and keeping the smallest distance; ties keep the earlier segment.
        /// distance stays -1 and the input point comes back when no segment gives a distance below
        /// 1e10. An empty path throws.
        /// </summary>
        public RegionPoint2D closestPointTo(RegionPoint2D point, ref double distance, ref RegionVector2D tengent)
        {
            RegionPoint2D returnPoint = point;

            distance = -1.0;
            if (Count != 0)
            {
                int size = this.size();
                try
                {
                    int index = 0;
                    double param = 0.0;
                    double distanceTemp = 0.0;
                    double minDistance = 1.0e+10;

                    RegionSegment currSeg = null;
                    RegionSegment closestSeg = null;

                    for (var i = First; i != null; i = i.Next)
                    {
                        currSeg = i.Value;
                        if (currSeg == null)
                        {
                            throw new InvalidOperationException();
                        }
                        if (currSeg.geometry() != null)
                        {
                            RegionInterval interval = new RegionInterval(currSeg.start(), currSeg.end(),
                                1e-09);
                            RegionPointOnCurve pPtOnCurve = new RegionPointOnCurve(currSeg.geometry(),
                                currSeg.start());
                            currSeg.geometry().getLocalClosestPoint(point, ref pPtOnCurve,
                                interval);

                            RegionPoint2D closestPoint = pPtOnCurve.point();
                            double closestParam = pPtOnCurve.parameter();

                            // The clamped parameter feeds only the tangent; the point itself is
                            // the one the curve search returned.
                            if (closestParam < currSeg.start())
                                closestParam = currSeg.start();
                            else if (closestParam > currSeg.end())
                                closestParam = currSeg.end();

                            // On an open path with both vertices, a hit at the very start of the
                            // first segment or the very end of the last reports the vertex
                            // position, so end points match the graph exactly.
                            if (!isClosed() && m_pStartVertex != null && m_pEndVertex != null)
                            {
                                if (index == 0 &&
                                    CommonTol.EqualDouble(closestParam, currSeg.start(), RegionBuilder.Object().tolerance().equalReal()))
                                {
                                    closestPoint = m_pStartVertex.point();
                                }
                                else if (index == size - 1 &&
                                         CommonTol.EqualDouble(closestParam, currSeg.end(), RegionBuilder.Object().tolerance().equalReal()))
                                {
                                    closestPoint = m_pEndVertex.point();
                                }
                            }

                            distanceTemp = point.distanceTo(closestPoint);
                            if (distanceTemp < minDistance)
                            {
                                returnPoint = closestPoint;
                                distance = minDistance = distanceTemp;

                                closestSeg = currSeg;
                                param = closestParam;
                            }
                        }

                        ++index;
                    }

                    // A tangent is written only when the caller passed a non-null vector. It is
                    // the first derivative at the clamped parameter, negated for a reversed
                    // segment so that it follows the path's direction.
                    if (distance != -1.0 && tengent != null)
                    {
                        CommonArray<RegionVector2D> derivs = new CommonArray<RegionVector2D>();
                        closestSeg.geometry().evalPoint(param, 1, ref derivs);
                        RegionUtil.miniAssert(derivs.size() != 0);
                        tengent = derivs[0];
                        if (closestSeg.curveDir() == IRegionBuilder.Curve.Dir.kReversed)
                        {
                            tengent = -tengent;
                        }
                    }
                }
                catch
                {
                    throw new InvalidOperationException();
                }
            }
            else
            {
                throw new InvalidOperationException();
            }

            return returnPoint;
        }

        /// <summary>
        /// Only for a point equal to one of the path's ends: casts a line along the end tangent and
        /// one perpendicular to it, and returns the nearest hit on the path other than the point
        /// itself, if it lies within searchRange.
        /// </summary>
        public bool findClosestInnerPointOnPath(RegionPoint2D point, double searchRange,
            ref RegionPoint2D closestInnerPoint, ref double distance)
        {
            RegionPoint2D start, end;
            start = new RegionPoint2D();
            end = new RegionPoint2D();
            getEndPoints(ref start, ref end);

            if (point.isEqualTo(start, null) || point.isEqualTo(end, null))
            {
                RegionVector2D direction = new RegionVector2D();
                if (point.isEqualTo(start, null))
                    getStartDerivatives(ref direction);
                else
                    getEndDerivatives(ref direction);

                RegionLine line1 = new RegionLine(point, direction);
                RegionLine line2 = new RegionLine(point, direction.perpVector());

                CommonArray<RegionPoint2D> intPoints = new CommonArray<RegionPoint2D>();
                CommonArray<RegionPoint2D> intPoints1 = new CommonArray<RegionPoint2D>();
                CommonArray<RegionPoint2D> intPoints2 = new CommonArray<RegionPoint2D>();
                // The || stops after the tangent line when that line hits, so perpendicular hits
                // are used only when the tangent line finds none.
                if (getIntersections(line1, ref intPoints1) ||
                    getIntersections(line2, ref intPoints2))
                {
                    double dist = 0.0;
                    double minDistance = 1.0e+25;

                    intPoints.append(intPoints1);
                    intPoints.append(intPoints2);
                    RegionPoint2D closestInnerPoint1 = new RegionPoint2D();
                    for (int i = 0; i < intPoints.size(); i++)
                    {
                        dist = point.distanceTo(intPoints[i]);
                        // Hits at distance zero are the end point itself and are ignored.
                        if (!CommonTol.isZero(dist, 1e-09) &&
                            dist < minDistance)
                        {
                            closestInnerPoint1 = intPoints[i];
                            minDistance = dist;
                        }
                    }

                    if (minDistance < searchRange)
                    {
                        distance = minDistance;
                        closestInnerPoint = closestInnerPoint1;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For two straight paths the point is the end of the shorter one, or this path's end when
        /// the lengths agree within tol, and the tangents come from the paths continuing at that
        /// end. Otherwise both paths are intersected and the first recorded cut on this path that
        /// is not this path's start point is returned with the tangents of both paths there.
        /// </summary>
        public bool findSeparationPoint(RegionPath pAnotherParh, double tol, ref RegionPoint2D point, ref RegionVector2D tangentOfThisPath, ref RegionVector2D tangentOfAnotherPath)
        {
            bool bFound = false;

            RegionPoint2D dummy = new RegionPoint2D();
            if (isStraightLine() && pAnotherParh.isStraightLine())
            {
                double len = length();
                double len2 = pAnotherParh.length();
                if (CommonTol.EqualDouble(len, len2, tol))
                {
                    getEndPoints(ref dummy, ref point);
                    bFound = (getNextStartTangent(ref tangentOfThisPath) && pAnotherParh.getNextStartTangent(ref tangentOfAnotherPath));
                }
                else if (len > len2)
                {
                    pAnotherParh.getEndPoints(ref dummy, ref point);
                    bFound = pAnotherParh.getNextStartTangent(ref tangentOfAnotherPath);
                }
                else
                {
                    getEndPoints(ref dummy, ref point);
                    bFound = getNextStartTangent(ref tangentOfThisPath);
                }
            }
            else
            {
                // Earlier cuts would mix with the new ones, so both paths are cleared before
                // intersecting and again afterwards.
                purgeIntersections();
                pAnotherParh.purgeIntersections();

                if (computeIntersections(pAnotherParh, null) > 0)
                {
                    // index1 counts the cuts skipped on this path; the other path's tangent is
                    // taken at its cut with the same position in its own list, so the two lists
                    // are paired by order.
                    int index1 = 0, index2 = 0;
                    getEndPoints(ref dummy, ref point);
                    LinkedList<double> sets = new LinkedList<double>();

                    double iPar = 0;
                    RegionSegment pSeg = null;
                    for (var i = First; i != null; i = i.Next)
                    {
                        pSeg = i.Value;
                        if (pSeg == null)
                        {
                            throw new InvalidOperationException();
                        }

                        pSeg.getIntersections(ref sets);
                        for (var j = sets.First; j != null; j = j.Next)
                        {
                            iPar = j.Value;
                            point = pSeg.evalPoint(iPar, ref tangentOfThisPath);
                            if (!(point.isEqualTo(dummy, null)))
                            {
                                bFound = true;
                                break;
                            }

                            ++index1;
                        }

                        if (bFound)
                        {
                            break;
                        }
                    }

                    purgeIntersections();

                    if (bFound)
                    {
                        bFound = false;
                        for (var i = pAnotherParh.First; i != null; i = i.Next)
                        {
                            pSeg = i.Value;
                            if (pSeg == null)
                            {
                                throw new InvalidOperationException();
                            }

                            pSeg.getIntersections(ref sets);
                            for (var j = sets.First; j != null; j = j.Next)
                            {
                                iPar = j.Value;
                                if (index2 == index1)
                                {
                                    pSeg.evalPoint(iPar, ref tangentOfAnotherPath);
                                    bFound = true;
                                    break;
                                }

                                ++index2;
                            }

                            if (bFound)
                            {
                                break;
                            }
                        }
                    }

                    pAnotherParh.purgeIntersections();
                }
            }

            return bFound;
        }

        /// <summary>
        /// Returns a point inside the closed path, computed once and cached. The centre of the
        /// tight box is used when it lies inside; otherwise a horizontal and then a vertical line
        /// through the centre is cut with the path, and the midpoint of the first consecutive pair
        /// of hits that is not classified outside is taken. The last fallback is the path point
        /// nearest the centre.
        /// </summary>
        public RegionPoint2D getPointEnclosed()
        {
            if (!m_bClosed)
            {
                throw new InvalidOperationException();
            }

            if (m_pPointEnclosed == null)
            {
                var extents = getExtents(true);
                var center = extents.center();
                var xlen = extents.xInterval().length() - 2 * m_Tolerance.equalPoint();
                var ylen = extents.yInterval().length() - 2 * m_Tolerance.equalPoint();
                if (CommonTol.isZero(xlen, 1e-06) ||
                    CommonTol.isZero(ylen, 1e-06))
                {
                    return center;
                }

                if (classifyPoint(center, m_Tolerance) == PosClass.kInPath)
                {
                    m_pPointEnclosed = new RegionPoint2D(center);
                }
                else
                {
                    for (int k = 0; k < 2; k++)
                    {
                        var dir = (k == 0 ? RegionVector2D.kXAxis() : RegionVector2D.kYAxis());
                        var center_line = new RegionLine(center, dir);
                        CommonArray<RegionPoint2D> intPoints = new CommonArray<RegionPoint2D>();
                        if (getIntersections(center_line, ref intPoints))
                        {
                            var size = intPoints.size();
                            if (size > 1)
                            {
                                // For a C shape whose centre lies in the gap, hits returned at x =
                                // 1, 2, 8 and 9 give midpoints 1.5, 5 and 8.5; 1.5 lies within the
                                // shape and is chosen.
                                for (int i = 0; i < size - 1; i++)
                                {
                                    var point = (intPoints[i] + intPoints[i + 1]) / 2;
                                    if (classifyPoint(point, m_Tolerance) != PosClass.kOutPath)
                                    {
                                        m_pPointEnclosed = new RegionPoint2D(point);
                                        return m_pPointEnclosed;
                                    }
                                }
                            }
                            else if (size == 1)
                            {
                                // A single hit is cached, but the vertical pass may still replace
                                // it.
                                m_pPointEnclosed = new RegionPoint2D(intPoints[0]);
                            }
                            else
                            {
                                RegionUtil.miniAssert(size > 0);
                            }
                        }
                    }
                }

                double dummy = 0.0;
                if (m_pPointEnclosed == null)
                {
                    m_pPointEnclosed = new RegionPoint2D(closestPointTo(center, ref dummy));
                }
            }

            return m_pPointEnclosed;
        }

        /// <summary>
        /// Returns the point at the parameter midpoint of the first segment, which lies on the
        /// path, not inside it; for parameters 2 to 6 it evaluates at 4. clip judges pieces by this
        /// point.
        /// </summary>
        public RegionPoint2D getInteriorPoint()
        {
            RegionPoint2D returnPoint = new RegionPoint2D();

            int numSegs = size();
            RegionUtil.miniAssert(numSegs > 0);
            if (numSegs > 0)
            {
                RegionSegment seg = this.First();
                if (seg == null)
                {
                    RegionUtil.miniAssert(seg != null);
                    throw new InvalidOperationException();
                }
                if (seg.geometry() == null)
                {
                    RegionUtil.miniAssert(seg.geometry() != null);
                    throw new InvalidOperationException();
                }
                returnPoint = seg.geometry().evalPoint((seg.start() + seg.end()) / 2.0);
            }

            return returnPoint;
        }

        public void setAsGapBridge(bool bIsBridge)
        {
            if (this.Count() != 0)
            {
                foreach (var seg in this)
                {
                    seg.setAsGapBridge(bIsBridge);
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public bool isGapBridge()
        {
            if (this.Count() != 0)
            {
                foreach (var seg in this)
                {
                    if (!seg.isGapBridge()) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Classifies a segment against this closed path by casting the segment's ray and counting
        /// crossings with every segment, odd meaning inside. When the ray's origin lies on a
        /// segment the attempt is repeated with a fresh ray from getRay, and after three such
        /// attempts kOnPath is returned.
        /// </summary>
        public PosClass classifySegment(RegionSegment pSegment, CommonTol tol)
        {
            if (pSegment == null)
            {
                RegionUtil.miniAssert(pSegment != null);
                throw new InvalidOperationException();
            }

            int numTimesOn = 0;
            PosClass posClass = PosClass.kUnknownPos;
            while (numTimesOn < 3)
            {
                int numIntersections = 0;
                RegionRay ray = pSegment.getRay();
                if (ray == null)
                {
                    RegionUtil.miniAssert(ray != null);
                    throw new InvalidOperationException();
                }

                RegionSegment pSeg = null;
                for (var i = First; i != null; i = i.Next)
                {
                    pSeg = i.Value;

                    double iParam = 0.0;
                    if (pSeg.isOn(ray.pointOnLine(), ref iParam, tol) == false)
                    {
                        RegionInterval prevInterval = new RegionInterval();
                        RegionInterval currSegInterval;
                        currSegInterval = new RegionInterval(pSeg.start(), pSeg.end(), 1e-09);
                        var pCurve = pSeg.geometry();
                        if (pCurve == null)
                        {
                            RegionUtil.miniAssert(pCurve != null);
                            throw new InvalidOperationException();
                        }

                        // Each curve is limited to its segment's range for the intersection and
                        // then given back its previous interval.
                        pCurve.getInterval(ref prevInterval, false);
                        pCurve.setInterval(currSegInterval);
                        try
                        {
                            RegionCurveCurveInt ccIntersection = new RegionCurveCurveInt(ray,
                                pCurve);
                            int numOfInt = ccIntersection.numIntPoints();

                            pCurve.setInterval(prevInterval);

                            if (numOfInt > 0)
                            {
                                numIntersections += numOfInt;
                            }

                            if (posClass == PosClass.kOnPath)
                            {
                                posClass = PosClass.kUnknownPos;
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    else
                    {
                        posClass = PosClass.kOnPath;
                        break;
                    }
                }

                ray = null;

                if (posClass == PosClass.kOnPath)
                {
                    ++numTimesOn;
                }
                else
                {
                    posClass = ((numIntersections & 1) != 0) ? PosClass.kInPath : PosClass.kOutPath;
                    break;
                }
            }

            return posClass;
        }

        /// <summary>
        /// Ray-casting test for a closed path. A point outside the box is outside, a point on any
        /// non-bridge segment is on the path, and otherwise a ray from the point is cut with every
        /// segment and only true crossings are counted; an odd count means inside.
        /// </summary>
        public PosClass classifyPoint(RegionPoint2D point, CommonTol tol)
        {
            if (m_bClosed == false)
            {
                throw new InvalidOperationException();
            }

            if (!m_Extents.isValid(0))
            {
                updateExtents(false);
            }

            if (!m_Extents.contains(point, tol.equalReal()))
            {
                return PosClass.kOutPath;
            }

            // The ray leaves the point at 0.25 radians; originNormDist makes cos*y - sin*x +
            // originNormDist the signed distance from the ray's line, zero at the point itself.
            const double kTheta = 0.25;
            double m_cosTheta = Math.Cos(kTheta);
            double m_sinTheta = Math.Sin(kTheta);
            double originNormDist = m_sinTheta * point.x - m_cosTheta * point.y;
            RegionVector2D vec = new RegionVector2D(m_cosTheta, m_sinTheta);
            RegionRay ray = new RegionRay(point, vec);
            List<double> srcIntParams = new List<double>();

            double iParam1 = 0;
            double iParam2 = 0;
            RegionSegment prevSeg = null;

            int numSegs = size();
            for (var iter = First; iter != null; iter = iter.Next)
            {
                var currSeg = iter.Value;
                // Gap bridges are not real boundary and are skipped.
                if (currSeg.isGapBridge())
                {
                    continue;
                }

                var segInterval = new RegionInterval(currSeg.start(), currSeg.end(), 1e-09);

                var tmp = 0.0;
                if (currSeg.isOn(point, ref tmp, tol))
                {
                    return PosClass.kOnPath;
                }

                if (iter == First)
                {
                    prevSeg = this.Last();
                }

                if (prevSeg == null)
                {
                    RegionUtil.miniAssert(prevSeg != null);
                    throw new InvalidOperationException();
                }

                var curve = currSeg.geometry();
                if (curve == null)
                {
                    RegionUtil.miniAssert(curve != null);
                    throw new InvalidOperationException();
                }

                try
                {
                    var cci = new RegionCurveCurveInt(ray, curve, new RegionInterval(), segInterval, tol);
                    int numInt = cci.numIntPoints();
                    var t = 0.1;
                    var rel = 0.1;
                    var crvInterval = new RegionInterval();
                    curve.getInterval(ref crvInterval);
                    var delta = rel * currSeg.extents().diagonalLength();
                    for (int i = 0; i < numInt; i++)
                    {
                        var intPoint = cci.intPoint(i);
                        cci.getIntParams(i, ref iParam1, ref iParam2);
                        // Hits at or behind the origin, and hits outside the segment's range, do
                        // not count.
                        if (iParam1 < tol.equalReal())
                            continue;

                        if (currSeg.isOutOfBound(ref iParam2))
                            continue;

                        // A hit at a segment bound with the same ray parameter as an already
                        // counted crossing is the shared joint seen again from the next segment.
                        if (srcIntParams.Count() != 0)
                        {
                            bool found = false;
                            for (int k = 0; k < srcIntParams.Count(); k++)
                            {
                                if (CommonTol.EqualDouble(iParam1, srcIntParams[k], tol.equalReal()) &&
                                    currSeg.isOnBound(ref iParam2))
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (found)
                                continue;
                        }

                        // To tell a crossing from a touch, points are taken a little before and
                        // after the hit: an arc length of a tenth of the segment's box diagonal,
                        // but never more than 0.1 in parameter. The curve's interval is narrowed
                        // for this and restored afterwards.
                        curve.setInterval(segInterval);

                        var pBefor = curve.paramAtLength(iParam2, delta, false);
                        if ((iParam2 - pBefor) > t)
                        {
                            pBefor = iParam2 - t;
                        }

                        RegionUtil.miniAssert(pBefor <= iParam2);

                        var pAfter = curve.paramAtLength(iParam2, delta, true);
                        if ((pAfter - iParam2) > t)
                        {
                            pAfter = iParam2 + t;
                        }

                        RegionUtil.miniAssert(pAfter >= iParam2);

                        curve.setInterval(crvInterval);
                        RegionPoint2D pointAfter;
                        RegionPoint2D pointBefor;
                        // When the before point falls off the start of the segment it is taken
                        // near the end of the previous segment; when the after point passes the
                        // end it is taken near the start of the next one, wrapping round to the
                        // first segment.
                        if (pBefor < currSeg.start() - tol.equalReal())
                        {
                            pointAfter = curve.evalPoint(pAfter);
                            var prevCurve = prevSeg.geometry();
                            RegionInterval prevCrvInterval = new RegionInterval();
                            prevCurve.getInterval(ref prevCrvInterval);
                            prevCurve.setInterval(new RegionInterval(prevSeg.start(), prevSeg.end(),
                                1e-09));
                            var prevDelta = rel * prevSeg.extents().diagonalLength();
                            if (prevDelta > prevCurve.length())
                            {
                                pBefor = prevCurve.paramAtLength(prevSeg.end(), prevDelta, false);
                            }
                            else
                            {
                                pBefor = prevSeg.start();
                            }
                            RegionUtil.miniAssert(pBefor >= prevSeg.start() && pBefor <= prevSeg.end());
                            prevCurve.setInterval(prevCrvInterval);
                            if ((prevSeg.end() - pBefor) > t)
                            {
                                pBefor = prevSeg.end() - t;
                            }

                            pointBefor = prevCurve.evalPoint(pBefor);
                        }
                        else if (pAfter > currSeg.end() + tol.equalReal())
                        {
                            var iter2 = iter;
                            iter = iter.Next;
                            var nextSeg = (iter == null) ? this.First() : iter.Value;
                            iter = iter2;

                            pointBefor = curve.evalPoint(pBefor);
                            var nextCurve = nextSeg.geometry();
                            RegionInterval nextCrvInterval = new RegionInterval();
                            nextCurve.getInterval(ref nextCrvInterval);
                            nextCurve.setInterval(new RegionInterval(nextSeg.start(), nextSeg.end(),
                                1e-09));
                            var nextDelta = rel * nextSeg.extents().diagonalLength();
                            if (nextDelta > nextCurve.length())
                            {
                                pAfter = nextCurve.paramAtLength(nextSeg.start(), nextDelta, true);
                            }
                            else
                            {
                                pAfter = nextSeg.end();
                            }
                            RegionUtil.miniAssert(pAfter >= nextSeg.start() && pAfter <= nextSeg.end());
                            nextCurve.setInterval(nextCrvInterval);
                            if ((pAfter - nextSeg.start()) > t)
                            {
                                pAfter = nextSeg.start() + t;
                            }

                            pointAfter = nextCurve.evalPoint(pAfter);
                        }
                        else
                        {
                            pointBefor = curve.evalPoint(pBefor);
                            pointAfter = curve.evalPoint(pAfter);
                        }


                        //normal distance is calculated as ax+by+c where
                        //ax+by+c=0 is the normalized equation of the line.
                        //sign() of the distance will indicate the sign of the point
                        double d3 = m_cosTheta * pointBefor.y - m_sinTheta * pointBefor.x + originNormDist;
                        double d4 = m_cosTheta * pointAfter.y - m_sinTheta * pointAfter.x + originNormDist;

                        // Opposite signs mean the path passes from one side of the ray to the
                        // other, a real crossing. For the square (0,0) to (10,10) and point (5,5)
                        // the ray meets the right edge near y = 6.28 with edge points below and
                        // above it, giving one crossing and so inside; a ray that only grazes a
                        // corner gets equal signs and is not counted.
                        if (d3 * d4 < 0)
                        {
                            srcIntParams.Add(iParam1);
                        }
                    }
                }
                catch
                {
                    throw new InvalidOperationException();
                }

                prevSeg = currSeg;
            }

            if (!AlbeDor.Compatibility.FrameworkCompatibility.IsOddInteger(srcIntParams.Count()))
            {
                return PosClass.kOutPath;
            }

            return PosClass.kInPath;
        }

        public bool getStartDerivatives(ref RegionVector2D firstDerivative)
        {
            RegionVector2D secondDerivative = null;
            return getStartDerivatives(ref firstDerivative, ref secondDerivative);
        }

        /// <summary>
        /// Derivatives are taken a small step inside the first segment, 1e-6 in parameter or half
        /// the span when the span is shorter, so a span of 1e-7 steps 5e-8. The second derivative
        /// is computed only when the caller passed a non-null vector. Returns false for an empty
        /// path.
        /// </summary>
        public bool getStartDerivatives(ref RegionVector2D firstDerivative, ref RegionVector2D secondDerivative)
        {
            if (this.Count() > 0)
            {
                RegionSegment pSeg = firstSegment();
                if (pSeg == null)
                {
                    return false;
                }

                double len = pSeg.end() - pSeg.start();
                double delta = (len > 1.0e-6) ? 1.0e-6 : len / 2;
                RegionPointOnCurve ptOnCurve = new RegionPointOnCurve(pSeg.geometry(),
                    (pSeg.start() + delta));
                firstDerivative = ptOnCurve.deriv(1);
                if (secondDerivative != null)
                    secondDerivative = ptOnCurve.deriv(2);

                return true;
            }

            return false;
        }

        public bool getEndDerivatives(ref RegionVector2D firstDerivative)
        {
            RegionVector2D secondDerivative = null;
            return getEndDerivatives(ref firstDerivative, ref secondDerivative);
        }

        /// <summary>
        /// Mirror of getStartDerivatives, stepping back from the last segment's end.
        /// </summary>
        public bool getEndDerivatives(ref RegionVector2D firstDerivative, ref RegionVector2D secondDerivative)
        {
            RegionSegment pSeg = lastSegment();
            if (pSeg == null)
            {
                return false;
            }

            double len = pSeg.end() - pSeg.start();
            double delta = (len > 1.0e-6) ? 1.0e-6 : len / 2;
            RegionPointOnCurve ptOnCurve = new RegionPointOnCurve(pSeg.geometry(),
                (pSeg.end() - delta));

            firstDerivative = ptOnCurve.deriv(1);
            if (secondDerivative != null)
                secondDerivative = ptOnCurve.deriv(2);
            return true;
        }

        public Orientation getOrientation()
        {
            RegionPoint2D refPoint = null;

            return getOrientation(ref refPoint);
        }

        /// <summary>
        /// Decides the turning direction from a reference point: the given one, else the cached
        /// enclosed point, else a new one for a closed path. The nearest path point and its tangent
        /// define a line; a reference on its left gives counter-clockwise, one on the line or to
        /// the right gives clockwise, and one on the path gives kUnknownOrient. For a
        /// counter-clockwise unit square starting at (0,0), the centre's nearest point (0.5,0) has
        /// tangent (1,0) and the centre lies left.
        /// </summary>
        public Orientation getOrientation(ref RegionPoint2D refPoint)
        {
            RegionPoint2D point;

            if (refPoint == null)
            {
                if (m_pPointEnclosed == null)
                {
                    if (m_bClosed)
                    {
                        point = getPointEnclosed();
                    }
                    else
                    {
                        return Orientation.kUnknownOrient;
                    }
                }
                else
                {
                    point = m_pPointEnclosed;
                }
            }
            else
            {
                point = refPoint;
            }

            double refDistance = 0.0;
            RegionVector2D tangent = new RegionVector2D();
            RegionPoint2D closestPoint = closestPointTo(point, ref refDistance, ref tangent);

            if (CommonTol.isZero(refDistance, 1.0e-10))
            {
                return Orientation.kUnknownOrient;
            }

            RegionLine line = new RegionLine(closestPoint, tangent);
            if (line.pointTest(point) != RegionLine.PointClass.kOnLeft)
            {
                return Orientation.kClockwise;
            }

            return Orientation.kCountClockwise;
        }

        /// <summary>
        /// Reverses segment order and each segment's direction, but only for a path with no
        /// partner, partner loop, chain links, vertices or covertices; otherwise it returns false
        /// and changes nothing.
        /// </summary>
        public bool reverseDirection()
        {
            if (m_pPartner != null || m_pPartnerLoop != null
                                   || m_pNext != null || m_pPrevious != null
                                   || m_pStartVertex != null || m_pEndVertex != null
                                   || m_pStartCovertex != null || m_pEndCovertex != null)
            {
                return false;
            }

            this.Reverse();

            RegionSegment pSeg = null;
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                RegionUtil.miniAssert(pSeg != null);
                pSeg.reverse();
            }

            return true;
        }

        public bool isOn(RegionPoint2D point)
        {
            RegionVector2D tangent = null;
            return isOn(point, ref tangent);
        }

        public bool isOn(RegionPoint2D point, ref RegionVector2D tangent)
        {
            return isOn(point, ref tangent, null);
        }

        /// <summary>
        /// Asks every segment whose box holds the point with zero tolerance. The loop does not stop
        /// at the first match, so the tangent comes from the last matching segment; it is the
        /// curve's own derivative, not flipped for reversed segments, and becomes zero when none is
        /// returned.
        /// </summary>
        public bool isOn(RegionPoint2D point, ref RegionVector2D tangent, CommonTol tol)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double iparam = 0;
            bool bIsOn = false;

            RegionSegment pSeg = null;

            int size = this.size();
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                if (!pSeg.extents().contains(point, 0.0))
                {
                    continue;
                }

                if (pSeg.isOn(point, ref iparam, tol))
                {
                    if (tangent != null)
                    {
                        CommonArray<RegionVector2D> deriv = new CommonArray<RegionVector2D>();
                        pSeg.geometry().evalPoint(iparam, 1, ref deriv);
                        if (deriv.size() != 0)
                        {
                            tangent = deriv[0];
                        }
                        else
                        {
                            tangent.set(0.0, 0.0);
                        }
                    }

                    bIsOn = true;
                }
            }

            return bIsOn;
        }

        /// <summary>
        /// True when this path's box fits in the other's and five sample points of every segment
        /// lie on the other path.
        /// </summary>
        public bool isOn(RegionPath pPath, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            bool bIsOn = false;
            if (pPath != null)
            {
                RegionExtents pthExtents = this.extents();
                RegionExtents otherExtents = pPath.extents();
                if (otherExtents.contains(pthExtents, tol.equalPoint()))
                {
                    RegionVector2D tangent = new RegionVector2D();

                    for (var i = First; i != null; i = i.Next)
                    {
                        RegionSegment pSeg = i.Value;

                        CommonArray<RegionPoint2D> points = new CommonArray<RegionPoint2D>();
                        pSeg.getSamplePoints(5, ref points);

                        for (int j = 0; j < 5; j++)
                        {
                            if (!pPath.isOn(points[j], ref tangent, tol))
                            {
                                return false;
                            }
                        }
                    }

                    bIsOn = true;
                }
            }

            return bIsOn;
        }

        /// <summary>
        /// Side test by nearest hit: a line through point along the shot direction is cut with the
        /// path, hits are ordered by absolute line parameter, and the nearest one decides. With
        /// segment tangent t at that hit and v from the hit to point, the answer is whether t's
        /// perpendicular has a positive dot product with v. When t and v are parallel, 0.1 is added
        /// to the direction's x and the shot repeated, up to 10 times; no hit or no decision
        /// returns false.
        /// </summary>
        public bool isOnLeft(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionUtil.miniAssert(Count > 0);

            int count = 0;
            int loops = 10;

            var rayShotDirection = m_RayShotDir;
            if (rayShotDirection.isZeroLength(null))
            {
                rayShotDirection = RegionVector2D.kXAxis();
            }
            rayShotDirection.normalize(null);

            while (count < loops)
            {
                RegionSegment pSeg = null;
                RegionLine rayShot = new RegionLine(point, rayShotDirection);
                // The set treats ray parameters within equalReal as one, so of two hits equally
                // far on opposite sides of point only the first added is kept.
                RegionRaySegmentIntersectionSet intSet = new RegionRaySegmentIntersectionSet(tol.equalReal());

                for (var i = First; i != null; i = i.Next)
                {
                    pSeg = i.Value;
                    if (pSeg == null)
                    {
                        throw new InvalidOperationException();
                    }

                    try
                    {
                        RegionCurveCurveInt ccIntersector =
                            new RegionCurveCurveInt(rayShot, pSeg.geometry(),
                                null, new RegionInterval(pSeg.start(), pSeg.end(), 1e-09), tol);

                        int numOfPoints = ccIntersector.numIntPoints();
                        if (numOfPoints != 0)
                        {
                            double iParam1 = 0;
                            double iParam2 = 0;
                            for (int j = 0; j < numOfPoints; j++)
                            {
                                ccIntersector.getIntParams(j, ref iParam1, ref iParam2);
                                if (pSeg.isOutOfBound(ref iParam2) == false)
                                {
                                    intSet.Add(new RegionRaySegmentIntersection(iParam1, iParam2,
                                        ccIntersector.intPoint(j), pSeg));
                                }
                            }
                        }
                    }
                    catch
                    {
                        throw new InvalidOperationException();
                    }
                }

                if (intSet.Count() == 0)
                {
                    break;
                }

                var firstHitRecord = intSet.getFirstHitRecord();
                RegionUtil.miniAssert(firstHitRecord.segment() != null);
                var pSegment = firstHitRecord.segment();
                var intPoint = firstHitRecord.intPoint();
                var point_intPoint = point - intPoint;
                var tgtVector = pSegment.getTangentDirection(firstHitRecord.segmentParameter());
                if (!tgtVector.isParallelTo(point_intPoint, null))
                {
                    return tgtVector.perpVector().dotProduct(point_intPoint) > 0;
                }

                rayShotDirection.x += 0.1;
                ++count;
            }

            return false;
        }

        /// <summary>
        /// True when the segment is one of this path's own objects, equal to one of its segments,
        /// or fully overlapped by one; otherwise the partial overlap test decides.
        /// </summary>
        public bool isOn(RegionSegment pSegment, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (pSegment == null)
            {
                return false;
            }

            RegionSegment currentSide;
            for (var i = First; i != null; i = i.Next)
            {
                currentSide = i.Value;
                if (currentSide == null)
                {
                    continue;
                }

                if ((pSegment == currentSide) || currentSide.isEqualTo(pSegment, tol) ||
                    pSegment.isFullOverlapWith(currentSide, tol))
                {
                    return true;
                }
            }

            return isOverlapWith(pSegment, tol);
        }

        /// <summary>
        /// Finds whether pSegment runs along this path for some stretch. Its hits with the path are
        /// sorted by parameter, at least two are needed, and around each hit on the path the
        /// midpoints of the spans to the previous and next hit, or to the segment ends, are tested.
        /// A midpoint on the path with parallel tangents means overlap: for pSegment over 0 to 10
        /// with hits at 3 and 7 and shared curve between them, the hit at 3 tests 1.5, which fails,
        /// then 5, which passes.
        /// </summary>
        public bool isOverlapWith(RegionSegment pSegment, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (pSegment == null || m_Extents.isDisjoint(pSegment.extents(), tol.equalPoint()))
            {
                return false;
            }

            CommonArray<double> paramArray = new CommonArray<double>();
            int numOfIntPts = intersectWith(pSegment, ref paramArray, tol);

            if (numOfIntPts > 1)
            {
                RegionPoint2D pointOnCurve = new RegionPoint2D();
                RegionVector2D tangent1 = new RegionVector2D();
                RegionVector2D tangent2 = new RegionVector2D();
                double tempPara, newPara1, newPara2;
                double startParam = pSegment.start();
                for (int i = 0; i < numOfIntPts; i++)
                {
                    newPara1 = paramArray[i];
                    newPara2 = (i < numOfIntPts - 1) ? paramArray[i + 1] : pSegment.end();

                    pointOnCurve = pSegment.evalPoint(newPara1, ref tangent1);

                    if (!isOn(pointOnCurve, ref tangent2, tol))
                    {
                        startParam = paramArray[i];
                        continue;
                    }

                    tempPara = (paramArray[i] - startParam) / 2;
                    if (!CommonTol.isZero(tempPara, tol.equalReal()))
                    {
                        newPara1 = paramArray[i] - tempPara;
                        pointOnCurve = pSegment.evalPoint(newPara1, ref tangent1);
                        if (isOn(pointOnCurve, ref tangent2, tol) && tangent1.isParallelTo(tangent2, tol))
                        {
                            return true;
                        }
                    }

                    tempPara = (newPara2 - paramArray[i]) / 2;
                    if (!CommonTol.isZero(tempPara, tol.equalReal()))
                    {
                        newPara1 = paramArray[i] + tempPara;
                        pointOnCurve = pSegment.evalPoint(newPara1, ref tangent1);
                        if (isOn(pointOnCurve, ref tangent2, tol) && tangent1.isParallelTo(tangent2, tol))
                        {
                            return true;
                        }
                    }

                    startParam = paramArray[i];
                }
            }

            return false;
        }

        public bool isCounterClockwise()
        {
            RegionUtil.miniAssert(m_bClosed);

            double sampling_interval = 0.1;
            RegionSegment pSeg = null;

            CommonArray<RegionPoint2D> points = new CommonArray<RegionPoint2D>();
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;

                CommonArray<RegionPoint2D> _points = new CommonArray<RegionPoint2D>();
                pSeg.geometry().getSamplePoints(pSeg.start(), pSeg.end(), sampling_interval, ref _points);

                points.append(_points);
            }

            if (points.First().isEqualTo(points.Last(), null) == false)
            {
                points.append(points.First());
            }

            double area = 0;
            for (int k = 0; k < points.size() - 2; k++)
            {
                var pt1 = points[k];
                var pt2 = points[k + 1];
                area += ((pt1.y + pt2.y) * (pt2.x - pt1.x)) / 2;
            }

            return (area > 0);
        }

        public bool isNull()
        {
            return this.Count() == 0;
        }

        /// <summary>
        /// True when every segment is linear and parallel to the first one's line; an empty path is
        /// true and a null segment false.
        /// </summary>
        public bool isStraightLine()
        {
            int count = 0;
            var line1 = new RegionLine();
            var line2 = new RegionLine();

            for (var i = First; i != null; i = i.Next)
            {
                var seg = i.Value;
                if (seg == null)
                {
                    return false;
                }
                if (seg.geometry().isLinear(ref line2, null) == false)
                {
                    return false;
                }

                if (count == 0)
                    line1 = line2;
                else
                {
                    if (line1.isParallelTo(line2, null) == false)
                    {
                        return false;
                    }
                }

                ++count;
            }

            return true;
        }

        /// <summary>
        /// Checks that each segment starts where the previous one ends within tol; the joint from
        /// the last segment back to the first is not checked, and paths of zero or one segment
        /// pass.
        /// </summary>
        public bool isValid(CommonTol tol)
        {
            int numOfSegs = size();
            if (numOfSegs > 1)
            {
                RegionPoint2D prevStart = new RegionPoint2D();
                RegionPoint2D prevEnd = new RegionPoint2D();
                RegionPoint2D currStart = new RegionPoint2D();
                RegionPoint2D currEnd = new RegionPoint2D();
                var iter = First;

                firstSegment().getEndPoints(ref prevStart, ref prevEnd);

                while (iter != null && iter.Next != null)
                {
                    iter = iter.Next;
                    iter.Value.getEndPoints(ref currStart, ref currEnd);
                    if (prevEnd.isEqualTo(currStart, tol) == false)
                    {
                        return false;
                    }

                    prevEnd = currEnd;
                }
            }

            return true;
        }

        public bool isOnVertex(RegionPoint2D point, CommonTol tol = null)
        {
            return ((m_pStartVertex != null) && point.isEqualTo(m_pStartVertex.point(), tol) ||
                    (m_pEndVertex != null) && point.isEqualTo(m_pEndVertex.point(), tol));
        }

        /// <summary>
        /// The list's box must fit inside this box before each path is tested with the single-path
        /// overload.
        /// </summary>
        public bool isEnclosing(ref RegionPathList pathList, CommonTol tol = null)
        {
            var extents = pathList.extents();
            if (m_Extents.contains(extents, tol.equalPoint()))
            {
                for (var i = pathList.First; i != null; i = i.Next)
                {
                    if (isEnclosing(i.Value, tol) == false)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs this path closed and pPath non-null, otherwise throws. After a box check, a closed
        /// pPath must have its enclosed point strictly inside; then the first four of five sample
        /// points on every segment of pPath must not be outside, so points on this boundary are
        /// allowed.
        /// </summary>
        public bool isEnclosing(RegionPath pPath, CommonTol tol = null)
        {
            if (isClosed() == false || pPath == null)
            {
                throw new InvalidOperationException();
            }

            bool bClosed = pPath.isClosed();
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (m_Extents.contains(pPath.m_Extents, tol.equalPoint()))
            {
                if (bClosed && classifyPoint(pPath.getPointEnclosed(), tol) !=
                    PosClass.kInPath)
                {
                    return false;
                }
                else
                {
                    RegionSegment pSeg = null;
                    for (var i = pPath.First; i != null; i = i.Next)
                    {
                        pSeg = i.Value;
                        if (pSeg == null)
                        {
                            throw new InvalidOperationException();
                        }

                        CommonArray<RegionPoint2D> points = new CommonArray<RegionPoint2D>();
                        pSeg.getSamplePoints(5, ref points);
                        for (int k = 0; k < 4; k++)
                        {
                            if (classifyPoint(points[k], tol) == PosClass.kOutPath)
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only strictly inside counts; a point on the boundary or an open path gives false.
        /// </summary>
        public bool isEnclosing(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (isClosed() == false || classifyPoint(point, tol) != PosClass.kInPath)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the line segment meets the path at a point that is not an end of either, where
        /// the path's tangent is not parallel to the line. Touches at ends and runs along the line
        /// therefore do not count.
        /// </summary>
        public bool isCrossedBy(RegionLineSeg line, CommonTol tol = null)
        {
            var xLine = line;

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (m_Extents.isDisjoint(xLine.getOrthoExtents(), tol.equalPoint()))
            {
                return false;
            }

            // The line is wrapped as a bridge-curve segment so the segment intersection routine
            // can be used on it.
            RegionSegment pSegment = new RegionSegment(new RegionBridgeCurve(line.startPoint(), line.endPoint()),
                m_Tolerance, IRegionBuilder.Curve.Dir.kForward);

            RegionSegment pSeg = null;
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                RegionUtil.miniAssert(pSeg != null);
                CommonArray<double> intPoints1 = new CommonArray<double>();
                CommonArray<double> intPoints2 = new CommonArray<double>();
                if (pSeg.getIntersections(pSegment, ref intPoints1, ref intPoints2, tol) != 0)
                {
                    RegionUtil.miniAssert(intPoints1.size() == intPoints2.size());
                    for (int j = 0; j < intPoints1.size(); j++)
                    {
                        if (CommonTol.EqualDouble(intPoints1[j], pSeg.start(), 1.0e-10) ||
                            CommonTol.EqualDouble(intPoints1[j], pSeg.end(), 1.0e-10) ||
                            CommonTol.EqualDouble(intPoints2[j], pSegment.start(), 1.0e-10) ||
                            CommonTol.EqualDouble(intPoints2[j], pSegment.end(), 1.0e-10))
                        {
                            continue;
                        }

                        RegionVector2D tangent = new RegionVector2D();
                        pSeg.evalPoint(intPoints1[j], ref tangent);
                        if (!tangent.isParallelTo(xLine.direction()))
                        {
                            return true;
                        }
                    }
                }
            }

            pSegment = null;
            return false;
        }

        /// <summary>
        /// Box reject, then true at the first segment that reports an intersection; null segments
        /// are skipped.
        /// </summary>
        public bool isIntersectingWith(RegionLineSeg line, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            var xLine = line;
            if (m_Extents.isDisjoint(xLine.getOrthoExtents(), tol.equalPoint()))
            {
                return false;
            }

            RegionSegment pSeg = null;
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                if (pSeg == null)
                {
                    continue;
                }

                if (pSeg.isIntersectingWith(line, tol))
                {
                    return true;
                }
            }

            return false;
        }

        public bool isIntersectingWith(RegionSegment pSegment, CommonTol tol = null)
        {
            if (pSegment == null)
            {
                return false;
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (m_Extents.isDisjoint(pSegment.extents(), tol.equalPoint()))
            {
                return false;
            }

            RegionSegment pSeg = null;
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                if (pSeg == null)
                {
                    continue;
                }

                if (pSeg.isIntersectingWith(pSegment, tol))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Box reject, then every segment pair is tried until one intersects.
        /// </summary>
        public bool isIntersectingWith(RegionPath pPath, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            int count = 0;

            if (m_Extents.isDisjoint(pPath.extents(), tol.equalPoint()))
            {
                return false;
            }

            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }
                for (var j = pPath.First; j != null; j = j.Next)
                {
                    RegionSegment pOtherSeg = j.Value;
                    if (pOtherSeg == null)
                    {
                        throw new InvalidOperationException();
                    }
                    if (pSeg.isIntersectingWith(pOtherSeg, tol))
                    {
                        return true;
                    }
                    ++count;
                }
            }

            return false;
        }

        public bool isSelfIntersecting(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            int size = this.size();
            if (size > 0)
            {
                CommonArray<RegionSegment> pSegSet = new CommonArray<RegionSegment>();

                for (var i = First; i != null; i = i.Next)
                {
                    RegionSegment pSeg = i.Value;
                    pSegSet.append(pSeg);

                    CommonArray<double> ints = new CommonArray<double>();
                    if (pSeg.geometry().getSelfIntersections(ref ints, tol))
                    {
                        for (int j = 0; j < ints.size(); j++)
                        {
                            if (CommonTol.EqualDouble(ints[j], pSeg.start() - tol.equalReal(), tol.equalReal())
                                && CommonTol.EqualDouble(ints[j], pSeg.end() + tol.equalReal(), tol.equalReal()))
                            {
                                return true;
                            }
                        }
                    }
                }

                if (size > 1)
                {
                    RegionSegment pSeg1 = null;
                    RegionSegment pSeg2 = null;

                    for (int i = 0; i < pSegSet.size(); i++)
                    {
                        pSeg1 = pSegSet[i];
                        for (int j = i + 1; j < pSegSet.size(); j++)
                        {
                            pSeg2 = pSegSet[j];
                            CommonArray<double> m_SegIntPoints1 = new CommonArray<double>();
                            CommonArray<double> m_SegIntPoints2 = new CommonArray<double>();
                            if (pSeg1.getIntersections(pSeg2, ref m_SegIntPoints1, ref m_SegIntPoints2, tol) != 0)
                            {
                                RegionUtil.miniAssert(m_SegIntPoints1.size() == m_SegIntPoints2.size());
                                if (j == i + 1)
                                {
                                    for (int k = 0; k < m_SegIntPoints1.size(); k++)
                                    {
                                        if (!CommonTol.EqualDouble(m_SegIntPoints1[k], pSeg1.end(), tol.equalReal())
                                            && !CommonTol.EqualDouble(m_SegIntPoints2[k], pSeg2.start(), tol.equalReal()))
                                            return true;
                                    }
                                }
                                else if (isClosed() && i == 0 && j == pSegSet.size() - 1)
                                {
                                    for (int k = 0; k < m_SegIntPoints1.size(); k++)
                                    {
                                        if (!CommonTol.EqualDouble(m_SegIntPoints1[k], pSeg1.start(), tol.equalReal())
                                            && !CommonTol.EqualDouble(m_SegIntPoints2[k], pSeg2.end(), tol.equalReal()))
                                            return true;
                                    }
                                }
                                else
                                {
                                    // Segments that are not neighbours share no joint, so any hit
                                    // between them answers true.
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when any segment of pOther overlaps this path for some stretch.
        /// </summary>
        public bool isPartialOverlapWith(RegionPath pOther, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (pOther == null || m_Extents.isDisjoint(pOther.m_Extents, tol.equalPoint()))
            {
                return false;
            }

            for (var iter = pOther.First; iter != null; iter = iter.Next)
            {
                if (isOverlapWith(iter.Value, tol))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests whether two paths cover the same curves. Closed flags must agree; a path that is
        /// the other's partner loop matches at once; tight boxes must be equal; open paths must
        /// share both ends in either order, and two single line segments that do are enough.
        /// Otherwise samples taken every 0.01 are compared.
        /// </summary>
        public bool isFullOverlapWith(RegionPath pOther, CommonTol tol = null)
        {
            if (pOther == null || isClosed() != pOther.isClosed())
            {
                return false;
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }


            if ((m_pPartnerLoop != null && pOther == m_pPartnerLoop) ||
                (pOther.m_pPartnerLoop != null && this == pOther.m_pPartnerLoop))
            {
                return true;
            }

            RegionExtents ext1 = getExtents(true);
            RegionExtents ext2 = pOther.getExtents(true);
            if (!ext1.isEqualTo(ext2, tol.equalPoint()))
            {
                return false;
            }

            bool bClosed = isClosed();
            if (!bClosed)
            {
                bool bSameEnds = true;

                if (m_pStartVertex != null && m_pEndVertex != null &&
                    pOther.m_pStartVertex != null && pOther.m_pEndVertex != null)
                {
                    bSameEnds = ((m_pStartVertex == pOther.m_pStartVertex &&
                                m_pEndVertex == pOther.m_pEndVertex) ||
                               (m_pStartVertex == pOther.m_pEndVertex &&
                                pOther.m_pStartVertex == m_pEndVertex));
                }
                else
                {
                    RegionPoint2D ptA1 = new RegionPoint2D();
                    RegionPoint2D ptA2 = new RegionPoint2D();
                    RegionPoint2D ptB1 = new RegionPoint2D();
                    RegionPoint2D ptB2 = new RegionPoint2D();

                    if (!getEndPoints(ref ptA1, ref ptA2) ||
                        !pOther.getEndPoints(ref ptB1, ref ptB2))
                    {
                        return false;
                    }

                    bSameEnds = ((ptA1.isEqualTo(ptB1, tol) && ptA2.isEqualTo(ptB2, tol)) ||
                               (ptA2.isEqualTo(ptB1, tol) && ptA1.isEqualTo(ptB2, tol)));
                }

                if (!bSameEnds)
                {
                    return false;
                }

                if (isLine() && pOther.isLine())
                {
                    return true;
                }
            }

            double sampInt = 0.01;
            CommonArray<RegionPoint2D> pts1 = new CommonArray<RegionPoint2D>();
            CommonArray<RegionPoint2D> pts2 = new CommonArray<RegionPoint2D>();
            CommonArray<RegionVector2D> tans1 = new CommonArray<RegionVector2D>();
            CommonArray<RegionVector2D> tans2 = new CommonArray<RegionVector2D>();

            this.getSamplePoints(sampInt, ref pts1, ref tans1);
            pOther.getSamplePoints(sampInt, ref pts2, ref tans2);

            int size1 = pts1.size();
            int size2 = pts2.size();

            RegionVector2D tan1=new RegionVector2D();
            RegionVector2D tan2=new RegionVector2D();
            
            getStartDerivatives(ref tan1);
            pOther.getStartDerivatives(ref tan2);

            // Unequal sample counts: every interior sample of the denser path must lie on the
            // other path with a tangent of the same zero-ness and, when non-zero, parallel to it.
            if (size1 > size2)
            {
                for (int k = 1; k < size1 - 1; k++)
                {
                    tan1 = tans1[k];
                    if (!pOther.isOn(pts1[k], ref tan2, tol))
                    {
                        return false;
                    }

                    bool bZeroSize1, bZeroSize2;
                    bZeroSize1 = tan1.isZeroLength(tol);
                    bZeroSize2 = tan2.isZeroLength(tol);
                    if (bZeroSize1 != bZeroSize2)
                    {
                        return false;
                    }
                    if (!bZeroSize1 && !tan1.isParallelTo(tan2, tol))
                    {
                        return false;
                    }
                }
            }
            else if (size1 < size2)
            {
                for (int k = 1; k < size2 - 1; k++)
                {
                    tan2 = tans2[k];
                    if (!isOn(pts2[k], ref tan1, tol))
                    {
                        return false;
                    }

                    bool bZeroSize1, bZeroSize2;
                    bZeroSize1 = tan1.isZeroLength(tol);
                    bZeroSize2 = tan2.isZeroLength(tol);
                    if (bZeroSize1 != bZeroSize2)
                    {
                        return false;
                    }
                    if (!bZeroSize1 && !tan1.isParallelTo(tan2, tol))
                    {
                        return false;
                    }
                }
            }
            else
            {
                CommonArray<RegionPoint2D> thisPoints = new CommonArray<RegionPoint2D>();
                if (bClosed)
                {
                    int sampleCount = size1;
                    int index2 = -1;
                    for (int k = 0; k < sampleCount; k++)
                    {
                        if (pts1[0].isEqualTo(pts2[k], tol))
                        {
                            index2 = k;
                            break;
                        }
                    }

                    if (index2 == -1)
                    {
                        return false;
                    }

                    if (index2 > 0)
                    {
                        int index;
                        for (int k = 1; k < sampleCount; k++)
                        {
                            index = k + index2;
                            if (index >= sampleCount)
                            {
                                index = index - sampleCount;
                            }
                            thisPoints.append(pts2[index]);
                        }
                    }
                    else
                    {
                        thisPoints = pts2;
                    }
                }
                else
                {
                    thisPoints = pts2;
                }

                if (pts1 != thisPoints)
                {
                    thisPoints.reverse();
                    if (pts1 != thisPoints)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks next() from pPath for at most 10000 steps and reports whether this path is met
        /// before the chain ends or returns to pPath. pPath itself counts only when the chain is a
        /// ring through it.
        /// </summary>
        public bool isAlongChainOf(RegionPath pPath)
        {
            RegionPath pTmp = pPath;
            bool bFound = false;
            if (pTmp != null)
            {
                for (int i = 0; i < 10000; i++)
                {
                    pTmp = pTmp.next();
                    bFound = (this == pTmp);
                    if (pTmp == null || pTmp == pPath || bFound)
                    {
                        break;
                    }
                }
            }

            return bFound;
        }

        /// <summary>
        /// Decides whether point is a turning point of the path. At a joint it compares the
        /// incoming direction, from the previous segment's end or the last segment's for the first
        /// joint, with the outgoing one, and a dot product of 0 or less counts; inside a segment a
        /// tangent parallel to the x axis counts. For (0,1)-(1,0)-(2,1) at (1,0), (1,-1)·(1,1) = 0
        /// makes it a turning point.
        /// </summary>
        public bool isLocalMinMaxPoint(RegionPoint2D point)
        {
            bool bIsLocal = false;

            RegionSegment pPrev = null;
            RegionSegment pSeg = null;

            for (var iter = First; iter != null; iter = iter.Next)
            {
                pSeg = iter.Value;
                if (pSeg.extents().contains(point, 0.0) == false)
                {
                    continue;
                }

                CommonArray<RegionVector2D> derivs = new CommonArray<RegionVector2D>();
                RegionPoint2D startPoint;
                RegionPoint2D endPoint;
                startPoint = new RegionPoint2D();
                endPoint = new RegionPoint2D();
                if (pSeg.getEndPoints(ref startPoint, ref endPoint))
                {
                    if (point.isEqualTo(startPoint))
                    {
                        if (iter == First)
                        {
                            pPrev = this.Last();
                        }

                        if (pPrev == null)
                        {
                            throw new InvalidOperationException();
                        }

                        pPrev.geometry().evalPoint(pPrev.end(), 1, ref derivs);
                        RegionVector2D firstDeriv = derivs[0];

                        pSeg.geometry().evalPoint(pSeg.start(), 1, ref derivs);
                        RegionVector2D thisDeriv = derivs[0];

                        if (firstDeriv.dotProduct(thisDeriv) > 0.0)
                        {
                            continue;
                        }
                        else
                        {
                            bIsLocal = true;
                            break;
                        }
                    }
                    else if (point.isEqualTo(endPoint))
                    {
                        // The segment ending at point becomes the incoming one for the joint test
                        // on the next segment.
                        pPrev = pSeg;
                    }
                    else
                    {
                        double iParam = 0.0;
                        if (pSeg.isOn(point, ref iParam))
                        {
                            pSeg.geometry().evalPoint(iParam, 1, ref derivs);
                            if ((derivs[0]).isParallelTo(RegionVector2D.kXAxis()))
                            {
                                bIsLocal = true;
                            }

                            break;
                        }
                    }
                }
            }

            return bIsLocal;
        }

        public bool isSplittable()
        {
            if (Count == 0)
            {
                m_bSplittable = false;
            }
            return m_bSplittable;
        }

        public bool isLine()
        {
            return (Count == 1 &&
                    this.First().geometry().type() == RegionEntity.Type.kLineSeg);
        }

        public bool isSingleLinkedPath()
        {
            return (m_pPartner == null || m_pPartner == this);
        }

        /// <summary>
        /// Degenerate means both ends coincide and the tight box's diagonal equals that near-zero
        /// gap within the point tolerance, so the whole path fits in a point-sized box.
        /// </summary>
        public bool isDegenerate(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionPoint2D startPoint = new RegionPoint2D();
            RegionPoint2D endPoint = new RegionPoint2D();
            if (getEndPoints(ref startPoint, ref endPoint) && startPoint.isEqualTo(endPoint, tol))
            {
                double curveLength = startPoint.distanceTo(endPoint);
                return CommonTol.EqualDouble(getExtents(true).diagonalLength(), curveLength, tol.equalPoint());
            }

            return false;
        }

        public bool isSelfOverlap(CommonTol tol = null)
        {
            if (Count > 1)
            {
                RegionSegment seg1 = null, seg2 = null;
                CommonArray<RegionPoint2D> points2 = new CommonArray<RegionPoint2D>();
                for (var iter = First; iter != null; iter = iter.Next)
                {
                    seg1 = iter.Value;
                    seg1.getSamplePoints(5, ref points2);

                    for (var iter2 = First; iter2 != null; iter2 = iter2.Next)
                    {
                        seg2 = iter2.Value;
                        if (seg1 == seg2 || seg1.extents().isDisjoint(seg2.extents(), tol.equalPoint()))
                            continue;

                        double tmp = 0.0;
                        for (int i = 1; i < points2.size(); i++)
                        {
                            if (!seg2.isOn(points2[i], ref tmp, tol))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        public virtual bool isClosed()
        {
            return m_bClosed;
        }

        public virtual int numOfSegments()
        {
            return Count;
        }

        public virtual void getSegments(ref CommonArray<IRegionBuilder.Segment> segments)
        {
            for (var iter = First; iter != null; iter = iter.Next)
            {
                segments.AddLast(iter.Value);
            }
        }

        /// <summary>
        /// A seam exists when one vertex is both start and end, or after a cut at the seam.
        /// </summary>
        public bool hasSeam()
        {
            return ((m_pStartVertex != null && m_pStartVertex == m_pEndVertex) || m_bSplitAtSeam);
        }

        public bool hasGap()
        {
            return m_bHasGap;
        }

        /// <summary>
        /// An empty path counts as bounded.
        /// </summary>
        public bool isBoundedAtEnd()
        {
            if (Count != 0)
            {
                RegionSegment pSeg = Last.Value;
                if (pSeg == null)
                {
                    RegionUtil.miniAssert(pSeg != null);
                    throw new InvalidOperationException();
                }

                return pSeg.isBoundedAtEnd();
            }

            return true;
        }

        public bool isBoundedAtStart()
        {
            if (Count != 0)
            {
                RegionSegment pSeg = First.Value;
                if (pSeg == null)
                {
                    RegionUtil.miniAssert(pSeg != null);
                    throw new InvalidOperationException();
                }

                return pSeg.isBoundedAtStart();
            }

            return true;
        }

        public bool isBounded()
        {
            return isBoundedAtEnd() && isBoundedAtStart();
        }

        /// <summary>
        /// Vertex positions win over segment geometry when both vertices are set; otherwise the
        /// first segment's start and the last segment's end are used. An empty path without
        /// vertices returns false and leaves both outputs as passed.
        /// </summary>
        public bool getEndPoints(ref RegionPoint2D startPoint, ref RegionPoint2D endPoint)
        {
            if ((m_pStartVertex != null) && (m_pEndVertex != null))
            {
                startPoint = m_pStartVertex.point();
                endPoint = m_pEndVertex.point();
                return true;
            }
            else if (Count == 1)
            {
                return this.First().getEndPoints(ref startPoint, ref endPoint);
            }
            else if (Count > 1)
            {
                RegionPoint2D point = new RegionPoint2D();
                return this.First().getEndPoints(ref startPoint, ref point) && this.Last().getEndPoints(ref point, ref endPoint);
            }

            return false;
        }

        /// <summary>
        /// Sums segment lengths, skipping nulls. ElementAt walks the linked list from the head each
        /// time, so the loop costs quadratic time in the segment count.
        /// </summary>
        public double length()
        {
            double len = 0.0;
            for (int i = 0; i < Count; ++i)
            {
                RegionSegment pSeg = this.ElementAt(i);
                if (pSeg != null)
                {
                    len += pSeg.length();
                }
            }

            return len;
        }

        /// <summary>
        /// Distance between the ends, 0 when they cannot be found.
        /// </summary>
        public double endsDistance()
        {
            if (m_pStartVertex != null && m_pEndVertex != null)
            {
                return m_pStartVertex.point().distanceTo(m_pEndVertex.point());
            }

            RegionPoint2D startPoint = new RegionPoint2D();
            RegionPoint2D endPoint = new RegionPoint2D();
            if (getEndPoints(ref startPoint, ref endPoint) == false)
            {
                return 0.0;
            }

            return startPoint.distanceTo(endPoint);
        }

        public void invalidateExtents()
        {
            m_Extents.invalidate();
        }

        /// <summary>
        /// Rebuilds the box from scratch, letting each segment refresh its own box first; the first
        /// segment's box is copied and the rest are united into it. An empty path leaves the box
        /// invalid. Always returns true.
        /// </summary>
        public bool updateExtents(bool bTightExtents = false)
        {
            m_Extents.invalidate();
            if (this.Count() != 0)
            {
                for (var iter = First; iter != null; iter = iter.Next)
                {
                    RegionExtents extents1 = new RegionExtents(iter.Value.updateExtents(bTightExtents));
                    if (iter == First)
                    {
                        m_Extents = extents1;
                    }
                    else
                        m_Extents.unitedWith(extents1);
                }
            }

            return true;
        }

        public void getSamplePoints(double approxEps, ref CommonArray<RegionPoint2D> pointArray)
        {
            CommonArray<RegionVector2D> normalArray = null;

            getSamplePoints(approxEps, ref pointArray, ref normalArray);
        }

        public void getSamplePoints(double approxEps, ref CommonArray<RegionPoint2D> pointArray,
            ref CommonArray<RegionVector2D> tangentArray)
        {
            if (this.Count() != 0)
            {
                RegionSegment pSeg = null;
                for (var iter = First; iter != null; iter = iter.Next)
                {
                    pSeg = iter.Value;
                    if (pSeg == null)
                    {
                        throw (new InvalidOperationException());
                    }

                    pSeg.getSamplePoints(approxEps, ref pointArray, ref tangentArray);
                }
            }
        }

        public void setExtents(RegionExtents ext)
        {
            m_Extents = new RegionExtents(ext);
        }

        /// <summary>
        /// A tight request rebuilds the box with tight segment boxes, returns it, and restores the
        /// previously stored box, so m_Extents stays as it was, though each segment's own box is
        /// refreshed.
        /// </summary>
        public RegionExtents getExtents(bool bTightExtents)
        {
            RegionExtents tmpExt = new RegionExtents(m_Extents);

            if (bTightExtents)
            {
                RegionExtents pExtents = new RegionExtents(m_Extents);
                invalidateExtents();
                updateExtents(true);
                tmpExt = m_Extents;
                m_Extents = pExtents;
            }

            return tmpExt;
        }

        /// <summary>
        /// Recomputes a stale box with loose segment boxes and hands out a copy, so callers cannot
        /// change the stored box.
        /// </summary>
        public virtual RegionExtents extents()
        {
            if (!m_Extents.isValid())
                updateExtents();
            return (new RegionExtents(m_Extents));
        }

        public void setRayShotDir(RegionVector2D shotDir)
        {
            m_RayShotDir = shotDir;
        }

        public RegionVector2D rayShotDir()
        {
            return m_RayShotDir;
        }

        public CommonArray<RegionPath> overlappingPaths()
        {
            return m_OverlappingPaths;
        }

        /// <summary>
        /// Overwrites the identity, so equality, hashing and ordering change with it.
        /// </summary>
        public void setLoopIndex(int index)
        {
            m_Identity = index;
        }

        public int loopIndex()
        {
            return m_Identity;
        }

        #endregion


        #region private member functions

        /// <summary>
        /// Copying a path is not supported: this constructor always throws.
        /// </summary>
        private RegionPath(RegionPath path)
        {
            SelfCopyOperator(path);
        }

        private void SelfCopyOperator(RegionPath path)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Sorts the paths of trimmedPathList against this closed path, keeping the insiders or the
        /// outsiders. Each path is taken off the list; disjoint ones are outside, ones fully
        /// overlapping this path are dropped, and crossing ones are split with every piece judged
        /// by its interior point. Only kInPath or kOutPath match a mode, so pieces on the boundary
        /// go in neither, and a piece overlapping one already kept is skipped. Returns the total
        /// number of cuts.
        /// </summary>
        private int clip(ref RegionPathList trimmedPathList, ref RegionPathList result, bool bKeepInsider,
            CommonTol tol = null)
        {
            int totalNumberOfTrimmed = 0;
            if (!isClosed())
            {
                return totalNumberOfTrimmed;
            }

            // Disjoint boxes: either the whole list is outside and becomes the result, counted by
            // its size, or nothing is kept; the list is not drained in this case.
            if (extents().isDisjoint(trimmedPathList.extents()))
            {
                if (!bKeepInsider)
                {
                    result = trimmedPathList;
                    totalNumberOfTrimmed = result.size();
                }

                return totalNumberOfTrimmed;
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionPath pOtherPath = null;
            while (trimmedPathList.size() > 0)
            {
                pOtherPath = trimmedPathList.First();
                trimmedPathList.pop_front();

                if (pOtherPath == this)
                {
                    continue;
                }
                RegionExtents otherExtents = pOtherPath.extents();
                if (m_Extents.isDisjoint(otherExtents))
                {
                    if (!bKeepInsider)
                    {
                        result.push_back(pOtherPath);
                    }
                    else
                    {
                        pOtherPath = null;
                    }

                    continue;
                }
                else if (pOtherPath.isFullOverlapWith(this, tol))
                {
                    pOtherPath = null;
                    continue;
                }

                PosClass posClass;
                // For a line crossing a square while keeping insiders, if 2 cuts are reported,
                // split leaves the first outside part in pOtherPath and puts the inside part and
                // the last outside part in pNewPaths; only the inside part is kept and 2 is added
                // to the total.
                int numOfInt = computeIntersections(pOtherPath, tol);
                if (numOfInt > 0)
                {
                    LinkedList<RegionPath> pNewPaths = new LinkedList<RegionPath>();

                    if (pOtherPath.split(ref pNewPaths, tol) && pNewPaths.Count() > 0)
                    {
                        RegionPath tPath = null;
                        for (var i = pNewPaths.First; i != null; i = i.Next)
                        {
                            tPath = i.Value;

                            posClass = classifyPoint(tPath.getInteriorPoint(), tol);
                            if ((bKeepInsider && posClass == PosClass.kInPath) ||
                                (!bKeepInsider && posClass == PosClass.kOutPath))
                            {
                                if (!result.hasOverlapPath(tPath, tol))
                                {
                                    result.push_back(tPath);
                                }
                                else
                                {
                                    tPath = null;
                                    continue;
                                }
                            }
                            else
                            {
                                tPath = null;
                            }
                        }

                        pNewPaths.Clear();
                    }

                    posClass = classifyPoint(pOtherPath.getInteriorPoint(), tol);
                    if ((bKeepInsider && posClass == PosClass.kInPath) ||
                        (!bKeepInsider && posClass == PosClass.kOutPath))
                    {
                        if (!result.hasOverlapPath(pOtherPath, tol))
                        {
                            result.push_back(pOtherPath);
                        }
                        else
                        {
                            pOtherPath = null;
                        }
                    }
                    else
                    {
                        pOtherPath = null;
                    }

                    totalNumberOfTrimmed += numOfInt;
                    continue;
                }
                else
                {

                    posClass = classifyPoint(pOtherPath.getInteriorPoint(), tol);
                    if ((bKeepInsider && posClass == PosClass.kInPath) ||
                        (!bKeepInsider && posClass == PosClass.kOutPath))
                    {
                        if (!result.hasOverlapPath(pOtherPath, tol))
                        {
                            result.push_back(pOtherPath);
                        }
                        else
                        {
                            pOtherPath = null;
                        }
                    }
                    else
                    {
                        pOtherPath = null;
                        continue;
                    }
                }
            }

            trimmedPathList.Clear();
            return totalNumberOfTrimmed;
        }

        /// <summary>
        /// Cuts this path at point and returns the part after it as a new path, or null. A point at
        /// either end only sets the seam flag. On the segment holding the point, a cut at its start
        /// moves the whole segment, except on the first segment, which returns null; otherwise the
        /// segment is duplicated, ended at t in this path and started at t in the new one. Every
        /// later segment moves to the new path.
        /// </summary>
        private RegionPath splitAt(RegionPoint2D point, CommonTol tol = null)
        {
            RegionPath pNewPath = null;
            RegionPoint2D startPoint = new RegionPoint2D();
            RegionPoint2D endPoint = new RegionPoint2D();

            getEndPoints(ref startPoint, ref endPoint);

            if (point.isEqualTo(startPoint, null) ||
                point.isEqualTo(endPoint, null))
            {
                m_bSplitAtSeam = true;
                return pNewPath;
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            for (var iter = First; iter != null;)
            {
                var pSeg = iter.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                double t = 0.0;
                if (pNewPath != null)
                {
                    pNewPath.addSegment(pSeg);
                    var tmpIter = iter.Next;
                    base.Remove(iter);
                    iter = tmpIter;
                    continue;
                }
                if (pSeg.isOn(point, ref t, tol))
                {
                    if (pNewPath != null)
                    {
                        pNewPath = null;
                    }

                    try
                    {
                        pNewPath = new RegionPath();
                        pNewPath.setPathClass(m_PathClass);
                    }
                    catch
                    {
                        throw new InvalidOperationException();
                    }
                    if (CommonTol.EqualDouble(t, pSeg.start(), tol.equalReal()))
                    {
                        if (iter == First)
                        {
                            if (m_bClosed && hasSeam())
                            {
                                RegionUtil.miniAssert(!hasSeam());
                            }
                            return null;
                        }

                        if (iter == null)
                        {
                            throw new NullReferenceException();
                        }
                        pNewPath.addSegment(pSeg);
                        iter = erase(iter);
                        continue;
                    }

                    RegionSegment pNewSegment = null;
                    try
                    {
                        pNewSegment = new RegionSegment(pSeg);
                    }
                    catch
                    {
                        throw new InvalidOperationException();
                    }
                    pSeg.setEnd(t);
                    pNewSegment.setStart(t);

                    pNewPath.addSegment(pNewSegment);
                }

                iter = iter.Next;
            }

            // On a closed path without a seam the part after the point goes to the front instead,
            // so the loop now begins and ends at point and no new path is returned.
            if (m_bClosed && !hasSeam() && pNewPath != null)
            {
                if (pNewPath.size() != 0)
                {
                    insert(First, pNewPath.First, pNewPath.Last);
                    pNewPath.Clear();
                }

                pNewPath = null;
            }

            getEndPoints(ref startPoint, ref endPoint);
            m_bClosed = startPoint.isEqualTo(endPoint, null);
            // A path whose ends coincide but whose box diagonal is also about zero is only a point
            // and is marked open; both paths' flags are set this way.
            if (m_bClosed && CommonTol.EqualDouble(m_Extents.diagonalLength(), startPoint.distanceTo(endPoint),
                    tol.equalReal()))
            {
                m_bClosed = false;
            }

            if (pNewPath != null)
            {
                RegionUtil.miniAssert(pNewPath.size() != 0);
                pNewPath.getEndPoints(ref startPoint, ref endPoint);
                pNewPath.m_bClosed = startPoint.isEqualTo(endPoint, null);
                if (pNewPath.m_bClosed && CommonTol.EqualDouble(pNewPath.m_Extents.diagonalLength(),
                        startPoint.distanceTo(endPoint), tol.equalReal()))
                {
                    pNewPath.m_bClosed = false;
                }
            }

            RegionUtil.miniAssert(Count != 0);

            return pNewPath;
        }

        /// <summary>
        /// Copies node values into this list: appended when destnode is null, prepended when it is
        /// the first node, and otherwise placed before destnode. The prepend and insert cases walk
        /// back from srcnode_end to the head of its list rather than to srcnode_start; both calls
        /// in this class pass a whole list. Adding each value before the node just inserted keeps
        /// the original order.
        /// </summary>
        private void insert(LinkedListNode<RegionSegment> destnode, LinkedListNode<RegionSegment> srcnode_start,
            LinkedListNode<RegionSegment> srcnode_end)
        {
            if (destnode == null)
            {
                for (var i = srcnode_start; i != srcnode_end.Next; i = i.Next)
                {
                    this.AddLast(i.Value);
                }
            }
            else if (destnode == this.First)
            {
                for (var i = srcnode_end; i != null; i = i.Previous)
                {
                    this.AddFirst(i.Value);
                }
            }
            else
            {
                for (var i = srcnode_end; i != null; i = i.Previous)
                {
                    this.AddBefore(destnode, i.Value);
                    destnode = destnode.Previous;
                }
            }
        }

        /// <summary>
        /// Collects the parameters on pSegment where it meets this path's segments within both
        /// ranges, merging values within 1e-6 and sorting them ascending in the set. Returns how
        /// many remain.
        /// </summary>
        private int intersectWith(RegionSegment pSegment, ref CommonArray<double> paramArray, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            paramArray.clear();

            intersectionSet set2 = new intersectionSet(1e-06);

            RegionSegment pSeg = null;
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                if (pSeg.extents().isDisjoint(pSegment.extents(), tol.equalPoint()))
                {
                    continue;
                }

                RegionCurveCurveInt ccIntersection = new RegionCurveCurveInt(pSeg.geometry(),
                    pSegment.geometry(), new RegionInterval(pSeg.start(), pSeg.end(), 1e-09),
                    new RegionInterval(pSegment.start(), pSegment.end(), 1e-09), tol);

                int numOfPoints = ccIntersection.numIntPoints();
                if (numOfPoints != 0)
                {
                    double iParam1 = 0;
                    double iParam2 = 0;
                    for (int j = 0; j < numOfPoints; j++)
                    {
                        ccIntersection.getIntParams(j, ref iParam1, ref iParam2);
                        if (pSeg.isInBound(ref iParam1) && pSegment.isInBound(ref iParam2))
                        {
                            set2.Add(iParam2);
                        }
                    }
                }
            }

            foreach (var param in set2)
            {
                paramArray.append(param);
            }

            return paramArray.size();
        }

        /// <summary>
        /// Spread of the line parameters where the path meets the line, from smallest to largest:
        /// hits at -2, 1 and 5 give 7. False when there are none.
        /// </summary>
        private bool getMaxDisAlongLine(RegionLine line, CommonTol tol, ref double dis)
        {
            dis = 0.0;
            xDoubleSet paramSet = new xDoubleSet(tol.equalReal());

            for (var i = First; i != null; i = i.Next)
            {
                RegionSegment pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                try
                {
                    RegionCurveCurveInt ccIntersector = new RegionCurveCurveInt(pSeg.geometry(),
                        line, new RegionInterval(pSeg.start(), pSeg.end(), 1e-09),
                        null, m_Tolerance);

                    int numOfPoints = ccIntersector.numIntPoints();
                    if (numOfPoints != 0)
                    {
                        double iParam1 = 0;
                        double iParam2 = 0;
                        for (int j = 0; j < numOfPoints; j++)
                        {
                            ccIntersector.getIntParams(j, ref iParam1, ref iParam2);
                            if (pSeg.isOutOfBound(ref iParam1) == false)
                            {
                                paramSet.Add(iParam2);
                            }
                        }
                    }
                }
                catch
                {
                    throw new InvalidOperationException();
                }
            }

            var paramArray = new CommonArray<double>();
            if (paramSet.getArray(ref paramArray) != 0 && paramArray.size() != 0)
            {
                dis = paramArray[paramArray.size() - 1] - paramArray[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists each recorded cut as its segment's position in the path and its parameter.
        /// </summary>
        private void getIntPoints(ref LinkedList<IntPoint> intPoints)
        {
            intPoints.Clear();

            int j = 0;

            RegionSegment pSeg = null;
            for (var i = First; i != null; i = i.Next)
            {
                pSeg = i.Value;
                if (pSeg == null)
                {
                    throw new InvalidOperationException();
                }

                LinkedList<double> intParams = new LinkedList<double>();
                pSeg.getIntersections(ref intParams);

                for (var k = intParams.First; k != null; k = k.Next)
                {
                    intPoints.AddLast(new IntPoint(j, k.Value));
                }

                ++j;
            }
        }

        /// <summary>
        /// Records point as a cut on the first segment holding it, unless it equals one of the
        /// path's ends. Returns true once a segment holds it, even if the segment declines the cut.
        /// </summary>
        private bool insertIntPointOnCurve(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionPoint2D startPoint = new RegionPoint2D();
            RegionPoint2D endPoint = new RegionPoint2D();

            getEndPoints(ref startPoint, ref endPoint);
            if ((point.isEqualTo(startPoint, null) == false) &&
                (point.isEqualTo(endPoint, null) == false))
            {
                for (var i = First; i != null; i = i.Next)
                {
                    RegionSegment pSeg = i.Value;
                    if (pSeg == null)
                    {
                        throw new InvalidOperationException();
                    }

                    double iParam = 0.0;
                    if (pSeg.isOn(point, ref iParam, tol))
                    {
                        pSeg.addIntersection(iParam, tol.equalReal());

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// At an end vertex joined by several paths, with a partner present, orders the vertex's
        /// paths if needed and returns the start tangent of the path belonging to the covertex
        /// before the partner's start covertex. False when any link is missing or ordering fails.
        /// </summary>
        private bool getNextStartTangent(ref RegionVector2D tangent)
        {
            if (m_pEndVertex != null &&
                m_pEndVertex.numOfPaths() > 1 &&
                m_pPartner != null)
            {
                if (!m_pEndVertex.isOrdered() &&
                    !m_pEndVertex.orderPaths())
                {
                    return false;
                }
                if (m_pPartner.m_pStartCovertex != null &&
                    m_pPartner.m_pStartCovertex.previous() != null)
                {
                    return (m_pPartner.m_pStartCovertex.previous().path().getStartDerivatives(ref tangent));
                }
            }

            return false;
        }

        /// <summary>
        /// Resets the path to an empty, open, unattached state: the cached point, overlap list, box
        /// and all flags are cleared, the start vertex releases it, both vertex references are
        /// dropped, the end one through setEndVertex so its count drops, and chain and partner
        /// links are cut.
        /// </summary>
        private void purge()
        {
            if (m_pPointEnclosed != null)
            {
                m_pPointEnclosed = null;
            }

            m_OverlappingPaths.clear();
            m_Extents.invalidate();
            m_bSplitAtSeam = m_bSplittable = m_bClosed = m_bMarked = false;

            if (m_pStartVertex != null)
            {
                m_pStartVertex.releasePath(this);
            }

            setStartVertex(null);
            setEndVertex(null);
            unlink(true);

            for (var iter = First; iter != null; iter = iter.Next)
            {
                iter.Value = null;
            }

            Clear();
        }


        /// <summary>
        /// Casts a horizontal line through the box centre, then a second one at a random height,
        /// and returns false as soon as two hits on one line fall within equalReal of each other
        /// after sorting.
        /// </summary>
        private bool hasCloseArea(CommonTol tol = null)
        {
            RegionExtents extents = this.extents();
            RegionPoint2D pt = extents.center();
            int i;
            for (i = 0; i < 2; i++)
            {
                RegionLine line = new RegionLine(pt, RegionVector2D.kXAxis());
                LinkedList<double> paramSet = new LinkedList<double>();

                for (var iter = First; iter != null; iter = iter.Next)
                {
                    RegionSegment pSeg = iter.Value;
                    if (pSeg == null)
                    {
                        throw new InvalidOperationException();
                    }

                    try
                    {
                        RegionCurveCurveInt ccIntersector
                            = new RegionCurveCurveInt(pSeg.geometry(),
                                line,
                                new RegionInterval(pSeg.start(), pSeg.end(), 1e-09),
                                null, m_Tolerance);

                        int numOfPoints = ccIntersector.numIntPoints();
                        if (numOfPoints != 0)
                        {
                            double iParam1 = 0;
                            double iParam2 = 0;
                            for (int j = 0; j < numOfPoints; j++)
                            {
                                ccIntersector.getIntParams(j, ref iParam1, ref iParam2);
                                if (pSeg.isOutOfBound(ref iParam1) == false)
                                {
                                    paramSet.AddLast(iParam2);
                                }
                            }
                        }
                    }
                    catch
                    {
                        throw new InvalidOperationException();
                    }
                }

                if (paramSet.Count() > 0)
                {
                    List<double> list = new List<double>();
                    foreach (var param in paramSet)
                    {
                        list.Add(param);
                    }

                    list.Sort();
                    paramSet.Clear();
                    for (int j = 0; j < list.Count(); j++)
                    {
                        paramSet.AddLast(list.ElementAt(j));
                    }

                    var iter = paramSet.First;
                    double dPrev = iter.Value;
                    iter = iter.Next;

                    for (; iter != null; iter = iter.Next)
                    {
                        double dCurr = iter.Value;
                        if (CommonTol.isZero(dCurr - dPrev, tol.equalReal()))
                        {
                            return false;
                        }

                        dPrev = dCurr;
                    }
                }

                pt.y = (double)(extents.minPoint().y +
                                CommonTol.Frand() * extents.yInterval().length());
            }

            return true;
        }

        /// <summary>
        /// Links both sides at once; passing null also clears the former partner's link back to
        /// this path.
        /// </summary>
        private void setPartner(RegionPath pPath)
        {
            if (pPath == null)
            {
                if (m_pPartner != null)
                {
                    m_pPartner.m_pPartner = null;
                }
                m_pPartner = null;
                return;
            }

            m_pPartner = pPath;
            pPath.m_pPartner = this;
        }

        #endregion

        /// <summary>
        /// Written by every new RegionSegmentSet and RegionRaySegmentIntersectionSet;
        /// RegionParameterComparisonFunc and RegionIntersectionComparisionFunc read it, so they use
        /// the tolerance of the most recently created set.
        /// </summary>
        private static double _s_RealTol = 1e-09;

        /// <summary>
        /// A recorded cut as segment position and parameter, as built by getIntPoints.
        /// </summary>
        private class IntPoint
        {
            public IntPoint(int segment, double param)
            {
                m_Segment = segment;
                m_Parameter = param;
            }

            public int segment()
            {
                return m_Segment;
            }

            private double parameter()
            {
                return m_Parameter;
            }

            private int m_Segment;
            private double m_Parameter;
        };

        /// <summary>
        /// Sorted set of doubles that treats values within the tolerance as one, so Add keeps the
        /// first and drops near duplicates: with 1e-6, adding 1.0 then 1.0000005 keeps only 1.0.
        /// Equality within a tolerance is not transitive, so which members of a cluster of close
        /// values survive depends on insertion order.
        /// </summary>
        internal class intersectionSet : SortedSet<double>
        {
            public intersectionSet(double tol) : base(new dblComp(tol))
            {
            }
            
            internal class dblComp : IComparer<double>
            {
                public dblComp(double tol)
                {
                    m_RealTol = tol;
                }
            
                public int Compare(double value1, double value2)
                {
                    if (CommonTol.EqualDouble(value1, value2, m_RealTol))
                    {
                        return 0;
                    }
            
                    if (value1 > value2)
                    {
                        return 1;
                    }
                    else if (value1 < value2)
                    {
                        return -1;
                    }
            
                    return 0;
                }
                
                private double m_RealTol = 1e-09;
            };

        };

        /// <summary>
        /// Same tolerance set with getArray, which appends the values in ascending order to the
        /// given array without clearing it and returns the set's size.
        /// </summary>
        internal class xDoubleSet : SortedSet<double>
        {
            public xDoubleSet(double tol) : base(new dblComp(tol))
            {
            }
            public int getArray(ref CommonArray<double> array)
            {
                // ElementAt on a SortedSet enumerates from the start each time, so this loop is
                // quadratic in the set size.
                for (int iter = 0; iter < this.Count(); iter++)
                {
                    array.append(this.ElementAt(iter));
                }

                return this.Count();
            }

            internal class dblComp : IComparer<double>
            {
                public dblComp(double tol)
                {
                    m_RealTol = tol;
                }
            
                public int Compare(double value1, double value2)
                {
                    if (CommonTol.EqualDouble(value1, value2, m_RealTol))
                    {
                        return 0;
                    }
            
                    if (value1 > value2) 
                    {
                        return 1;
                    }
                    else if (value1 < value2) 
                    {
                        return -1;
                    }
            
                    return 0;
                }
                
                private double m_RealTol = 1e-09;
            }
        };

        /// <summary>
        /// Parameter set tied to one segment; its comparer uses the tolerance passed in, which is
        /// also written to the shared static.
        /// </summary>
        internal class RegionSegmentSet : SortedSet<double>
        {
            private RegionSegment m_pSegment;

            public RegionSegmentSet(RegionSegment pSegment, double tol) : base(new intersectionSet.dblComp(tol))
            {
                m_pSegment = pSegment;
                _s_RealTol = tol;
            }

            #region member function

            /// <summary>
            /// Appends the segment point at the midpoint of each consecutive pair of parameters: 0,
            /// 2 and 6 give points at 1 and 4. Returns the array's total size, including earlier
            /// content.
            /// </summary>
            public int getSegmentInteriorPoints(ref CommonArray<RegionPoint2D> pointArray)
            {
                double iParamPrev = 0.0;
                double iParamCurr = 0.0;

                int index = 0;
                foreach (var param in this)
                {
                    iParamCurr = param;
                    if (index != 0)
                    {
                        pointArray.append(m_pSegment.geometry().evalPoint((iParamCurr + iParamPrev) / 2));
                    }

                    iParamPrev = iParamCurr;
                    ++index;
                }

                return pointArray.size();
            }
			
            /// <summary>
            /// Comparer that reads the shared static tolerance instead of holding one of its own.
            /// </summary>
            internal class RegionParameterComparisonFunc : IComparer<double>
            {
                public RegionParameterComparisonFunc() { }
                public int Compare(double value1, double value2)
                {
                    if (CommonTol.EqualDouble(value1, value2, _s_RealTol))
                    {
                        return 0;
                    }

                    if (value1 > value2)
                    {
                        return 1;
                    }
                    else if (value1 < value2)
                    {
                        return -1;
                    }

                    return 0;
                }
            }
			
            #endregion
        };

        /// <summary>
        /// One ray hit: ray parameter, segment parameter, point and segment.
        /// </summary>
        internal class RegionRaySegmentIntersection
        {
            #region constructors

            public RegionRaySegmentIntersection()
            {
            }

            public RegionRaySegmentIntersection(double rayParam, double segmentParam,
                RegionPoint2D intPoint, RegionSegment pSegment)
            {
                m_RayParam = rayParam;
                m_SegmentParam = segmentParam;
                m_IntPoint = intPoint;
                m_pSegment = pSegment;
            }

            #endregion

            #region member functions

            public void set(double rayParam, double segmentParam, RegionPoint2D intPoint, RegionSegment pSegment)
            {
                m_RayParam = rayParam;
                m_SegmentParam = segmentParam;
                m_IntPoint = intPoint;
                m_pSegment = pSegment;
            }

            public double rayParameter()
            {
                return m_RayParam;
            }

            public double segmentParameter()
            {
                return m_SegmentParam;
            }

            public RegionPoint2D intPoint()
            {
                return m_IntPoint;
            }

            public RegionSegment segment()
            {
                return m_pSegment;
            }

            #endregion

            #region data

            private double m_RayParam;
            private double m_SegmentParam;
            private RegionSegment m_pSegment;
            private RegionPoint2D m_IntPoint = new RegionPoint2D();

            #endregion
        };


        /// <summary>
        /// Orders hits by absolute ray parameter, so the first record is the hit nearest the ray's
        /// origin on either side; hits at equal distance within the shared tolerance collapse to
        /// the first one added.
        /// </summary>
        internal class RegionRaySegmentIntersectionSet : SortedSet<RegionRaySegmentIntersection>
        {
            public RegionRaySegmentIntersectionSet(double tol) : base(new RegionIntersectionComparisionFunc())
            {
                _s_RealTol = tol;
            }

            /// <summary>
            /// Enumerable.First on a sorted set yields its smallest element and throws when the set
            /// is empty; isOnLeft asks only after checking the count.
            /// </summary>
            public RegionRaySegmentIntersection getFirstHitRecord()
            {
                return this.First();
            }
            
            internal class RegionIntersectionComparisionFunc : IComparer<RegionRaySegmentIntersection>
            {
                public RegionIntersectionComparisionFunc()
                {
                }

                public int Compare(RegionRaySegmentIntersection point1, RegionRaySegmentIntersection point2)
                {
                    if (point1 == null || point2 == null)
                    {
                        throw new NullReferenceException();
                    }

                    double value1 = Math.Abs(point1.rayParameter());
                    double value2 = Math.Abs(point2.rayParameter());

                    if (CommonTol.EqualDouble(value1, value2, _s_RealTol))
                    {
                        return 0;
                    }

                    if (value1 > value2)
                    {
                        return 1;
                    }
                    else if (value1 < value2)
                    {
                        return -1;
                    }

                    return 0;
                }
            };
        };

        /// <summary>
        /// Result of getOrientation; kUnknownOrient covers an open path without a reference and a
        /// reference lying on the path.
        /// </summary>
        public enum Orientation
        {
            kUnknownOrient = 0,
            kCountClockwise = 1,
            kClockwise = 2,
        }

        /// <summary>
        /// Carried by every path and copied onto the pieces made by split and splitAt.
        /// </summary>
        public enum PathClass
        {
            kUnkonwn = 0,
            kOuter = 1,
            kInner = 2,
            kTrimmer = 3,
        }

        /// <summary>
        /// Results of classifyPoint and classifySegment.
        /// </summary>
        public enum PosClass
        {
            kUnknownPos = 0,
            kInPath = 1,
            kOnPath = 2,
            kOutPath = 3,
        }
    }
}
