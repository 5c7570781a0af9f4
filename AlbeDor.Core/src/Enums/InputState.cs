namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// 动态输入框状态枚举
    /// </summary>
    public enum InputState
    {
        /// <summary>
        /// 输入坐标
        /// </summary>
        Coordinate,

        /// <summary>
        /// 长度+角度
        /// </summary>
        LengthAngle,

        /// <summary>
        /// 长度+长度
        /// </summary>
        LengthLength,

        /// <summary>
        /// 长度
        /// </summary>
        Length,

        /// <summary>
        /// 角度
        /// </summary>
        Angle,

        /// <summary> 编辑输入长度角度 </summary>
        EditLengthAngle,

        /// <summary> 编辑输入数值 </summary>
        EditValue,

        /// <summary> 无状态 </summary>
        UnState
    }
}
