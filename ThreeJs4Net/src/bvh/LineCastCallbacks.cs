/*
 * Holds three settable delegates, each null by default, for ordering bounding boxes, handling box
 * hits and receiving intersected line segments along with an integer.
 */
using System;
using AlbeDor.MathLib;


namespace ThreeJs4Net.bvh
{
    public class LineCastCallbacks
    {

        /// <summary>
        /// 遍历顺序计算函数
        /// </summary>
        public Func<Box3, double> BoundsTraverseOrder { get; set; } = null;

        /// <summary>
        /// 包围盒相交回调
        /// </summary>
        public Func<Box3, bool, double, int, int, int> IntersectsBounds { get; set; } = null;

        /// <summary>
        /// 线段相交回调
        /// </summary>
        public Action<Line3d, int> IntersectsLine { get; set; } = null;
    }
}
