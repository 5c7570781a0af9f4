/*
 * Registers a managed CAD launcher DLL with AutoCAD or ZWCAD for the current user by writing HKCU
 * registry values. It also adds or removes the plug-in, plot-style, font and CUI folders in the
 * semicolon-separated path lists of every CAD profile. Each public entry point first resolves the
 * product's registry root, preferring a version child key that holds Profiles. It then computes
 * where the DLL should sit beside the client's parent folder, writes or deletes the Applications
 * entry through RegisterPluginCommon, and edits profile lists through UpdateProfilePath. The Set
 * methods log and rethrow failures. The Ensure methods only add paths and return a result object
 * instead of throwing. The IsInstalled checks read back the values the Set methods write.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Serilog;
using SoldaTor.Client.Models;
using SoldaTor.Infrastructure;
using static SoldaTor.Infrastructure.FsAppShared;

namespace SoldaTor.Client.Services;

/// <summary>
/// CAD 注册表注册服务（AutoCAD/ZWCAD 加载项注册与配置路径管理）
/// </summary>
public class CadRegistrationService
{
    private const string PluginDllName = "SoldaTor.CAD.Launcher.dll";
    private const string AppDescription = "闪电围护设计软件";

    /// <summary>
    /// Subkey name under Applications shared by both IsInstalled checks and RegisterPluginCommon,
    /// so renaming it makes existing registrations invisible and undeletable by this code.
    /// </summary>
    private const string PluginRegistryKeyName = "LtLauncher";
    private const string CuiFileNameDefault = "Lt.cuix";
    /// <summary>
    /// Used for ZWCAD only when the year segment of the version parses to 2025 or later.
    /// </summary>
    private const string CuiFileNameZ25 = "Lt_z25.cuix";

    /// <summary>
    /// 检查 AutoCAD 插件是否已安装（注册表中存在 LtLauncher）
    /// </summary>
    public static bool IsAutoCADPluginInstalled(string cadVersion)
    {
        // Any registry or conversion error, such as a non-numeric value, is swallowed and reported
        // as not installed.
        try
        {
            var rootKey = GetAutoCadRootKey(cadVersion);
            using var appKey = Registry.CurrentUser.OpenSubKey($@"{rootKey}\Applications\{PluginRegistryKeyName}");
            if (appKey != null)
            {
                // A missing LOADCTRLS or MANAGED reads as 0 and fails the check, while a missing
                // LOAD defaults to 1 and passes.
                var loadctrls = Convert.ToInt32(appKey.GetValue("LOADCTRLS", 0));
                // AutoCAD Managed: LOADCTRLS=14, MANAGED=1, LOAD=1
                if (loadctrls == 14 && Convert.ToInt32(appKey.GetValue("MANAGED", 0)) == 1 && Convert.ToInt32(appKey.GetValue("LOAD", 1)) == 1)
                {
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// 设置 AutoCAD 插件(通过注册表)
    /// 将插件注册到 AutoCAD 的加载列表中，并处理 CUI 配置文件
    /// </summary>
    /// <param name="cadVersion">AutoCAD 版本号</param>
    /// <param name="load">是否加载插件</param>
    public static void SetAutoCADDll(string cadVersion, bool load)
    {
        try
        {
            var rootKey = GetAutoCadRootKey(cadVersion);
            // When loading, this throws FileNotFoundException before touching the registry if the
            // DLL is absent; when unloading, it deletes the Applications entry and still returns
            // the computed path.
            var pluginPath = RegisterPluginCommon("AutoCAD", cadVersion, rootKey, 14, key =>
            {
                key.SetValue("LOAD", 1, RegistryValueKind.DWord); // AutoCAD Specific: LOAD=1
            }, load);

            // A null path means the version maps to no platform folder, so no profile list is
            // changed, even on unload.
            if (!string.IsNullOrEmpty(pluginPath))
            {
                var directoryPath = Path.GetDirectoryName(pluginPath);
                // With load false each of these calls removes the same entry instead, so this one
                // sequence both applies and undoes the profile changes.
                UpdateProfilePath(rootKey, @"General", "ACAD", directoryPath!, load);

                // AutoCAD 特有: PRINTER & FONTS
                string plotStylePath = InstallerPath.PlotStylePath;
                UpdateProfilePath(rootKey, @"General", "PrinterStyleSheetDir", plotStylePath, load);
                
                UpdateProfilePath(rootKey, @"Variables", "TRUSTEDPATHS", directoryPath!, load);
                
                string fontPath = InstallerPath.FontPath;
                // The font folder joins the same ACAD list as the plug-in folder;
                // UpdateProfilePath skips it when already present, ignoring case.
                UpdateProfilePath(rootKey, @"General", "ACAD", fontPath, load);
                
                if (load)
                {
                    // The CUI file is copied from the client's Assets\cui folder into the plug-in
                    // folder only on load.
                    ManageCuiFile(directoryPath!, CuiFileNameDefault, true);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "设置 AutoCAD 插件失败");
            // Rethrown after logging so the caller can report the failed registration.
            throw;
        }
    }

    /// <summary>
    /// 运行时确保AutoCAD路径配置
    /// </summary>
    public static CadPathEnsureResult EnsureAutoCADPaths(string cadVersion)
    {
        try
        {
            // Unlike SetAutoCADDll, this leaves the Applications entry alone and only adds paths,
            // so it can run repeatedly without changing the registration.
            var rootKey = GetAutoCadRootKey(cadVersion);

            var pluginPath = GetPluginPath("AutoCAD", cadVersion);
            // A missing DLL yields a skipped result instead of an exception, so the caller can
            // carry on.
            if (string.IsNullOrEmpty(pluginPath) || !File.Exists(pluginPath))
            {
                var message = $"未找到 AutoCAD 插件文件，跳过路径配置: {cadVersion}";
                Log.Warning(message);
                return CadPathEnsureResult.SkippedMissingPlugin(message);
            }

            string pluginDir = Path.GetDirectoryName(pluginPath)!;

            // 1. 加载路径 (ACAD)
            UpdateProfilePath(rootKey, @"General", "ACAD", pluginDir, true);

            // 2. 样式表路径 (PrinterStyleSheetDir)
            string plotStylePath = InstallerPath.PlotStylePath;
            UpdateProfilePath(rootKey, @"General", "PrinterStyleSheetDir", plotStylePath, true);
            
            // 3. 受信任路径 (TRUSTEDPATHS)
            UpdateProfilePath(rootKey, @"Variables", "TRUSTEDPATHS", pluginDir, true);
            
            // 4. 字体/LISP路径 (FONTS)
            string fontPath = InstallerPath.FontPath;
            UpdateProfilePath(rootKey, @"General", "ACAD", fontPath, true);
            
            // 5. CUI路径 - 用户目录专用
            string userCuiPath = Path.Combine(UserProfilePath.UserProfileFolder, "CUI");
            // The CUI file is copied first, which creates the user CUI folder when the source
            // exists, and only then is the folder added to ACAD and TRUSTEDPATHS.
            ManageCuiFile(userCuiPath, CuiFileNameDefault, true);
            UpdateProfilePath(rootKey, @"General", "ACAD", userCuiPath, true);
            UpdateProfilePath(rootKey, @"Variables", "TRUSTEDPATHS", userCuiPath, true);

            Log.Information("已确保 AutoCAD 路径配置: {Version}", cadVersion);
            return CadPathEnsureResult.Success(null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "确保 AutoCAD 路径配置失败: {Version}", cadVersion);
            // Errors become a Failed result carrying the exception message; nothing propagates to
            // the caller.
            return CadPathEnsureResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// 获取 AutoCAD 根键路径 (处理 SenseConfiguration 等特殊情况)
    /// </summary>
    private static string GetAutoCadRootKey(string cadVersion)
    {
        // 默认路径
        var standardPath = $@"SOFTWARE\AutoDesk\AutoCAD\{cadVersion}";
        
        // Picks the first child of the version key that has a Profiles subkey, in GetSubKeyNames
        // order; for example, version R24.1 with a child X holding Profiles gives
        // SOFTWARE\AutoDesk\AutoCAD\R24.1\X.
        try
        {
            // 尝试查找包含 Profiles 的子键 (如 SenseConfiguration)
            using (var versionKey = Registry.CurrentUser.OpenSubKey(standardPath))
            {
                if (versionKey != null)
                {
                    foreach (var subKeyName in versionKey.GetSubKeyNames())
                    {
                        using var subKey = versionKey.OpenSubKey(subKeyName);
                        if (subKey?.OpenSubKey("Profiles") != null)
                        {
                            // 找到了真正包含配置的子键
                            return $@"{standardPath}\{subKeyName}";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "查找 AutoCAD 配置路径失败，将使用默认路径");
        }

        // Returned when no child qualifies or the version key is absent; if it has no Profiles
        // either, UpdateProfilePath does nothing with it.
        return standardPath;
    }

    /// <summary>
    /// 检查 ZWCAD 插件是否已安装（注册表中存在 LtLauncher）
    /// </summary>
    public static bool IsZWCADPluginInstalled(string cadVersion)
    {
        try
        {
            // Only the first backslash-separated segment selects the root key, so "\2025\X" is
            // looked up under 2025.
            var yearVersion = ExtractZwcadYearVersion(cadVersion);
            var rootKey = GetZwCadRootKey(yearVersion);
            using var appKey = Registry.CurrentUser.OpenSubKey($@"{rootKey}\Applications\{PluginRegistryKeyName}");
            if (appKey != null)
            {
                var loadctrls = Convert.ToInt32(appKey.GetValue("LOADCTRLS", 0));
                var managed = Convert.ToInt32(appKey.GetValue("MANAGED", 0));
                
                // ZWCAD Managed: LOADCTRLS=2，不包含 LOAD 键
                return loadctrls == 2 && managed == 1;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// 设置 ZWCAD 插件(通过注册表)
    /// 将插件注册到 ZWCAD 的加载列表中，并处理 CUI 配置文件
    /// </summary>
    /// <param name="cadVersion">ZWCAD 版本号</param>
    /// <param name="load">是否加载插件</param>
    public static void SetZWCADDll(string cadVersion, bool load)
    {
        try
        {
            // cleanVersion keeps every segment, yearVersion only the first; for "\2025\X" they are
            // "2025\X" and "2025".
            var cleanVersion = cadVersion.TrimStart('\\');
            var yearVersion = ExtractZwcadYearVersion(cadVersion);  // 使用统一的版本号提取方法
            var rootKey = GetZwCadRootKey(yearVersion);

            // 如果找不到配置（没有 Profiles 子键），尝试检查是否是 Patch 版本
            if (!HasProfiles(rootKey) && cleanVersion != yearVersion)
            {
                string tryPath = $@"SOFTWARE\ZWSOFT\ZWCAD\{cleanVersion}";
                if (HasProfiles(tryPath))
                {
                    rootKey = tryPath;
                }
            }

            // 使用传入的原始版本号来查找插件
            var pluginPath = RegisterPluginCommon("ZWCAD", cadVersion, rootKey, 2, null, load);
            if (!string.IsNullOrEmpty(pluginPath))
            {
                var directoryPath = Path.GetDirectoryName(pluginPath);

                // 1. 加载路径 (ZWCADSEARCHPATH)
                UpdateProfilePath(rootKey, @"Config", "ZWCADSEARCHPATH", directoryPath!, load);
                
                // 2. 样式表路径 (PLOTSTYLEPATH)
                var plotStylePath = InstallerPath.PlotStylePath;
                UpdateProfilePath(rootKey, @"Config", "PLOTSTYLEPATH", plotStylePath, load);

                // 3. 字体/LISP路径 (FONTS)
                string fontPath = InstallerPath.FontPath;
                UpdateProfilePath(rootKey, @"Config", "ZWCADSEARCHPATH", fontPath, load);

                if (load)
                {
                    string cuiFile = CuiFileNameDefault;
                    // For example, "2025" parses to 2025 and selects Lt_z25.cuix, while "2024" or
                    // a non-numeric segment keeps Lt.cuix.
                    if (int.TryParse(yearVersion, out int ver) && ver >= 2025)
                    {
                        cuiFile = CuiFileNameZ25;
                    }
                    ManageCuiFile(directoryPath!, cuiFile, true);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "设置 ZWCAD 插件失败");
            throw;
        }
    }

    /// <summary>
    /// 运行时确保ZWCAD路径配置
    /// </summary>
    public static CadPathEnsureResult EnsureZWCADPaths(string cadVersion)
    {
        try
        {
            // Same root-key resolution as SetZWCADDll; the two must stay in step so both edit the
            // same profiles.
            var cleanVersion = cadVersion.TrimStart('\\');
            var yearVersion = ExtractZwcadYearVersion(cadVersion);
            var rootKey = GetZwCadRootKey(yearVersion);

            // 如果找不到配置（没有 Profiles 子键），尝试检查是否是 Patch 版本
            if (!HasProfiles(rootKey) && cleanVersion != yearVersion)
            {
                string tryPath = $@"SOFTWARE\ZWSOFT\ZWCAD\{cleanVersion}";
                if (HasProfiles(tryPath))
                {
                    rootKey = tryPath;
                }
            }

            var pluginPath = GetPluginPath("ZWCAD", cadVersion);
            if (string.IsNullOrEmpty(pluginPath) || !File.Exists(pluginPath))
            {
                var message = $"未找到 ZWCAD 插件文件，跳过路径配置: {cadVersion}";
                Log.Warning(message);
                return CadPathEnsureResult.SkippedMissingPlugin(message);
            }

            string pluginDir = Path.GetDirectoryName(pluginPath)!;

            // 1. 加载路径 (ZWCADSEARCHPATH)
            UpdateProfilePath(rootKey, @"Config", "ZWCADSEARCHPATH", pluginDir, true);
            
            // 2. 样式表路径 (PLOTSTYLEPATH)
            string plotStylePath = InstallerPath.PlotStylePath;
            UpdateProfilePath(rootKey, @"Config", "PLOTSTYLEPATH", plotStylePath, true);
            
            // 3. 字体/LISP路径 (FONTS)
            string fontPath = InstallerPath.FontPath;
            UpdateProfilePath(rootKey, @"Config", "ZWCADSEARCHPATH", fontPath, true);
            
            // 4. CUI路径 - 用户目录专用
            string userCuiPath = Path.Combine(UserProfilePath.UserProfileFolder, "CUI");
            // 根据 CAD 版本选择对应的 CUI 文件
            string cuiFile = CuiFileNameDefault;
            if (int.TryParse(yearVersion, out int ver) && ver >= 2025)
            {
                cuiFile = CuiFileNameZ25;
            }
            // The user CUI folder receives the version-specific file and is then added to
            // ZWCADSEARCHPATH.
            ManageCuiFile(userCuiPath, cuiFile, true);
            UpdateProfilePath(rootKey, @"Config", "ZWCADSEARCHPATH", userCuiPath, true);
            
            Log.Information("已确保 ZWCAD 路径配置: {Version}", cadVersion);
            return CadPathEnsureResult.Success(null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "确保 ZWCAD 路径配置失败: {Version}", cadVersion);
            return CadPathEnsureResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// 获取 ZWCAD 根键路径 (容错查找)
    /// </summary>
    private static string GetZwCadRootKey(string cadVersion)
    {
        // Leading backslashes are dropped, so "\2025" becomes SOFTWARE\ZWSOFT\ZWCAD\2025.
        var cleanVersion = cadVersion.TrimStart('\\');
        
        var standardPath = $@"SOFTWARE\ZWSOFT\ZWCAD\{cleanVersion}";
        
        try
        {
            // 1. 先查找标准路径下的子键 (例如 25.2\Senseconfiguration)
            using (var versionKey = Registry.CurrentUser.OpenSubKey(standardPath))
            {
                if (versionKey != null)
                {
                    foreach (var subKeyName in versionKey.GetSubKeyNames())
                    {
                        using var subKey = versionKey.OpenSubKey(subKeyName);
                        if (subKey?.OpenSubKey("Profiles") != null)
                        {
                            // 找到真正包含配置的子键 (例如 25.2\Senseconfiguration)
                            return $@"{standardPath}\{subKeyName}";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "查找 ZWCAD 配置路径失败，将使用默认路径");
        }

        // 如果没找到子键结构，直接返回标准路径
        return standardPath;
    }

    /// <summary>
    /// 从 ZWCAD 版本号中提取年份版本
    /// </summary>
    private static string ExtractZwcadYearVersion(string cadVersion)
    {
        // 清理版本号，提取年份版本
        return cadVersion.TrimStart('\\').Split('\\').First();
    }

    /// <summary>
    /// 解析插件路径
    /// AutoCAD 使用 Platform 分类（AC_2019~AC_2025）
    /// ZWCAD 使用统一版本目录 ZW_2022（ZWCAD 2021+ 均可加载该 dll）
    /// </summary>
    public static string? GetPluginPath(string cadType, string version)
    {
        // Any failure, including one from the platform catalog, is logged and turned into null.
        try
        {
            // 获取应用程序目录并计算上一级目录
            var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd is needed because Directory.GetParent on a path ending in a separator
            // returns that same folder. For example, a base of "C:\P\Client\" gives "C:\P", and
            // the DLL is expected at "C:\P\<folder>\SoldaTor.CAD.Launcher.dll".
            var processDirectory = Directory.GetParent(appDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
            
            // Null when the base directory has no parent, such as a drive root.
            if (string.IsNullOrEmpty(processDirectory))
            {
                return null;
            }

            string folderName = "";

            if (cadType == "AutoCAD")
            {
                // The folder name comes entirely from the catalog; an unknown version gives null
                // and therefore no plug-in path.
                var platform = CadPlatformCatalog.GetAutoCadPlatform(version);
                folderName = platform ?? "";
            }
            else if (cadType == "ZWCAD")
            {
                // Takes the first four-digit match from 2020 to 2099 anywhere in the string;
                // "2025\SP1" matches 2025 and maps to ZW_2022, while "2020" matches but is below
                // 2021 and gives null.
                var match = System.Text.RegularExpressions.Regex.Match(version, @"20[2-9]\d");
                if (match.Success && float.TryParse(match.Value, out var year) && year >= 2021f)
                {
                    folderName = "ZW_2022";
                }
            }

            // Also reached for any cadType other than the two names checked above.
            if (string.IsNullOrEmpty(folderName))
            {
                return null;
            }

            // Existence is not checked here; callers test File.Exists themselves.
            return Path.Combine(processDirectory, folderName, PluginDllName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "解析插件路径失败");
            return null;
        }
    }

    /// <summary>
    /// Whether this installation ships the plug-in for the CAD version, and where it is expected.
    /// </summary>
    public static (bool IsAvailable, string? PluginPath) GetPluginAvailability(string cadType, string version)
    {
        var pluginPath = GetPluginPath(cadType, version);
        // The path can be non-null while IsAvailable is false, which lets callers report where the
        // DLL was expected.
        return (!string.IsNullOrEmpty(pluginPath) && File.Exists(pluginPath), pluginPath);
    }

    /// <summary>
    /// 更新注册表中的路径配置 (支持查找)
    /// </summary>
    /// <param name="cadRootKeyPath">CAD 根注册表路径 (如 SOFTWARE\AutoDesk\AutoCAD\R24.1\SenseConfiguration)</param>
    /// <param name="subKeyRelativePath">相对 Profiles 的路径 (如 General 或 Config)</param>
    /// <param name="valueName">键名 (如 ACAD)</param>
    /// <param name="pathToAdd">要添加的路径</param>
    /// <param name="isAdd">true=添加 false=移除</param>
    private static void UpdateProfilePath(string cadRootKeyPath, string subKeyRelativePath, string valueName, string pathToAdd, bool isAdd)
    {
        // A missing root or Profiles key makes the whole update a silent no-op.
        using var hkcu = Registry.CurrentUser.OpenSubKey(cadRootKeyPath);
        if (hkcu == null) return;

        using var profilesKey = hkcu.OpenSubKey("Profiles");
        if (profilesKey == null) return;

        foreach (var profileName in profilesKey.GetSubKeyNames())
        {
            try
            {
                // 正确的注册表路径结构: cadRootKeyPath\Profiles\<ProfileName>\<SubKey>
                using var subKey = Registry.CurrentUser.OpenSubKey($@"{cadRootKeyPath}\Profiles\{profileName}\{subKeyRelativePath}", true);
                if (subKey == null) continue;

                // A missing value counts as empty. Empty entries are dropped, so "a;;b;" becomes
                // [a, b] and, if changed, is written back as "a;b".
                var currentValue = subKey.GetValue(valueName, "").ToString();
                var paths = currentValue!.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var modified = false;
                // Matching only ignores case, so "C:\P\ZW_2022" matches "c:\p\zw_2022" but not
                // "C:\P\ZW_2022\".
                var pathToAddLower = pathToAdd.ToLower();

                if (isAdd)
                {
                    // Appended at the end only when absent, so repeated calls leave the list
                    // unchanged.
                    if (!paths.Any(p => p.ToLower() == pathToAddLower))
                    {
                        paths.Add(pathToAdd);
                        modified = true;
                    }
                }
                else
                {
                    if (paths.Any(p => p.ToLower() == pathToAddLower))
                    {
                        // Removes every case-insensitive copy, not just the first.
                        paths.RemoveAll(p => p.ToLower() == pathToAddLower);
                        modified = true;
                    }
                }

                // The value is rewritten only when the list changed, so an untouched value keeps
                // its original formatting.
                if (modified)
                {
                    subKey.SetValue(valueName, string.Join(";", paths));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "更新 Profile 路径失败: {ProfileName}", profileName);
            }
        }
    }

    /// <summary>
    /// 注册/取消注册 CAD 插件（层级化路径：RootKeyPath -> Applications -> LtLauncher）
    /// </summary>
    /// <param name="cadType">CAD 类型</param>
    /// <param name="version">CAD 版本</param>
    /// <param name="rootKeyPath">注册表根路径 (相对于 HKCU)</param>
    /// <param name="loadControls">加载控制值</param>
    /// <param name="extraSettings">附加设置回调</param>
    /// <param name="load">是否加载</param>
    /// <returns>插件路径</returns>
    private static string? RegisterPluginCommon(string cadType, string version, string rootKeyPath, int loadControls, Action<RegistryKey>? extraSettings, bool load)
    {
        // Computed up front; on unload a missing DLL or null path is allowed.
        var pluginPath = GetPluginPath(cadType, version);
        
        if (load)
        {
            // Throwing here, before any registry write, leaves the registry unchanged when a load
            // fails.
            if (string.IsNullOrEmpty(pluginPath) || !File.Exists(pluginPath))
            {
                var appDir = AppDomain.CurrentDomain.BaseDirectory;
                throw new FileNotFoundException($"未找到适配的 {cadType} 插件文件。\r\n" +
                                              $"CAD版本: {version}\r\n" +
                                              $"期望路径: {pluginPath ?? "NULL"}\r\n" +
                                              $"当前程序目录: {appDir}", pluginPath);
            }
        }

        // 构建注册表路径
        var keyPath = rootKeyPath + @"\Applications";
        // CreateSubKey creates the Applications key even when unloading.
        using var rootKey = Registry.CurrentUser.CreateSubKey(keyPath);
        if (rootKey != null)
        {
            if (load)
            {
                // LOADER stores the full DLL path. extraSettings runs last, so it can add or
                // override values, as with AutoCAD's LOAD.
                using var appKey = rootKey.CreateSubKey(PluginRegistryKeyName);
                if (appKey != null)
                {
                    appKey.SetValue("DESCRIPTION", AppDescription);
                    appKey.SetValue("LOADCTRLS", loadControls, RegistryValueKind.DWord);
                    appKey.SetValue("LOADER", pluginPath!, RegistryValueKind.String);
                    appKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    extraSettings?.Invoke(appKey);
                }
            }
            else
            {
                // The false argument means an already absent entry raises no error, so unloading
                // twice is harmless.
                rootKey.DeleteSubKeyTree(PluginRegistryKeyName, false);
            }
        }
        
        // Returned on unload too, so callers can remove the same folder from profile lists.
        return pluginPath;
    }

    
    /// <summary>
    /// 管理 CUI 配置文件
    /// 当插件加载时自动复制 CUI 文件到指定目录，移除时清理
    /// </summary>
    /// <param name="targetDir">目标目录 (与插件 dll 同目录或用户目录)</param>
    /// <param name="cuiFileName">CUI 文件名</param>
    /// <param name="load">是否加载插件（true=复制文件，false=删除文件）</param>
    private static void ManageCuiFile(string targetDir, string cuiFileName, bool load)
    {
        // All errors are logged rather than thrown, so a CUI problem never fails the registration
        // or path setup.
        try
        {
            string targetCuiPath = Path.Combine(targetDir, cuiFileName);

            if (load)
            {
                // 插件加载：从客户端 Assets/cui/ 源目录复制 CUI 文件到目标目录
                string sourceCuiPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "cui", cuiFileName);

                // When the source is missing, only a warning is logged and the target folder is
                // not created.
                if (File.Exists(sourceCuiPath))
                {
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }

                    // 检查目标文件是否被锁定
                    if (File.Exists(targetCuiPath))
                    {
                        try
                        {
                            // Exclusive open as a probe: if another process holds the file,
                            // IOException skips the copy and the existing file stays as it is.
                            using (File.Open(targetCuiPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                // 文件未被锁定，可以覆盖
                            }
                        }
                        catch (IOException)
                        {
                            Log.Warning("[CUI] 目标文件被占用，跳过复制: {TargetPath}", targetCuiPath);
                            return;
                        }
                    }

                    // Overwrites any existing target.
                    File.Copy(sourceCuiPath, targetCuiPath, true);
                    Log.Information("[CUI] 成功复制 CUI 文件: {SourcePath} -> {TargetPath}", sourceCuiPath, targetCuiPath);
                }
                else
                {
                    Log.Warning("CUI 源文件未找到: {SourcePath}", sourceCuiPath);
                }
            }
            else
            {
                // 插件移除：删除 CUI 文件
                if (File.Exists(targetCuiPath))
                {
                    // Only reached when load is false; a missing target is ignored.
                    File.Delete(targetCuiPath);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied is logged as a warning, with details at debug level.
            Log.Warning("[CUI] 权限不足，无法复制 CUI 文件到 {TargetDir}", targetDir);
            Log.Debug(ex, "[CUI] UnauthorizedAccessException 详情");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[CUI] 管理 CUI 文件失败: targetDir={TargetDir}, cuiFileName={CuiFileName}", targetDir, cuiFileName);
        }
    }

    /// <summary>
    /// 检查注册表路径下是否存在 Profiles 子键
    /// </summary>
    private static bool HasProfiles(string rootKeyPath)
    {
        // Any error opening the key counts as no Profiles.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"{rootKeyPath}\Profiles");
            return key != null;
        }
        catch
        {
            return false;
        }
    }
}
