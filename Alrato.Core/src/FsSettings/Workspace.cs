/*
 * Describes a workspace by its server address, local folder, token and user, and resolves where
 * its projects live on disk. ProjectDir requires LocalDirectory to exist, then returns its
 * Projects subfolder, creating it on first use.
 */
using System.IO;

namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 工作空间信息.
    /// </summary>
    public sealed class Workspace
    {
        public const string ProjectFolderName = "Projects";
        public const string CacheFolderName = ".fsCache";

        /// <summary>
        /// 工作空间地址(http://xxx.xxx.xxx)
        /// </summary>
        public string ApiBaseUrl { get; set; }

        /// <summary>
        /// 本地地址
        /// </summary>
        public string LocalDirectory { get; set; }

        /// <summary>
        /// 授权Token
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        public DmsUserInfo UserInfo { get; set; }

        /// <summary>
        /// 是否为当前工作空间
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 获取工作空间对应的本地路径.
        /// </summary>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <returns></returns>
        public string ProjectDir()
        {
            // A blank or missing root throws DirectoryNotFoundException; the message reads
            // UserInfo with ?., so a null user still yields a message.
            if (string.IsNullOrWhiteSpace(LocalDirectory) || !Directory.Exists(LocalDirectory))
            {
                throw new DirectoryNotFoundException($"未找到当前工作空间([{UserInfo?.DisplayName}]{ApiBaseUrl})对应的本地位置({LocalDirectory})！");
            }
            // For example, a LocalDirectory of D:\Work gives D:\Work\Projects.
            var dir = Path.Combine(LocalDirectory, ProjectFolderName);
            // Only the subfolder is created here; the root itself is never created by this method.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }
    }
}
