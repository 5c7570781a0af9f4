namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// 字体样式
    /// </summary>
    public enum FontStyle
    {
        /// <summary>
        /// 无样式
        /// </summary>
        Regular = 0,

        /// <summary>
        /// 粗体
        /// </summary>
        Bold = 1,

        /// <summary>
        /// 斜体
        /// </summary>
        Italic = 2,

        /// <summary>
        /// 粗斜体
        /// </summary>
        BoldItalic  = 3,
    }
}
