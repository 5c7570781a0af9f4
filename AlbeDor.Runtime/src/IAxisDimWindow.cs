namespace AlbeDor.Runtime
{
    /// <summary>
    /// 轴网尺寸编辑界面
    /// </summary>
    public interface IAxisDimWindow:IWindow
    {
        /// <summary>
        /// 标注类型
        /// </summary>
        string DimStyle { get; set; }
        /// <summary>
        /// 起始轴号
        /// </summary>
        string StartAxisNum { get; set; }
        /// <summary>
        /// 排列规则
        /// </summary>
        string ArragementRule { get; set; }
        /// <summary>
        /// 当前动作
        /// </summary>
        string CurrentAction { get; set; }
    }
}
