namespace AlbeDor.Runtime
{
    /// <summary>
    /// Numbering is implicit, from Select at 0 to ChangeProperty at 4.
    /// </summary>
    public enum ElementOperationType
    {
        /// <summary>
        /// 选择
        /// </summary>
        Select,
        /// <summary>
        /// 删除
        /// </summary>
        Delete,
        /// <summary>
        /// 移动
        /// </summary>
        Move,
        /// <summary>
        /// 旋转
        /// </summary>
        Rotate,
        /// <summary>
        /// 更改属性
        /// </summary>
        ChangeProperty
    }
}
