namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// Tab stop kinds; the values start at 1, not 0.
    /// </summary>
    public enum TabuLationTypes
    {
        /// <summary>
        /// 向左
        /// </summary>
        TabLeft = 1,
        /// <summary>
        /// 向中 
        /// </summary>
        TabCenter = 2,
        /// <summary>
        /// 向右
        /// </summary>
        TabRight = 3,
        /// <summary>
        /// 小数点
        /// </summary>
        TabDecimalPeriod = 4,
        /// <summary>
        /// 逗号
        /// </summary>
        TabDecimalComma = 5,
        /// <summary>
        /// 空格
        /// </summary>
        TabDecimalSpace = 6
    }
}
