using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// BrepEdge — B-rep 边：连接两个顶点的三维曲线，以及引用它的修剪、环和面。
    /// </summary>
    public class BrepEdge : ICloneable
    {
        /// <summary>
        /// 边索引（在 B-rep 边列表中的位置）
        /// </summary>
        public int Index { get; set; }

        public BrepVertex StartVertex { get; set; }
        public BrepVertex EndVertex { get; set; }

        /// <summary>
        /// 边的三维曲线（可为空，此时按两顶点间直线计）
        /// </summary>
        public Curve3d Curve { get; set; }

        public BrepEdgeType EdgeType { get; set; }

        /// <summary>
        /// True when the edge runs against its curve's direction.
        /// </summary>
        public bool IsReversed { get; set; }

        public double ParameterStart { get; set; }
        public double ParameterEnd { get; set; }

        /// <summary>
        /// 边容差（默认 1e-8）
        /// </summary>
        public double Tolerance { get; set; } = 1e-8;

        /// <summary>
        /// 使用此边的修剪索引（序列化用）
        /// </summary>
        public List<int> TrimIndices { get; set; } = new List<int>();

        /// <summary>
        /// 使用此边的环与面（运行时引用，克隆时不复制）
        /// </summary>
        public List<BrepLoop> Loops { get; set; } = new List<BrepLoop>();
        public List<BrepFace> Faces { get; set; } = new List<BrepFace>();

        public BrepEdge()
        {
        }

        public BrepEdge(BrepVertex startVertex, BrepVertex endVertex, Curve3d curve = null)
        {
            StartVertex = startVertex;
            EndVertex = endVertex;
            Curve = curve;
        }

        /// <summary>
        /// Length of the curve, or the distance between the vertices when there is no curve.
        /// </summary>
        public double GetLength()
        {
            if (Curve != null) return Curve.GetLength();
            if (StartVertex == null || EndVertex == null) return 0;
            return StartVertex.DistanceTo(EndVertex);
        }

        /// <summary>
        /// Turns the edge round in place: the vertices, the parameter range and the curve swap ends.
        /// </summary>
        public BrepEdge Reverse()
        {
            (StartVertex, EndVertex) = (EndVertex, StartVertex);
            (ParameterStart, ParameterEnd) = (ParameterEnd, ParameterStart);
            Curve = Curve?.Reverse();
            return this;
        }

        /// <summary>
        /// Copies the values and the curve; vertices stay shared and loop and face references are
        /// not copied.
        /// </summary>
        public BrepEdge Clone()
        {
            return new BrepEdge(StartVertex, EndVertex, Curve?.Clone())
            {
                Index = Index,
                EdgeType = EdgeType,
                IsReversed = IsReversed,
                ParameterStart = ParameterStart,
                ParameterEnd = ParameterEnd,
                Tolerance = Tolerance,
                TrimIndices = new List<int>(TrimIndices),
            };
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}
