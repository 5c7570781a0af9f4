namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// Line spacing rule; AtLeast and Exactly take a length, Multiple takes a factor.
    /// </summary>
    public enum LineSpacingStyle
    {
        /// <summary>
        ///无间距的
        /// </summary>
        NoLineSpasing = 0,

        /// <summary>
        ///至少
        /// </summary>
        AtLeast = 1,

        /// <summary>
        ///准确地
        /// </summary>
        Exactly = 2,

        /// <summary>
        ///倍数的
        /// </summary>
        Multiple = 3
    }
}
