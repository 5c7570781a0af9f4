/*
 * Line render payload: flattened point offsets, per-segment angles and lengths, a width and a
 * segment-mode flag.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class RenderLineData : RenderData11
    {
        public ListEx<float> Points = new ListEx<float>();//xy,xy...每个线段相对自身起始位置点的偏移量。Attribute.position里的值，1个点可能被展开成4个
        public ListEx<float> Angle = new ListEx<float>();//线段就为顶点间角度，线为延长线和传入输入线的角度
        public ListEx<float> Length = new ListEx<float>();//线段的长度，如果自己获取会占用CPU高速看替换成用法
        public float Linewidth;
        public bool IsSegments;

        /// <summary>
        /// Segment mode counts one vertex per float entry. A polyline expands each of its n-1
        /// segments to 4 vertices, so 3 points (6 floats) give 8 vertices.
        /// </summary>
        public override int GetVertexCount()
        {
            if (IsSegments)
                return Points.Count;
            else
                return (Points.Count / 2 - 1) * 4;
        }
    }
}
