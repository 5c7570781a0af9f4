namespace Alrato.Core
{
    /// <summary>
    /// DMS用户信息模型
    /// </summary>
    public sealed class DmsUserInfo
    {
        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// 手机号码
        /// </summary>
        public string Mobile { get; set; }

        /// <summary>
        /// 是否管理员
        /// </summary>
        public bool? Admin { get; set; }

        /// <summary>
        /// 头像URL
        /// </summary>
        public string Avatar { get; set; }
    }
}
