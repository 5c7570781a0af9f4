/*
 * Stores the location of the user's public library workspace root in a JSON file in the user's
 * application data folder. Without the file, the root defaults to a folder under the user's
 * personal documents. GetRootPath re-reads the file on every call and throws if it is invalid. The
 * Local, Cloud and Recovery paths are all built under that root. SetRootPath checks the target and
 * replaces the file through a temporary copy. EnsureRevision compares a content hash so a caller
 * can refuse to overwrite a change made elsewhere.
 */
using System;
using System.IO;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 用户本机公共库工作区路径配置。配置文件只保存根目录路径。
    /// </summary>
    public sealed class PublicLibraryWorkspaceStore
    {
        private const int SchemaVersion = 1;
        private readonly string _configPath;

        /// <summary>
        /// 创建工作区路径配置存储。
        /// </summary>
        public PublicLibraryWorkspaceStore()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SoldaTor", "UserProfiles", "PublicLibraryWorkspace.json"))
        {
        }

        /// <summary>
        /// 创建工作区路径配置存储。
        /// </summary>
        /// <param name="configPath">本机配置文件路径。</param>
        public PublicLibraryWorkspaceStore(string configPath)
        {
            // Relative config paths are made absolute once, against the current directory.
            _configPath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        }

        /// <summary>
        /// 建议的初始绝对路径。
        /// </summary>
        public static string DefaultRootPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SoldaTor", "PublicLibraries");

        /// <summary>
        /// 读取最终工作区根路径。
        /// </summary>
        /// <returns>最终绝对路径；配置不可读时抛出合同异常。</returns>
        public string GetRootPath()
        {
            if (!File.Exists(_configPath))
            {
                // No file means the default location, not an error, and HasExplicitConfiguration
                // is then false.
                return Path.GetFullPath(DefaultRootPath);
            }

            using (var stream = File.OpenRead(_configPath))
            {
                var config = JsonSerializer.Deserialize<WorkspaceConfig>(stream)
                    ?? throw new CloudLibraryContractException("公共库工作区配置为空。");
                // Schema version 1 and a usable path are required. A drive root such as "D:\" is
                // rejected by IsUsableRootPath.
                if (config.SchemaVersion != SchemaVersion || !IsUsableRootPath(config.RootPath))
                {
                    throw new CloudLibraryContractException("公共库工作区配置的版本或路径无效。");
                }

                return Path.GetFullPath(config.RootPath);
            }
        }

        /// <summary>
        /// 设置为 Lightning 应用独占的本机工作区绝对路径。
        /// </summary>
        /// <param name="rootPath">绝对路径。</param>
        public void SetRootPath(string rootPath)
        {
            // The directory must already exist. This method never creates the workspace itself,
            // only the folder that holds the config file.
            if (!IsUsableRootPath(rootPath) || !Directory.Exists(rootPath))
            {
                throw new CloudLibraryContractException("请选择一个已准备好的本机绝对目录作为公共库工作区。");
            }

            var fullPath = Path.GetFullPath(rootPath);
            // Called on the final absolute path before anything is written, so a directory it
            // rejects leaves the config unchanged.
            LibraryProductIsolation.ValidateLightningDirectory(fullPath);
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath));
            // The new config is written and flushed in a uniquely named temporary file, then
            // swapped in. An existing config is kept as ".bak".
            var tempPath = _configPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new WorkspaceConfig { SchemaVersion = SchemaVersion, RootPath = fullPath });
                    stream.Flush(true);
                }

                if (File.Exists(_configPath))
                {
                    File.Replace(tempPath, _configPath, _configPath + ".bak", ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tempPath, _configPath);
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// 是否已保存过工作区配置（否则使用默认位置）。
        /// </summary>
        public bool HasExplicitConfiguration => File.Exists(_configPath);

        /// <summary>
        /// 配置未被他处修改时才保存新的根目录；revision 是调用方读取时配置的修订标识。
        /// </summary>
        public void SetRootPathIfUnchanged(string rootPath, string revision)
        {
            // The revision is checked first, so a stale revision throws before SetRootPath
            // validates or writes anything.
            EnsureRevision(revision);
            SetRootPath(rootPath);
        }

        /// <summary>
        /// 配置的修订标识与调用方读取时不同则拒绝。修订标识是配置文件内容的 SHA-256，未保存配置时为空字符串。
        /// </summary>
        public void EnsureRevision(string revision)
        {
            // The revision is ResourceJson.Sha256 of the current file bytes, or the empty string
            // when no config exists. The comparison is exact and ordinal.
            var current = File.Exists(_configPath) ? ResourceJson.Sha256(File.ReadAllBytes(_configPath)) : string.Empty;
            if (!string.Equals(current, revision, StringComparison.Ordinal))
            {
                throw new CloudLibraryContractException("公共库位置已在其他窗口中更改，请重新打开后再选择。");
            }
        }

        /// <summary>
        /// 获取某个授权空间的云端副本目录与恢复目录。
        /// </summary>
        public (string WorkingCopyPath, string RecoveryRoot) GetCloudPaths(string spaceId) =>
            (GetCloudPath(spaceId), GetRecoveryPath(spaceId));

        /// <summary>
        /// 获取本地库目录。
        /// </summary>
        public string GetLocalPath() => Path.Combine(GetRootPath(), "Local");

        /// <summary>
        /// 获取某个授权空间的云端只读副本目录。
        /// </summary>
        public string GetCloudPath(string spaceId)
        {
            // The space ID is validated before the root is read, so an invalid ID throws without
            // touching the config file.
            if (!CloudLibraryPath.IsValidSpaceId(spaceId))
            {
                throw new CloudLibraryContractException("LibrarySpaceId 无效。");
            }

            // This gives the same "Cloud" folder that PublicLibrarySourceResolver scans for cloud
            // copies.
            return Path.Combine(GetRootPath(), "Cloud", spaceId);
        }

        /// <summary>
        /// 获取某个授权空间的恢复目录。
        /// </summary>
        public string GetRecoveryPath(string spaceId)
        {
            if (!CloudLibraryPath.IsValidSpaceId(spaceId))
            {
                throw new CloudLibraryContractException("LibrarySpaceId 无效。");
            }

            return Path.Combine(GetRootPath(), "Recovery", spaceId);
        }

        private static bool IsUsableRootPath(string rootPath)
        {
            // The path must be non-blank and rooted.
            if (string.IsNullOrWhiteSpace(rootPath) || !Path.IsPathRooted(rootPath))
            {
                return false;
            }

            try
            {
                var fullPath = Path.GetFullPath(rootPath);
                var root = Path.GetPathRoot(fullPath);
                // A path equal to its own root is refused. "D:\Libs" passes, while "D:\" trims to
                // "D:" on both sides and fails.
                return !string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar),
                    root?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // Malformed or over-long paths count as unusable instead of throwing.
                return false;
            }
        }

        private sealed class WorkspaceConfig
        {
            public int SchemaVersion { get; set; }
            public string RootPath { get; set; } = string.Empty;
        }
    }
}
