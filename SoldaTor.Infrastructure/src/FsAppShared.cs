/*
 * Groups application-wide constants and path resolution into nested static classes.
 * PanelSheetNames and PanelMaterialInfo hold the sheet and panel-type labels, and
 * PanelMaterialInfo maps project position and panel-kind enums onto those labels. InstallerPath
 * derives every install folder from the directory of the assembly that defines FsAppShared,
 * caching that directory on first access. UserProfilePath roots per-user folders under the roaming
 * application data folder and creates them before the class is first used. ConstNames holds fixed
 * names of templates, layers, drawing files and blocks.
 */
using System;
using System.Collections.Generic;
using SoldaTor.Infrastructure.Config;
using SoldaTor.Infrastructure.Projects;
using System.IO;
using System.Linq;

namespace SoldaTor.Infrastructure
{

    /// <summary>
    /// 应用共享属性
    /// 
    /// 统一管理系统中的常量定义和路径
    /// 
    /// 功能：
    /// 1. 定义应用级别的常量
    /// 2. 管理安装路径和用户数据路径
    /// 3. 提供跨模块的共享属性访问
    /// 
    /// 使用方式：
    /// var constants = FsAppShared.ConstNames.AppName;
    /// var menuPath = FsAppShared.InstallerPath.MenusPath;
    /// </summary>
    public static class FsAppShared
    {
        /// <summary>
        /// 面板工作表名称常量
        /// </summary>
        public static class PanelSheetNames
        {
            /// <summary>
            /// 墙面-压型板
            /// </summary>
            public const string WallProfiledSheet = "墙面-压型板";

            /// <summary>
            /// 墙面-夹芯板
            /// </summary>
            public const string WallSandwichPanel = "墙面-夹芯板";

            /// <summary>
            /// 楼承板-单板
            /// </summary>
            public const string FloorDeckSingle = "楼承板-单板";

            /// <summary>
            /// 楼承板-钢筋桁架板
            /// </summary>
            public const string FloorDeckTruss = "楼承板-钢筋桁架板";

            /// <summary>
            /// 屋面-压型板
            /// </summary>
            public const string RoofProfiledSheet = "屋面-压型板";

            /// <summary>
            /// 屋面-夹芯板
            /// </summary>
            public const string RoofSandwichPanel = "屋面-夹芯板";

            /// <summary>
            /// 所有面板工作表名称
            /// </summary>
            public static readonly List<string> All = new List<string>
            {
                WallProfiledSheet,
                WallSandwichPanel,
                FloorDeckSingle,
                FloorDeckTruss,
                RoofProfiledSheet,
                RoofSandwichPanel
            };
        }

        /// <summary>
        /// 面板材料信息
        /// </summary>
        public static class PanelMaterialInfo
        {
            /// <summary>
            /// These labels are both the values of Info and the results of GetLayoutPanelType; the
            /// profiled and sandwich labels are shared by the wall and roof positions.
            /// </summary>
            private const string ProfiledPanel = "压型板";
            private const string SandwichPanel = "夹芯板";
            private const string FloorDeckSinglePanel = "单板";
            private const string FloorDeckTrussPanel = "钢筋桁架板";

            /// <summary>
            /// 面板材料安装位置-面板类型映射表
            /// </summary>
            private static readonly Dictionary<string, List<string>> Info = new Dictionary<string, List<string>>
            {
                { "墙面", new List<string> { ProfiledPanel, SandwichPanel } },
                { "楼承板", new List<string> { FloorDeckSinglePanel, FloorDeckTrussPanel } },
                { "屋面", new List<string> { ProfiledPanel, SandwichPanel } }
            };

