/*
 * Quad-tree payload for one point: it stores the location and every RegionPolyVertex found there,
 * so segments that meet at the point are grouped together and findSegment can step from one
 * segment to a neighbour that shares this point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    class RegionPolyVertexData : RegionQuadTree.AppData
    {
        private List<RegionPolyVertex> m_list = new List<RegionPolyVertex>();
        private RegionPoint2D m_Point = new RegionPoint2D();

        public RegionPolyVertexData(RegionPoint2D point, RegionPolyVertex pVertex = null)
        {
            m_Point = point;
            if (pVertex != null)
                m_list.Add(pVertex);
        }

        public void push_back(RegionPolyVertex v)
        {
            m_list.Add(v);
        }

        /// <summary>
        /// With zero tolerance a point is either inside the extents or not, so isEnclosedBy and
        /// isDisjoint always return opposite values.
        /// </summary>
        public override bool isEnclosedBy(RegionExtents extents)
        {
            return extents.contains(m_Point, 0.0);
        }

        public override bool isDisjoint(RegionExtents extents)
        {
            return !extents.contains(m_Point, 0.0);
        }

        public override RegionExtents extents()
        {
            return new RegionExtents(m_Point, m_Point);
        }

        public override RegionPoint2D location()
        {
            return m_Point;
        }

        /// <summary>
        /// Returns the first stored segment whose far end equals endPoint by isEqualTo; the far end
        /// is the end point for a start vertex and the start point for an end vertex. Returns null
        /// when nothing matches or when endPoint is not != the stored point.
        /// </summary>
        public RegionPolySegment findSegment(RegionPoint2D endPoint)
        {
            if (endPoint != m_Point)
            {
                RegionPoint2D pt2 = new RegionPoint2D();
                RegionPolyVertex vertex = null;

                for (int index = 0; index != m_list.Count(); index++)
                {
                    vertex = m_list.ElementAt(index);
                    if (vertex.type() == RegionPolyVertex.Type.kStartVertex)
                        pt2 = vertex.segment().endPoint();
                    else
                        pt2 = vertex.segment().startPoint();

                    if (endPoint.isEqualTo(pt2))
                        return vertex.segment();
                }
            }

            return null;
        }
    }
}
