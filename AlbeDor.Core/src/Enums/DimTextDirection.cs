namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// 从左往右，从右往左，按样式
    /// </summary>
    public enum DimTextDirection
    {
        /// <summary>
        /// 由左往右
        /// </summary>
        LtoR =0,

        /// <summary>
        /// 由右往左
        /// </summary>
        RtoL =1,

        /// <summary>
        /// 按样式
        /// </summary>
        ByStyle =2
    }
}
