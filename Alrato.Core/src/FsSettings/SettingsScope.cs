namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 设置持久化作用域。
    /// </summary>
    public enum SettingsScope
    {
        /// <summary>
        /// 工程级。
        /// </summary>
        Project,

        /// <summary>
        /// 用户级。
        /// </summary>
        User,

        /// <summary>
        /// 机器级。
        /// </summary>
        Machine,
    }
}
