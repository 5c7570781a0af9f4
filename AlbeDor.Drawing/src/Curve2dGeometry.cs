using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// Index ranges of one curve's line, point and triangle data in the shared geometry buffers.
    /// </summary>
    public class Curve2dGeometry
    {
        /// <summary>
        /// 线的索引区间
        /// </summary>
        public IndexRange LineRange { get; set; }

        /// <summary>
        /// 点的索引区间
        /// </summary>
        public IndexRange PointRange { get; set; }


        /// <summary>
        /// 三角面的索引区间
        /// </summary>
        public IndexRange TriangleRange { get; set; }
    }
}
