namespace Alrato.Core.Parameters
{
    /// <summary>
    /// Parameter value kinds, each tied to the editor control used to change it.
    /// </summary>
    public enum FsParameterType
    {
        /// <summary>
        /// 通过文本框修改
        /// </summary>
        String,

        /// <summary>
        /// 通过下拉框修改
        /// </summary>
        Options,

        /// <summary>
        /// 通过文本框修改，自动读取数学公式
        /// </summary>
        Number,

        /// <summary>
        /// 通过复选框修改
        /// </summary>
        Boolean
    }
}
