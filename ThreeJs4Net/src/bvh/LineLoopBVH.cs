/*
 * Builds a BVH over a closed polyline in which each vertex counts as one primitive. The
 * constructor routes the caller's options through CreateOptionsWithIndirect, so the GeometryBVH
 * base always takes its indirect path. That path lists primitive numbers in a separate buffer
 * instead of adding an index to the geometry.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// 线环的包围体层次结构
    /// 该类表示一个循环线段，其中第一个点和最后一个点被视为连接的（形成一个闭环）。
    /// 换句话说，该类用于构建由一系列连续线段组成的封闭图形，其顶点索引顺序视为一个循环。
    /// </summary>
    public class LineLoopBVH : LineSegmentsBVH
    {
        /// <summary>
        /// 定义一个基础图元的元素数量（对于线环，每个图元是一个顶点）。
        /// </summary>
        public override int PrimitiveStride => 1;

        /// <summary>
        /// 构造一个新的LineLoopBVH实例
        /// </summary>
        /// <param name="geometry">包含线环顶点数据的BufferGeometry</param>
        /// <param name="options">BVH构建选项（可选）</param>
        /// <remarks>
        /// 基类构造函数会调用Init方法，初始化包围体层次结构。
        /// 构造时传递给基类的选项通过静态方法强制启用Indirect。
        /// </remarks>
        public LineLoopBVH(BufferGeometry geometry, BvhBuildOptions options = null)
            : base(geometry, CreateOptionsWithIndirect(options))
        {
        }



        /// <summary>
        /// 修改构建选项为启用Indirect模式
        /// </summary>
        /// <param name="options">原始构建选项</param>
        /// <returns>修改后的构建选项</returns>
        private static BvhBuildOptions CreateOptionsWithIndirect(BvhBuildOptions options)
        {
            // Both branches build a new options object, leaving the caller's instance unchanged;
            // only the fields listed below are carried over from it.
            if (options == null)
            {
                return new BvhBuildOptions { Indirect = true };
            }

            // 复制原有选项并设置Indirect为true（LineLoop必须启用索引）
            return new BvhBuildOptions
            {
                MaxDepth = options.MaxDepth,
                MaxLeafSize = options.MaxLeafSize,
                Strategy = options.Strategy,
                Verbose = options.Verbose,
                OnProgress = options.OnProgress,
                Indirect = true,  // 强制启用索引
                SkipGeneration = options.SkipGeneration
            };
        }
    }
}
