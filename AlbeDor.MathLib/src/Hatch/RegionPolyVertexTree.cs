/*
 * Indexes the endpoints of a list of polyline segments in a quad tree, merging segments whose
 * endpoints land on the same point into one RegionPolyVertexData, so callers can ask getData which
 * segments meet at a point. m_VertexArray keeps each distinct vertex record once. m_RemoveSegments
 * only collects segments passed to removeSegment until purgeVertices clears both lists. Copying is
 * not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    class RegionPolyVertexTree
    {
        /**
         * @brief RegionPolyVertexData quad tree for fast vertex lookup
         */
        RegionQuadTree m_pVertexTree;

        CommonArray<RegionPolyVertexData> m_VertexArray = new CommonArray<RegionPolyVertexData>();

        CommonArray<RegionPolySegment> m_RemoveSegments = new CommonArray<RegionPolySegment>();

        /// <summary>
        /// Always throws, because SelfCopyOperator throws InvalidOperationException.
        /// </summary>
        public RegionPolyVertexTree(RegionPolyVertexTree source)
        {
            SelfCopyOperator(source);
        }

        public void SelfCopyOperator(RegionPolyVertexTree source)
        {
            throw new System.InvalidOperationException();
        }

        /// <param name="segmentList">must be pre-filtered on range</param>
        public RegionPolyVertexTree(List<RegionPolySegment> segmentList, RegionExtents range)
        {
            // An empty list leaves m_pVertexTree null, so getData then returns null for every
            // point.
            if (segmentList.Count() > 0)
            {
                m_pVertexTree = RegionQuadTree.createObject(range, 2, 30);
                if (m_pVertexTree == null)
                    throw new System.NullReferenceException();

                try
                {
                    // identify and cache intersection candidates
                    RegionPoint2D pt = new RegionPoint2D();
                    RegionPolyVertexData vertexData = null;
                    RegionPolySegment tempSeg = null;

                    // Each segment adds at most two vertex records, so twice the segment count is
                    // enough capacity.
                    m_VertexArray.setPhysicalLength(2 * segmentList.Count());

                    for (int i = 0; i != segmentList.Count(); i++)
                    {
                        tempSeg = segmentList.ElementAt(i);
                        pt = tempSeg.startPoint();
                        // Endpoints outside range are skipped. When the tree already holds data at
                        // a point, the segment joins that record instead of making a new one; for
                        // example segments A (p to q) and B (q to r) give three records, with q
                        // holding A's end vertex and B's start vertex.
                        if (range.contains(pt))
                        {
                            vertexData = m_pVertexTree.getData(pt) as RegionPolyVertexData;
                            if (vertexData != null)
                                vertexData.push_back(new RegionPolyVertex(tempSeg, RegionPolyVertex.Type.kStartVertex));
                            else
                            {
                                vertexData = new RegionPolyVertexData(pt, new RegionPolyVertex(tempSeg, RegionPolyVertex.Type.kStartVertex));
                                m_pVertexTree.insertData(vertexData);
                                m_VertexArray.append(vertexData);
                            }
                        }

                        pt = tempSeg.endPoint();
                        if (range.contains(pt))
                        {
                            vertexData = m_pVertexTree.getData(pt) as RegionPolyVertexData;
                            if (vertexData != null)
                                vertexData.push_back(new RegionPolyVertex(tempSeg, RegionPolyVertex.Type.kEndVertex));
                            else
                            {
                                vertexData = new RegionPolyVertexData(pt, new RegionPolyVertex(tempSeg, RegionPolyVertex.Type.kEndVertex));
                                m_pVertexTree.insertData(vertexData);
                                m_VertexArray.append(vertexData);
                            }
                        }
                    }
                }
                catch
                {
                    // On any failure the partial tree is dropped and both lists are cleared before
                    // the exception is rethrown.
                    if (m_pVertexTree != null)
                        m_pVertexTree = null;

                    purgeVertices();
                    throw;
                }
            }
        }

        public RegionPolyVertexData getData(RegionPoint2D point)
        {
            if (m_pVertexTree == null)
                return null;

            return m_pVertexTree.getData(point) as RegionPolyVertexData;
        }

        /// <summary>
        /// Only queues the segment; nothing is removed from the tree or from any vertex record.
        /// </summary>
        public void removeSegment(RegionPolySegment pSegment)
        {
            m_RemoveSegments.append(pSegment);
        }

        /// <summary>
        /// Clears both lists but leaves the quad tree and the records it holds in place.
        /// </summary>
        public void purgeVertices()
        {
            for (int i = 0; i < m_RemoveSegments.size(); i++)
                m_RemoveSegments[i] = null;

            m_RemoveSegments.clear();

            for (int i = 0; i < m_VertexArray.size(); i++)
                m_VertexArray[i] = null;

            m_VertexArray.clear();
        }
    }
}
