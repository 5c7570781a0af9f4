
/*
 * Represents a point on an integer grid, keeping its two coordinates in a private two-element
 * array. Points come from explicit integers, from another point, or from a RegionPoint2D scaled by
 * the builder's pixel density and then truncated.
 */
namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 定义整数平面上的点类型
    /// </summary>
    class RegionIntPoint
    {
        private int[] m_Coord = new int[2];
        /// <summary>
        /// 构造函数
        /// </summary>
        public RegionIntPoint()
        {
            m_Coord[0] = m_Coord[1] = 0;
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public RegionIntPoint(int x, int y)
        {
            this.set(x, y);
        }
        /// <summary>
        /// Multiplies both coordinates by RegionBuilder.Object().pixelDensityPerUnitSquare() and
        /// casts to int, which truncates toward zero: with density 10, (1.25, -0.37) becomes (12,
        /// -3).
        /// </summary>
        public static RegionIntPoint create(RegionPoint2D point)
        {
            double num = RegionBuilder.Object().pixelDensityPerUnitSquare();
            double x = num * point.x;
            double y = num * point.y;
            return new RegionIntPoint((int)x, (int)y);
        }

        public RegionIntPoint(RegionIntPoint source)
        {
            this.SelfCopyOperator(source);
        }

        public void SelfCopyOperator(RegionIntPoint source)
        {
            // Copies values into this point's own array, so the two points stay independent.
            source.m_Coord.CopyTo(this.m_Coord, 0);
        }
        /// <summary>
        /// 赋值函数
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void set(int x, int y)
        {
            this.m_Coord[0] = x;
            this.m_Coord[1] = y;
        }
        /// <summary>
        /// x
        /// </summary>
        /// <returns></returns>
        public int x()
        {
            return this.m_Coord[0];
        }
        /// <summary>
        /// y
        /// </summary>
        /// <returns></returns>
        public int y()
        {
            return this.m_Coord[1];
        }
    }
}
