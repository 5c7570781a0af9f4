namespace AlbeDor.Runtime
{
    /// <summary>
    /// Top, Bottom, Left and Right are single bits; TopToBottom is 3 (Top|Bottom) and LeftToRight
    /// is 12 (Left|Right), so they can be tested with bitwise AND.
    /// </summary>
    public enum AxisDirection
    {
        /// <summary>
        /// 顶部
        /// </summary>
        Top=1,
        /// <summary>
        /// 底部
        /// </summary>
        Bottom=2,
        /// <summary>
        /// 左部
        /// </summary>
        Left=4,
        /// <summary>
        /// 右部
        /// </summary>
        Right=8,
        /// <summary>
        /// 角度
        /// </summary>
        Angle=16,
        /// <summary>
        /// 长度
        /// </summary>
        depth=32,
        /// <summary>
        /// 上到下
        /// </summary>
        TopToBottom=3,
        /// <summary>
        /// 左到右
        /// </summary>
        LeftToRight=12,
        /// <summary>
        /// 单个轴线
        /// </summary>
        None=64,
    }
}
