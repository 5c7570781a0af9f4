/*
 * Builds and queries a planar region as a tree: one outer loop, inner loops that act as holes, and
 * inner regions (islands) that sit inside those holes. addLoop routes each new closed path to the
 * region that should own it. The path becomes a hole, turns into a new island when it falls inside
 * an existing hole, or takes the place of a hole it encloses. Acceptance is gated by the
 * RegionBuilder singleton's operation and pick-point state. Boundaries are exposed by index (0 for
 * the outer loop, then the holes), and classifyPoint and the segment collectors walk down into the
 * islands.
 */
using System;
using System.Collections.Generic;
using static AlbeDor.MathLib.Hatch.RegionRegion;
using static AlbeDor.MathLib.Hatch.IRegionBuilder;

namespace AlbeDor.MathLib.Hatch
{
    internal partial class RegionRegion : IRegionBuilder.Region, RegionObject
    {
        /// <summary>
        /// Taken from the shared static counter RegionObjectIds.s_RegionId, so each constructed
        /// region gets the next number after the previous one.
        /// </summary>
        private int m_Identity;
        private Point2d m_pSeedPoint;
        /// <summary>
        /// The hole of the enclosing region that this island lies in. It is null for a top-level
        /// region, which is what isInnerRegion and the island lookup in classifyPoint rely on.
        /// </summary>
        private RegionPath m_pParentLoop;
        private RegionPath m_pOuterLoop;
        /// <summary>
        /// Set by setOuterLoop and by setOuterBoundaryChanged. Nothing else in this class clears
        /// it.
        /// </summary>
        private bool m_bOuterLoopChanged;
        public int identity() { return m_Identity; }

        /// <summary>
        /// Holes of this region. addLoop marks each one kInner before storing it.
        /// </summary>
        private CommonArray<RegionPath> m_InnerLoops = new CommonArray<RegionPath>();
        /// <summary>
        /// Islands: regions whose outer loop lies inside one of this region's holes, each linked
        /// back to that hole through m_pParentLoop.
        /// </summary>
        private CommonArray<RegionRegion> m_InnerRegions = new CommonArray<RegionRegion>();

        /// <summary>
        /// Only stored and returned here. The loop tests in this class take their tolerance from
        /// the paths or from the caller instead.
        /// </summary>
        private CommonTol m_Tolerance = CommonTol.GlobalTol();

        /// <summary>
        /// Marks the given path as kOuter and takes a fresh identity. The path is dereferenced
        /// here, so it must not be null.
        /// </summary>
        public RegionRegion(RegionPath pOuterLoop, RegionPath pParentLoop = null)
        {
            m_pOuterLoop = pOuterLoop;
            m_pParentLoop = pParentLoop;
            pOuterLoop.setPathClass(RegionPath.PathClass.kOuter);
            m_Identity = ++RegionObjectIds.s_RegionId;
        }

        /// <summary>
        /// Calling this constructor always throws, because SelfCopyOperator throws unconditionally.
        /// </summary>
        private RegionRegion(RegionRegion source)
        {
            SelfCopyOperator(source);
        }

