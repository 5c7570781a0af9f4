using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// 代表一条连续折线（Line）的BVH，首尾不闭合
    /// </summary>
    /// <remarks>
    /// 每条线段的BVH元素范围是一个包围盒（AABB）
    /// </remarks>
    public class LineBVH : LineLoopBVH
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="geometry">折线的几何体</param>
        /// <param name="options">BVH构建选项</param>
        public LineBVH(BufferGeometry geometry, BvhBuildOptions options = null)
            : base(geometry, options)
        {
        }

        /// <summary>
        /// 获取根节点的范围（比线环少最后一段闭合线段）
        /// </summary>
        /// <param name="range">范围</param>
        /// <returns>根节点范围数组</returns>
        public override PrimitiveRange[] GetRootRanges(ValueTuple<int, int>? range = default)
        {
            // A line strip has one segment fewer than a loop, so each root range loses its last
            // primitive.
            var ranges = base.GetRootRanges(range);
            foreach (var primitiveRange in ranges)
                primitiveRange.Count--;
            return ranges;
        }
    }
}
