namespace AlbeDor.Core
{
    /// <summary>
    /// 对齐方式
    /// </summary>
    public enum NearestType
    {
        /// <summary>
        /// 线段起点对齐
        /// </summary>
        Start,
        /// <summary>
        /// 线段终点对齐
        /// </summary>
        End,
        /// <summary>
        /// 线段中心对齐
        /// </summary>
        Center,
        /// <summary>
        /// 线段任意返回点对齐
        /// </summary>
        OnCurve,
    }
}
