/*
 * Settings for editing axis numbers: filling gaps on each side, the display style, rebuilding
 * existing numbers, merging sizes and deleting conflicting numbers.
 */
namespace AlbeDor.Drawing.Actions
{

    public class EditAxisNoSetting
    {
        public bool IsAppendAxisNo { get; set; }       // 补齐每个边上的轴号
        public string AxisDimStyle { get; set; } = "双侧显示";    // 轴号标注的样式
        public bool IsReAxisNo { get; set; } = true;             // 重建已有的轴号
        public bool IsMergeSize { get; set; } = true;             // 合并尺寸
        public bool IsDelReAxisNo { get; set; } = true;   // 删除冲突轴号
    }
}