            /// <summary>
            /// Only Profiled depends on position: (FloorDeck, Profiled) gives FloorDeckSinglePanel
            /// while (Roof, Profiled) gives ProfiledPanel. Sandwich and SteelBarTrussDeck ignore
            /// position, so (FloorDeck, Sandwich) still returns the sandwich label although Info
            /// lists none for floor decks.
            /// </summary>
            public static string GetLayoutPanelType(ProjectMaterialInstallationPosition position, ProjectPanelKind kind)
            {
                switch (kind)
                {
                    case ProjectPanelKind.Profiled:
                        return position == ProjectMaterialInstallationPosition.FloorDeck
                            ? FloorDeckSinglePanel
                            : ProfiledPanel;
                    case ProjectPanelKind.Sandwich:
                        return SandwichPanel;
                    case ProjectPanelKind.SteelBarTrussDeck:
                        return FloorDeckTrussPanel;
                    // Other and any undefined enum value get a fallback label that is not in Info,
                    // so it never appears in GetAllPanelTypes.
                    default:
                        return "其他";
                }
            }

            /// <summary>
            /// An unknown key gets a new empty list, while a known key returns the list stored in
            /// Info itself, not a copy, so a caller that changes it changes the table for every
            /// later call. A null position throws from the dictionary lookup.
            /// </summary>
            public static List<string> GetPanelTypesByPosition(string position)
            {
                if (!Info.TryGetValue(position, out var panelTypes))
                {
                    return new List<string>();
                }

                return panelTypes;
            }

            public static List<string> GetAllPanelTypes(bool includeEmpty = false)
            {
                // Flattens every position's list and drops repeats: wall gives profiled and
                // sandwich, floor deck adds single and truss, and roof adds nothing new, so four
                // distinct labels result.
                var result = Info.Values.SelectMany(types => types).Distinct().ToList();

                if (includeEmpty)
                {
                    // The placeholder goes to index 0, ahead of the four labels; the list is built
                    // fresh on each call, so inserting here leaves Info untouched.
                    result.Insert(0, "<空>");
                }

                return result;
            }

        }

        /// <summary>
        /// 安装文件路径
        /// </summary>
        public static class InstallerPath
        {
            /// <summary>
            /// Null until LoadPath is first read, then kept for the rest of the process.
            /// </summary>
            private static string _loadPath;
            public static string LoadPath
            {
                get
                {
                    if (_loadPath == null)
                    {
                        // If GetDirectoryName returns null, the application base directory is used
                        // with trailing separators trimmed, so both branches give a path without a
                        // trailing separator and RootPath's parent lookup steps up one real level.
                        _loadPath = Path.GetDirectoryName(typeof(FsAppShared).Assembly.Location) ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    return _loadPath;
                }
            }
            /// <summary>
            /// For example a LoadPath of C:\App\Bin gives C:\App, so Configs, Resources, Support,
            /// Runtime and Client sit beside the assembly folder; at a drive root GetDirectoryName
            /// returns null and LoadPath itself is used.
            /// </summary>
            public static string RootPath => Path.GetDirectoryName(LoadPath) ?? LoadPath;
            /// <summary>
            /// Each CAD platform folder is a direct child of RootPath named by the platform string,
            /// as the AC_ and ZW_ properties below pass it.
            /// </summary>
            public static string GetCadPluginPath(string platform) => Path.Combine(RootPath, platform);
            public static string AC2019Path => GetCadPluginPath("AC_2019");
            public static string AC2021Path => GetCadPluginPath("AC_2021");
            public static string AC2025Path => GetCadPluginPath("AC_2025");
            public static string AC2027Path => GetCadPluginPath("AC_2027");
            public static string ZW2022Path => GetCadPluginPath("ZW_2022");
            /// <summary>
            /// These properties only combine strings on each read and never check or create the
            /// folder; the Menus through StandardLibraries folders sit under ResourcePath, and
            /// Fonts, PlotStyles and Other under SupportPath.
            /// </summary>
            public static string ConfigPath => Path.Combine(RootPath, "Configs");
            public static string ResourcePath => Path.Combine(RootPath, "Resources");
            public static string MenusPath => Path.Combine(ResourcePath, "Menus");
            public static string TemplatePath => Path.Combine(ResourcePath, "Templates");
            public static string IconsPath => Path.Combine(ResourcePath, "Icons");
            public static string EditorPath => Path.Combine(ResourcePath, "Editor");
            public static string SampleProjectPath => Path.Combine(ResourcePath, "SampleProject");
            public static string StandardLibraryPath => Path.Combine(ResourcePath, "StandardLibraries");

            public static string SupportPath => Path.Combine(RootPath, "Support");
            public static string FontPath => Path.Combine(SupportPath, "Fonts");
            public static string PlotStylePath => Path.Combine(SupportPath, "PlotStyles");
            public static string OtherPath => Path.Combine(SupportPath, "Other");

            public static string RuntimePath => Path.Combine(RootPath, "Runtime");

            // 客户端路径
            public static string ClientPath => Path.Combine(RootPath, "Client");
        }

