/*
 * Wraps a RegionQuadTree built over fixed extents so that vertices can be found by location
 * instead of by walking a list. RegionVertexList creates one when it needs it and forwards its
 * inserts and removes here, so the tree holds the same vertices as that list. Lookups ask the tree
 * for data at a point, for all data inside a rectangle, or for the closest data. The
 * tolerance-based lookup queries a rectangle and then picks the nearest vertex itself. The tree's
 * tolerance is shared state: remove replaces it for one call and then restores it.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    ///  基于四叉树的顶点索引
    /// </summary>
    class RegionVertexIndex : RegionObject
    {
        private int m_Identity;

        private RegionQuadTree m_pQuadtree;


        public new int identity()
        {
            return m_Identity;
        }
        public RegionVertexIndex(RegionExtents extents, CommonTol tol, RegionVertexIndex pParent = null)
        {
            m_pQuadtree = RegionQuadTree.createObject(extents, 2, 30);
            // The tolerance is handed straight to the tree, and tolerance() reads it back from
            // there, so the index keeps no copy of its own.
            m_pQuadtree.setTolerance(tol);
        }
        public virtual RegionObject.ClassType type()
        {
            return RegionObject.ClassType.kVertexIndex;
        }
        public void setTolerance(CommonTol tol)
        {
            m_pQuadtree.setTolerance(tol);
        }
        public CommonTol tolerance()
        {
            return m_pQuadtree.tolerance();
        }
        public bool insert(RegionVertex pVertex)
        {
            if (m_pQuadtree == null) { return false; }

            // Returns whatever the tree reports. Callers such as RegionVertexList.push_back ignore
            // this result and add the vertex to their list either way.
            return m_pQuadtree.insertData(pVertex);
        }
        public bool remove(RegionVertex pVertex)
        {
            if (pVertex == null)
            {
                return false;
            }
            if (m_pQuadtree != null)
            {
                //let m_Quadtree to accept any vertices with similar location, then vertex
                //that we want to remove will be removed.
                CommonTol zeroTol = new CommonTol(1e-10, 1e-10, 1e-10);
                // The current tolerance is saved so that later inserts and lookups match exactly
                // as they did before this call.
                CommonTol oldTol = m_pQuadtree.tolerance();

                m_pQuadtree.setTolerance(zeroTol);
                // The tree removes by location, not by object, so the returned data may be a
                // different vertex at nearly the same point.
                RegionVertex removedVertex = (RegionVertex)m_pQuadtree.removeData(pVertex.location());

                //Restore the original tolerance.
                m_pQuadtree.setTolerance(oldTol);

                // Returns true only when the object taken out of the tree is the same instance as
                // pVertex, not merely one at the same location.
                return removedVertex != null && ReferenceEquals(removedVertex, pVertex);
            }

            return false;
        }
        public RegionVertex getVertex(RegionPoint2D point, CommonTol tol = null)
        {
            //查顶点
            RegionVertex pFoundVertex = null;
            if (m_pQuadtree != null)
            {
                // Without a tolerance, the tree's own point lookup and stored tolerance decide the
                // match.
                if (tol == null)
                {
                    pFoundVertex = (RegionVertex)m_pQuadtree.getData(point);
                }
                else
                {
                    CommonArray<RegionQuadTree.AppData> data = new CommonArray<RegionQuadTree.AppData>();
                    // Builds a square of half-width equalPoint around the point. For example,
                    // point (5,5) with equalPoint 0.1 queries (4.9,4.9)-(5.1,5.1).
                    RegionExtents ext = new RegionExtents(new RegionPoint2D(point.x - tol.equalPoint(), point.y - tol.equalPoint()),
                                                            new RegionPoint2D(point.x + tol.equalPoint(), point.y + tol.equalPoint()));
                    m_pQuadtree.getData(ext, ref data);
                    int nSize = data.size();
                    RegionVertex pVertex = null;
                    double dDist;
                    // The best distance starts at the tolerance, so only vertices strictly closer
                    // than equalPoint qualify, and each hit tightens the bound. The result is the
                    // nearest such vertex, or null. Square corners lie farther than equalPoint, so
                    // vertices there are rejected by the distance test.
                    double tolerance = tol.equalPoint();
                    for (int i = 0; i < nSize; i++)
                    {
                        pVertex = (RegionVertex)data[i];
                        dDist = point.distanceTo(pVertex.point());
                        if (dDist < tolerance)
                        {
                            tolerance = dDist;
                            pFoundVertex = pVertex;
                        }
                    }
                }
            }
            return pFoundVertex;
        }
        /// <summary>
        /// Appends the tree's hits to the caller's list without clearing it, so the returned count
        /// covers this query only, not the list's total size.
        /// </summary>
        public int getVertices(RegionExtents ext, ref LinkedList<RegionVertex> vertices)
        {
            int nSize = 0;
            if (m_pQuadtree != null)
            {
                CommonArray<RegionQuadTree.AppData> data = new CommonArray<RegionQuadTree.AppData>();
                m_pQuadtree.getData(ext, ref data);
                nSize = data.size();
                for (int i = 0; i < nSize; i++)
                {
                    vertices.AddLast((RegionVertex)data[i]);
                }
            }
            return nSize;
        }
        /// <summary>
        /// Same as the LinkedList overload, but it goes through push_back, so a target list that
        /// has its own index gets the vertices indexed too.
        /// </summary>
        public int getVertices(RegionExtents ext, ref RegionVertexList vertices)
        {
            int nSize = 0;
            if (m_pQuadtree != null)
            {
                CommonArray<RegionQuadTree.AppData> data = new CommonArray<RegionQuadTree.AppData>();
                m_pQuadtree.getData(ext, ref data);
                nSize = data.size();
                for (int i = 0; i < nSize; i++)
                {
                    vertices.push_back((RegionVertex)data[i]);
                }
            }
            return nSize;
        }
        public RegionVertex getClosestVertex(RegionPoint2D point)
        {
            //最近查顶点
            double? distance = null;
            if (m_pQuadtree == null)
            {
                return null;
            }
            // The distance out-parameter is thrown away; only the vertex is returned.
            return (RegionVertex)m_pQuadtree.getClosestData(point, ref distance);
        }
        public RegionExtents extents()
        {
            //返回区域范围
            if (m_pQuadtree == null)
            {
                return new RegionExtents();
            }

            return m_pQuadtree.extents();
        }
    }
}
