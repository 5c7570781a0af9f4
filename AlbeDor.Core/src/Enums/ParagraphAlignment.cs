namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// Paragraph alignment; the value 0 means no alignment is set.
    /// </summary>
    public enum ParagraphAlignment
    {

        /// <summary>
        ///没有的
        /// </summary>
        NoAlignment = 0,
        /// <summary>
        ///左对齐的
        /// </summary>
        Left = 1,

        /// <summary>
        ///中间的
        /// </summary>
        Center = 2,

        /// <summary>
        ///正确的
        /// </summary>
        Right = 3,

        /// <summary>
        ///两端对齐
        /// </summary>
        Justified = 4,

        /// <summary>
        ///分配好的
        /// </summary>
        Distributed = 5,

        /// <summary>Flush right: the line moves by all of its free space.</summary>
        maxRight = 6,
    }
}
