/*
 * Holds the program's file and folder paths. Application-local files sit beside the executing
 * assembly, and per-user files go in an AlbeDor folder under the roaming application-data
 * directory. The static fields are computed once, in declaration order, when the class is first
 * used. The properties recompute their path on every read and create a missing folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace AlbeDor.Runtime
{
    public class ConfigPathManager
    {
        // 应用程序工作目录
        public static string AppWorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // 具体文件存储位置（.cs）
        public static readonly string FilePath_PictureFrame = Path.Combine(AppWorkingDirectory, "PictureFrame.json");
        public static readonly string FilePath_QuickStartWizard = Path.Combine(AppWorkingDirectory, "QuickStartWizard.json");
        public static readonly string FilePath_SnapSetting = Path.Combine(AppWorkingDirectory, "SnapSetting.json");
        /// <summary>
        /// Reads AppWorkingDirectory on each access, so a later assignment to that field moves this
        /// path. The readonly fields above keep the value captured at initialization.
        /// </summary>
        public static string FilePath_LocalDB_Bak
        {
            get
            {
                var sqliteDir = Path.Combine(AppWorkingDirectory, "SQLite");
                if (!Directory.Exists(sqliteDir))
                    Directory.CreateDirectory(sqliteDir);
                return Path.Combine(sqliteDir, "LocalDB.db");
            }
        }
        /// <summary>
        /// This template file sits in a Template folder beside the assembly, created if missing.
        /// FilePath_User_Arch_Comp_Prop below resolves the same kind of folder under the roaming
        /// path instead.
        /// </summary>
        public static string FilePath_Sys_Arch_Comp_Prop_Temp
        {
            get
            {
                var templateDir = Path.Combine(AppWorkingDirectory, "Template");
                if (!Directory.Exists(templateDir))
                    Directory.CreateDirectory(templateDir);
                return Path.Combine(templateDir, "Sys_Arch_Comp_Prop.json");
            }
        }
        public static readonly string TemplateFilePath = Path.Combine(AppWorkingDirectory, "TemplateFile"); 
        /// <summary>
        /// Creates the roaming folder when it is missing. The readonly fields below call this
        /// getter in their initializers, so the folder exists as soon as the class is initialized.
        /// </summary>
        public static string AlbeDor_RoamingPath 
        {
            get
            {
                var appInfoDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"AlbeDor");
                if (!Directory.Exists(appInfoDir))
                    Directory.CreateDirectory(appInfoDir);
                return appInfoDir;
            }
        } 
        public static readonly string FilePath_Recent_File_Records = Path.Combine(AlbeDor_RoamingPath, "recent_file_records.txt");
        public static readonly string FilePath_Recent_Project_Records = Path.Combine(AlbeDor_RoamingPath, "recent_project_records.txt");
        public static readonly string FilePath_Starters_Settings = Path.Combine(AlbeDor_RoamingPath, "starters_settings.txt");
        public static readonly string FilePath_Recent_Solution_Records = Path.Combine(AlbeDor_RoamingPath, "recent_solution_records.txt");
        public static readonly string FilePath_Default_Solution_Record = Path.Combine(AlbeDor_RoamingPath, "协同目录管理.lcsln");
        public static readonly string FilePath_LocalDb = Path.Combine(AlbeDor_RoamingPath,"local.db");
        /// <summary>
        /// The per-user template file lives in a Template subfolder of the roaming folder. It is
        /// kept separate from the template file under the application directory.
        /// </summary>
        public static string FilePath_User_Arch_Comp_Prop
        {
            get
            {
                var templateDir = Path.Combine(AlbeDor_RoamingPath, "Template");
                if (!Directory.Exists(templateDir))
                    Directory.CreateDirectory(templateDir);
                return Path.Combine(templateDir, "User_Arch_Comp_Prop.json");
            }
        }
        public static readonly string Window_Style_Path = Path.Combine(AlbeDor_RoamingPath, "window_style_layer.json");
        public static readonly string Door_Style_Path = Path.Combine(AlbeDor_RoamingPath, "door_style_layer.json");
    }
}
