/*
 * Reads and writes typed settings as JSON files in the user Configs directory. Load never throws:
 * a missing file, bad JSON, a null result or any exception gives a fresh new T(). Save swallows
 * every failure, so callers cannot tell whether a write happened.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alrato.Core.Utils
{
    /// <summary>
    /// 配置文件加载/保存管理器
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// These options differ from JsonOptions.Options: names stay PascalCase, output is
        /// indented, and reading ignores key casing, so hand-edited keys still bind.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// 加载 JSON 配置文件
        /// </summary>
        public static T Load<T>(string fileName) where T : new()
        {
            try
            {
                PathHelper.EnsureDirectoriesExist();
                string filePath = PathHelper.GetConfigPath(fileName);

                if (!File.Exists(filePath))
                    return new T();

                string json = File.ReadAllText(filePath);
                // A file holding only the JSON literal null deserializes to null, hence the
                // fallback.
                return JsonSerializer.Deserialize<T>(json, _jsonOptions) ?? new T();
            }
            catch (Exception)
            {
                // Also covers PathHelper not yet initialized, which surfaces here as an exception
                // and yields defaults.
                return new T();
            }
        }

        /// <summary>
        /// 保存 JSON 配置文件
        /// </summary>
        public static void Save<T>(T config, string fileName)
        {
            try
            {
                PathHelper.EnsureDirectoriesExist();
                string filePath = PathHelper.GetConfigPath(fileName);
                string json = JsonSerializer.Serialize(config, _jsonOptions);
                File.WriteAllText(filePath, json);
            }
            catch (Exception)
            {
                // 保存失败时静默处理
            }
        }
    }
}
