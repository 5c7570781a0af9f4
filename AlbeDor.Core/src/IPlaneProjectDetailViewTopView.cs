namespace AlbeDor.Core
{
    /// <summary>
    /// 给平面剖面图提供 顶部视口标高
    /// </summary>
    public interface IPlaneProjectDetailViewTopView
    {
        /// <summary>
        /// 剖切面顶部作为 投影方向所在垂直上的 顶部标高
        /// </summary>
        double BotElevation { get; }
    }
}
