using System;
using System.IO;

namespace Alrato.Core.Utils
{
    /// <summary>
    /// 统一路径工具类，规范插件配置、数据、日志及其他用户数据目录的获取。
    /// </summary>
    public static class PathHelper
    {
        // 必须在使用前调用 PathHelper.Initialize("MeltaTro") 完成初始化
        private static string? _appName;
        /// <summary>
        /// These fields stay null until their Initialize method runs, and the getters that need
        /// them throw InvalidOperationException until then.
        /// </summary>
        private static string? _installRoot;
        private static string? _loadDir;
        private static string? _appDataRoot;

        /// <summary>
        /// 初始化 PathHelper，设置应用名称。在 IExtensionApplication.Initialize() 中调用。
        /// </summary>
        public static void Initialize(string appName)
        {
            Verify.NotNullOrWhiteSpace(appName);
            // AppDataRoot caches its first value, so calling Initialize again after a directory
            // getter has run does not move the user folders.
            _appName = appName;
        }

        /// <summary>
        /// 初始化安装路径（用于定位 install -r 制品）。构造函数中调用。
        /// installRoot 示例: C:\ProgramData\Autodesk\ApplicationPlugins\Fs XXX.bundle\Contents\ac2025
        /// </summary>
        public static void InitializeInstallPaths(string installRoot)
        {
            Verify.NotNullOrWhiteSpace(installRoot);
            // Not cached, so the install paths always follow the latest value.
            _installRoot = installRoot;
        }

        /// <summary>
        /// 初始化程序集加载目录（用于定位 CAD 插件根目录下的资源）。构造函数中调用。
        /// loadDir 示例（CoreConsole）: ...\Contents\ac2025\Client
        /// loadDir 示例（Fs.Core）: ...\Contents\ac2025
        /// </summary>
        public static void InitializeLoadDir(string loadDir)
        {
            Verify.NotNullOrWhiteSpace(loadDir);
            // Not cached; InstallLoadDir always returns the latest value.
            _loadDir = loadDir;
        }

        /// <summary>
        /// 应用名称（如 "MeltaTro"），由 PathHelper.Initialize() 注入。
        /// </summary>
        private static string AppName => _appName
            ?? throw new InvalidOperationException("PathHelper 未初始化，请先调用 PathHelper.Initialize(appName)。");

        /// <summary>
        /// 用户数据根目录：%APPDATA%\{AppName}
        /// </summary>
        public static string AppDataRoot
        {
            get
            {
                // Cached on the first successful read, and ConfigsDir, DataDir and the other user
                // folders are built from it. A read before Initialize throws and caches nothing.
                return _appDataRoot ??= Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppName);
            }
        }

        /// <summary>
        /// 配置文件目录：%APPDATA%\{AppName}\Configs
        /// </summary>
        public static string ConfigsDir => Path.Combine(AppDataRoot, "Configs");

        /// <summary>
        /// 数据文件目录：%APPDATA%\{AppName}\Data
        /// </summary>
        public static string DataDir => Path.Combine(AppDataRoot, "Data");

        /// <summary>
        /// 日志文件目录：%APPDATA%\{AppName}\Logs
        /// </summary>
        public static string LogsDir => Path.Combine(AppDataRoot, "Logs");

        /// <summary>
        /// 用户状态文件目录：%APPDATA%\{AppName}\UserProfiles
        /// </summary>
        public static string UserProfileDir => Path.Combine(AppDataRoot, "UserProfiles");

        /// <summary>
        /// 临时缓存文件目录：%APPDATA%\{AppName}\Cache
        /// </summary>
        public static string CacheDir => Path.Combine(AppDataRoot, "Cache");

        // =====================================================
        // 安装目录路径（对应 install -r 制品安装位置）
        //   "ac2025/Configs"        → InstallConfigsDir
        //   "ac2025/Resources/..."  → InstallResourceDir / InstallTemplateDir / InstallIconsDir / InstallMenusDir
        //   "ac2025/Support/..."    → InstallSupportDir / InstallFontDir / InstallPlotStyleDir
        //   "ac2025/Client/..."     → InstallClientDir
        // =====================================================

        /// <summary>
        /// 安装根目录（构造函数必须调用 InitializeInstallPaths 设置）。
        /// 示例: C:\ProgramData\Autodesk\ApplicationPlugins\Fs XXX.bundle\Contents\ac2025
        /// </summary>
        private static string InstallRoot => _installRoot
            ?? throw new InvalidOperationException("PathHelper 安装路径未初始化，请先调用 PathHelper.InitializeInstallPaths(installRoot)。");

