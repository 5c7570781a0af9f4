namespace AlbeDor.MathLib
{
    /// <summary>
    /// NURBS控制点
    /// </summary>
    public class NurbsControlPoint
    {
        /// <summary>
        /// 控制点位置
        /// </summary>
        public Vector3 Location { get; set; }

        /// <summary>
        /// 控制点权重
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public NurbsControlPoint()
        {
            Location = new Vector3();
            Weight = 1.0;
        }

        /// <summary>
        /// 带参数的构造函数
        /// </summary>
        /// <param name="location">控制点位置</param>
        /// <param name="weight">控制点权重，默认为1.0</param>
        public NurbsControlPoint(Vector3 location, double weight = 1.0)
        {
            // The reference is stored as given, not copied, and may be null.
            Location = location;
            Weight = weight;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        /// <returns>新的控制点对象</returns>
        public NurbsControlPoint Clone()
        {
            // A null Location is not copied as null; the copy gets a fresh Vector3 instead, so a
            // cloned point always has a position. Weight is a value type and is copied directly.
            return new NurbsControlPoint(Location?.Clone() ?? new Vector3(), Weight);
        }
    }
}
