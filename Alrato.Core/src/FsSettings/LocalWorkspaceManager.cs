/*
 * Keeps a single offline workspace description in a JSON file under the user's personal folder.
 * GetOrCreateWorkspace returns the stored workspace when it loads and its local directory still
 * exists. Otherwise it builds a default workspace, creates its folder tree and saves it over the
 * file. Loading and saving both use default property naming, so the file round-trips with the
 * property names as declared.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 本地模式工作空间配置管理器
    /// 用于管理本地模式下的工作空间配置，不依赖网络
    /// 自动保存工作空间配置到本地配置文件
    /// </summary>
    public sealed class LocalWorkspaceManager
    {
        /// <summary>
        /// 工作空间配置文件路径
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Alrato","Config",
            "LocalWorkspace.json");

        /// <summary>
        /// 获取或创建本地工作空间
        /// 如果配置文件不存在，自动创建默认工作空间
        /// </summary>
        /// <returns>本地工作空间实例</returns>
        public static Workspace GetOrCreateWorkspace()
        {
            // Any read or parse failure is swallowed and treated like an invalid file, so a
            // corrupt or unreadable config is overwritten by the default below.
            try
            {
                // 尝试从配置文件加载
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    // Default options are used here, so the names in the file must match exactly
                    // what SaveWorkspace writes.
                    var workspace = System.Text.Json.JsonSerializer.Deserialize<Workspace>(json);

                    // 验证工作空间是否有效
                    if (workspace != null && ValidateWorkspace(workspace))
                    {
                        return workspace;
                    }
                }
            }
            catch (Exception)
            {
            }

            // 创建默认工作空间
            var defaultWorkspace = CreateDefaultWorkspace();
            // CreateDefaultWorkspace runs outside the try, so folder-creation errors propagate to
            // the caller. Save errors are ignored and the default is still returned.
            SaveWorkspace(defaultWorkspace);
            return defaultWorkspace;
        }

        /// <summary>
        /// 创建默认本地工作空间
        /// </summary>
        /// <returns>默认工作空间</returns>
        private static Workspace CreateDefaultWorkspace()
        {
            var defaultDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Alrato", "Workspace");

            if (!Directory.Exists(defaultDir))
            {
                Directory.CreateDirectory(defaultDir);
            }

            // 创建必要的子目录
            var projectsDir = Path.Combine(defaultDir, "Projects");
            var sharedLibDir = Path.Combine(defaultDir, "SharedLibrary");
            var standardNodeDir = Path.Combine(sharedLibDir, "StandardNode");
            var standardShouBianDir = Path.Combine(sharedLibDir, "StandardShouBian");
            var referenceNodeDir = Path.Combine(sharedLibDir, "ReferenceNode");
            var referenceShouBianDir = Path.Combine(sharedLibDir, "ReferenceShouBian");
            var localModeDataDir = Path.Combine(defaultDir, "LocalModeData");

            // Directory.CreateDirectory also creates missing parents, so the SharedLibrary folder
            // is made through its subfolders without an entry of its own.
            foreach (var dir in new[] { projectsDir, standardNodeDir, standardShouBianDir, 
                referenceNodeDir, referenceShouBianDir, localModeDataDir })
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }

            // The connection fields get fixed local placeholder values rather than server data,
            // the user id is 0, and the workspace is flagged as current.
            return new Workspace
            {
                ApiBaseUrl = "local://localhost",
                LocalDirectory = defaultDir,
                Token = "local-mode-token",
                IsCurrent = true,
                Remark = "本地模式工作空间",
                UserInfo = new DmsUserInfo
                {
                    DisplayName = "本地用户",
                    UserId = 0,
                    Mobile = string.Empty
                }
            };
        }

        /// <summary>
        /// 保存工作空间配置到本地
        /// </summary>
        /// <param name="workspace">要保存的工作空间</param>
        public static void SaveWorkspace(Workspace workspace)
        {
            try
            {
                var configDir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                // Null properties are omitted, so fields left unset are absent from the file and
                // reload as their defaults.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                var json = System.Text.Json.JsonSerializer.Serialize(workspace, options);
                // Overwrites the whole file. Every error, including permission failures, is
                // swallowed, so callers get no signal that saving failed.
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 验证工作空间是否有效
        /// </summary>
        /// <param name="workspace">要验证的工作空间</param>
        /// <returns>是否有效</returns>
        private static bool ValidateWorkspace(Workspace workspace)
        {
            // A workspace is kept only if its local directory is set and exists right now. For
            // example, a deleted workspace folder causes the default to be rebuilt.
            if (string.IsNullOrWhiteSpace(workspace.LocalDirectory))
            {
                return false;
            }

            if (!Directory.Exists(workspace.LocalDirectory))
            {
                return false;
            }

            return true;
        }
    }
}
