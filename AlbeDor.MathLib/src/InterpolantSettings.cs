namespace AlbeDor.MathLib
{
    /// <summary>
    /// Sizes of the start and end of an interpolation.
    /// </summary>
    public class InterpolantSettings
    {
        /// <summary>
        /// 控制插值最始部分的大小
        /// </summary>
        public int EndingStart;
        /// <summary>
        /// 控制插值最后部分的大小
        /// </summary>
        public int EndingEnd;
    }
}
