namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// Sequence in which panels are placed; SinglePanel uses one panel type instead of a direction.
    /// </summary>
    public enum LayoutType
    {
        /// <summary>
        /// 单一板件类型
        /// </summary>
        SinglePanel,

        /// <summary>
        /// 从左到右
        /// </summary>
        LeftToRight,

        /// <summary>
        /// 从右到左
        /// </summary>
        RightToLeft,

        /// <summary>
        /// 从上往下
        /// </summary>
        TopToBottom,

        /// <summary>
        /// 从下往上
        /// </summary>
        BottomToTop
    }
}
