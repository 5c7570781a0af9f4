/*
 * Loads, caches and saves the prefix configuration as indented JSON in PrefixConfig.json.
 * Initialize must be given the folder first, because every read of the path throws until then.
 * LoadConfig keeps the first result it produces and returns it on every later call. SaveConfig
 * writes the file and then replaces that cached object. The filter and state queries read through
 * LoadConfig, mapping the five prefixes to Items by position.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Serilog;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///     前缀配置管理器，负责前缀配置的加载、保存和查询。
/// </summary>
public static class PrefixConfigManager
{
    private static readonly string ConfigFileName = "PrefixConfig.json";

    /// <summary>
    ///     用户配置文件路径。由宿主启动时调用 <see cref="Initialize"/> 注入。
    /// </summary>
    private static string? s_configFilePath;

    /// <summary>
    /// Read inside LoadConfig's try block, the exception thrown here before Initialize is caught.
    /// Defaults are then cached in place of the file.
    /// </summary>
    private static string ConfigFilePath =>
        s_configFilePath ?? throw new InvalidOperationException(
            $"{nameof(PrefixConfigManager)} 尚未初始化。请在宿主启动时调用 {nameof(PrefixConfigManager)}.{nameof(Initialize)}(userProfileFolder)。");

    /// <summary>
    ///     初始化用户配置文件路径。必须在宿主启动时调用一次。
    /// </summary>
    /// <param name="userProfileFolder">宿主应用的用户配置目录</param>
    public static void Initialize(string userProfileFolder)
    {
        if (string.IsNullOrWhiteSpace(userProfileFolder))
        {
            throw new ArgumentException("用户配置文件夹路径不能为空。", nameof(userProfileFolder));
        }

        // Calling Initialize again only changes the path; a config already cached stays in use.
        s_configFilePath = Path.Combine(userProfileFolder, ConfigFileName);
    }

    /// <summary>
    /// Once set, this cache is never cleared, so later edits to the file on disk are not seen. Only
    /// SaveConfig replaces it.
    /// </summary>
    private static PrefixConfig? _cachedConfig;

    /// <summary>
    ///     加载前缀配置
    /// </summary>
    public static PrefixConfig LoadConfig()
    {
        if (_cachedConfig != null)
        {
            return _cachedConfig;
        }

        try
        {
            if (File.Exists(ConfigFilePath))
            {
                string json = File.ReadAllText(ConfigFilePath);
                PrefixConfig? config = JsonSerializer.Deserialize<PrefixConfig>(json);
                // Only a file with exactly five items is accepted. Four items, or the JSON text
                // null, fall through to the defaults.
                if (config != null && config.Items.Count == 5)
                {
                    _cachedConfig = config;
                    return _cachedConfig;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "加载前缀配置失败，将使用默认配置");
        }

        // Defaults are cached as well, so a missing or rejected file is not read again on later
        // calls.
        _cachedConfig = PrefixConfig.CreateDefault();
        return _cachedConfig;
    }

    /// <summary>
    ///     根据配置过滤前缀
    /// </summary>
    public static (string prefix1, string prefix2, string prefix3, string prefix4, string prefix5) FilterPrefixByConfig(
        string prefix1, string prefix2, string prefix3, string prefix4, string prefix5)
    {
        // Each prefix is kept only when the item at the same position is enabled, and null becomes
        // empty. With item 2 disabled, ("A","B","C","D","E") returns ("A","","C","D","E").
        PrefixConfig config = PrefixConfigManager.LoadConfig();

        string f1 = config.Items.Count > 0 && config.Items[0].IsEnabled ? prefix1 ?? string.Empty : string.Empty;
        string f2 = config.Items.Count > 1 && config.Items[1].IsEnabled ? prefix2 ?? string.Empty : string.Empty;
        string f3 = config.Items.Count > 2 && config.Items[2].IsEnabled ? prefix3 ?? string.Empty : string.Empty;
        string f4 = config.Items.Count > 3 && config.Items[3].IsEnabled ? prefix4 ?? string.Empty : string.Empty;
        string f5 = config.Items.Count > 4 && config.Items[4].IsEnabled ? prefix5 ?? string.Empty : string.Empty;

        return (f1, f2, f3, f4, f5);
    }

    /// <summary>
    ///     获取前缀启用状态
    /// </summary>
    public static bool[] GetPrefixEnabledStates()
    {
        PrefixConfig config = PrefixConfigManager.LoadConfig();
        // Index i of the array matches Items[i]; positions past the list's end read as false.
        return new[]
        {
            config.Items.Count > 0 && config.Items[0].IsEnabled,
            config.Items.Count > 1 && config.Items[1].IsEnabled,
            config.Items.Count > 2 && config.Items[2].IsEnabled,
            config.Items.Count > 3 && config.Items[3].IsEnabled,
            config.Items.Count > 4 && config.Items[4].IsEnabled,
        };
    }

    /// <summary>
    ///     保存前缀配置
    /// </summary>
    public static void SaveConfig(PrefixConfig config)
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            string json = JsonSerializer.Serialize(config, options);
            // The cache is updated only after the write succeeds, so a failed save leaves the
            // previous config cached.
            File.WriteAllText(ConfigFilePath, json);
            // The cache keeps the caller's own object, so later edits to it are seen by LoadConfig
            // without another save.
            _cachedConfig = config;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "保存前缀配置失败");
            // The error is logged and then rethrown, so the caller can report that the save
            // failed.
            throw;
        }
    }
}
