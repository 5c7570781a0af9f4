/*
 * Keeps the set of paths that meet at one point of a planar region graph: first as an unordered
 * list, later as a circular ring of covertices sorted by the angle at which each path leaves the
 * point. Paths arrive through attachPath or mergeTo. orderPaths moves the list into the ring,
 * after which insertPathToOrderdList places each new path, and findNextPath walks the ring to
 * chain paths into loops, linking and marking them. The delete methods take covertices out of this
 * ring and out of the rings at the paths' far ends, release partner paths, then refresh the cached
 * union of path extents. Every ring walk is capped at CommonTol.g_MaxNumOfPathsOnVertex plus ten,
 * a static value that attachPath raises to the largest path count it sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionVertex : RegionQuadTree.AppData, RegionObject
    {
        /// <summary>
        /// Number taken from the shared counter RegionObjectIds.s_VertexId by the point and default
        /// constructors; it appears in the debug strings.
        /// </summary>
        private int m_Identity;
        /// <summary>
        /// Entry node of the circular, angle-ordered ring of covertices; null while the vertex is
        /// unordered. Most queries test this first and walk the ring when it is set, falling back
        /// to m_PathList only when it is null.
        /// </summary>
        private RegionCovertex m_pCovertex;
        /// <summary>
        /// Set by detachPath and releasePath when they change the ring and read through isModified;
        /// nothing in this class clears it.
        /// </summary>
        private bool m_bIsModified;
        /// <summary>
        /// Adjusted by incEndCount, decEndCount, mergeTo and orderPaths. isFree reports the vertex
        /// free only while this is below one.
        /// </summary>
        private int m_EndCount;
        /// <summary>
        /// Unordered paths held before orderPaths builds the ring. mergeTo also uses it as a
        /// scratch queue of paths waiting to be bound to the target vertex.
        /// </summary>
        private LinkedList<RegionPath> m_PathList = new LinkedList<RegionPath>();
        /// <summary>
        /// Cached union of the attached paths' extents. attachPath grows it in place, releasePath
        /// and deleteAllPaths invalidate it, and getPathExtents rebuilds it when invalid.
        /// </summary>
        private RegionExtents m_PathExtents = new RegionExtents();
        /// <summary>
        /// Position of the vertex; setPoint keeps it and m_iPoint in step.
        /// </summary>
        private RegionPoint2D m_Point = new RegionPoint2D();
        private RegionIntPoint m_iPoint = new RegionIntPoint();

        /// <summary>
        /// Compiled out unless DEBUG is defined, so release builds drop the calls. When any corner
        /// coordinate is below 1 the numbers use default formatting; otherwise each prints with at
        /// most five decimals.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void debug_show_extents(string m, RegionExtents ext)
        {
            string msg;
            if(ext.minPoint().x < 1 || ext.minPoint().y<1  || ext.maxPoint().x <1 || ext.maxPoint().y <1)
            {
                msg = string.Format("*********************************{0} Min: {1},{2} Max: {3},{4}", m, ext.minPoint().x, ext.minPoint().y, ext.maxPoint().x, ext.maxPoint().y);
            }
            else
            {
                msg = string.Format("*********************************{0} Min: {1:0.#####},{2:0.#####} Max: {3:0.#####},{4:0.#####}", m, ext.minPoint().x, ext.minPoint().y, ext.maxPoint().x, ext.maxPoint().y);
            }
            System.Console.WriteLine(msg);
        }

        /// <summary>
        /// Debug text for the ring entry: its identity and its path's identity, or "null" and
        /// "nullpath" markers when either is missing.
        /// </summary>
        public string debug_show_covertex()
        {
            string msg = "";
            RegionCovertex cv = covertex();

            if(cv == null)
            {
                msg += "null";
            }
            else
            {
                msg += "{ID: ";
                msg += cv.identity().ToString();
                RegionPath pa = cv.path();
                if (pa == null)
                {
                    msg += " nullpath";
                } else
                {
                    msg += " path: ";
                    msg += pa.identity().ToString();
                }
                msg += "}";
            }
            return msg;
        }

        /// <summary>
        /// Covers only the unordered m_PathList, so a vertex that is already ordered yields an
        /// empty string. Each path shows its identity and every segment's start and end, with null
        /// segments flagged.
        /// </summary>
        public string debug_show_pathlist()
        {
            string msg = "";
            foreach(RegionPath pa in m_PathList)
            {
                msg += "{ID: ";
                msg += pa.identity().ToString();
                msg += " ";
                for(int i = 0; i < pa.Count; i++)
                {
                    RegionSegment seg = pa.ElementAt(i);
                    if(seg == null)
                    {
                        msg += string.Format("Seg: [{0}] - null ", i);
                    } else
                    {
                        msg += string.Format("Seg: [{0}] - {1:0.#####},{2:0.#####} ", i, seg.start(), seg.end());
                    }
                }
                msg += "} ";
            }
            return msg;
        }

        public int identity()
        {
            return m_Identity;
        }

        public RegionVertex()
        {
            // Pre-increment, so the first vertex built gets the counter's starting value plus one
            // and later vertices rise by one each.
            m_Identity = ++RegionObjectIds.s_VertexId;
        }

        public RegionVertex(RegionPoint2D point)
        {
            // The point is copied into both the real and integer fields before the identity is
            // drawn.
            setPoint(point);
            m_Identity = ++RegionObjectIds.s_VertexId;
        }

        public RegionVertex(RegionVertex vertex)
        {
            SelfCopyOperator(vertex);
        }

        public void SelfCopyOperator(RegionVertex vertex)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// A vertex is a single point, so enclosure and disjointness both come down to whether the
        /// box holds m_Point.
        /// </summary>
        public override bool isEnclosedBy(RegionExtents extents) { return extents.contains(m_Point); }

        public override bool isDisjoint(RegionExtents extents) { return !extents.contains(m_Point); }

        /// <summary>
        /// The extents are a zero-size box at the point, and location returns a copy so callers
        /// cannot move the vertex.
        /// </summary>
        public override RegionExtents extents() { return new RegionExtents(m_Point, m_Point); }

        public override RegionPoint2D location() { return new RegionPoint2D(m_Point); }

        /// <summary>
        /// Moves every path of this vertex onto pVertex. It strips each covertex from its path,
        /// unlinks paths that would join pVertex to itself, queues the rest in m_PathList, then
        /// binds them to pVertex. Paths that pVertex refuses, and paths that ended here, are added
        /// to nonMergedPaths. On return this vertex has no ring and an empty list.
        /// </summary>
        public bool mergeTo(RegionVertex pVertex, ref LinkedList<RegionPath> nonMergedPaths)
        {
            if (pVertex == null && isConnectedTo(pVertex))
            { return false; }

            // The end count moves across first, so ends recorded here are now counted at pVertex;
            // the self-loop branch below may take one back off.
            pVertex.m_EndCount += m_EndCount;
            RegionPath pPath = null;
            // Walk the ring once from the entry, detaching each covertex from its path so the path
            // can be bound again elsewhere.
            if (m_pCovertex != null)
            {
                RegionCovertex pCovertex = m_pCovertex;
                RegionCovertex pPrev = null;
                int loopCount = 0;
                do
                {
                    pPath = pCovertex.path();
                    pCovertex.setPath(null);
                    if (pCovertex.isStartCovertex() == true)
                        pPath.setStartCovertex(null);
                    else
                        pPath.setEndCovertex(null);
                    // The partner's end covertex sits on this vertex too, so it is dropped along
                    // with the path's own.
                    if (pPath.partner() != null && pPath.partner().endCovertex() != null)
                    {
                        pPath.partner().endCovertex().setPath(null);
                        pPath.partner().setEndCovertex(null);
                    }
                    bool bRebound = true;
                    if (pCovertex.isStartCovertex() == true)
                    {
                        // A path from here to pVertex would start and end at pVertex after the
                        // merge, so it is discarded. Its covertex at pVertex leaves that ring, or,
                        // when it has none, pVertex's end count drops by one to balance the
                        // transfer above.
                        if (pVertex == pPath.endVertex())
                        {
                            RegionCovertex pRemove = pPath.endCovertex();
                            if (pRemove != null)
                            {
                                pVertex.removeCovertex(pRemove);
                                pPath.setEndCovertex(null);
                            }
                            else
                                pVertex.decEndCount();
                            pPath.unlink(true);
                            bRebound = false;
                        }
                        else
                            pPath.setStartVertex(null);
                    }
                    else
                    {
                        // Mirror case: a path from pVertex ending here would also collapse, so
                        // pVertex releases it.
                        if (pVertex == pPath.startVertex())
                        {
                            pVertex.releasePath(pPath);
                            pPath.unlink(true);
                            bRebound = false;
                        }
                        else
                            pPath.setEndVertex(null);
                    }

                    if (bRebound == true)
                        m_PathList.AddLast(pPath);
                    // The successor is read before this node's links are cleared, since clearing
                    // them would lose the way round the ring.
                    pPrev = pCovertex.next();
                    pCovertex.setPrevious(null);
                    pCovertex.setNext(null);
                    pCovertex = pPrev;

                    loopCount++;
                    // The cap allows ten steps beyond the largest vertex seen; a ring longer than
                    // that, or one whose links never return to the entry, throws here.
                    if (loopCount >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                        throw new InvalidOperationException();

                }
                while (pCovertex != m_pCovertex);
                m_pCovertex = null;
            }
            // Second phase. Each queued path is bound to pVertex by sorted insertion when pVertex
            // already has a ring, otherwise by attachPath. Any path with no end vertex, or one
            // that pVertex refuses, is passed back through nonMergedPaths.
            LinkedListNode<RegionPath> iter = m_PathList.First;
            while (iter != null)
            {
                pPath = iter.Value;
                if (pPath != null)
                {
                    if (pPath.endVertex() == null || pVertex.m_pCovertex != null && !pVertex.insertPathToOrderdList(pPath) || pVertex.m_pCovertex == null && !pVertex.attachPath(pPath))
                        nonMergedPaths.AddLast(pPath);
                    // Every processed node is erased, merged or not; erase hands back the
                    // following node so the walk continues.
                    iter = RegionUtil.erase(ref m_PathList, iter);
                }
                else
                    iter = iter.Next;
            }
            m_PathList.Clear();
            return true;
        }

        /// <summary>
        /// Adds pPath as a path starting here and returns true, or false when it is already present
        /// or, with bVerifyFirst, when it duplicates a path already here. A duplicate is a full
        /// overlap ending at the same vertex, or a path with equal start tangent and curvature
        /// whose length matches within tolerance.
        /// </summary>
        public bool attachPath(RegionPath pPath, bool bVerifyFirst = true)
        {
            // A path already in the list or ring is refused, so the same path is never attached
            // twice.
            if (findPath(pPath))
                return false;

            bool bRet = false;
            if (bVerifyFirst == true)
            {
                if (findFullOverlapPath(pPath, pPath.endVertex()) != null)
                    bRet = true;
                else
                {
                    RegionPath pSamePath = findTheSameOrientationPath(pPath);
                    // Example: two arcs leaving in the same direction with the same curvature,
                    // both of length 2.5, give a zero difference and count as the same path; if
                    // one were 3.0 long the new path would be attached.
                    if (pSamePath != null && CommonTol.isZero(pPath.length() - pSamePath.length()))
                        bRet = true;
                }
            }

            if (bRet == false)
            {
                if (m_pCovertex != null)
                {
                    // With a ring, insertion can refuse the path (degenerate, no end vertex, too
                    // few paths at the end, or a full overlap), and then no back-references are
                    // set.
                    if (!insertPathToOrderdList(pPath))
                        return false;
                }
                else
                    m_PathList.AddLast(pPath);

                // Back-references: the path starts here and its partner ends here.
                pPath.setStartVertex(this);
                if (pPath.partner() != null)
                    pPath.partner().setEndVertex(this);
                m_PathExtents.unitedWith(pPath.extents());

                // numOfPaths counts list entries, or start covertices once ordered. If this vertex
                // now holds 7 paths and the maximum was 5, it becomes 7, and every ring-walk cap
                // becomes 17.
                int pathNumsOnVertex = numOfPaths();
                if (CommonTol.g_MaxNumOfPathsOnVertex < pathNumsOnVertex)
                    CommonTol.g_MaxNumOfPathsOnVertex = pathNumsOnVertex;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Attaches a fresh path running from this vertex to pEndVertex. Fully overlapping paths in
        /// either direction are refused, except in trim operations where a trimmer path gives way
        /// to a non-trimmer one. Returns true when the path ends up bound.
        /// </summary>
        public bool attachPath(RegionPath pPath, RegionVertex pEndVertex)
        {
            if (pPath == null)
                return false;
            pPath.isBounded();
            // Only a path with no start vertex, end vertex or partner is accepted.
            if (pPath.startVertex() != null || pPath.partner() != null || pPath.endVertex() != null)
                return false;
            RegionPath overlappingPath = findFullOverlapPath(pPath, pEndVertex);
            if (overlappingPath != null)
            {
                // In a trim operation a new trimmer never replaces an existing path, but a
                // non-trimmer path may replace an existing trimmer.
                if (RegionBuilder.Object().operation() == RegionBuilder.Operation.kTrimRegion)
                {
                    if (pPath.pathClass() == RegionPath.PathClass.kTrimmer)
                        return false;
                    if (overlappingPath.pathClass() == RegionPath.PathClass.kTrimmer)
                    {
                        // The existing trimmer gives way: the new path takes its vertex references
                        // and the trimmer loses them. This returns true without adding the new
                        // path to this vertex's list or ring.
                        pPath.setStartVertex(overlappingPath.startVertex());
                        pPath.setEndVertex(overlappingPath.endVertex());
                        overlappingPath.setStartVertex(null);
                        overlappingPath.setEndVertex(null);
                        return true;
                    }
                }
                return false;
            }
            if (pEndVertex != null)
                overlappingPath = pEndVertex.findFullOverlapPath(pPath, this);
            if (overlappingPath != null)
            {
                if (RegionBuilder.Object().operation() == RegionBuilder.Operation.kTrimRegion)
                {
                    if (pPath.pathClass() == RegionPath.PathClass.kTrimmer)
                        return false;
                    if (overlappingPath.pathClass() == RegionPath.PathClass.kTrimmer)
                        pEndVertex.releasePath(overlappingPath);
                    else
                        return false;
                }
                else
                    return false;
            }
            // Saved so a failed insertion can restore them; the entry check above means both are
            // null here.
            RegionVertex overlappingVertex1 = pPath.startVertex();
            RegionVertex overlapppingVertex2 = pPath.endVertex();
            // Both vertices are set before insertion, because insertPathToOrderdList refuses a
            // path without an end vertex holding at least two paths.
            pPath.setStartVertex(this);
            pPath.setEndVertex(pEndVertex);

            if (m_pCovertex != null)
            {
                if (!insertPathToOrderdList(pPath))
                {
                    // Insertion refused, so the path is put back as it was and nothing else has
                    // changed.
                    pPath.setStartVertex(overlappingVertex1);
                    pPath.setEndVertex(overlapppingVertex2);
                    return false;
                }
            }
            else
                m_PathList.AddLast(pPath);

            if (pPath.partner() != null)
                pPath.partner().setEndVertex(this);
            m_PathExtents.unitedWith(pPath.extents());

            int pathNumsOnVertex = numOfPaths();
            if (CommonTol.g_MaxNumOfPathsOnVertex < pathNumsOnVertex)
                CommonTol.g_MaxNumOfPathsOnVertex = pathNumsOnVertex;

            return true;
        }

        /// <summary>
        /// Takes pPath out of this vertex's list or ring but leaves its vertex references, path
        /// links and m_PathExtents as they are, unlike releasePath. Throws ArgumentException unless
        /// pPath starts here, and returns true otherwise.
        /// </summary>
        public bool detachPath(RegionPath pPath)
        {
            if (pPath == null || pPath.startVertex() != this)
                throw new ArgumentException();
            if (pPath.startCovertex() == null)
                RegionUtil.removeAll(ref m_PathList, pPath);
            else
            {
                // A path with a start covertex implies this vertex has a ring; finding none
                // throws.
                if (m_pCovertex == null)
                    throw new NullReferenceException();
                RegionCovertex pRemove = pPath.startCovertex();
                if (pRemove != null)
                {
                    // The covertex leaves the ring, and the path and its partner forget it on both
                    // sides.
                    removeCovertex(pRemove);
                    pPath.setStartCovertex(null);
                    if (pPath.partner() != null)
                        pPath.partner().setEndCovertex(null);
                }
                m_bIsModified = true;
            }
            return true;
        }

        /// <summary>
        /// Fully disconnects pPath, which must start here (else ArgumentException). It is removed
        /// from the list or ring, its end covertex leaves the ring at its far vertex, and
        /// unlink(true) is called on it.
        /// </summary>
        public void releasePath(RegionPath pPath)
        {
            if (pPath == null || pPath.startVertex() != this)
                throw new ArgumentException();

            // Invalidated up front; getPathExtents rebuilds the union later.
            m_PathExtents.invalidate();
            RegionPath pPartner = null;
            if (pPath.startCovertex() == null)
            {
                // With neither a ring covertex nor any list entries there is nothing to remove,
                // and the method returns with the path untouched.
                if (m_PathList.Count() == 0)
                    return;
                // The path's end covertex sits in the ring of the vertex where it ends, so it is
                // removed there through that vertex.
                RegionCovertex pRemove = pPath.endCovertex();
                if (pRemove != null)
                {
                    if (pRemove.vertex() != null)
                        pRemove.vertex().removeCovertex(pRemove);
                    pPath.setEndCovertex(null);
                }
                RegionUtil.removeAll(ref m_PathList, pPath);
                pPath.unlink(true);
            }
            else
            {
                if (m_pCovertex == null)
                    throw new NullReferenceException();

                RegionCovertex pRemove = pPath.startCovertex();
                // With a partner, the start covertex is not removed but handed to the partner as
                // its end covertex, so the ring keeps one node for the pair. When that node is the
                // entry and others exist, the entry steps back one. When it is the only node, the
                // ring is emptied and the partner loses its end vertex.
                pPartner = pPath.partner();
                if (pPartner != null)
                {
                    if (pRemove != m_pCovertex)
                        pPartner.setEndCovertex(pRemove);
                    else if (pRemove != m_pCovertex.previous())
                    {
                        pPartner.setEndCovertex(pRemove);
                        m_pCovertex = m_pCovertex.previous();
                    }
                    else
                    {
                        pPartner.setEndVertex(null);
                        removeCovertex(m_pCovertex);
                        pRemove = null;
                        m_pCovertex = null;
                    }
                }
                else
                {
                    // Without a partner the covertex simply leaves the ring.
                    removeCovertex(pRemove);
                    pRemove = null;
                }
                pPath.setStartCovertex(null);
                // The far end is handled like the unordered case: the end covertex is cleared from
                // the path and removed from its own vertex's ring.
                pRemove = pPath.endCovertex();
                if (pRemove != null)
                {
                    pPath.setEndCovertex(null);
                    if (pRemove.vertex() != null)
                        pRemove.vertex().removeCovertex(pRemove);
                }
                pPath.unlink(true);
                m_bIsModified = true;
            }
        }

        /// <summary>
        /// Disconnects every path at this vertex. Unordered paths are unlinked and their partners
        /// released at their start vertices. Ring paths are cut from both ends, and their partners
        /// are cleared when the path has no end covertex. Afterwards the ring and list are empty.
        /// </summary>
        public void deleteAllPaths()
        {
            if (m_PathList.Count() > 0)
            {
                while (m_PathList.Count() != 0)
                {
                    // Each path is popped before it is processed, so the loop ends even when an
                    // entry is skipped.
                    RegionPath pPath1 = m_PathList.First();
                    m_PathList.RemoveFirst();
                    if (pPath1 != null)
                    {
                        try
                        {
                            // Entries that are not paths, or whose type() throws, are discarded
                            // without further work.
                            if (pPath1.type() != RegionObject.ClassType.kPath)
                                continue;
                        }
                        catch
                        {
                            continue;
                        }
                        // The previous path in a chain loses its end vertex reference.
                        if (pPath1.previous() != null)
                            pPath1.previous().setEndVertex(null);
                        // The partner is read before unlink, then released at its own start
                        // vertex.
                        RegionPath pPath2 = pPath1.partner();
                        pPath1.unlink(true);
                        if (pPath2 != null)
                        {
                            RegionVertex pVertex = pPath2.startVertex();
                            if (pVertex != null)
                            {
                                pVertex.releasePath(pPath2);
                            }
                        }
                    }
                }
            }
            else if (m_pCovertex != null)
            {
                RegionPath pPath1 = null;
                RegionCovertex pCovertex1 = m_pCovertex;
                RegionCovertex pCovertex2 = m_pCovertex;
                RegionCovertex pNextCovertex = null;
                int numOfPaths = 0;
                do
                {
                    // Counts nodes visited; the cap is the same as in every other ring walk.
                    if (numOfPaths++ >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                        throw new InvalidOperationException();
                    pPath1 = pCovertex1.path();
                    pNextCovertex = pCovertex1.next();
                    if (pPath1 != null)
                    {
                        try
                        {
                            if (pPath1.type() != RegionObject.ClassType.kPath)
                            {
                                pCovertex1 = pNextCovertex;
                                continue;
                            }
                        }
                        catch
                        {
                            pCovertex1 = pNextCovertex;
                            continue;
                        }
                        RegionPath partner = pPath1.partner();
                        // Start-side node: the path loses its start covertex, and its end
                        // covertex, if any, leaves the ring at the vertex it belongs to.
                        if (!pCovertex1.isEndCovertex())
                        {
                            pPath1.setStartCovertex(null);
                            RegionCovertex endCovertex = pPath1.endCovertex();
                            if (endCovertex != null)
                            {
                                pPath1.setEndCovertex(null);
                                if (endCovertex.vertex() != null)
                                    endCovertex.vertex().removeCovertex(endCovertex);
                            }
                            else if (partner != null)
                            {
                                RegionCovertex partnerCovertex = partner.startCovertex();
                                if (partnerCovertex == null)
                                    pPath1.endVertex().releasePath(partner);
                                else
                                {
                                    partner.setStartCovertex(null);
                                    if (partnerCovertex.vertex() != null)
                                        partnerCovertex.vertex().removeCovertex(partnerCovertex);
                                }
                                partnerCovertex = partner.endCovertex();
                                if (partnerCovertex != null)
                                {
                                    partner.setEndCovertex(null);
                                    if (partnerCovertex.vertex() != null)
                                        partnerCovertex.vertex().removeCovertex(partnerCovertex);
                                }
                                partner.setStartVertex(null);
                                partner.setEndVertex(null);
                            }
                        }
                        else
                        {
                            pPath1.setEndCovertex(null);
                            RegionCovertex startCovertex = pPath1.startCovertex();
                            if (startCovertex != null)
                            {
                                pPath1.setStartCovertex(null);
                                if (startCovertex.vertex() != null)
                                    startCovertex.vertex().removeCovertex(startCovertex);
                            }
                        }
                        // The successor is read again after the removals above, then this node's
                        // links are cleared and the path loses both vertices.
                        pNextCovertex = pCovertex1.next();
                        pCovertex1.setPrevious(null);
                        pCovertex1.setNext(null);
                        pPath1.setStartVertex(null);
                        pPath1.setEndVertex(null);
                        pCovertex1 = pNextCovertex;
                    }
                    else
                        pCovertex1 = pNextCovertex;
                }
                while (pCovertex1 != pCovertex2);
                m_pCovertex = null;
            }
            m_PathExtents.invalidate();
        }

        /// <summary>
        /// Removes paths whose extents fall outside range and releases their partners. With
        /// bTestContainment false, a path goes only when its box is disjoint from range. With true
        /// it goes unless its box lies wholly inside, so a path straddling the range edge survives
        /// the first test and fails the second.
        /// </summary>
        public void deletePathOutsideRange(RegionExtents range, bool bTestContainment = false)
        {
            // If range holds all paths' extents nothing can go; if it misses them all,
            // deleteAllPaths empties the vertex and the remaining branches find nothing to do.
            if (range.contains(m_PathExtents))
                return;
            if (range.isDisjoint(m_PathExtents))
                deleteAllPaths();
            bool pathsListWasModifid = false;
            try
            {
                if (m_PathList.Count() != 0)
                {

                    LinkedListNode<RegionPath> linkedListNode = m_PathList.First;

                    while (linkedListNode != null)
                    {
                        RegionPath pPath = linkedListNode.Value;
                        // A null entry in the list throws.
                        if (pPath == null)
                            throw new NullReferenceException();

                        if (!bTestContainment && range.isDisjoint(pPath.extents()) || bTestContainment && !range.contains(pPath.extents()))
                        {
                            // The list node is erased first, then the partner is released at its
                            // start vertex.
                            linkedListNode = RegionUtil.erase(ref m_PathList, linkedListNode);
                            RegionPath partnerPath = pPath.partner();
                            if (partnerPath != null)
                            {
                                RegionVertex startVertex = partnerPath.startVertex();
                                if (startVertex != null)
                                    startVertex.releasePath(partnerPath);
                            }
                            pathsListWasModifid = true;
                        }
                        else
                            linkedListNode = linkedListNode.Next;
                    }
                }
                else if (m_pCovertex != null)
                {
                    // Ring nodes to delete are collected first and removed afterwards, because
                    // removing them during the walk would break the next() chain being followed.
                    CommonArray<RegionCovertex> pCovertexArr = new CommonArray<RegionCovertex>();
                    RegionCovertex pCovertex = m_pCovertex;
                    RegionCovertex pStartCovertex = m_pCovertex;
                    int loopCount = 0;
                    do
                    {
                        RegionExtents ext = pCovertex.path().extents();
                        if (!bTestContainment && range.isDisjoint(ext) || bTestContainment && !range.contains(ext))
                            pCovertexArr.append(pCovertex);
                        pCovertex = pCovertex.next();
                        if (loopCount++ >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                            throw new InvalidOperationException();
                    }
                    while (pCovertex != pStartCovertex);
                    for (int index = 0; index < pCovertexArr.Count(); ++index)
                    {
                        pCovertex = pCovertexArr[index];
                        RegionPath pPath = pCovertex.path();
                        // The node leaves the ring, and the path drops whichever side the node
                        // stood for.
                        removeCovertex(pCovertex);
                        if (pCovertex.isStartCovertex())
                        {
                            pPath.setStartCovertex(null);
                        }
                        else
                        {
                            pPath.setEndCovertex(null);
                        }

                        RegionPath partnerPath = pPath.partner();
                        RegionCovertex endCovertex;
                        if (partnerPath != null)
                        {
                            RegionVertex startVertex = partnerPath.startVertex();
                            if (startVertex != null)
                                startVertex.releasePath(partnerPath);
                        }
                        // Any end covertex is removed from the ring of the path's end vertex and
                        // cleared on the path.
                        endCovertex = pPath.endCovertex();
                        if (endCovertex != null)     
                        {

                            RegionVertex endVertex = pPath.endVertex();
                            if (endVertex != null)
                                endVertex.removeCovertex(endCovertex);
                            endCovertex = null;
                            pPath.setEndCovertex(null);
                        }    
                        pathsListWasModifid = true;
                    }
                }
                // The cached union is rebuilt only when something was removed.
                if (pathsListWasModifid)
                    updatePathExtents();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Removes paths lying inside the boundary pPath and releases their partners, returning
        /// whether any were removed. A path counts as inside when its extents fit in the boundary's
        /// extents within the point tolerance and its interior point classifies as kInPath. Any
        /// exception inside is caught and discarded, and the flag reached so far is returned.
        /// </summary>
        public bool deletePathsEnclosedBy(RegionPath pPath)
        {
            bool pathsListWasModifid = false;
            try
            {
                if (pPath != null && (m_pCovertex != null || m_PathList.Count() != 0))
                {
                    CommonTol pTol = RegionBuilder.Object().tolerance();
                    RegionExtents ext = pPath.extents();
                    // Quick reject: a boundary whose box misses the box of all paths here cannot
                    // enclose any of them.
                    if (!ext.isDisjoint(m_PathExtents, pTol.equalPoint()))
                    {
                        if (m_pCovertex != null)
                        {
                            // Enclosed ring nodes are gathered first and removed afterwards, so
                            // the walk is not disturbed.
                            CommonArray<RegionCovertex> pCovertexArr = new CommonArray<RegionCovertex>();
                            RegionCovertex pCovertex1 = m_pCovertex;
                            RegionCovertex pCovertex2 = m_pCovertex;
                            int loopCount = 0;
                            do
                            {
                                RegionPath pPath1 = pCovertex1.path();
                                if (ext.contains(pPath1.getExtents(true), pTol.equalPoint()) && pPath.classifyPoint(pPath1.getInteriorPoint(), pTol) == RegionPath.PosClass.kInPath)
                                    pCovertexArr.append(pCovertex1);
                                pCovertex1 = pCovertex1.next();
                                if (loopCount++ >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                                    throw new InvalidOperationException();
                            }
                            while (pCovertex1 != pCovertex2);
                            for (int index = 0; index < pCovertexArr.Count(); ++index)
                            {
                                pCovertex1 = pCovertexArr[index];
                                RegionPath path = pCovertex1.path();
                                bool endCovertex = pCovertex1.isEndCovertex();
                                removeCovertex(pCovertex1);
                                // Start-side node: the partner is released at its start vertex and
                                // the path's end covertex leaves the ring at its end vertex.
                                if (pCovertex1.isStartCovertex())
                                {
                                    path.setStartCovertex(null);
                                    RegionPath partnerPath = path.partner();
                                    RegionCovertex pathEndCovertex;
                                    if (partnerPath != null)
                                    {
                                        RegionVertex partnerStartVertex = partnerPath.startVertex();
                                        if (partnerStartVertex != null)
                                            partnerStartVertex.releasePath(partnerPath);
                                    }
                                    pathEndCovertex = path.endCovertex();
                                    if (pathEndCovertex != null)
                                    {
                                        RegionVertex pathEndVertex = path.endVertex();
                                        if (pathEndVertex != null)
                                            pathEndVertex.removeCovertex(pathEndCovertex);
                                        pathEndCovertex = null;
                                        path.setEndCovertex(null);
                                    }
                                }
                                else
                                {
                                    // End-side node: the path starts elsewhere, so its start
                                    // vertex releases it.
                                    path.setEndCovertex(null);
                                    if (path.startVertex() != null)
                                        path.startVertex().releasePath(path);
                                }
                                pathsListWasModifid = true;
                            }
                        }
                        else
                        {
                            LinkedListNode<RegionPath> pathNode = m_PathList.First;
                            while (pathNode != null)
                            {
                                RegionPath pPath1 = pathNode.Value;
                                if (ext.contains(pPath1.getExtents(true), pTol.equalPoint()) && pPath.classifyPoint(pPath1.getInteriorPoint(), pTol) == RegionPath.PosClass.kInPath)
                                {
                                    // Unordered case: the node is erased and the partner released
                                    // at its start vertex.
                                    pathNode = RegionUtil.erase(ref m_PathList, pathNode);
                                    RegionPath pPath3 = pPath1.partner();
                                    if (pPath3 != null)
                                    {
                                        RegionVertex pVertex = pPath3.startVertex();
                                        if (pVertex != null)
                                            pVertex.releasePath(pPath3);
                                    }
                                    pathsListWasModifid = true;
                                }
                                else
                                    pathNode = pathNode.Next;
                            }
                        }
                    }
                }
                if (pathsListWasModifid)
                    updatePathExtents();
            }
            catch
            {
            }
            return pathsListWasModifid;
        }

        /// <summary>
        /// Gives the path to start from: in a ring, the first start-side node found from the entry;
        /// otherwise the list's first entry. Returns null when there are no paths, or when the walk
        /// meets only end-side nodes.
        /// </summary>
        public RegionPath firstPath()
        {
            if (m_pCovertex != null)
            {
                RegionCovertex pCovertex1 = m_pCovertex;
                int loopCount = 0;
                // End-side nodes are skipped. The walk stops at the node before the entry, so a
                // ring of only end-side nodes ends on an end-side node and returns null.
                while (pCovertex1.isEndCovertex())
                {
                    if (pCovertex1.next() == m_pCovertex)
                        break;
                    pCovertex1 = pCovertex1.next();
                    if (++loopCount >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                        throw new InvalidOperationException();
                }
                if (!pCovertex1.isStartCovertex())
                    return null;
                else
                    return pCovertex1.path();
            }
            return m_PathList.Count() == 0 ? null : m_PathList.First();
        }

        /// <summary>
        /// Returns the list size when the list is non-empty; otherwise the number of start-side
        /// ring nodes. Paths that only end here are not counted, so a vertex holding just end
        /// covertices reports zero.
        /// </summary>
        public int numOfPaths()
        {
            int count = m_PathList.Count();
            if (count != 0)
                return count;
            if (m_pCovertex != null)
            {
                count = 0;
                // A ring of at least two nodes is walked; a lone node, or one with no predecessor,
                // counts one when it is start-side and has a path.
                if (m_pCovertex.previous() != null && m_pCovertex != m_pCovertex.previous())
                {
                    RegionCovertex pCovertex = m_pCovertex;
                    int loopCount = 0;
                    do
                    {
                        if (++loopCount >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                            throw new InvalidOperationException();
                        if (pCovertex.isStartCovertex())
                            ++count;
                        pCovertex = pCovertex.next();
                        // A broken chain ends the count instead of throwing.
                        if (pCovertex == null)
                            break;
                    }
                    while (pCovertex != m_pCovertex);
                }
                else if (m_pCovertex.isStartCovertex() && m_pCovertex.path() != null)
                    count = 1;
            }
            return count;
        }

        /// <summary>
        /// Turns the unordered list into the angle-sorted ring. If no ring exists, the first path
        /// ending at a vertex that holds at least two paths becomes the seed. Paths tried before it
        /// are released together with their partners at their end vertices. The seed's tangent
        /// fixes the frame in which all other paths are sorted, and paths that cannot be inserted
        /// are unlinked with their partners.
        /// </summary>
        public bool orderPaths()
        {
            bool ok = true;
            if (m_PathList.Count() > 0)
            {
                if (m_pCovertex == null)
                {
                    RegionPath path = null;
                    do
                    {
                        // Each candidate is popped, so the seed is no longer in the list when the
                        // ring is built.
                        path = m_PathList.First();
                        m_PathList.RemoveFirst();
                        if (path != null && (path.endVertex() == null || path.endVertex() != null && path.endVertex().numOfPaths() < 2))
                        {
                            if (path.endVertex() != null && path.partner() != null)
                                path.endVertex().releasePath(path.partner());
                            releasePath(path);
                            path = null;
                        }
                    }
                    while (path == null && m_PathList.Count() > 0);
                    // If no candidate qualified the list is now empty and the method returns below
                    // without a ring.
                    if (path != null)
                        m_pCovertex = new RegionCovertex(path, this);
                }
                if (m_PathList.Count() == 0)
                    return ok;

                // The frame is built once from the seed's tangent and passed to every insertion,
                // instead of being rebuilt per path. It is inverted so that angles are measured
                // relative to the seed direction.
                RegionVector2D firstDerivative = m_pCovertex.firstDerivative();
                RegionVector2D normalAxis = firstDerivative.perpVector();
                RegionMatrix2D tr = new RegionMatrix2D(m_Point, firstDerivative.normal(), normalAxis.normal());
                tr.invert();
                RegionPath pPath1 = null;
                RegionPath pPath2 = null;
                LinkedListNode<RegionPath> listNode = m_PathList.First;
                while (listNode != null)
                {

                    pPath1 = listNode.Value;
                    // Empty paths and paths the ring refuses are dropped from the vertex.
                    if (pPath1.Count() == 0 || !insertPathToOrderdList(pPath1, tr))
                    {
                        listNode = RegionUtil.erase(ref m_PathList, listNode);
                        pPath2 = pPath1.partner();
                        pPath1.unlink(true);
                        if (pPath2 != null)
                        {
                            // The partner may be the very next list node; the iterator steps past
                            // it so it does not stay on a node that releasePath removes.
                            if (listNode != null && pPath2 == listNode.Value)
                                listNode = listNode.Next;
                            pPath2.startVertex().releasePath(pPath2);
                            pPath2.unlink(true);
                        }
                        // Each dropped path takes one off the end count, which decEndCount keeps
                        // from going below zero.
                        decEndCount();
                    }
                    else
                        listNode = listNode.Next;
                }
                // The list is cleared so the ring becomes the only record of the paths here.
                m_PathList.Clear();
            }
            RegionBuilder.Object().isGreedySearching();
            return ok;
        }

        public bool isOrdered() { return m_pCovertex != null; }
        /// <summary>
        /// Unlinks pCovertex from this vertex's ring and returns its successor, or null when it was
        /// the only node or was null. When it was the entry, the entry moves on: normally to its
        /// successor, but when its path is null the walk picks the first node from it that is not
        /// end-side.
        /// </summary>
        public RegionCovertex removeCovertex(RegionCovertex pCovertex)
        {
            RegionCovertex next = null;
            if (pCovertex != null)
            {
                // A node that is its own predecessor is the only node, so the ring is emptied
                // below.
                if (pCovertex.previous() != pCovertex)
                {
                    RegionCovertex previous = pCovertex.previous();
                    next = pCovertex.next();
                    if (previous != null)
                        previous.setNext(next);
                    if (next != null)
                        next.setPrevious(previous);
                    if (pCovertex == m_pCovertex)
                    {
                        bool bdone = false;
                        if (pCovertex.path() == null)
                        {
                            RegionCovertex pCovertex1 = m_pCovertex;
                            int loopCount = 0;
                            do
                            {
                                if (!pCovertex1.isEndCovertex())
                                {
                                    m_pCovertex = pCovertex1;
                                    bdone = true;
                                    break;
                                }
                                pCovertex1 = pCovertex1.next();
                                if (loopCount++ >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                                    throw new InvalidOperationException();
                            }
                            while (pCovertex1 != m_pCovertex);
                        }
                        if (!bdone)
                            m_pCovertex = m_pCovertex.next();
                    }
                    // The removed node's own links are cleared so later ring walks cannot reach
                    // it.
                    pCovertex.setPrevious(null);
                    pCovertex.setNext(null);
                }
                else
                {
                    pCovertex.setPrevious(null);
                    pCovertex.setNext(null);
                    m_pCovertex = null;
                }
            }
            return next;
        }
        public RegionCovertex covertex() { return m_pCovertex; }

        /// <summary>
        /// Returns the paths starting here. Without a ring, paths is replaced by a new list copying
        /// m_PathList. With a ring, start-side paths are appended to the caller's list, which must
        /// not be null and is not cleared; duplicates are skipped.
        /// </summary>
        public void getPaths(ref LinkedList<RegionPath> paths)
        {
            if (m_pCovertex == null)
            {
                paths = new LinkedList<RegionPath>(m_PathList);
            }
            else
            {
                RegionPath regionPath = null;
                RegionCovertex pCovertex = m_pCovertex;
                int loopCount = 0;
                do
                {
                    if (++loopCount >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                        throw new InvalidOperationException();
                    if (pCovertex.isStartCovertex())
                    {
                        regionPath = pCovertex.path();
                        if (regionPath != null && paths.Find(regionPath) == null)
                            paths.AddLast(regionPath);
                    }
                    pCovertex = pCovertex.next();
                }
                while (pCovertex != m_pCovertex);
            }
        }

        /// <summary>
        /// Checks whether pPath is held here by reference. In a ring, end-side nodes match too, so
        /// a path ending here is also found.
        /// </summary>
        public bool findPath(RegionPath pPath)
        {
            if (pPath != null)
            {
                if (m_pCovertex != null)
                {
                    RegionCovertex pCovertex1 = m_pCovertex;
                    do
                    {
                        if (pPath == pCovertex1.path())
                            return true;
                        pCovertex1 = pCovertex1.next();
                    }
                    while (pCovertex1 != m_pCovertex);
                }
                else if (m_PathList.Count() > 0)
                {
                    LinkedListNode<RegionPath> pathNode = m_PathList.First;
                    while (pathNode != null)
                    {
                        if (pPath == pathNode.Value)
                            return true;
                        pathNode = pathNode.Next;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stops at the first match, because passing a null list makes the overload return as soon
        /// as one path is found.
        /// </summary>
        public bool findPaths(RegionVertex pVertex)
        {
            LinkedList<RegionPath> linkedList = null;
            return findPaths(pVertex, ref linkedList);
        }

        /// <summary>
        /// Finds paths that run from this vertex to pVertex. Only the two vertices' unordered lists
        /// are scanned, so paths held in rings are not found. With a non-null list every match is
        /// appended, and a path present in both lists is appended twice.
        /// </summary>
        public bool findPaths(RegionVertex pVertex, ref LinkedList<RegionPath> paths)
        {
            bool found = false;
            RegionPath pPath = null;
            for (LinkedListNode<RegionPath> pathNode1 = this.m_PathList.First; pathNode1 != null; pathNode1 = pathNode1.Next)
            {
                pPath = pathNode1.Value;
                if (pPath.startVertex() == this && pPath.endVertex() == pVertex)
                {
                    found = true;
                    if (paths != null)
                        paths.AddLast(pPath);
                    else
                        return found;
                }
            }
            for (LinkedListNode<RegionPath> pathNode2 = pVertex.m_PathList.First; pathNode2 != null; pathNode2 = pathNode2.Next)
            {
                pPath = pathNode2.Value;
                if (pPath.endVertex() == pVertex && pPath.startVertex() == this)
                {
                    found = true;
                    if (paths != null)
                        paths.AddLast(pPath);
                    else
                        return found;
                }
            }
            return found;
        }

        /// <summary>
        /// Collects the other paths here whose start tangent points the same way as pPath's and
        /// returns whether any exist. pPath must start here: by its vertex reference when set,
        /// otherwise by its start point matching m_Point within tol. The output list is always
        /// cleared first.
        /// </summary>
        public bool findOverlapPaths(RegionPath pPath, ref LinkedList<RegionPath> paths, CommonTol tol)
        {
            paths.Clear();
            if (pPath.startVertex() != null)
            {
                if (this != pPath.startVertex())
                    return false;
            }
            else
            {
                RegionPoint2D startPoint = new RegionPoint2D();
                RegionPoint2D endPoint = new RegionPoint2D();
                pPath.getEndPoints(ref startPoint, ref endPoint);
                if (!startPoint.isEqualTo(m_Point, tol))
                    return false;
            }
            RegionVector2D regionVector1 = new RegionVector2D();
            pPath.getStartDerivatives(ref regionVector1);
            if (m_pCovertex == null)
            {
                for (LinkedListNode<RegionPath> pathNode = m_PathList.First; pathNode != null; pathNode = pathNode.Next)
                {
                    RegionPath pPath1 = pathNode.Value;
                    if (pPath1 != pPath)
                    {
                        RegionVector2D regionVector2 = new RegionVector2D();
                        pPath1.getStartDerivatives(ref regionVector2);
                        // Only the direction of the first derivative is compared, not its length
                        // or the curvature.
                        if (regionVector1.isCodirectionalTo(regionVector2))
                            paths.AddLast(pPath1);
                    }
                }
            }
            else
            {
                RegionCovertex pCovertex = m_pCovertex;

                do
                {
                    RegionPath pPath1 = pCovertex.path();
                    if (pPath != pPath1)
                    {
                        RegionVector2D regionVector2 = new RegionVector2D();
                        pPath1.getStartDerivatives(ref regionVector2);
                        if (regionVector1.isCodirectionalTo(regionVector2))
                            paths.AddLast(pPath1);
                    }
                    pCovertex = pCovertex.next();
                }
                while (pCovertex != null && pCovertex != m_pCovertex);
            }
            return paths.Count() > 0;
        }

        /// <summary>
        /// One step of loop tracing. Given the path just walked, it picks the next path leaving
        /// this vertex, links and marks it, and returns true when the loop closes. With a null
        /// pPathIn it starts a walk from the ring entry. It returns false at dead ends, and when a
        /// path already has both links, pPathIn is detached here. pPathIn may be moved back to its
        /// predecessor when the loop closes.
        /// </summary>
        public bool findNextPath(ref RegionPath pPathIn, ref RegionPath pPathOut)
        {
            pPathOut = null;
            bool isLastPath = false;
            if (m_PathList.Count() == 0 && m_pCovertex == null)
                return isLastPath;
            if(pPathIn != null)
            {
                // A closed path with no predecessor is a complete loop by itself.
                if(pPathIn.previous() == null && pPathIn.isClosed())
                {
                    pPathOut = pPathIn;
                    return true;
                }
                // A path that already has a successor has been continued, so no new step is taken.
                if(pPathIn.next() != null)
                {
                    return false;
                }
            }

            try
            {
                // The ring is built lazily on the first step through this vertex.
                if (m_pCovertex == null && !orderPaths())
                {
                    if (RegionBuilder.Object().isOuterPathFound() == null)
                    {
                        throw new InvalidOperationException();
                    }
                    return false;
                }
                else if (pPathIn == null)
                {
                    // Start of a walk: the entry's path, or the path of the node before it when
                    // the entry has none. A closed path is linked to itself to form a one-path
                    // loop.
                    pPathOut = m_pCovertex.path();
                    if (pPathOut == null && m_pCovertex.previous() != null)
                        pPathOut = m_pCovertex.previous().path();
                    if (pPathOut != null)
                    {
                        isLastPath = pPathOut.isClosed();
                        if (isLastPath)
                        {
                            pPathOut.setPrevious(pPathOut);
                            pPathOut.setNext(pPathOut);
                        }
                        pPathOut.markIt(true);
                    }
                    return isLastPath;
                }
                else
                {
                    RegionCovertex pNextPartnerCovertex = null;
                    RegionPath pPartner = pPathIn.partner();
                    if (pPartner == null)
                    {
                        // Without a partner, the next path is the one on the node before pPathIn's
                        // end covertex in angular order.
                        if (pPathIn.endCovertex() != null)
                            pPathOut = pPathIn.endCovertex().previous().path();
                        else
                            return false;
                    }
                    else if (pPartner.startVertex() != this)
                        return false;
                    else
                    {
                        pNextPartnerCovertex = pPartner.startCovertex();
                        if (pNextPartnerCovertex == null)
                        {
                            // The partner's start vertex is this vertex, checked just above. If
                            // its covertex is missing it is inserted into this ring; if that fails
                            // there is no way on.
                            pPartner.startVertex().insertPathToOrderdList(pPartner);
                            pNextPartnerCovertex = pPartner.startCovertex();
                            if (pNextPartnerCovertex == null)
                                return false;
                        }
                        int loopCount = 0;
                        pPathOut = null;
                        // Step backwards from the partner's node to the nearest node with a path.
                        // Overlapping paths may be swapped through findCandidateNextPath.
                        do
                        {
                            RegionPath pPath1 = pNextPartnerCovertex.previous().path();
                            if (pPath1 != null)
                            {
                                CommonArray<RegionPath> overlappingPaths = pPathIn.overlappingPaths();
                                int indexVertex = 0;
                                if (overlappingPaths.Count() == 0 || !overlappingPaths.find(pPath1, ref indexVertex))
                                {
                                    overlappingPaths = pPath1.overlappingPaths();
                                    if (overlappingPaths.Count() != 0)
                                        pPath1 = findCandidateNextPath(pPath1, overlappingPaths);
                                }
                            }
                            pPathOut = pPath1;
                            pNextPartnerCovertex = pNextPartnerCovertex.previous();
                            int num = loopCount;
                            loopCount = num + 1;
                            if (loopCount >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                                throw new InvalidOperationException();
                        }
                        while (pPathOut == null);
                        // Coming back round to the partner means the only way on is back along the
                        // same edge, a dead end.
                        if (pPartner == pPathOut)
                        {
                            numOfPaths();
                            return false;
                        }
                    }
                    if (pPathOut != null)
                    {

                        if (pPathOut.previous() == null || pPathOut.next() == null)
                        {
                            // A path with a missing link is linked after pPathIn, unless pPathIn
                            // is already its predecessor, and then marked.
                            RegionPath pPrevPath = pPathOut.previous();
                            if (pPrevPath != pPathIn)
                                pPathOut.linkTo(pPathIn);
                            pPathOut.markIt(true);
                            if (pPathOut.next() != null && pPathOut.next().isMarked())
                            {
                                RegionPoint2D startPoint1 = new RegionPoint2D();
                                RegionPoint2D endPoint1 = new RegionPoint2D();
                                RegionPoint2D startPoint2 = new RegionPoint2D();
                                RegionPoint2D endPoint2 = new RegionPoint2D();
                                pPathIn.getEndPoints(ref startPoint1, ref endPoint1);
                                pPathOut.getEndPoints(ref startPoint2, ref endPoint2);
                                // Example: pPathIn ending at (3, 4) and pPathOut starting at (3,
                                // 4) within the builder tolerance, with a marked successor, closes
                                // the loop and the step returns true.
                                isLastPath = endPoint1.isEqualTo(startPoint2, RegionBuilder.Object().tolerance());
                                if (pPrevPath != null)
                                    pPathIn = pPrevPath;
                            }
                        }
                        else if (pPathOut.previous() != null && pPathOut.next() != null)
                        {
                            // A path already linked on both sides cannot take pPathIn, so pPathIn
                            // is detached from this vertex and the step fails.
                            detachPath(pPathIn);
                            pPathOut = null;
                            return false;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return isLastPath;
        }

        /// <summary>
        /// Makes pPath the first one seen by firstPath and findNextPath: in a ring its start
        /// covertex becomes the entry, in a list it moves to the front.
        /// </summary>
        public void movePathToBegin(RegionPath pPath)
        {
            if (m_pCovertex != null)
                m_pCovertex = pPath.startCovertex();
            else if (m_PathList.Count() > 1)
            {
                RegionUtil.removeAll(ref m_PathList, pPath);
                m_PathList.AddFirst(pPath);
            }
        }

        /// <summary>
        /// Rebuilt only when invalid; callers receive a copy, so the cache cannot be changed from
        /// outside.
        /// </summary>
        public RegionExtents getPathExtents()
        {
            if (!m_PathExtents.isValid()) updatePathExtents();
            return new RegionExtents(m_PathExtents);
        }

        /// <summary>
        /// Recomputes the union from scratch, leaving it invalid when no paths are counted.
        /// </summary>
        public void updatePathExtents()
        {
            m_PathExtents.invalidate();
            if (numOfPaths() == 0)
                return;
            if (m_pCovertex == null)
            {
                RegionPath regionPath = null;
                for (LinkedListNode<RegionPath> pathNode = m_PathList.First; pathNode != null; pathNode = pathNode.Next)
                {
                    regionPath = pathNode.Value;
                    if (regionPath != null)
                        m_PathExtents.unitedWith(regionPath.extents());
                }
            }
            else
            {
                RegionCovertex pCovertex = m_pCovertex;
                int loopCount = 0;
                do
                {
                    if (pCovertex.path() != null)
                        m_PathExtents.unitedWith(pCovertex.path().extents());
                    pCovertex = pCovertex.next();
                    if (++loopCount >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                        throw new InvalidOperationException();
                }
                while (pCovertex != m_pCovertex);
            }
        }

        /// <summary>
        /// The real point is copied, and the integer point is derived from the same input so the
        /// two stay in step.
        /// </summary>
        public void setPoint(RegionPoint2D point)
        {
            m_Point = new RegionPoint2D(point);

            m_iPoint = RegionIntPoint.create(point);
        }

        public RegionPoint2D point() { return new RegionPoint2D(m_Point); }
        public RegionIntPoint iPoint() { return new RegionIntPoint(m_iPoint); }
        /// <summary>
        /// True when any path held here joins this vertex and pVertex in either direction.
        /// </summary>
        public bool isConnectedTo(RegionVertex pVertex)
        {
            RegionPath pPath = null;
            if (m_pCovertex != null)
            {
                RegionCovertex pCovertex1 = m_pCovertex;
                do
                {
                    pPath = pCovertex1.path();
                    if (this == pPath.startVertex() && pVertex == pPath.endVertex() || this == pPath.endVertex() && pVertex == pPath.startVertex())
                        return true;
                    pCovertex1 = pCovertex1.next();
                } while (pCovertex1 != m_pCovertex);
            }
            else if (m_PathList.Count() > 0)
            {
                for (LinkedListNode<RegionPath> pathNode = m_PathList.First; pathNode != null; pathNode = pathNode.Next)
                {
                    pPath = pathNode.Value;
                    if (this == pPath.startVertex() && pVertex == pPath.endVertex() || this == pPath.endVertex() && pVertex == pPath.startVertex())
                        return true;
                }
            }
            return false;
        }

        public bool isModified() { return m_bIsModified; }   

        /// <summary>
        /// Free means no paths in either form and no recorded ends.
        /// </summary>
        public bool isFree()
        {
            return m_PathList.Count() == 0 && m_pCovertex == null && m_EndCount < 1;
        }

        /// <summary>
        /// True when any path held here, or its partner, is marked, which shows the vertex has been
        /// visited by loop tracing.
        /// </summary>
        public bool isMarked()
        {
            RegionPath pPath = null;
            if (m_pCovertex != null)
            {
                RegionCovertex pCovertex = m_pCovertex;
                do
                {
                    pPath = pCovertex.path();
                    if (pPath.isMarked() || pPath.partner() != null && pPath.partner().isMarked())
                        return true;
                    pCovertex = pCovertex.next();
                } while (pCovertex != m_pCovertex);
            }
            else if (m_PathList.Count() > 0)
            {
                for (LinkedListNode<RegionPath> pathNode = m_PathList.First; pathNode != null; pathNode = pathNode.Next)
                {
                    pPath = pathNode.Value;
                    if (pPath.isMarked() || pPath.partner() != null && pPath.partner().isMarked())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does not release anything itself. It reports whether the vertex is already free, and
        /// when bWarrning is set a vertex that is not free throws instead of returning false.
        /// </summary>
        public bool release(bool bWarrning = false)
        {
            if (isFree())
                return true;
            if (bWarrning)
                throw new InvalidOperationException();
            return false;
        }

        public virtual RegionObject.ClassType type() { return RegionObject.ClassType.kVertex; }

        /// <summary>
        /// True when any path here has a predecessor link, meaning it already sits in a chain being
        /// traced.
        /// </summary>
        public bool isOnCandidateLoop()
        {
            RegionPath pPath = null;
            if (m_pCovertex != null)
            {
                RegionCovertex pCovertex = m_pCovertex;
                do
                {
                    pPath = pCovertex.path();
                    if (pPath != null && pPath.previous() != null)
                        return true;
                    pCovertex = pCovertex.next();
                }
                while (pCovertex != m_pCovertex);
            }
            else
            {
                for (LinkedListNode<RegionPath> pathNode = m_PathList.First; pathNode != null; pathNode = pathNode.Next)
                {
                    pPath = pathNode.Value;
                    if (pPath != null && pPath.previous() != null)
                        return true;
                }
            }
            return false;
        }

        public void incEndCount() { m_EndCount++; }
        public void decEndCount() { if (m_EndCount > 0) m_EndCount--; }
        /// <summary>
        /// Returns pPath itself if it is held here, otherwise the first path with equal start
        /// tangent and curvature, or null. Ring nodes are compared using their covertex derivatives
        /// with the default comparison; list paths use the global tolerance. If pPath's derivatives
        /// cannot be computed, null is returned.
        /// </summary>
        private RegionPath findTheSameOrientationPath(RegionPath pPath)
        {
            RegionPath path = null;
            CommonTol instance = CommonTol.GlobalTol();
            RegionVector2D firstDerivative1 = new RegionVector2D();
            RegionVector2D secondDerivative1 = new RegionVector2D();
            if (pPath != null && pPath.getStartDerivatives(ref firstDerivative1, ref secondDerivative1))
            {
                if (m_pCovertex != null)
                {
                    RegionCovertex pCovertex1 = m_pCovertex;
                    do
                    {
                        if (pPath == pCovertex1.path())
                            path = pCovertex1.path();
                        else if (pCovertex1.firstDerivative().isEqualTo(firstDerivative1) && pCovertex1.secondDerivative().isEqualTo(secondDerivative1))
                            path = pCovertex1.path();
                        pCovertex1 = pCovertex1.next();
                        if (path != null)
                            break;
                    }
                    while (pCovertex1 != m_pCovertex);
                }
                else if (m_PathList.Count() > 0)
                {
                    RegionPath pPath1 = null;
                    LinkedListNode<RegionPath> listNode = m_PathList.First;
                    RegionVector2D firstDerivative2 = new RegionVector2D();
                    RegionVector2D secondDerivative2 = new RegionVector2D();
                    while (listNode != null)
                    {
                        pPath1 = listNode.Value;
                        if (pPath == pPath1)
                        {
                            path = pPath1;
                            break;
                        }
                        pPath1.getStartDerivatives(ref firstDerivative2, ref secondDerivative2);
                        if (firstDerivative2.isEqualTo(firstDerivative1, instance) && secondDerivative2.isEqualTo(secondDerivative1, instance))
                        {
                            path = pPath1;
                            break;
                        }
                        listNode = listNode.Next;
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the first path starting here that fully overlaps pPath and ends at pEndVertex,
        /// or at any vertex when pEndVertex is null. A pPath whose end vertex is set and differs
        /// from pEndVertex gets null at once. In a ring only start-side nodes are checked.
        /// </summary>
        private RegionPath findFullOverlapPath(RegionPath pPath, RegionVertex pEndVertex)
        {
            if (pPath == null || pPath.endVertex() != null && pEndVertex != pPath.endVertex())
                return null;
            CommonTol pTol = RegionBuilder.Object().tolerance();
            RegionPath pOverlappingPath = null;
            if (m_pCovertex != null)
            {
                RegionCovertex pCovertex1 = m_pCovertex;
                do
                {
                    if (pCovertex1.isStartCovertex())
                    {
                        pOverlappingPath = pCovertex1.path();
                        if ((pEndVertex == null || pEndVertex == pOverlappingPath.endVertex()) && pOverlappingPath.isFullOverlapWith(pPath, pTol))
                            return pOverlappingPath;
                    }
                    pCovertex1 = pCovertex1.next();
                }
                while (pCovertex1 != m_pCovertex);
            }
            else if (m_PathList.Count() > 0)
            {
                for (LinkedListNode<RegionPath> pathNode = m_PathList.First; pathNode != null; pathNode = pathNode.Next)
                {
                    pOverlappingPath = pathNode.Value;
                    if (pEndVertex == null || pEndVertex == pOverlappingPath.endVertex())
                    {
                        if (pOverlappingPath.isFullOverlapWith(pPath, pTol))
                            return pOverlappingPath;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Checks the ring links. With two nodes each must be the other's predecessor and
        /// successor. With more, no node may have the same predecessor and successor, and each
        /// neighbour must point back. A missing ring counts as valid.
        /// </summary>
        private bool validateCovertexOrder()
        {
            bool validateOk = true;
            RegionCovertex pNextCovertex = m_pCovertex;
            if (pNextCovertex != null)
            {
                if (pNextCovertex.previous() == m_pCovertex.next())
                {
                    RegionCovertex pNextCovertex1 = pNextCovertex.previous();
                    RegionCovertex pPrevCovertex = pNextCovertex.next();
                    if (pNextCovertex1.previous() != pNextCovertex1.next() || pPrevCovertex.previous() != pPrevCovertex.next() || pNextCovertex1.previous() != pNextCovertex || pPrevCovertex.previous() != pNextCovertex)
                        validateOk = false;
                }
                else
                {
                    do
                    {
                        if (pNextCovertex.previous() == pNextCovertex.next() || pNextCovertex.previous().next() != pNextCovertex || pNextCovertex.next().previous() != pNextCovertex)
                        {
                            validateOk = false;
                            break;
                        }
                        pNextCovertex = pNextCovertex.next();
                    } while (pNextCovertex != m_pCovertex);
                }
            }
            return validateOk;
        }

        /// <summary>
        /// Places pPath's start covertex in the ring by angle around this point and returns whether
        /// it was placed. The angle is measured in a frame whose x axis follows the entry's
        /// tangent. Equal angles are settled by classify, which either orders the nodes or treats
        /// them as coinciding.
        /// </summary>
        private bool insertPathToOrderdList(RegionPath pPath, RegionMatrix2D tr = null)
        {
            // Refused: null or degenerate paths, paths without an end vertex, paths whose end
            // vertex holds fewer than two paths, and full overlaps with a path to the same end
            // vertex.
            if (pPath == null || pPath.isDegenerate() || pPath.endVertex() == null || pPath.endVertex().numOfPaths() < 2 || findFullOverlapPath(pPath, pPath.endVertex()) != null)
                return false;
            // An existing covertex is reused; one that is already linked counts as inserted. A new
            // covertex becomes the entry of an empty ring.
            RegionCovertex pPathCovertex = pPath.startCovertex();
            if (pPathCovertex == null)
            {
                pPathCovertex = new RegionCovertex(pPath, this);
                if (m_pCovertex == null)
                {
                    m_pCovertex = pPathCovertex;
                    return true;
                }
            }
            else if (pPathCovertex.previous() != null)
                return true;
            // A caller-supplied frame is used as is; otherwise one is built from the entry's
            // tangent and inverted, as orderPaths does.
            RegionMatrix2D normalPlane = new RegionMatrix2D();
            if (tr == null)
            {
                RegionVector2D firstDerivative = m_pCovertex.firstDerivative();
                RegionVector2D normalAxis = firstDerivative.perpVector();
                normalPlane.setCoordSystem(m_Point, firstDerivative.normal(), normalAxis.normal());
                normalPlane.invert();
            }
            else
                normalPlane = tr;
            // The walk looks at consecutive pairs (pCovertex, pNextCovertex) starting at the entry
            // and seeks the gap whose angle range holds the new angle.
            RegionCovertex pCovertex = m_pCovertex;
            RegionCovertex pNextCovertex = pCovertex.next();
            double currentAngle = m_pCovertex.angle(normalPlane);
            double angle = pPathCovertex.angle(normalPlane);
            double eps = 0.000000001;
            RegionBuilder.Object().visualGapTol();
            if (pCovertex != pNextCovertex)
            {
                int loopCount = 0;
                int covertexCount = 0;
                do
                {
                    // The ring's size is counted first; it caps the search below and selects the
                    // two-node tie rule.
                    ++covertexCount;
                    pCovertex = pCovertex.next();
                    if (loopCount++ >= CommonTol.g_MaxNumOfPathsOnVertex + 10)
                        throw new InvalidOperationException();
                }
                while (pCovertex != m_pCovertex);
                loopCount = 0;
                while (true)
                {
                    // The bound allows one pass over all covertices plus one extra step. If no
                    // slot for the new angle is found in that many steps, the ring is treated as
                    // inconsistent and an exception is thrown instead of looping forever.
                    if (loopCount > covertexCount + 1)
                        throw new InvalidOperationException();
                    double nextAngle = pNextCovertex.angle(normalPlane);
                    // Angles wrap at the entry: with nodes at 0 and pi/2 and a new angle pi, the
                    // second pair runs from pi/2 to 0 + 2pi, and pi falls in that gap.
                    if (pNextCovertex == m_pCovertex)
                        nextAngle += 2 * Math.PI;
                    // If a pair still runs backwards, the end nearer the new angle is shifted by
                    // 2pi so that the gap can be tested as an ordinary interval.
                    if (currentAngle > nextAngle)
                    {
                        if (angle > currentAngle)
                            nextAngle += 2.0 * Math.PI;
                        else
                            currentAngle -= 2.0 * Math.PI;
                    }
                    // In a two-node ring whose nodes share an angle, classify decides which node
                    // comes first, and the new covertex goes between them in that order.
                    if (covertexCount == 2 && CommonTol.EqualDouble(currentAngle, nextAngle, eps))
                    {
                        RegionCovertex.PositionClass pClass;

                        try
                        {
                            pClass = pCovertex.classify(pNextCovertex, normalPlane, eps);
                        }
                        catch
                        {
                            return false;
                        }

                        if (pClass == RegionCovertex.PositionClass.kBehind)
                        {
                            pPathCovertex.setPrevious(pNextCovertex);
                            pPathCovertex.setNext(pCovertex);
                        }
                        else
                        {
                            pPathCovertex.setPrevious(pCovertex);
                            pPathCovertex.setNext(pNextCovertex);
                        }
                        break;
                    }
                    // Plain case: the new angle lies strictly inside the gap, with eps trimmed
                    // from the upper end so near-ties fall to the tie rules below.
                    if (angle > currentAngle && angle < nextAngle - eps)
                    {
                        pPathCovertex.setPrevious(pCovertex);
                        pPathCovertex.setNext(pNextCovertex);

                        break;
                    }
                    // A tie with the current node: behind it, the new node goes after it unless it
                    // also ties the next node. Coinciding, it goes just before it. Any other class
                    // refuses the insertion.
                    if (CommonTol.EqualDouble(angle, currentAngle, eps))
                    {

                        RegionCovertex.PositionClass pClass;

                        try
                        {
                            pClass = pCovertex.classify(pPathCovertex, normalPlane, eps);
                        }
                        catch
                        {
                            return false;
                        }

                        if (pClass == RegionCovertex.PositionClass.kBehind)
                        {
                            if (!CommonTol.EqualDouble(angle, nextAngle, eps))
                            {
                                pPathCovertex.setPrevious(pCovertex);
                                pPathCovertex.setNext(pNextCovertex);

                                break;
                            }
                        }
                        else if (pClass == RegionCovertex.PositionClass.kCoinstance)
                        {
                            pPathCovertex.setPrevious(pCovertex.previous());
                            pPathCovertex.setNext(pCovertex);
                            break;
                        }
                        else
                            return false;
                    }
                    else if (pNextCovertex == m_pCovertex && CommonTol.EqualDouble(angle, CommonTol.TWOPI, eps))
                    {

                        RegionCovertex.PositionClass pClass;

                        try
                        {
                            pClass = m_pCovertex.classify(pPathCovertex, normalPlane, eps);
                        }
                        catch
                        {
                            return false;
                        }

                        if (pClass == RegionCovertex.PositionClass.kCoinstance)
                        {
                            pPathCovertex.setPrevious(pCovertex);
                            pPathCovertex.setNext(m_pCovertex);
                            break;
                        }
                        else if (pClass == RegionCovertex.PositionClass.kBehind)
                        {
                            pPathCovertex.setAngle(0.0, true);
                            pPathCovertex.setPrevious(m_pCovertex);
                            pPathCovertex.setNext(m_pCovertex.next());
                            break;
                        }
                        else
                        {
                            pPathCovertex.setPrevious(pCovertex.previous());
                            pPathCovertex.setNext(pCovertex);
                            break;
                        }
                    }
                    // Advance to the next pair; on the last pair the nodes stay put and only the
                    // counter moves, so the cap ends a search that finds no gap.
                    if (pNextCovertex != m_pCovertex)
                    {
                        pCovertex = pNextCovertex;
                        pNextCovertex = pCovertex.next();


                        currentAngle = nextAngle;
                    }
                    loopCount++;
                }
            }
            else
            {
                // Single-node ring: the angles are compared with a coarser tolerance. When the two
                // covertices coincide, each path is recorded in the other's overlapping list once;
                // findNextPath consults these lists later.
                if (CommonTol.EqualDouble(currentAngle, angle, 0.0003))
                {
                    RegionCovertex.PositionClass pClass;
                    try
                    {
                        pClass = m_pCovertex.classify(pPathCovertex, normalPlane, eps);
                    }
                    catch
                    {
                        return false;
                    }
                    if (pClass == RegionCovertex.PositionClass.kCoinstance && m_pCovertex != null)
                    {
                        RegionPath pNextPath = m_pCovertex.path();
                        int index = 0;
                        if (!pNextPath.overlappingPaths().find(pPath, ref index))
                            pNextPath.overlappingPaths().append(pPath);
                        if (!pPath.overlappingPaths().find(pNextPath, ref index))
                            pPath.overlappingPaths().append(pNextPath);
                    }
                }
                // The entry is linked to the new covertex on both sides, making a two-node ring.
                if (m_pCovertex != null)
                {
                    m_pCovertex.setNext(pPathCovertex);
                    m_pCovertex.setPrevious(pPathCovertex);
                }
            }
            return true;
        }

        private RegionPath findCandidateNextPath(RegionPath pNextPath, CommonArray<RegionPath> overlappingPaths)
        {
            return pNextPath;
        }
    }
}
