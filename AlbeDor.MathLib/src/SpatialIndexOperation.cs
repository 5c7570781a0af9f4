namespace AlbeDor.MathLib
{
    /// <summary>
    /// Names each index call, one member per ISpatialIndex and IGlobalSpatialIndex method, with the
    /// old-box Remove overload kept apart as RemoveByOldBox.
    /// </summary>
    public enum SpatialIndexOperation
    {
        /// <summary>
        /// 添加
        /// </summary>
        Add,
        /// <summary>
        /// 添加到全局
        /// </summary>
        AddGlobal,
        /// <summary>
        /// 范围添加
        /// </summary>
        AddRange,
        /// <summary>
        /// 移除元素
        /// </summary>
        Remove,
        /// <summary>
        /// 从全局移除
        /// </summary>
        RemoveGlobal,
        /// <summary>
        /// 老包围盒移除
        /// </summary>
        RemoveByOldBox,
        /// <summary>
        /// 范围移除
        /// </summary>
        RemoveRange,
        /// <summary>
        /// 更新元素
        /// </summary>
        Update,
        /// <summary>
        /// 搜索
        /// </summary>
        Search,
    }
}