        /// <summary>
        /// 不区分机器环境的用户路径
        /// </summary>
        public static class UserProfilePath
        {
            // 应用数据根目录
            public static string AppDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor");
            /// <summary>
            /// The log, user profile and cache folders are direct children of AppDataPath; the
            /// static constructor creates all four before any member of this class is first used.
            /// </summary>
            public static string LogFolder => Path.Combine(AppDataPath, "Logs");
            public static string UserProfileFolder => Path.Combine(AppDataPath, "UserProfiles");
            public static string CacheFolder => Path.Combine(AppDataPath, "Cache");

            /// <summary>
            /// 静态构造函数中确保所有文件夹都被创建
            /// </summary>
            static UserProfilePath()
            {
                // 创建应用数据主文件夹
                var folders = new[] {
            AppDataPath,
            LogFolder,
            UserProfileFolder,
            CacheFolder
        };

                // An exception from creating a folder escapes the static constructor, so every
                // later use of UserProfilePath fails with TypeInitializationException.
                foreach (var folder in folders)
                {
                    EnsureDirectoryExists(folder);
                }
            }

            private static void EnsureDirectoryExists(string path)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// 常量名称
        /// </summary>
        public static class ConstNames
        {
            public const string AppName = "LightningCAD";
            public const string SoldaTorMainNamespace = "SoldaTor";
            public const string SoldaTorCADClientNamespace = "SoldaTor.Client";

            public const string JieDianDingYiTemplate = "JieDian_DingYi_Template";
            public const string ShouBianDingYiTemplate = "ShouBian_DingYi_Template";
            public const string JieDianDingYiFrameLayer = "JieDian_DingYi_Frame";
            public const string ShouBianDingYiFrameLayer = "ShouBian_DingYi_Frame";
            public const string LZhuanJiaoBanTemplateFileName = "ZhuanJiaoBanTemplate.dwg";
            public const string UZhuanJiaoBanTemplateFileName = "UZhuanJiaoBanTemplate.dwg";
            public const string LtArrangeFrameLayer = "Lt_Arrange_Frame_Layer";

            /// <summary>
            /// Same text as the placeholder GetAllPanelTypes inserts, but the two are separate
            /// literals, so changing one does not change the other.
            /// </summary>
            public const string EmptyOption = "<空>";
            public const string ShouBianBomAnchorLayer = "ZZZ_FsHidden_ShouBianBOM";

            public const string ShouBianBomDefinitionFileName = "ShouBian_BOM_Definition_Lt.dwg";
            public const string ShouBianBomFrameFileName = "ShouBian_BOM_Frame_Lt.dwg";

            /// <summary>
            /// Each block name is the matching .dwg file name above without its extension.
            /// </summary>
            public const string ShouBianBomDefinitionBlockName = "ShouBian_BOM_Definition_Lt";
            public const string ShouBianBomFrameBlockName = "ShouBian_BOM_Frame_Lt";
        }
    }
}
