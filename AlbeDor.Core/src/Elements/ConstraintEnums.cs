/*
 * Enumerations for alignment type, constraint display mode and constraint status, each numbered
 * explicitly from 0.
 */
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 对齐类型
    /// </summary>
    public enum AlignmentType
    {
        /// <summary>
        /// Axis, as 0, is the value of an unset AlignmentType.
        /// </summary>
        Axis = 0,
        Direction = 1,
        Surface = 2,
        Center = 3,
    }

    /// <summary>
    /// 约束显示方式
    /// </summary>
    public enum ConstraintDisplayMode
    {
        Hidden = 0,
        Visible = 1,
        DebugOnly = 2,
        SelectedOnly = 3,
    }

    /// <summary>
    /// 约束状态
    /// </summary>
    public enum ConstraintStatus
    {
        Valid = 0,
        Broken = 1,
        Conflicted = 2,
        Unsolvable = 3,
        Disabled = 4,
    }
}
