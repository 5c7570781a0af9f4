/*
 * Enums that describe a quick-select operation: its scope, whether matches join or leave the new
 * selection, the comparison operator and the kind of value compared, plus a separate SelectType.
 * The scope, mode and operator members carry Description attributes holding their display text.
 */
using System;
using System.ComponentModel;

namespace AlbeDor.Drawing.Actions.Action
{
    public enum QuickSelectApplyScope
    {
        [Description("整个图形")]
        EntireDrawing,
        [Description("当前选择")]
        CurrentSelection
    }

    public enum QuickSelectApplyMode
    {
        [Description("包括在新选择集中")]
        Include,
        [Description("排除在新选择集之外")]
        Exclude
    }

    /// <summary>
    /// All sits in the same enum as the four comparisons instead of being a separate option.
    /// </summary>
    public enum QuickSelectOperator
    {
        [Description("= 等于")]
        Equal,
        [Description("<> 不等于")]
        NotEqual,
        [Description("> 大于")]
        Greater,
        [Description("< 小于")]
        Less,
        [Description("全部选择")]
        All
    }

    public enum QuickSelectValueKind
    {
        Text,
        Number,
        Color,
        Boolean
    }

    public enum SelectType
    {
        ClockVP,
        OpenVP,
        ToVP,
        None
    }
}
