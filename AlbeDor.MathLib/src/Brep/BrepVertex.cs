using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// BrepVertex — B-rep 顶点（AlbeDor 参考实现）。
    /// 表示 B-rep 结构中的一个顶点，包含点坐标、容差和与之相关的边。
    /// 通过 <see cref="RhinoBrepConverter"/> 可转换为 <see cref="RhinoBrepVertex"/>。
    /// </summary>
    public class BrepVertex : ICloneable
    {
        /// <summary>
        /// 顶点索引（在 B-rep 顶点列表中的位置）
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 顶点坐标（世界空间中的三维点）
        /// </summary>
        public Vector3 Point { get; set; }

        /// <summary>
        /// 顶点容差：距离容差内的顶点视为同一位置（默认 1e-8）。
        /// </summary>
        public double Tolerance { get; set; } = 1e-8;

        /// <summary>
        /// 引用此顶点的边集合（运行时引用）
        /// </summary>
        public List<BrepEdge> Edges { get; set; } = new List<BrepEdge>();

        /// <summary>
        /// 引用此顶点的边索引列表（序列化用）
        /// </summary>
        public List<int> EdgeIndices { get; set; } = new List<int>();

        /// <summary>
        /// 构造函数：创建位于原点的 B-rep 顶点
        /// </summary>
        public BrepVertex()
        {
            Point = new Vector3();
        }

        /// <summary>
        /// 构造函数：创建指定坐标的 B-rep 顶点
        /// </summary>
        /// <param name="point">顶点坐标</param>
        public BrepVertex(Vector3 point)
        {
            Point = point?.Clone() ?? new Vector3();
        }

        /// <summary>
        /// 构造函数：使用 x、y、z 坐标创建 B-rep 顶点
        /// </summary>
        /// <param name="x">X 坐标</param>
        /// <param name="y">Y 坐标</param>
        /// <param name="z">Z 坐标</param>
        public BrepVertex(double x, double y, double z)
        {
            Point = new Vector3(x, y, z);
        }

        /// <summary>
        /// 从另一个 B-rep 顶点复制数据
        /// </summary>
        /// <param name="vertex">源顶点</param>
        /// <returns>当前顶点实例</returns>
        public BrepVertex Copy(BrepVertex vertex)
        {
            if (vertex == null) return this;
            Index = vertex.Index;
            // Point is cloned so the copy never shares a Vector3 with the source; a null source
            // point stays null here instead of becoming the origin as the constructors do.
            Point = vertex.Point?.Clone();
            Tolerance = vertex.Tolerance;
            // Only the serialized index list is copied; the runtime Edges list is not copied, so a
            // copy or clone starts with an empty Edges list and must be relinked by whoever owns
            // the edges.
            EdgeIndices = vertex.EdgeIndices != null ? new List<int>(vertex.EdgeIndices) : new List<int>();
            return this;
        }

        /// <summary>
        /// 克隆当前顶点
        /// </summary>
        /// <returns>新顶点实例</returns>
        public BrepVertex Clone()
        {
            // Clone goes through Copy, so it inherits the same rule: Index, Point, Tolerance and
            // EdgeIndices carry over, edge references do not.
            var v = new BrepVertex();
            v.Copy(this);
            return v;
        }

        /// <summary>
        /// 修改顶点坐标
        /// </summary>
        /// <param name="point">新坐标</param>
        /// <returns>当前顶点实例（链式调用）</returns>
        public BrepVertex SetPoint(Vector3 point)
        {
            Point = point?.Clone() ?? new Vector3();
            return this;
        }

        /// <summary>
        /// 修改顶点坐标（使用 x、y、z 三个值）
        /// </summary>
        /// <param name="x">X 坐标</param>
        /// <param name="y">Y 坐标</param>
        /// <param name="z">Z 坐标</param>
        /// <returns>当前顶点实例（链式调用）</returns>
        public BrepVertex SetPoint(double x, double y, double z)
        {
            // Unlike the Vector3 overload, this mutates the existing Point in place, so any caller
            // holding that Point object sees the change; it also needs Point to be non-null, which
            // Copy from a vertex with a null point would break.
            Point.Set(x, y, z);
            return this;
        }

        /// <summary>
        /// 计算与另一顶点的距离
        /// </summary>
        /// <param name="other">另一顶点</param>
        /// <returns>欧氏距离</returns>
        public double DistanceTo(BrepVertex other)
        {
            // A missing vertex counts as infinitely far, so distance comparisons against a
            // threshold treat it as never coincident.
            if (other == null) return double.PositiveInfinity;
            return Point.DistanceTo(other.Point);
        }

        /// <summary>
        /// 判断两个顶点是否相等（在容差范围内）
        /// </summary>
        /// <param name="other">另一顶点</param>
        /// <param name="tolerance">容差（默认使用本顶点容差）</param>
        /// <returns>是否相等</returns>
        public bool Equals(BrepVertex other, double tolerance = -1)
        {
            if (other == null) return false;
            // Any negative tolerance, not just the default -1, falls back to this vertex's own
            // tolerance, so the test is not symmetric when the two vertices carry different
            // tolerances.
            if (tolerance < 0) tolerance = Tolerance;
            return GeoUtil.Vec3EQ(this.Point, other.Point, tolerance);
        }

        /// <summary>
        /// Explicit interface form so ICloneable users get the same typed clone, edges excluded.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}
