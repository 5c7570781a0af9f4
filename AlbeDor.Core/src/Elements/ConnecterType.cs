namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Connector size kinds.
    /// </summary>
    public enum ConnecterType
    {
        /// <summary>
        /// 宽度
        /// </summary>
        W = 0,
        /// <summary>
        /// 高度
        /// </summary>
        H = 1,
        E = 2
    }
}
