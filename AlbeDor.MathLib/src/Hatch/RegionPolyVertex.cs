/*
 * Records one endpoint of a RegionPolySegment: the segment it belongs to and whether it is that
 * segment's start or end vertex, both fixed at construction and read back by the accessors.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    class RegionPolyVertex
    {
        private RegionPolySegment m_pSegment;
        private Type m_Type;

        public RegionPolyVertex(RegionPolySegment pSegment, Type type)
        {
            m_pSegment = pSegment;
            m_Type = type;
        }

        public RegionPolySegment segment()
        {
            return m_pSegment;
        }

        public Type type()
        {
            return m_Type;
        }

        public enum Type
        {
            kStartVertex = 0,
            kEndVertex = 1
        };
    }
}