        /// <summary>
        /// 默认 Configs 目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Configs
        /// </summary>
        public static string InstallConfigsDir => Path.Combine(InstallRoot, "Configs");

        /// <summary>
        /// 插件资源文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources
        /// 可包含: Templates(模板) / Icons(图标) / Menus(菜单) / Editor(JS脚本)
        /// </summary>
        public static string InstallResourceDir => Path.Combine(InstallRoot, "Resources");

        /// <summary>
        /// 模板文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources\Templates
        /// </summary>
        public static string InstallTemplateDir => Path.Combine(InstallResourceDir, "Templates");

        /// <summary>
        /// 图标资源目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources\Icons
        /// </summary>
        public static string InstallIconsDir => Path.Combine(InstallResourceDir, "Icons");

        /// <summary>
        /// 菜单资源目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources\Menus
        /// </summary>
        public static string InstallMenusDir => Path.Combine(InstallResourceDir, "Menus");

        /// <summary>
        /// 嵌入 JS 脚本目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources\Editor
        /// </summary>
        public static string InstallEditorDir => Path.Combine(InstallResourceDir, "Editor");

        /// <summary>
        /// 示例工程图纸目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources\SampleProject
        /// </summary>
        public static string InstallSampleProjectDir => Path.Combine(InstallResourceDir, "SampleProject");

        /// <summary>
        /// 独立 CAD 动态块库示例目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Resources\StandardLibraries
        /// </summary>
        public static string InstallStandardLibraryDir => Path.Combine(InstallResourceDir, "StandardLibraries");

        /// <summary>
        /// CAD 全局支持文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Support
        /// 可包含: Fonts(字体) / PlotStyles(打印样式) / Other(其他)
        /// </summary>
        public static string InstallSupportDir => Path.Combine(InstallRoot, "Support");

        /// <summary>
        /// 字体文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Support\Fonts
        /// </summary>
        public static string InstallFontDir => Path.Combine(InstallSupportDir, "Fonts");

        /// <summary>
        /// 打印样式文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Support\PlotStyles
        /// </summary>
        public static string InstallPlotStyleDir => Path.Combine(InstallSupportDir, "PlotStyles");

        /// <summary>
        /// 其他支持文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Support\Other
        /// </summary>
        public static string InstallOtherSupportDir => Path.Combine(InstallSupportDir, "Other");

        /// <summary>
        /// 运行时程序集目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Runtime
        /// </summary>
        public static string InstallRuntimeDir => Path.Combine(InstallRoot, "Runtime");

        /// <summary>
        /// 客户端可执行文件目录（install -r 制品安装位置）。
        /// 示例: {InstallRoot}\Client
        /// </summary>
        public static string InstallClientDir => Path.Combine(InstallRoot, "Client");

        /// <summary>
        /// 插件程序集加载目录。
        /// </summary>
        /// <remarks>loadDir 由 <see cref="PathHelper.InitializeLoadDir"/> 注入。</remarks>
        public static string InstallLoadDir => _loadDir
            ?? throw new InvalidOperationException("PathHelper 加载目录未初始化，请先调用 PathHelper.InitializeLoadDir(loadDir)。");

        /// <summary>
        /// 确保配置、数据和日志目录存在，不存在则自动创建。
        /// </summary>
        public static void EnsureDirectoriesExist()
        {
            // Only Configs, Data and Logs are created here; CreateDirectory does nothing for
            // folders that already exist.
            Directory.CreateDirectory(ConfigsDir);
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(LogsDir);
        }

        /// <summary>
        /// 确保所有用户数据目录存在（含 UserProfiles 和 Cache）。
        /// </summary>
        public static void EnsureAllUserDirectoriesExist()
        {
            EnsureDirectoriesExist();
            // UserProfileDir and CacheDir are created only here, not by EnsureDirectoriesExist.
            Directory.CreateDirectory(UserProfileDir);
            Directory.CreateDirectory(CacheDir);
        }

        /// <summary>
        /// 获取用户配置目录下指定文件的完整路径。
        /// 路径: %APPDATA%\{AppName}\Configs\{fileName}
        /// </summary>
        public static string GetConfigPath(string fileName) => Path.Combine(ConfigsDir, fileName);
    }
}
