/*
 * Static store for the prefix configuration. Initialize must run first to fix the JSON file path
 * under a user folder; after that, LoadConfig reads the file once and keeps the result in a shared
 * cache. The filter helper and the enabled-state helper both read through that cache. SaveConfig
 * writes the file and replaces the cache with the saved object.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Serilog;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///  前缀配置管理（读取、缓存与保存前缀配置）
/// </summary>
public static class PrefixConfigManager
{
    private static readonly string ConfigFileName = "PrefixConfig.json";

    private static string s_configFilePath;

    /// <summary>
    /// Shared by every caller: once it is set, each load returns this same object, so edits made to
    /// it are visible everywhere without reloading.
    /// </summary>
    private static PrefixConfig _cachedConfig;

    private static string ConfigFilePath =>
        s_configFilePath ?? throw new InvalidOperationException(
            "PrefixConfigManager 尚未初始化。请在宿主启动时调用 PrefixConfigManager.Initialize(userProfileFolder)。");

    /// <summary>
    ///  设置配置文件所在的用户文件夹
    /// </summary>
    public static void Initialize(string userProfileFolder)
    {
        if (string.IsNullOrWhiteSpace(userProfileFolder))
            throw new ArgumentException("用户配置文件夹路径不能为空。", nameof(userProfileFolder));

        s_configFilePath = Path.Combine(userProfileFolder, ConfigFileName);
    }

    /// <summary>
    ///  读取配置（读取失败或数据不完整时使用默认配置）
    /// </summary>
    public static PrefixConfig LoadConfig()
    {
        if (_cachedConfig != null)
            return _cachedConfig;

        // If Initialize has not run, ConfigFilePath throws here too; that is caught like any read
        // error, so LoadConfig returns and caches the defaults.
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                var config = JsonSerializer.Deserialize<PrefixConfig>(File.ReadAllText(ConfigFilePath));
                // A file holding any item count other than five is ignored and replaced by the
                // default set.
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

        _cachedConfig = PrefixConfig.CreateDefault();
        return _cachedConfig;
    }

    /// <summary>
    ///  按配置过滤前缀（未启用的前缀返回空字符串）
    /// </summary>
    public static (string, string, string, string, string) FilterPrefixByConfig(
        string prefix1, string prefix2, string prefix3, string prefix4, string prefix5)
    {
        var config = LoadConfig();

        // For example, with the second item disabled, Pick(1, "A") gives "", while enabled items
        // pass their prefix through and a null prefix becomes "".
        string Pick(int index, string prefix) =>
            config.Items.Count > index && config.Items[index].IsEnabled ? prefix ?? "" : "";

        return (Pick(0, prefix1), Pick(1, prefix2), Pick(2, prefix3), Pick(3, prefix4), Pick(4, prefix5));
    }

    /// <summary>
    ///  获取五个前缀的启用状态
    /// </summary>
    public static bool[] GetPrefixEnabledStates()
    {
        var config = LoadConfig();
        return Enumerable.Range(0, 5)
            .Select(index => config.Items.Count > index && config.Items[index].IsEnabled)
            .ToArray();
    }

    /// <summary>
    ///  保存配置并更新缓存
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
            var json = JsonSerializer.Serialize(config, options);
            File.WriteAllText(ConfigFilePath, json);
            // The cache is replaced only after the write succeeds, so a failed save leaves the
            // previous config in memory.
            _cachedConfig = config;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "保存前缀配置失败");
            throw;
        }
    }
}
