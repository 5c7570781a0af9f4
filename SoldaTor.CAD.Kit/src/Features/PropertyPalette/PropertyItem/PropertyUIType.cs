namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// Chooses which editor control draws a property row.
    /// </summary>
    public enum PropertyUIType
    {
        /// <summary>
        /// 文本输入框
        /// </summary>
        Text,

        /// <summary>
        /// 仅提供显示的文本块
        /// </summary>
        ReadOnlyText,

        /// <summary>
        /// 浮点数输入框
        /// </summary>
        Double,

        /// <summary>
        /// 整数输入框
        /// </summary>
        Integer,

        /// <summary>
        /// 下拉选择框
        /// </summary>
        Dropdown,

        Custom,

        /// <summary>
        /// HatchPattern选择框
        /// </summary>
        HatchPatternsDropdown,

        /// <summary>
        /// 编号规则应用到下拉选择框
        /// </summary>
        OrderDataDropdown,

        /// <summary>
        /// 颜色选择属性行
        /// </summary>
        Color,

        /// <summary>
        /// 用于锚点编辑
        /// </summary>
        TwoTextButton,

        /// <summary>
        /// 文字编辑
        /// </summary>
        TextButton,

        GroupButton,

        EnumDropDown,

        /// <summary>
        /// 用于幕板信息显示
        /// </summary>
        PanelMergeInfo,

        /// <summary>
        /// 布尔类型属性行
        /// </summary>
        Bool,

        /// <summary>
        /// Row for a ShouBian selection, separate from the plain Text and Dropdown editors.
        /// </summary>
        ShouBian,

        GroupedDropdown,

        /// <summary>
        /// 可触发执行的按钮属性行
        /// </summary>
        Action,
    }
}
