namespace AlbeDor.MathLib
{
    /// <summary>
    /// 交点，包含交点坐标，以及交点所在的线
    /// </summary>
    public class Intersection2d
    {
        /// <summary>
        /// 交点坐标
        /// </summary>
        public Vector2 Point;
        /// <summary>
        /// 第一条曲线
        /// </summary>
        public Curve2d CurveA;
        /// <summary>
        /// 第二条曲线
        /// </summary>
        public Curve2d CurveB;
    }
}
