using AlbeDor.Core;

namespace AlbeDor.Core
{
    /// <summary>
    /// 参数来源
    /// </summary>
    public enum ParameterSource
    {
        /// <summary>
        /// 自身属性
        /// </summary>
        Host,

        /// <summary>
        /// 全局
        /// </summary>
        Global,

        /// <summary>
        /// 上下文
        /// </summary>
        Context,

        /// <summary>
        /// 文档
        /// </summary>
        Documnet,
    }
}
