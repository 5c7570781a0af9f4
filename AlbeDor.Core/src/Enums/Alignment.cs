namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// 文字对齐方式
    /// </summary>
    public enum Alignment
    {
        /// <summary>
        /// 左对齐
        /// </summary>
        Left = 1,

        /// <summary>
        /// 居中对齐
        /// </summary>
        Center =2,

        /// <summary>
        /// 右对齐
        /// </summary>
        Right =3,

        /// <summary>
        /// 水平对齐
        /// </summary>
        Align =4,

        /// <summary>
        /// 水平居中对齐
        /// </summary>
        Middle =5,

        /// <summary>
        /// 完整
        /// </summary>
        Full =6,

        /// <summary>
        /// 左上
        /// </summary>
        TopLeft =7,

        /// <summary>
        /// 顶部居中
        /// </summary>
        TopCenter =8,

        /// <summary>
        /// 右上
        /// </summary>
        TopRight =9,

        /// <summary>
        /// 左中
        /// </summary>
        MiddleLeft = 10,

        /// <summary>
        /// 居中
        /// </summary>
        MiddleCenter = 11,

        /// <summary>
        /// 右中
        /// </summary>
        MiddleRight = 12,
        /// <summary>
        /// 左下
        /// </summary>
        BottomLeft = 13,

        /// <summary>
        /// 底部居中
        /// </summary>
        BottomCenter = 14,

        /// <summary>
        /// 右下
        /// </summary>
        BottomRight = 15,
        EastBc = 16,
        SouthEc = 17,
        WestBc = 18
    }
    
}
