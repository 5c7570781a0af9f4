/*
 * Gathers shared constants and path helpers: panel layer names, a map from installation position
 * to panel types, folders under the install root, per-user data folders and name constants. Every
 * install path derives from LoadPath, this assembly's folder, by way of RootPath, its parent. User
 * folders derive from the roaming and local application-data folders, and the first use of
 * UserProfilePath creates them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace SoldaTor.Infrastructure;
public static class FsAppShared
{
    /// <summary>各个板件图层名称。</summary>
    public static class PanelSheetNames
    {
        public const string WallProfiledSheet    = "墙面-压型板";         // 图层1
        public const string WallSandwichPanel    = "墙面-夹芯板";         // 图层2
        public const string FloorDeckSingle      = "楼承板-单板";          // 图层3
        public const string FloorDeckTruss       = "楼承板-钢筋桁架板";   // 图层4
        public const string RoofProfiledSheet    = "屋面-压型板";         // 图层5
        public const string RoofSandwichPanel    = "屋面-夹芯板";         // 图层6

        /// <summary>
        /// Lists the six layer names in declaration order; GetAllPanelTypes builds its list from
        /// the position map, not from here.
        /// </summary>
        public static readonly List<string> All = new List<string>
        {
            WallProfiledSheet, WallSandwichPanel,
            FloorDeckSingle,   FloorDeckTruss,
            RoofProfiledSheet, RoofSandwichPanel
        };
    }

    /// <summary>钢结构板材信息，规定了位置与对应板类型的关系</summary>
    public static class PanelMaterialInfo
    {
        /// <summary>
        /// Wall and roof share the same two types, which GetAllPanelTypes drops as duplicates.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _info = new Dictionary<string, List<string>>
        {
            { "墙面", new List<string> { "压型板", "夹芯板" } },
            { "楼承板", new List<string> { "单板", "钢筋桁架板" } },
            { "屋面", new List<string> { "压型板", "夹芯板" } }
        };

        /// <summary>获取指定安装位置可用的板类型列表</summary>
        public static List<string> GetPanelTypesByPosition(string position)
        {
            // An unknown position yields a new empty list, while a known one returns the stored
            // list itself, so changes to it show in later calls.
            return _info.TryGetValue(position, out var types) ? types : new List<string>();
        }

        /// <summary>获取所有板类型（去重）</summary>
        public static List<string> GetAllPanelTypes(bool includeEmpty = false)
        {
            // Flattening the three lists gives six entries, and Distinct keeps first occurrences,
            // which leaves four: 压型板, 夹芯板, 单板, 钢筋桁架板.
            var all = _info.Values.SelectMany(types => types).Distinct().ToList();
            // The empty option goes first, giving five items; its text equals
            // ConstNames.EmptyOption.
            if (includeEmpty) all.Insert(0, "<空>");
            return all;
        }
    }

    /// <summary>安装程序路径描述</summary>
    public static class InstallerPath
    {
        private static string _loadPath;
        public static string LoadPath
        {
            get
            {
                // Computed on first read and cached afterwards.
                if (_loadPath == null)
                {
                    // The fallback trims trailing separators because GetDirectoryName on
                    // D:\Tools\bin\ returns D:\Tools\bin rather than its parent, and RootPath
                    // needs the parent.
                    _loadPath = Path.GetDirectoryName(typeof(FsAppShared).Assembly.Location)
                                ?? AppContext.BaseDirectory.TrimEnd(
                                    Path.DirectorySeparatorChar,
                                    Path.AltDirectorySeparatorChar);
                }
                return _loadPath;
            }
        }
        /// <summary>
        /// A LoadPath of D:\Tools\bin gives D:\Tools; at a drive root, which has no parent, this
        /// falls back to LoadPath itself.
        /// </summary>
        public static string RootPath => Path.GetDirectoryName(LoadPath) ?? LoadPath;

        public static string GetCadPluginPath(string platform)
        {
            // Platform folders sit directly under the root, so "AC_2021" resolves to
            // D:\Tools\AC_2021.
            return Path.Combine(RootPath, platform);
        }

        public static string AC2019Path => GetCadPluginPath("AC_2019");
        public static string AC2021Path => GetCadPluginPath("AC_2021");
        public static string AC2025Path => GetCadPluginPath("AC_2025");
        public static string AC2027Path => GetCadPluginPath("AC_2027");
        public static string ZW2022Path => GetCadPluginPath("ZW_2022");

        /// <summary>
        /// Configs and Resources sit beside the load folder under the root, and each resource
        /// folder below nests in ResourcePath.
        /// </summary>
        public static string ConfigPath => Path.Combine(RootPath, "Configs");
        public static string ResourcePath => Path.Combine(RootPath, "Resources");

        #region 资源文件路径

        /// <summary>菜单定义配置文件目录</summary>
        public static string MenusPath => Path.Combine(ResourcePath, "Menus");

        /// <summary>模板文件存放目录</summary>
        public static string TemplatePath => Path.Combine(ResourcePath, "Templates");

        /// <summary>图标资源目录</summary>
        public static string IconsPath => Path.Combine(ResourcePath, "Icons");

        /// <summary>编辑器定义文件目录</summary>
        public static string EditorPath => Path.Combine(ResourcePath, "Editor");

        /// <summary>示例项目目录</summary>
        public static string SampleProjectPath => Path.Combine(ResourcePath, "SampleProject");

        /// <summary>标准库目录</summary>
        public static string StandardLibraryPath => Path.Combine(ResourcePath, "StandardLibraries");

        #endregion

        #region 支持文件路径

        /// <summary>
        /// Fonts, plot styles and other support files nest under Support in the root.
        /// </summary>
        public static string SupportPath => Path.Combine(RootPath, "Support");
        public static string FontPath => Path.Combine(SupportPath, "Fonts");
        public static string PlotStylePath => Path.Combine(SupportPath, "PlotStyles");
        public static string OtherPath => Path.Combine(SupportPath, "Other");

        #endregion

        #region 运行时路径

        /// <summary>运行时目录</summary>
        public static string RuntimePath => Path.Combine(RootPath, "Runtime");

        /// <summary>客户端目录</summary>
        public static string ClientPath => Path.Combine(RootPath, "Client");

        #endregion
    }

    /// <summary>用户配置文件夹路径描述</summary>
    public static class UserProfilePath
    {
        /// <summary>
        /// Runs once, before the first access to any member, and creates the five folders; later
        /// property reads recompute the paths but create nothing. If a creation throws, the type
        /// fails to initialize, and each later access throws TypeInitializationException.
        /// </summary>
        static UserProfilePath()
        {
            EnsureDirectoryExists(AppDataPath);
            EnsureDirectoryExists(LogFolder);
            EnsureDirectoryExists(UserProfileFolder);
            EnsureDirectoryExists(CacheFolder);
            EnsureDirectoryExists(WebView2UserDataFolder);
        }

        public static string AppDataPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SoldaTor");
        public static string LogFolder => Path.Combine(AppDataPath, "Logs");
        public static string UserProfileFolder => Path.Combine(AppDataPath, "UserProfiles");
        public static string CacheFolder => Path.Combine(AppDataPath, "Cache");
        /// <summary>
        /// Unlike the other folders, this one sits under the local rather than the roaming
        /// application-data folder, so it is not inside AppDataPath.
        /// </summary>
        public static string WebView2UserDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor",
            "WebView2");
        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }

    /// <summary>通用名称常量定义（按模块分组）</summary>
    public static class ConstNames
    {
        // 应用程序相关
        public const string AppName = "LightningCAD";
        public const string SoldaTorMainNamespace = "SoldaTor";
        public const string SoldaTorCADClientNamespace = "SoldaTor.Client";

        // 模板相关
        public const string JieDianDingYiTemplate = "JieDian_DingYi_Template";
        public const string ShouBianDingYiTemplate = "ShouBian_DingYi_Template";

        // 图框图层名称（定义图拆分、分拣单）
        public const string JieDianDingYiFrameLayer = "JieDian_DingYi_Frame";
        public const string ShouBianDingYiFrameLayer = "ShouBian_DingYi_Frame";

        // 转角布板图相关
        public const string LZhuanJiaoBanTemplateFileName = "ZhuanJiaoBanTemplate.dwg";
        public const string UZhuanJiaoBanTemplateFileName = "UZhuanJiaoBanTemplate.dwg";
        public const string LtArrangeFrameLayer = "Lt_Arrange_Frame_Layer";

        // 下拉列表空选项
        public const string EmptyOption = "<空>";

        // 手工清单相关
        public const string ShouBianBomAnchorLayer = "ZZZ_FsHidden_ShouBianBOM";

        public const string ShouBianBomDefinitionFileName = "ShouBian_BOM_Definition_Lt.dwg";
        public const string ShouBianBomFrameFileName = "ShouBian_BOM_Frame_Lt.dwg";
        // 手工清单定义文件中的块名
        public const string ShouBianBomDefinitionBlockName = "ShouBian_BOM_Definition_Lt";

        public const string ShouBianBomFrameBlockName = "ShouBian_BOM_Frame_Lt";
    }
}
