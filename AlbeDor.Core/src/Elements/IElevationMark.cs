namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 标高方式
    /// </summary>
    public enum ElevationMarkStyleType
    {
        /// <summary>
        /// 室外地坪
        /// </summary>
        OutdoorFlooring,
        /// <summary>
        /// 普通无线标高
        /// </summary>
        OrdinaryElevation,
        /// <summary>
        /// 有基准线的标高
        /// </summary>
        HasBaseLineElevation,
        /// <summary>
        /// 有引线的标高
        /// </summary>
        HasLeadLineElevation
    }

    /// <summary>
    /// 缓存方式
    /// </summary>
    public enum ElevationCacheInfoType
    {
        /// <summary>
        /// 基准线
        /// </summary>
        BaseLine,
        /// <summary>
        /// 引线
        /// </summary>
        LeadLine,
        /// <summary>
        /// 标高线
        /// </summary>
        MarkLine,
        /// <summary>
        /// 标高文字
        /// </summary>
        MarkText
    }
}