        /// <summary>
        /// Regions are not copied (as with RegionPath).
        /// </summary>
        private void SelfCopyOperator(RegionRegion region)
        {
            throw new InvalidOperationException();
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
        /// Replaces the outer loop and raises the changed flag. It does not reclassify the new path
        /// as kOuter the way the constructor does.
        /// </summary>
        public void setOuterLoop(RegionPath pPath)
        {
            if (m_pOuterLoop != null)
            {
                m_pOuterLoop = null;
            }

            m_pOuterLoop = pPath;
            m_bOuterLoopChanged = true;
        }

        public bool addLoop(RegionPath pPath, bool bOuterOnly = false)
        {
            // Rejects null, and also a closed path made of a single segment whose own segment is
            // not closed, since such a path cannot bound anything.
            if (pPath == null || (pPath.isClosed() && pPath.numOfSegments() == 1 && !pPath.firstSegment().isClosed()))
                return false;

            // Builder logging is switched on only around the containment test against the outer
            // loop.
            RegionBuilder.setEnableLog(true);
            bool bRestult = false;
            if (m_pOuterLoop != null)
            {
                bRestult = m_pOuterLoop.isEnclosing(pPath, null);
            }


            RegionBuilder.setEnableLog(false);
            // If the outer loop is missing or does not enclose the path, the method returns false
            // and the region is left unchanged.
            if (!bRestult)
                return false;

            RegionRegion pInnerRegion = null;
            // Unless bOuterOnly is set, the first island whose outer loop encloses the path takes
            // over by recursion, so the path lands in the deepest enclosing region.
            if (!bOuterOnly)
            {
                for (int i = 0; i < m_InnerRegions.size(); i++)
                {
                    pInnerRegion = m_InnerRegions[i];
                    if (pInnerRegion != null && pInnerRegion.m_pOuterLoop != null)
                    {
                        if (pInnerRegion.m_pOuterLoop.isEnclosing(pPath, null))
                            return pInnerRegion.addLoop(pPath, false);
                    }
                }
            }


            RegionPath pRegionPath = null;
            var itr = m_InnerLoops.First;
            while (itr != null)
            {
                pRegionPath = itr.Value;
                if (pRegionPath != null)
                {
                    // The new path lies inside an existing hole, so it becomes the outer loop of a
                    // new island whose parent is that hole. Under a pick point, a partial overlap
                    // or bOuterOnly makes the method return false instead.
                    if (pRegionPath.isEnclosing(pPath, pRegionPath.tolerance()))
                    {
                        if (RegionBuilder.Object().operation() == RegionBuilder.Operation.kRestoreRegion || (!bOuterOnly && (!RegionBuilder.Object().pickPointSpecified() || !pRegionPath.isPartialOverlapWith(pPath, pRegionPath.tolerance()))))
                        {
                            pInnerRegion = new RegionRegion(pPath, pRegionPath);

                            m_InnerRegions.AddLast(pInnerRegion);
                            return true;
                        }

                        return false;
                    }
                    else if (pRegionPath.extents().isEqualTo(pPath.extents(), pRegionPath.tolerance().equalPoint()) && pPath.isEnclosing(pRegionPath, pPath.tolerance()))
                    {

                        // The new path has the same extents as an existing hole and encloses it,
                        // so the old hole is removed from the list. erase returns the following
                        // node, so the walk goes on without advancing itr. The old hole may be
                        // turned into an island parented by the new path.
                        itr = m_InnerLoops.erase(itr);
                        if (RegionBuilder.Object().operation() == RegionBuilder.Operation.kRestoreRegion || (!RegionBuilder.Object().pickPointSpecified() || (!pPath.isPartialOverlapWith(pRegionPath, pPath.tolerance()) && !bOuterOnly)))
                        {
                            pInnerRegion = new RegionRegion(pRegionPath, pPath);
                            m_InnerRegions.AddLast(pInnerRegion);
                        }
                        else
                        {
                            pRegionPath = null;
                        }
                    }
                    else
                    {
                        itr = itr.Next;
                    }
                }
            }


            RegionBuilder.Object().operation();
            // The path is finally kept as a hole of this region when restoring, when no pick point
            // is set, or when the path does not partially overlap the outer loop.
            if (RegionBuilder.Object().operation() == RegionBuilder.Operation.kRestoreRegion || !RegionBuilder.Object().pickPointSpecified() || !m_pOuterLoop.isPartialOverlapWith(pPath, null))
            {
                pPath.setPathClass(RegionPath.PathClass.kInner);
                m_InnerLoops.AddLast(pPath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The first call copies the x and y values into a new Point2d. Later calls take the
        /// argument through a cast to Point2d instead.
        /// </summary>
        public void setSeedPoint(RegionPoint2D seedPoint)
        {
            if (m_pSeedPoint == null)
            {

                Point2d pt = new Point2d();
                pt.XY = new Vector2(seedPoint.x, seedPoint.y);
                m_pSeedPoint = pt;
            }
            else
            {
                m_pSeedPoint = (Point2d)seedPoint;
            }
        }

        public virtual Point2d seedPoint()
        {
            return m_pSeedPoint;
        }

        /// <summary>
        /// Appends a new RegionPath built from the copied segments, keeping the closed flag, class
        /// and tolerance of each source loop. With bOuterPathOnly false, the holes follow, and then
        /// each island contributes only its outer loop, because the recursive call uses the default
        /// of true.
        /// </summary>
        public void copyAllLoops(ref RegionPathList paths, bool bOuterPathOnly = true)
        {
            LinkedList<RegionSegment> segments = new LinkedList<RegionSegment>();
            m_pOuterLoop.copySegments(ref segments);

            RegionPath pOneLoop = new RegionPath(segments, m_pOuterLoop.isClosed(), m_pOuterLoop.pathClass(), m_pOuterLoop.tolerance());
            paths.push_back(pOneLoop);
            if (!bOuterPathOnly)
            {
                for (int i = 0; i < m_InnerLoops.size(); i++)
                {
                    m_InnerLoops[i].copySegments(ref segments);
                    pOneLoop = new RegionPath(segments, m_InnerLoops[i].isClosed(), m_InnerLoops[i].pathClass(), m_InnerLoops[i].tolerance());
                    paths.push_back(pOneLoop);

                }

                for (int j = 0; j < m_InnerRegions.size(); j++)
                {
                    m_InnerRegions[j].copyAllLoops(ref paths);
                }
            }
        }

        /// <summary>
        /// 0 : outer loop ;others : inner loop
        /// </summary>
        public RegionPath getBoundary(int i)
        {
            // Valid indices run from 0 to the hole count. With two holes, i = 2 returns
            // m_InnerLoops[1], and i = 3 returns null.
            if (m_pOuterLoop == null ||
                (i < 0 || i > m_InnerLoops.size()))
            {
                return null;
            }

            return i == 0 ? m_pOuterLoop : m_InnerLoops[i - 1];
        }

        /// <summary>
        /// Uses the same indexing as the single-argument overload. The segments list is emptied
        /// first, so it ends up empty when the call returns false.
        /// </summary>
        public virtual bool getBoundary(int i, ref CommonArray<IRegionBuilder.Segment> segments)
        {
            segments.clear();
            if (m_pOuterLoop == null ||
                (i < 0 || i > m_InnerLoops.size()))
                return false;

            RegionPath pPath
                = i == 0 ? m_pOuterLoop : m_InnerLoops[i - 1];
            segments.clear();
            for (LinkedListNode<RegionSegment> pRegionSegment = pPath.First; pRegionSegment != null; pRegionSegment = pRegionSegment.Next)
                segments.append(pRegionSegment.Value);

            return true;
        }

        /// <summary>
        /// Counts the outer loop as one boundary even when it is null, so a region with no holes
        /// reports 1.
        /// </summary>
        public virtual int numOfBoundaries()
        {
            return m_InnerLoops.size() + 1;
        }


        public RegionPath outerBoundary()
        {
            return m_pOuterLoop;
        }

        public virtual bool getOuterBoundary(ref CommonArray<IRegionBuilder.Segment> segments)
        {
            segments.clear();
            if (m_pOuterLoop != null)
            {

                for (LinkedListNode<RegionSegment> pRegionSegment = m_pOuterLoop.First; pRegionSegment != null; pRegionSegment = pRegionSegment.Next)
                {
                    segments.append(pRegionSegment.Value);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// The index here is 0-based over the holes only, unlike getBoundary. When the index is out
        /// of range, segments is returned without being cleared.
        /// </summary>
        public virtual bool getInnerBoundary(int i, ref CommonArray<IRegionBuilder.Segment> segments)
        {
            if (i < 0 || i >= m_InnerLoops.size())
                return false;
            RegionPath pPath = m_InnerLoops[i];
            segments.clear();
            for (LinkedListNode<RegionSegment> pRegionSegment = pPath.First; pRegionSegment != null; pRegionSegment = pRegionSegment.Next)
                segments.append(pRegionSegment.Value);

            return true;
        }

        public virtual int numOfInnerBoundaries()
        {
            return m_InnerLoops.size();
        }

        /// <summary>
        /// Performs no range check of its own before indexing the island list.
        /// </summary>
        public virtual IRegionBuilder.Region getInnerRegion(int i)
        {
            return m_InnerRegions[i];
        }

        public virtual int numOfInnerRegions()
        {
            return m_InnerRegions.size();
        }

        /// <summary>
        /// Appends one entry per boundary without clearing boundaries first. The same innerSegments
        /// array is refilled by getBoundary for every index.
        /// </summary>
        public virtual void getBoundaries(ref CommonArray<CommonArray<IRegionBuilder.Segment>> boundaries)
        {
            CommonArray<IRegionBuilder.Segment> innerSegments = new CommonArray<IRegionBuilder.Segment>();
            for (int i = 0; i < numOfBoundaries(); i++)
            {
                getBoundary(i, ref innerSegments);
                boundaries.append(innerSegments);
            }
        }

        /// <summary>
        /// Covers this region and its direct islands only, since getBoundaries does not recurse
        /// into deeper islands.
        /// </summary>
        public virtual void getAllBoundaries(ref CommonArray<CommonArray<IRegionBuilder.Segment>> boundaries)
        {
            boundaries.clear();
            getBoundaries(ref boundaries);
            for (int i = 0; i < m_InnerRegions.size(); i++)
            {
                m_InnerRegions[i].getBoundaries(ref boundaries);
            }
        }

        /// <summary>
        ///  0 : inside ,1 : on boundary ,2 : outside 
        /// </summary>
        public enum PointRegionClass
        {
            kInsideBoundary,
            kOnBoundary,
            kOutsideBoundary
        }
        /// <summary>
        /// Boundary tests come first, so a point lying on any loop reports kOnBoundary before any
        /// containment test. A point inside a hole that has an island is classified by that island.
        /// A point inside a hole with no island returns kOutsideBoundary.
        /// </summary>
        public RegionRegion.PointRegionClass classifyPoint(RegionPoint2D pt, CommonTol tol = null)
        {
            // A region without an outer loop contains nothing.
            if (m_pOuterLoop == null)
                return RegionRegion.PointRegionClass.kOutsideBoundary;

            RegionVector2D leftDirection = null;
            // Being on the outer loop within tolerance wins over every containment test below.
            if (m_pOuterLoop.isOn(pt, ref leftDirection, tol))
                return RegionRegion.PointRegionClass.kOnBoundary;

            for (int j = 0; j < m_InnerLoops.size(); j++)
            {
                RegionVector2D dir = null;
                if (m_InnerLoops[j] != null)
                {
                    if (m_InnerLoops[j].isOn(pt, ref dir, tol))
                        return RegionRegion.PointRegionClass.kOnBoundary;
                }
            }

            // The point is inside the outer loop. If it also lies inside a hole, the island whose
            // parent is that hole decides the result. For example, a point in a hole that holds an
            // island is kInsideBoundary if it falls in that island's solid part.
            if (m_pOuterLoop.isEnclosing(pt, tol))
            {
                for (int j = 0; j < m_InnerLoops.size(); j++)
                {
                    if (m_InnerLoops[j].isEnclosing(pt, tol))
                    {
                        for (int k = 0; k < m_InnerRegions.size(); k++)
                        {
                            RegionRegion inner_region = m_InnerRegions[k];
                            if (inner_region.m_pParentLoop == m_InnerLoops[j])
                                return inner_region.classifyPoint(pt, tol);
                        }
                        // The point is inside a hole that has no island, so it is not part of this
                        // region's area.
                        return RegionRegion.PointRegionClass.kOutsideBoundary;
                    }
                }
                return RegionRegion.PointRegionClass.kInsideBoundary;
            }
            return RegionRegion.PointRegionClass.kOutsideBoundary;
        }

        /// <summary>
        /// A path counts as enclosed only when the outer loop encloses it and no hole does. A path
        /// lying inside a hole therefore returns false, even if an island there would hold it.
        /// </summary>
        public bool isEnclosing(RegionPath pPath, CommonTol tol = null)
        {
            if (m_pOuterLoop == null || pPath == null)
                return false;

            if (m_pOuterLoop.isEnclosing(pPath, tol))
            {
                for (int j = 0; j < m_InnerLoops.size(); j++)
                {
                    if (m_InnerLoops[j].isEnclosing(pPath, tol))
                        return false;
                }
                return true;
            }
            return false;
        }

        public virtual bool isInnerRegion()
        {
            return m_pParentLoop != null;
        }

        /// <summary>
        /// Extents come from the outer loop alone, because the holes and islands lie inside it.
        /// Without an outer loop, a default RegionExtents is returned.
        /// </summary>
        public RegionExtents extents()
        {
            if (m_pOuterLoop != null)
                return m_pOuterLoop.extents();
            else 
                return new RegionExtents();
        }

        /// <summary>
        /// Converts the outer-loop extents into a Box2 built from the min and max corners.
        /// </summary>
        public virtual Box2 getExtents()
        {
            RegionExtents ext = extents();
            return new Box2((Vector2)ext.minPoint(), (Vector2)ext.maxPoint());
        }

        public virtual bool isNull()
        {
            return m_pOuterLoop == null;
        }

        public void setOuterBoundaryChanged(bool bChanged)
        {
            m_bOuterLoopChanged = bChanged;
        }

        public virtual bool isOuterBoundaryChanged()
        {
            return m_bOuterLoopChanged;
        }

        public virtual RegionObject.ClassType type()
        {
            return RegionObject.ClassType.kRegion;
        }

        public void getAllSegments(ref CommonArray<RegionSegment> segments)
        {
            getRegionSegments(ref segments);
        }

        /// <summary>
        /// Appends, without clearing, the outer loop's segments, then each hole's, then recurses
        /// through every island at all depths.
        /// </summary>
        private void getRegionSegments(ref CommonArray<RegionSegment> segments)
        {
            if (m_pOuterLoop != null)
            {
                for (LinkedListNode<RegionSegment> pRegionSegment = m_pOuterLoop.First; pRegionSegment != null; pRegionSegment = pRegionSegment.Next)
                    segments.AddLast(pRegionSegment.Value);
            }

            for (int i = 0; i < m_InnerLoops.size(); i++)
            {
                for (LinkedListNode<RegionSegment> pRegionSegment = m_InnerLoops[i].First; pRegionSegment != null; pRegionSegment = pRegionSegment.Next)
                    segments.AddLast(pRegionSegment.Value);
            }

            for (int i = 0; i < m_InnerRegions.size(); i++)
            {
                m_InnerRegions[i].getRegionSegments(ref segments);
            }

        }

    }
}
