namespace SoldaTor.Infrastructure.Config
{
    /// <summary>
    /// 全局配置常量定义
    /// </summary>
    public static class ConfigConstants
    {
        /// <summary>
        /// 客户端配置文件名
        /// </summary>
        public const string ClientSettingsFileName = "LtClientSettings.json";

        /// <summary>
        /// 登录凭据文件名
        /// </summary>
        public const string LoginCredentialFileName = "LoginCredential.json";
    }
}
