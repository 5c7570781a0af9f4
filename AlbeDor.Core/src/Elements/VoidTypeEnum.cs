using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Direction in which a hole is opened.
    /// </summary>
    public enum VoidTypeEnum
    {
        /// <summary>
        /// 竖向开洞
        /// </summary>
        Vertical,
        /// <summary>
        /// 横向开洞
        /// </summary>
        Horizontal,
    }
}
