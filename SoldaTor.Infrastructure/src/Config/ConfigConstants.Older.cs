/*
 * Keeps the file names for client settings and the saved login credential as constants.
 */
namespace SoldaTor.Infrastructure.Config
{
    public static class ConfigConstants
    {
        /// <summary>客户端设置文件名</summary>
        public const string ClientSettingsFileName = "LtClientSettings.json";
        public const string LoginCredentialFileName = "LoginCredential.json";
    }
}
