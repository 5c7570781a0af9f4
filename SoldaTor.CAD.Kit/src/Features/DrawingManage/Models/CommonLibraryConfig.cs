/*
 * Persists the common-library settings (root path, first-run flag, last setup time) as JSON in a
 * user profile folder. Initialize must run first to set the file path. Load and Save never let
 * exceptions escape. Load returns a default instance when the file is missing, unreadable or
 * deserializes to null. Save logs any failure and returns false.
 */
using System;
using System.IO;
using System.Text.Json;
using Alrato.Core;
using Serilog;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

public class CommonLibraryConfig
{
    private static string? s_configFilePath;
    /// <summary>
    /// Reading this before Initialize throws, but Load and Save catch it, so an uninitialised class
    /// loads defaults and fails to save.
    /// </summary>
    private static string ConfigFilePath => s_configFilePath
        ?? throw new InvalidOperationException(
            "CommonLibraryConfig 尚未初始化。请在宿主启动时调用 CommonLibraryConfig.Initialize(userProfileFolder)。");

    public static void Initialize(string userProfileFolder)
    {
        if (string.IsNullOrWhiteSpace(userProfileFolder))
        {
            throw new ArgumentException("用户配置文件夹路径不能为空。", nameof(userProfileFolder));
        }

        // A later call replaces the path, so the last folder given wins for every following Load
        // and Save.
        s_configFilePath = Path.Combine(userProfileFolder, "CommonLibraryConfig.json");
    }

    public string UserLibraryRootPath { get; set; } = string.Empty;
    public bool IsFirstTimeSetup { get; set; } = true;
    public string LastSetupTime { get; set; } = string.Empty;

    public static CommonLibraryConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                var json = File.ReadAllText(ConfigFilePath);
                // A file holding the JSON literal null deserializes to null, hence the fallback to
                // a default instance.
                return JsonSerializer.Deserialize<CommonLibraryConfig>(json, JsonOptions.Options) 
                       ?? new CommonLibraryConfig();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "加载公共库配置失败");
        }
        
        return new CommonLibraryConfig();
    }
    
    public bool Save()
    {
        try
        {
            var directoryPath = Path.GetDirectoryName(ConfigFilePath);
            // GetDirectoryName can return null or empty for a bare file name, in which case no
            // folder is created.
            if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            
            var json = JsonSerializer.Serialize(this, JsonOptions.Options);
            File.WriteAllText(ConfigFilePath, json);
            Log.Information("公共库配置已保存");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "保存公共库配置失败");
            return false;
        }
    }
}
