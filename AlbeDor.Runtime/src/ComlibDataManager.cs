/*
 * Keeps a per-library index of component definition files found under the component library root
 * next to the executing assembly, and merges it with component listings fetched from a remote
 * catalog API. The constructor creates the three remote-install library folders and refreshes
 * ComponentDefinitionManager's index. InitLocationComLibDb then walks every library folder,
 * reconciles each file with the Com_Category rows in that folder's SQLite database, and fills the
 * LocalDbInfo entries of _localDbInfoDic. Query methods such as GetComInfo and GetSysComponentInfo
 * read those in-memory dictionaries, while RefreshRemoteComponents rebuilds _remoteComponentDic
 * from the system, company and market catalogs and works out download rights from several
 * alternative JSON field names. Installing or syncing remote components writes files into
 * major/category/subcategory folders and compares SHA-1 hashes, then reruns the index refresh, the
 * local rescan and the remote refresh in that order.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.DBHelper;
using AlbeDor.MathLib;
using AlbeDor.WebCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Holds mutable state that its methods share: the per-library LocalDbInfo map, the remote
    /// component cache and the lazily read configuration. Methods that read components assume
    /// InitLocationComLibDb has filled _localDbInfoDic, which the constructor does before
    /// returning.
    /// </summary>
    public class ComlibDataManager
    {
        /// <summary>
        /// Major folder filter applied while scanning. The constructor sets it to the "all" label
        /// when no major code is given, and both scans skip any major folder whose name differs
        /// from it unless it holds that label.
        /// </summary>
        private string _majorName { get; set; }
        /// <summary>
        /// Major code passed to the constructor, or "All" when none was given; it is set together
        /// with _majorName.
        /// </summary>
        private string _majorCode { get; set; }
        /// <summary>
        /// Maps each library folder name to the relative component paths listed in that library's
        /// test record text file. It is cleared and reloaded on every scan, and holds an empty list
        /// when the file had no entries or was just created.
        /// </summary>
        public Dictionary<string, List<string>> IsOKComLibPathsDic = new Dictionary<string, List<string>>();
        /// <summary>
        /// Maps each library folder name (the last path node) to its database helper, repositories
        /// and in-memory component dictionaries. It uses the default case-sensitive comparer,
        /// unlike the remote cache. The save and add methods look libraries up by LibName with the
        /// indexer, so the name must match the folder name exactly or KeyNotFoundException is
        /// thrown.
        /// </summary>
        private Dictionary<string, LocalDbInfo> _localDbInfoDic = new Dictionary<string, LocalDbInfo>();
        /// <summary>
        /// Remote catalog entries keyed "sourceType:itemId", compared ignoring case. It stays empty
        /// until RefreshRemoteComponents first runs, so FindRemoteComponentInfo and
        /// GetComponentDetailedInfo report no remote data before a GetComInfo, install or sync
        /// call.
        /// </summary>
        private Dictionary<string, RemoteComponentItemInfo> _remoteComponentDic = new Dictionary<string, RemoteComponentItemInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One API client, reused for catalog tree, entitlement, download-info and package
        /// requests.
        /// </summary>
        private readonly ComponentCatalogApiClient _componentCatalogApiClient = new ComponentCatalogApiClient();
        /// <summary>
        /// File name of the SQLite index kept inside each library folder; SyncLocalDb and both
        /// scans build their database path from it.
        /// </summary>
        public string _localDbName = "ComLib.db";


        /// <summary>
        /// Source type values sent to the catalog API and stored in
        /// RemoteComponentItemInfo.SourceType. They are lowercase because GetRemoteInstallRootName
        /// lowercases the stored value before switching on them, so an uppercase constant could
        /// never match.
        /// </summary>
        private const string SourceTypeSystem = "system";
        private const string SourceTypeCompany = "company";
        private const string SourceTypeMarket = "market";
        /// <summary>
        /// These user-type labels also serve as folder names. EnsureRemoteComponentLibraries
        /// creates one library folder per label, ResolveLocalLibraryUserType maps a library folder
        /// back to its label by name, and remote items carry the label in UserType.
        /// </summary>
        private const string UserTypeSystemComponents = "系统构件";
        private const string UserTypeCompanyComponents = "企业构件";
        private const string UserTypeMarketComponents = "构件市场";
        public Dictionary<string, List<ComFilterConfig>> _comFilterConfigDic ;
        /// <summary>
        /// Configuration cached by GetComLibCfg. It stays null while the configuration file is
        /// missing, so each later call tries to read the file again.
        /// </summary>
        private ComLibCfg _comLibCfg;

        /// <summary>
        /// A non-empty majorCode is looked up with the MajorCodeDic indexer, so an unknown code
        /// throws KeyNotFoundException before any scanning starts. The call order matters: remote
        /// library folders are created first so the scan sees them as libraries,
        /// ComponentDefinitionManager's index is refreshed before its load failures are read and
        /// shown, and the local scan runs last. The remote cache is not filled here.
        /// </summary>
        public ComlibDataManager(string majorCode = "")
        {
            if (string.IsNullOrEmpty(majorCode))
            {
                _majorCode = "All";
                _majorName = "全部";
            }
            else
            {
                _majorCode = majorCode;
                _majorName = ComponentDefinitionManager.MajorCodeDic[majorCode];//专业代码转专业名
            }
            // Creates the system, company and market library folders before the scan, so they get
            // entries in _localDbInfoDic even when they hold no files.
            EnsureRemoteComponentLibraries();
            RefreshInstalledComponentIndex();
            // Failures collected by the index refresh just above are shown together in one message
            // box; a null or empty string shows nothing.
            string loadFailures = ComponentDefinitionManager.GetComponentLoadFailures();
            if (!string.IsNullOrEmpty(loadFailures))
            {
                AppRuntime.UISystem.ShowMessageBox(
                    loadFailures,
                    "提示",
                    LcMessageBoxButtons.OK,
                    LcMessageBoxIcon.None);
            }

            // Must run after the index refresh; it clears _localDbInfoDic and IsOKComLibPathsDic
            // and rebuilds both from disk.
            InitLocationComLibDb();
        }

        #region 构件库初始化

        /// <summary>
        /// 同步本地数据库，现在用于在生成sys后运行，以后可能调整功能
        /// </summary>
        public void SyncLocalDb()
        {

            // Rebuilds only the main component table of every library from the files on disk.
            // Repositories for the optional and commonly used tables are created but those tables
            // are not touched. The library root is taken relative to the executing assembly's
            // folder.
            string programLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);//构件库目录
            // Builds one Com_Category from a component file's JSON fields; any field missing from
            // the file becomes null. ComDefUUid is null when the Uuid key is absent, but falls
            // back to the file path when Uuid is present and blank. MajorName and LocalFilePath
            // stay null when the Major code is not in MajorCodeDic. CategoryName takes the first
            // dot-separated part of Category, e.g. "Struct.Beam" gives "Struct", whereas
            // ResolveComponentCategoryName, used by the main scan, takes the last part.
            Com_Category GenCom_Category(string comFilePath, string libName, string categoryName)
            {
                // FilePath_Relative is taken against the whole library root, so it begins with the
                // library folder name, e.g. "Lib1\Major\Cat\Sub\x.lcpt".
                string comLibRootPath = System.IO.Path.Combine(programLocation, ComponentDefinitionManager.ComLibRootName);
                Dictionary<string, string> records = GetMultipleFields(comFilePath,
                    "Uuid", "Major", "Name", "DisplayName", "Description", "Category", "Thumbnail", "SubCategoryName", "ThumbnailBase64");
                string GetField(string key)
                {
                    return records.TryGetValue(key, out string value) ? value : null;
                }

                _ = GetMultipleFields(comFilePath, "Name");
                string fileName = GetPathLastNode(comFilePath);
                Com_Category comEle = new Com_Category
                {
                    ComDefUUid = GetField("Uuid") is string comDefUuid ? GetComponentIndexKey(comDefUuid, comFilePath) : null,
                    MajorName = GetField("Major") is string majorCode && ComponentDefinitionManager.MajorCodeDic.TryGetValue(majorCode, out string majorName) ? majorName : null,
                    LocalFilePath = GetField("Major") is string majorCode2 && ComponentDefinitionManager.MajorCodeDic.TryGetValue(majorCode2, out string majorName2)
                        ? Path.Combine(majorName2, fileName)
                        : null,
                    FilePath_Relative = AlbeDor.Compatibility.FrameworkCompatibility.GetRelativePath(comLibRootPath, comFilePath),
                    MajorCode = GetField("Major"),
                    Com_Cate_Type = 0,
                    FileName = fileName,
                    Name = GetField("Name"),
                    Category = GetField("Category"),
                    CategoryName = GetField("Category")?.Split('.')[0],
                    SubCategoryName = GetField("SubCategoryName"),
                    DisplayName = GetField("DisplayName"),
                    Description = GetField("Description"),
                    Thumbnail = GetField("Thumbnail"),
                    ThumbnailBase64 = GetField("ThumbnailBase64"),
                    LibName = libName,
                };
                return comEle;
            }

            // Every top-level folder under the library root is treated as a library with its own
            // database file.
            var libs = Directory.GetDirectories(
                System.IO.Path.Combine(programLocation, ComponentDefinitionManager.ComLibRootName),
                "*", SearchOption.TopDirectoryOnly);
            foreach (var lib in libs)
            {
                List<Com_Category> comEles = new List<Com_Category>();
                // The three repositories share one SQLiteHelper on the library's database file;
                // the table names come from ComponentDefinitionManager.
                LocalDbInfo localDbInfo = new LocalDbInfo();
                string localDbInfoPath = Path.Combine(lib, _localDbName);
                localDbInfo.DbHelper = new SQLiteHelper(localDbInfoPath);
                localDbInfo.ComEleRepos = new SQLiteRepository<Com_Category>(localDbInfo.DbHelper, ComponentDefinitionManager.ComEleTableName);//构件主表
                localDbInfo.OptionalComEleRepos = new SQLiteRepository<Optional_ComDef>(localDbInfo.DbHelper, ComponentDefinitionManager.CptionalComEleTableName);//自选构件
                localDbInfo.CommonlyUsedComCateRepos = new SQLiteRepository<CommonlyUsed_Com_Cate>(localDbInfo.DbHelper, ComponentDefinitionManager.CommonlyUsedComCateTableName);//用户个人常用构件
                localDbInfo.LibName = GetPathLastNode(lib);
                // Dropping and recreating the main table makes the batch insert below the table's
                // entire content, so rows for files that no longer exist disappear.
                localDbInfo.DbHelper.DropTable(ComponentDefinitionManager.ComEleTableName);
                localDbInfo.ComEleRepos.CreateTable();

                // The walk goes library / childDir / majorDir / subCategory / files. The folder
                // held in majorDir is therefore the second level below the library, and its name
                // is what is passed as categoryName.
                var allChildDirs = Directory.GetDirectories(lib, "*", SearchOption.TopDirectoryOnly).ToList();
                foreach (var childDir in allChildDirs)
                {
                    var majorDirs = Directory.GetDirectories(childDir, "*", SearchOption.TopDirectoryOnly);
                    foreach (var majorDir in majorDirs)
                    {
                        string categoryName = GetPathLastNode(majorDir);
                        var subCategoryDirs = Directory.GetDirectories(majorDir, "*.*", SearchOption.TopDirectoryOnly);//子分类
                        foreach (var subCategory in subCategoryDirs)
                        {
                            // Every file of any extension anywhere below a subcategory folder
                            // becomes a row. Files lying directly in the level above are taken
                            // only when they have the .lcpt extension.
                            var filePaths = Directory.GetFiles(subCategory, "*.*", SearchOption.AllDirectories);
                            foreach (var filePath in filePaths)
                            {
                                var comEle = GenCom_Category(filePath, localDbInfo.LibName, categoryName);
                                comEles.Add(comEle);
                            }
                        }
                        foreach (var filePath in Directory.GetFiles(majorDir, "*.lcpt", SearchOption.TopDirectoryOnly))
                        {
                            var comEle = GenCom_Category(filePath, localDbInfo.LibName, categoryName);
                            comEles.Add(comEle);
                        }
                    }

                }

                // One batch insert per library. The LocalDbInfo is then disposed and never stored,
                // so this method leaves _localDbInfoDic and its in-memory dictionaries untouched.
                localDbInfo.ComEleRepos.BatchInsert(comEles);
                localDbInfo.Dispose();
            }
        }

        /// <summary>
        /// Thin wrapper, so callers here and outside read component JSON fields through
        /// ComponentDefinitionManager; the result is whatever that method returns for the requested
        /// keys.
        /// </summary>
        public static Dictionary<string, string> GetMultipleFields(string jsonFilePath, params string[] fieldNames)
        {
            return ComponentDefinitionManager.GetMultipleFields(jsonFilePath, fieldNames);
        }

        /// <summary>
        /// Streams the whole file through a Utf8JsonReader and returns the last ThumbnailBase64
        /// string found directly inside a Solid3dProviders array, or null when there is none. Depth
        /// counts arrays only. A ThumbnailBase64 property of an object that is an element of that
        /// array therefore counts, while one inside a further nested array does not. Example:
        /// "Solid3dProviders":[{"ThumbnailBase64":"a"},{"ThumbnailBase64":"b"}] returns "b",
        /// because each match overwrites the previous one.
        /// </summary>
        public static string GetLastThumbnailBase64(string jsonFilePath)
        {
            string thumbnailBase64 = null;
            byte[] allBytes = File.ReadAllBytes(jsonFilePath);
            var reader = new System.Text.Json.Utf8JsonReader(allBytes);
            // True while the reader is between the opening and closing bracket of a
            // Solid3dProviders array; a later Solid3dProviders property in the file switches
            // tracking on again.
            bool insideLastSolid3dProviders = false;
            int depth = 0;
            string propertyName = null;
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case System.Text.Json.JsonTokenType.PropertyName:
                        propertyName = reader.GetString();
                        if (propertyName == "Solid3dProviders")
                        {
                            // Consumes the array's opening token here, so the StartArray case
                            // below does not count it too and depth starts at 1 for the outer
                            // array. If the property's value is not an array, tracking stays off.
                            reader.Read(); // Move to StartArray
                            if (reader.TokenType == System.Text.Json.JsonTokenType.StartArray)
                            {
                                insideLastSolid3dProviders = true;
                                depth = 1;
                            }
                        }
                        break;

                    // Arrays nested inside Solid3dProviders raise the depth, so strings inside
                    // them are ignored.
                    case System.Text.Json.JsonTokenType.StartArray:
                        if (insideLastSolid3dProviders)
                        {
                            depth++;
                        }
                        break;

                    case System.Text.Json.JsonTokenType.EndArray:
                        if (insideLastSolid3dProviders)
                        {
                            depth--;
                            // Reaching zero means the closing bracket of Solid3dProviders itself
                            // has been read.
                            if (depth == 0)
                            {
                                insideLastSolid3dProviders = false;
                            }
                        }
                        break;

                    case System.Text.Json.JsonTokenType.String:
                        // Later matches overwrite earlier ones, which is what makes the result the
                        // last provider's thumbnail.
                        if (insideLastSolid3dProviders && depth == 1 && propertyName == "ThumbnailBase64")
                        {
                            thumbnailBase64 = reader.GetString();
                        }
                        break;
                }
            }
            return thumbnailBase64;
        }

        //初始化入口
        private void InitLocationComLibDb1()
        {
            // Scans every library much like InitLocationComLibDb, but matches files to stored rows
            // only by file name, category, subcategory and major names. A mismatched index key is
            // repaired through RepairComponentIndexIfNeeded, and unmatched files are collected as
            // new rows that are written only when no major filter is set. Both dictionaries are
            // cleared first, so a rerun rebuilds them from disk.
            _localDbInfoDic.Clear();
            IsOKComLibPathsDic.Clear();
            string programLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string comLibPath = System.IO.Path.Combine(programLocation, ComponentDefinitionManager.ComLibRootName);//构件库目录
            var libs = Directory.GetDirectories(
                comLibPath,
                "*", SearchOption.TopDirectoryOnly);
            foreach (var lib in libs)
            {
                List<Com_Category> comEles = new List<Com_Category>();
                LocalDbInfo localDbInfo = new LocalDbInfo();
                string localDbInfoPath = Path.Combine(lib, _localDbName);
                localDbInfo.DbHelper = new SQLiteHelper(localDbInfoPath);
                localDbInfo.ComEleRepos = new SQLiteRepository<Com_Category>(localDbInfo.DbHelper, ComponentDefinitionManager.ComEleTableName);//构件主表
                localDbInfo.OptionalComEleRepos = new SQLiteRepository<Optional_ComDef>(localDbInfo.DbHelper, ComponentDefinitionManager.CptionalComEleTableName);//自选构件
                localDbInfo.CommonlyUsedComCateRepos = new SQLiteRepository<CommonlyUsed_Com_Cate>(localDbInfo.DbHelper, ComponentDefinitionManager.CommonlyUsedComCateTableName);//用户个人常用构件
                localDbInfo.LibName = GetPathLastNode(lib);
                // After the clears above, this check only skips a library name already handled in
                // this pass, so the record file is read once per library.
                if (!IsOKComLibPathsDic.ContainsKey(localDbInfo.LibName))//是否初始化
                {
                    IsOKComLibPathsDic.Add(localDbInfo.LibName, new List<string>());
                    string lastRecordPath = Path.Combine(lib, "构件库测试记录.txt");//查看构件库是否测试通过的记录文件
                    if (File.Exists(lastRecordPath))
                    {
                        // Each piece that JsString.split returns for the comma separator is
                        // trimmed, has its newlines removed, and is kept only when not empty.
                        JsString.split(File.ReadAllText(lastRecordPath), ",").ToList().ForEach(m =>
                        {
                            var comRelaPath = JsString.replace(m.Trim(), "\n", "");
                            if (!string.IsNullOrEmpty(comRelaPath))
                            {
                                IsOKComLibPathsDic[localDbInfo.LibName].Add(comRelaPath);
                            }
                        });
                    }
                    else
                    {
                        // Creates an empty record file so later runs find one; Dispose closes the
                        // handle that File.Create returns.
                        File.Create(lastRecordPath).Dispose();
                    }
                }
                #region 初始化数据库

                if (!localDbInfo.DbHelper.TableExists(ComponentDefinitionManager.ComEleTableName))
                {
                    localDbInfo.ComEleRepos.CreateTable();
                }

                if (!localDbInfo.DbHelper.TableExists(ComponentDefinitionManager.CptionalComEleTableName))
                {
                    localDbInfo.OptionalComEleRepos.CreateTable();
                }

                if (!localDbInfo.DbHelper.TableExists(ComponentDefinitionManager.CommonlyUsedComCateTableName))
                {
                    localDbInfo.CommonlyUsedComCateRepos.CreateTable();
                }

                #endregion

                // Rows are read once per library; the matching below searches this list linearly
                // for every file.
                List<Com_Category> dbComEles = localDbInfo.ComEleRepos.GetAll();

                var commonlyUsedComCates = localDbInfo.CommonlyUsedComCateRepos.GetAll();//常用构件
                var optionalComs = localDbInfo.OptionalComEleRepos.GetAll();//自选构件
                //设置常用构件UUID组
                localDbInfo.CommonlyUsedComUUIds = commonlyUsedComCates.OrderByDescending(k => k.RecentUseTime).Select(m => m.ComDefUUId).ToList();
                //设置自选构件UUID组
                localDbInfo.OptionalComUUIds = optionalComs.Select(m => m.ComDefUUId).ToList();

                // Major folders are selected and ordered by the component load configuration in
                // the same way as in InitLocationComLibDb, including the substring test on the
                // full path.
                var majorDirs = Directory.GetDirectories(lib, "*", SearchOption.TopDirectoryOnly);
                List<string> majorDirs_sort = new List<string>();
                ComponentDefinitionManager.GetComponentLoadCfg().ForEach(m =>// 根据配置，决定那些文件夹要依读取；
                {
                    for (global::System.Int32 mi = 0; mi < majorDirs.Length; mi++)
                    {
                        if(majorDirs[mi].Contains(Path.DirectorySeparatorChar + m))
                            majorDirs_sort.Add(majorDirs[mi]);
                    }
                });
                foreach (var majorDir in majorDirs_sort)
                {
                    string majorName = GetPathLastNode(majorDir);
                    // Applies the constructor's major filter; with the "all" label every selected
                    // major folder is scanned.
                    if (_majorName != "全部" && _majorName != majorName) continue;//接受筛选参数

                    var categoryDirs = Directory.GetDirectories(majorDir, "*", SearchOption.TopDirectoryOnly);//专业
                    foreach (var category in categoryDirs)
                    {
                        string categoryName = GetPathLastNode(category);
                        var subCategoryDirs = Directory.GetDirectories(category, "*.*", SearchOption.TopDirectoryOnly);//子分类
                        foreach (var subCategory in subCategoryDirs)
                        {
                            string subCategoryName = GetPathLastNode(subCategory);
                            var filePaths = Directory.GetFiles(subCategory, "*.*", SearchOption.AllDirectories);
                            foreach (var filePath in filePaths)
                            {
                                string fileName = GetPathLastNode(filePath);
                                // The definition wrapper is built for every file before matching,
                                // and it is what goes into ComDefDic under the record's key.
                                var lcComDef = new LcComDefJsonDataInfo(filePath, dbComEles);
                                lcComDef.LibName = localDbInfo.LibName;
                                // A stored row matches only when all four names are exactly equal,
                                // case included; when several rows share them, the first one wins.
                                var comEle = dbComEles.FirstOrDefault(m =>
                                m.FileName == fileName
                                && m.CategoryName == categoryName
                                && m.SubCategoryName == subCategoryName
                                && m.MajorName == majorName);
                                if (comEle != null)
                                {
                                    // Rewrites the stored key when it no longer equals the key
                                    // derived from the file, before the record is registered under
                                    // that key. Existing dictionary entries are kept, so when two
                                    // files map to the same key, the first one scanned wins.
                                    RepairComponentIndexIfNeeded(localDbInfo, comEle, lcComDef, fileName, categoryName, subCategoryName, majorName);
                                    if (!localDbInfo.Com_CategoryDic.ContainsKey(comEle.ComDefUUid))
                                        localDbInfo.Com_CategoryDic.Add(comEle.ComDefUUid, comEle);
                                    if (!localDbInfo.ComDefDic.ContainsKey(comEle.ComDefUUid))
                                        localDbInfo.ComDefDic.Add(comEle.ComDefUUid, lcComDef);
                                    continue;//如果构件是已经录入的构件则跳过
                                }

                                // For an unmatched file, a new row is built from the wrapper's
                                // fields and the folder names and kept in comEles for the batch
                                // insert.
                                var addComEle = new Com_Category();
                                addComEle.ComDefUUid = GetComponentIndexKey(lcComDef.Uuid, filePath);
                                addComEle.LocalFilePath = System.IO.Path.Combine(majorName, fileName);
                                // Uses the indexer, so a file whose Major code is absent from
                                // MajorCodeDic throws KeyNotFoundException and stops the scan.
                                addComEle.MajorName = ComponentDefinitionManager.MajorCodeDic[lcComDef.Major];
                                addComEle.MajorCode = lcComDef.Major;
                                addComEle.Com_Cate_Type = 0;
                                addComEle.FileName = fileName;
                                addComEle.Name = lcComDef.Name;
                                addComEle.CategoryName = categoryName;
                                addComEle.SubCategoryName = lcComDef.SubCategoryName;
                                addComEle.LibName = localDbInfo.LibName;
                                comEles.Add(addComEle);
                                if (!localDbInfo.Com_CategoryDic.ContainsKey(addComEle.ComDefUUid))
                                    localDbInfo.Com_CategoryDic.Add(addComEle.ComDefUUid, addComEle);
                                if (!localDbInfo.ComDefDic.ContainsKey(addComEle.ComDefUUid))
                                    localDbInfo.ComDefDic.Add(addComEle.ComDefUUid, lcComDef);
                            }
                        }
                    }
                }
                localDbInfo.LocalDbInfoPath = localDbInfoPath;
                localDbInfo.LibPath = lib;
                localDbInfo.RootPath = comLibPath;
                // New rows are saved only when no major filter is active; under a filter they
                // exist in memory for this run only and are built again on the next scan.
                if (_majorName == "全部")
                {
                    localDbInfo.ComEleRepos.BatchInsert(comEles);
                }
                // Add throws if the name is already present, which cannot happen here because the
                // dictionary was cleared and folder names within one directory differ.
                _localDbInfoDic.Add(localDbInfo.LibName, localDbInfo);
            }
        }

        /// <summary>
        /// Returns the component's Uuid when it has non-whitespace text, otherwise the file path
        /// given; e.g. (" ", "Lib\x.lcpt") returns "Lib\x.lcpt". Stored rows and ComDefDic both use
        /// this key, so a file without a Uuid is keyed by its path and gets a new key if it moves.
        /// </summary>
        public static string GetComponentIndexKey(string uuid, string comFilePath)
        {
            if (!string.IsNullOrWhiteSpace(uuid))
            {
                return uuid;
            }
            return comFilePath;
        }

        /// <summary>
        /// Builds or refreshes a Com_Category from the file's JSON fields, using folder names where
        /// fields are missing. The major code comes from the file's Major field, else from
        /// MajorNameDic applied to the folder's major name. The major name comes from MajorCodeDic
        /// applied to that code, else the folder name. When existingRecord is given, that same
        /// object is modified and returned, so anyone holding it, such as the componentEles list,
        /// sees the new values at once.
        /// </summary>
        private Com_Category BuildComCategoryFromComponentFile(
            string comFilePath,
            string libName,
            string majorName,
            string categoryName,
            string subCategoryName,
            string comLibRootPath,
            Com_Category existingRecord = null)
        {
            Dictionary<string, string> records = GetMultipleFields(comFilePath,
                "Uuid", "Major", "Name", "DisplayName", "Description", "Category", "Thumbnail", "SubCategoryName", "ThumbnailBase64");
            string GetField(string key)
            {
                return records.TryGetValue(key, out string value) ? value : null;
            }

            string fileName = GetPathLastNode(comFilePath);
            string uuid = GetField("Uuid");
            string comDefMajorCode = GetField("Major");
            // Example: a file without a Major field inside a major folder whose name MajorNameDic
            // maps to code C gets MajorCode C, and MajorName then becomes MajorCodeDic's name for
            // C.
            if (string.IsNullOrWhiteSpace(comDefMajorCode)
                && !string.IsNullOrWhiteSpace(majorName)
                && ComponentDefinitionManager.MajorNameDic.TryGetValue(majorName, out string majorCodeFromName))
            {
                comDefMajorCode = majorCodeFromName;
            }

            string comDefMajorName = majorName;
            if (!string.IsNullOrWhiteSpace(comDefMajorCode)
                && ComponentDefinitionManager.MajorCodeDic.TryGetValue(comDefMajorCode, out string majorNameFromCode))
            {
                comDefMajorName = majorNameFromCode;
            }

            string category = GetField("Category");
            // The category and subcategory folder names are only fallbacks; the file's Category
            // (its last dot part) and its SubCategoryName win when present.
            string resolvedCategoryName = ResolveComponentCategoryName(category, categoryName);
            string resolvedSubCategoryName = ResolveComponentSubCategoryName(GetField("SubCategoryName"), subCategoryName);
            // Callers must copy any old field values they need before this point, because the
            // fields are overwritten in place; UpsertComponentIndexRecord does so.
            Com_Category comEle = existingRecord ?? new Com_Category();
            comEle.ComDefUUid = GetComponentIndexKey(uuid, comFilePath);
            comEle.LocalFilePath = !string.IsNullOrWhiteSpace(comDefMajorName)
                ? Path.Combine(comDefMajorName, fileName)
                : fileName;
            comEle.FilePath_Relative = AlbeDor.Compatibility.FrameworkCompatibility.GetRelativePath(comLibRootPath, comFilePath);
            comEle.MajorName = comDefMajorName;
            comEle.MajorCode = comDefMajorCode;
            comEle.Com_Cate_Type = 0;
            comEle.FileName = fileName;
            // Name falls back to the file name without its extension, e.g. "beam.lcpt" gives
            // "beam".
            comEle.Name = GetField("Name") ?? Path.GetFileNameWithoutExtension(fileName);
            comEle.DisplayName = GetField("DisplayName");
            comEle.Description = GetField("Description");
            comEle.Category = category;
            comEle.CategoryName = resolvedCategoryName;
            comEle.SubCategoryName = resolvedSubCategoryName;
            comEle.Thumbnail = GetField("Thumbnail");
            comEle.ThumbnailBase64 = GetField("ThumbnailBase64");
            comEle.LibName = libName;
            return comEle;
        }

        /// <summary>
        /// Returns the last non-blank dot-separated segment of the metadata category, trimmed, else
        /// the folder name. Examples: "Struct.Beam" gives "Beam". " . " splits into two blank
        /// segments that are both dropped, so the folder name is returned. Null or whitespace also
        /// returns the folder name.
        /// </summary>
        private static string ResolveComponentCategoryName(string metadataCategory, string folderCategoryName)
        {
            if (!string.IsNullOrWhiteSpace(metadataCategory))
            {
                List<string> categoryNodes = metadataCategory
                    .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(m => m.Trim())
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .ToList();
                if (categoryNodes.Count > 0)
                {
                    return categoryNodes[categoryNodes.Count - 1];
                }
            }
            return folderCategoryName;
        }

        /// <summary>
        /// Metadata wins when it has non-whitespace text; otherwise the folder name is returned as
        /// given, which may itself be null.
        /// </summary>
        private static string ResolveComponentSubCategoryName(string metadataSubCategoryName, string folderSubCategoryName)
        {
            if (!string.IsNullOrWhiteSpace(metadataSubCategoryName))
            {
                return metadataSubCategoryName;
            }
            return folderSubCategoryName;
        }

        /// <summary>
        /// Looks up the stored row for a file, first by relative path through
        /// ComponentDefinitionManager.IsSameComponentFilePath. It then falls back to the file name
        /// compared ignoring case, together with category, subcategory and major names compared
        /// exactly. The second step finds rows whose FilePath_Relative is empty or points elsewhere
        /// but whose names still agree. The first match in list order is returned, or null.
        /// </summary>
        private Com_Category FindExistingComponentRecord(
            IEnumerable<Com_Category> componentEles,
            string filePathRelative,
            string fileName,
            string categoryName,
            string subCategoryName,
            string majorName)
        {
            return componentEles.FirstOrDefault(m => ComponentDefinitionManager.IsSameComponentFilePath(m.FilePath_Relative, filePathRelative))
                ?? componentEles.FirstOrDefault(m =>
                string.Equals(m.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m.CategoryName, categoryName, StringComparison.Ordinal)
                && string.Equals(m.SubCategoryName, subCategoryName, StringComparison.Ordinal)
                && string.Equals(m.MajorName, majorName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Keeps Com_CategoryDic and ComDefDic in step under the record's key. When the key has
        /// changed, the entries under oldComponentKey are removed first. When the new key is blank
        /// nothing is added, so a record that lost its key disappears from memory. Indexer
        /// assignment replaces any existing entry, so among files sharing a key, the one processed
        /// last stays.
        /// </summary>
        private void AddOrReplaceInMemoryComponent(
            LocalDbInfo localDbInfo,
            Com_Category comEle,
            LcComDefJsonDataInfo dataInfo,
            string oldComponentKey = null)
        {
            if (!string.IsNullOrWhiteSpace(oldComponentKey)
                && !string.Equals(oldComponentKey, comEle.ComDefUUid, StringComparison.Ordinal))
            {
                localDbInfo.Com_CategoryDic.Remove(oldComponentKey);
                localDbInfo.ComDefDic.Remove(oldComponentKey);
            }
            if (string.IsNullOrWhiteSpace(comEle.ComDefUUid))
            {
                return;
            }
            localDbInfo.Com_CategoryDic[comEle.ComDefUUid] = comEle;
            localDbInfo.ComDefDic[comEle.ComDefUUid] = dataInfo;
        }

        /// <summary>
        /// Fast path for a file that already has a stored row. The row is normalized from folder
        /// names, then registered in memory with a wrapper built from the row and path; the file's
        /// JSON fields are not read here. Returns false when no row matches or the row still lacks
        /// one of the five required fields; the caller then falls back to
        /// UpsertComponentIndexRecord, which reads the file.
        /// </summary>
        private bool TryAddExistingComponentIndexRecord(
            LocalDbInfo localDbInfo,
            List<Com_Category> componentEles,
            string comFilePath,
            string majorName,
            string categoryName,
            string subCategoryName)
        {
            string fileName = GetPathLastNode(comFilePath);
            // RootPath must already be set, because the relative path is taken from the library
            // root and includes the library folder name; InitLocationComLibDb and InsertComLib set
            // it before calling.
            string filePathRelative = FrameworkCompatibility.GetRelativePath(localDbInfo.RootPath, comFilePath);
            Com_Category componentEle = FindExistingComponentRecord(
                componentEles,
                filePathRelative,
                fileName,
                categoryName,
                subCategoryName,
                majorName);
            if (componentEle == null)
            {
                return false;
            }

            // May rewrite the row in the database when folder-derived values differ from what is
            // stored.
            NormalizeExistingComponentIndexRecord(
                localDbInfo,
                componentEle,
                filePathRelative,
                comFilePath,
                fileName,
                majorName,
                categoryName,
                subCategoryName);
            // A usable row needs a key, file name, major, category and subcategory name; anything
            // short of that is rebuilt from the file instead.
            if (!IsComponentIndexRecordUsable(componentEle))
            {
                return false;
            }

            LcComDefJsonDataInfo dataInfo = new LcComDefJsonDataInfo(componentEle, comFilePath);
            AddOrReplaceInMemoryComponent(localDbInfo, componentEle, dataInfo);
            return true;
        }

        /// <summary>
        /// All five fields must hold non-whitespace text; a null record is never usable.
        /// </summary>
        private bool IsComponentIndexRecordUsable(Com_Category componentEle)
        {
            return componentEle != null
                && !string.IsNullOrWhiteSpace(componentEle.ComDefUUid)
                && !string.IsNullOrWhiteSpace(componentEle.FileName)
                && !string.IsNullOrWhiteSpace(componentEle.MajorName)
                && !string.IsNullOrWhiteSpace(componentEle.CategoryName)
                && !string.IsNullOrWhiteSpace(componentEle.SubCategoryName);
        }

        /// <summary>
        /// Brings a stored row in line with where its file now sits and saves it when anything
        /// changed. FilePath_Relative, FileName, MajorName and CategoryName are always set from the
        /// current location. SubCategoryName, Name, LocalFilePath, LibName and MajorCode are filled
        /// only when blank, so a subcategory stored earlier from metadata is kept. The old location
        /// fields are captured first because the database update must find the row by its stored
        /// values.
        /// </summary>
        private void NormalizeExistingComponentIndexRecord(
            LocalDbInfo localDbInfo,
            Com_Category componentEle,
            string filePathRelative,
            string comFilePath,
            string fileName,
            string majorName,
            string categoryName,
            string subCategoryName)
        {
            string oldFilePathRelative = componentEle.FilePath_Relative;
            string oldFileName = componentEle.FileName;
            string oldCategoryName = componentEle.CategoryName;
            string oldSubCategoryName = componentEle.SubCategoryName;
            string oldMajorName = componentEle.MajorName;
            bool changed = false;

            // A blank key becomes the file path; GetComponentIndexKey with a null Uuid always
            // returns the path.
            if (string.IsNullOrWhiteSpace(componentEle.ComDefUUid))
            {
                Assign(componentEle.ComDefUUid, GetComponentIndexKey(null, comFilePath), value => componentEle.ComDefUUid = value);
            }
            Assign(componentEle.FilePath_Relative, filePathRelative, value => componentEle.FilePath_Relative = value);
            Assign(componentEle.FileName, fileName, value => componentEle.FileName = value);
            Assign(componentEle.MajorName, majorName, value => componentEle.MajorName = value);
            // Prefers the last segment of the row's stored Category over the folder name, the same
            // rule BuildComCategoryFromComponentFile uses.
            Assign(componentEle.CategoryName, ResolveComponentCategoryName(componentEle.Category, categoryName), value => componentEle.CategoryName = value);
            if (string.IsNullOrWhiteSpace(componentEle.SubCategoryName))
            {
                Assign(componentEle.SubCategoryName, subCategoryName, value => componentEle.SubCategoryName = value);
            }
            if (string.IsNullOrWhiteSpace(componentEle.Name))
            {
                Assign(componentEle.Name, Path.GetFileNameWithoutExtension(fileName), value => componentEle.Name = value);
            }
            if (string.IsNullOrWhiteSpace(componentEle.LocalFilePath))
            {
                Assign(componentEle.LocalFilePath, Path.Combine(majorName, fileName), value => componentEle.LocalFilePath = value);
            }
            if (string.IsNullOrWhiteSpace(componentEle.LibName))
            {
                Assign(componentEle.LibName, localDbInfo.LibName, value => componentEle.LibName = value);
            }
            // MajorCode is derived from the major name, which may have just been updated, and only
            // when the code is blank and MajorNameDic knows the name.
            if (!string.IsNullOrWhiteSpace(componentEle.MajorName)
                && ComponentDefinitionManager.MajorNameDic.TryGetValue(componentEle.MajorName, out string majorCode)
                && string.IsNullOrWhiteSpace(componentEle.MajorCode))
            {
                Assign(componentEle.MajorCode, majorCode, value => componentEle.MajorCode = value);
            }

            // Rows that needed no change cause no database write, so a rescan of an unchanged
            // library only reads.
            if (changed)
            {
                UpdateExistingComponentIndexRecord(
                    localDbInfo,
                    componentEle,
                    oldFilePathRelative,
                    oldFileName,
                    oldCategoryName,
                    oldSubCategoryName,
                    oldMajorName);
            }

            // Local helper that calls the setter and sets changed only when the values differ
            // ordinally; it closes over changed, so it has to stay inside this method.
            void Assign(string currentValue, string newValue, Action<string> setter)
            {
                if (string.Equals(currentValue, newValue, StringComparison.Ordinal))
                {
                    return;
                }
                setter(newValue);
                changed = true;
            }
        }

        /// <summary>
        /// Writes the modified row back. It finds the row by its old relative path when there was
        /// one, otherwise by its old file, category, subcategory and major names. Using the old
        /// values is what lets the row be found after those same fields changed in memory. Example:
        /// a row with a blank FilePath_Relative is matched by its four old names and receives the
        /// new relative path.
        /// </summary>
        private void UpdateExistingComponentIndexRecord(
            LocalDbInfo localDbInfo,
            Com_Category componentEle,
            string oldFilePathRelative,
            string oldFileName,
            string oldCategoryName,
            string oldSubCategoryName,
            string oldMajorName)
        {
            if (!string.IsNullOrWhiteSpace(oldFilePathRelative))
            {
                localDbInfo.ComEleRepos.Update(
                    componentEle,
                    "FilePath_Relative = @filePathRelative",
                    new Dictionary<string, object>
                    {
                        { "@filePathRelative", oldFilePathRelative }
                    });
                return;
            }

            localDbInfo.ComEleRepos.Update(
                componentEle,
                "FileName = @fileName AND CategoryName = @categoryName AND SubCategoryName = @subCategoryName AND MajorName = @majorName",
                new Dictionary<string, object>
                {
                    { "@fileName", oldFileName },
                    { "@categoryName", oldCategoryName },
                    { "@subCategoryName", oldSubCategoryName },
                    { "@majorName", oldMajorName }
                });
        }

        /// <summary>
        /// Creates or refreshes the row for one file from its JSON fields and saves it. The row is
        /// inserted when nothing matches; otherwise it is updated by its old relative path or,
        /// lacking one, by its old four names. A new row is appended to componentEles so later
        /// files in the same scan can match it. The in-memory dictionaries are updated last, and
        /// the entry moves when the key changed.
        /// </summary>
        private void UpsertComponentIndexRecord(
            LocalDbInfo localDbInfo,
            List<Com_Category> componentEles,
            string comFilePath,
            string majorName,
            string categoryName,
            string subCategoryName)
        {
            string fileName = GetPathLastNode(comFilePath);
            string filePathRelative = FrameworkCompatibility.GetRelativePath(localDbInfo.RootPath, comFilePath);
            Com_Category existingRecord = FindExistingComponentRecord(
                componentEles,
                filePathRelative,
                fileName,
                categoryName,
                subCategoryName,
                majorName);
            // Captured before BuildComCategoryFromComponentFile, because that call overwrites the
            // same object's fields.
            string oldComponentKey = existingRecord?.ComDefUUid;
            string oldFilePathRelative = existingRecord?.FilePath_Relative;
            string oldFileName = existingRecord?.FileName;
            string oldCategoryName = existingRecord?.CategoryName;
            string oldSubCategoryName = existingRecord?.SubCategoryName;
            string oldMajorName = existingRecord?.MajorName;
            Com_Category comEle = BuildComCategoryFromComponentFile(
                comFilePath,
                localDbInfo.LibName,
                majorName,
                categoryName,
                subCategoryName,
                localDbInfo.RootPath,
                existingRecord);
            LcComDefJsonDataInfo dataInfo = new LcComDefJsonDataInfo(comEle, comFilePath);

            if (existingRecord == null)
            {
                localDbInfo.ComEleRepos.Insert(comEle);
                componentEles.Add(comEle);
            }
            else if (!string.IsNullOrWhiteSpace(oldFilePathRelative))
            {
                localDbInfo.ComEleRepos.Update(
                    comEle,
                    "FilePath_Relative = @filePathRelative",
                    new Dictionary<string, object>
                    {
                        { "@filePathRelative", oldFilePathRelative }
                    });
            }
            else
            {
                localDbInfo.ComEleRepos.Update(
                    comEle,
                    "FileName = @fileName AND CategoryName = @categoryName AND SubCategoryName = @subCategoryName AND MajorName = @majorName",
                    new Dictionary<string, object>
                    {
                        { "@fileName", oldFileName },
                        { "@categoryName", oldCategoryName },
                        { "@subCategoryName", oldSubCategoryName },
                        { "@majorName", oldMajorName }
                    });
            }
            // Passing the old key removes entries left under it, e.g. when a file keyed by its
            // path now carries a Uuid.
            AddOrReplaceInMemoryComponent(localDbInfo, comEle, dataInfo, oldComponentKey);
        }

        /// <summary>
        /// Overwrites the row's key, names and major code from the definition wrapper and saves it.
        /// The WHERE clause uses the same four names the caller matched the row on, which are also
        /// the values just assigned, so the update reaches that row. The in-memory entries then
        /// move from the old key to the new one.
        /// </summary>
        private void UpdateComponentIndexRecord(
            LocalDbInfo localDbInfo,
            Com_Category componentEle,
            LcComDefJsonDataInfo dataInfo,
            string fileName,
            string categoryName,
            string subCategoryName,
            string majorName)
        {
            string oldComponentKey = componentEle.ComDefUUid;
            componentEle.ComDefUUid = GetComponentIndexKey(dataInfo.Uuid, dataInfo.LocadFilePath);
            componentEle.Name = dataInfo.Name;
            componentEle.FileName = fileName;
            componentEle.CategoryName = categoryName;
            componentEle.SubCategoryName = subCategoryName;
            componentEle.MajorName = majorName;
            componentEle.MajorCode = dataInfo.Major;
            localDbInfo.ComEleRepos.Update(
                componentEle,
                "FileName = @fileName AND CategoryName = @categoryName AND SubCategoryName = @subCategoryName AND MajorName = @majorName",
                new Dictionary<string, object>
                {
                    { "@fileName", fileName },
                    { "@categoryName", categoryName },
                    { "@subCategoryName", subCategoryName },
                    { "@majorName", majorName }
                });
            AddOrReplaceInMemoryComponent(localDbInfo, componentEle, dataInfo, oldComponentKey);
        }

        /// <summary>
        /// Compares the row's stored key with the key derived from the file's wrapper and rewrites
        /// the row only when the two differ ordinally. Example: a row keyed by its file path whose
        /// file now carries Uuid "abc" is rewritten to key "abc"; a row already keyed "abc" is left
        /// alone and nothing is written.
        /// </summary>
        public void RepairComponentIndexIfNeeded(
            LocalDbInfo localDbInfo,
            Com_Category componentEle,
            LcComDefJsonDataInfo comDefJsonDataInfo,
            string fileName,
            string categoryName,
            string subCategoryName,
            string majorName)
        {
            string dataComponentKey = GetComponentIndexKey(comDefJsonDataInfo.Uuid, comDefJsonDataInfo.LocadFilePath);
            if (!string.Equals(componentEle.ComDefUUid, dataComponentKey, StringComparison.Ordinal))
            {
                UpdateComponentIndexRecord(
                    localDbInfo,
                    componentEle,
                    comDefJsonDataInfo,
                    fileName,
                    categoryName,
                    subCategoryName,
                    majorName);
            }
        }

        /// <summary>
        /// 读取路径最后一个节点
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetPathLastNode(string path)
        {
            // Splits on both separator characters and drops empty pieces, so "Lib\Major\" and
            // "Lib/Major" both yield "Major". An empty path, or one made only of separators,
            // leaves nothing, and the indexing below throws.
            var pathNode = path
                .Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();
            return pathNode[pathNode.Length - 1];
        }

        /// <summary>
        /// Main scan that builds _localDbInfoDic. For every library folder it creates any missing
        /// tables, then loads the stored rows and the user's optional and commonly used lists. It
        /// then walks the configured major folders and registers each component file. A usable
        /// stored row is reused; otherwise the file is read and its row inserted or updated. Unlike
        /// InitLocationComLibDb1, rows are written even under a major filter, and matching also
        /// uses the relative path.
        /// </summary>
        private void InitLocationComLibDb()
        {
            // Both maps are rebuilt from scratch, so LocalDbInfo objects obtained from an earlier
            // run are no longer the ones in use.
            _localDbInfoDic.Clear();
            IsOKComLibPathsDic.Clear();
            // Same logic as the GetPathLastNode method; this local copy shadows it inside the
            // method.
            string GetPathLastNode(string path)
            {
                var pathNode = path.Split(new char[] {
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                })
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
                return pathNode[pathNode.Length - 1];
            }
            string programLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string comLibPath = System.IO.Path.Combine(programLocation, ComponentDefinitionManager.ComLibRootName);//构件库目录
            // Creating the root first keeps GetDirectories from throwing when the folder does not
            // exist yet; an existing folder is left as it is.
            Directory.CreateDirectory(comLibPath);
            var libs = Directory.GetDirectories(
                comLibPath,
                "*", SearchOption.TopDirectoryOnly);

            foreach (var lib in libs)
            {
                LocalDbInfo localDbInfo = new LocalDbInfo();
                string localDbInfoPath = Path.Combine(lib, _localDbName);
                localDbInfo.DbHelper = new SQLiteHelper(localDbInfoPath);
                localDbInfo.ComEleRepos = new SQLiteRepository<Com_Category>(localDbInfo.DbHelper, ComponentDefinitionManager.ComEleTableName);//构件主表
                localDbInfo.OptionalComEleRepos = new SQLiteRepository<Optional_ComDef>(localDbInfo.DbHelper, ComponentDefinitionManager.CptionalComEleTableName);//自选构件
                localDbInfo.CommonlyUsedComCateRepos = new SQLiteRepository<CommonlyUsed_Com_Cate>(localDbInfo.DbHelper, ComponentDefinitionManager.CommonlyUsedComCateTableName);//用户个人常用构件
                localDbInfo.LibName = GetPathLastNode(lib);
                // The paths are set before the walk, because TryAddExistingComponentIndexRecord
                // and UpsertComponentIndexRecord take relative paths from RootPath.
                localDbInfo.LocalDbInfoPath = localDbInfoPath;
                localDbInfo.LibPath = lib;
                localDbInfo.RootPath = comLibPath;
                // Reads the library's record file of relative component paths into
                // IsOKComLibPathsDic, trimming each comma-separated piece, removing newlines and
                // dropping empty pieces. When the file is missing, an empty one is created so
                // later runs find it.
                if (!IsOKComLibPathsDic.ContainsKey(localDbInfo.LibName))//是否初始化
                {
                    IsOKComLibPathsDic.Add(localDbInfo.LibName, new List<string>());
                    string lastRecordPath = Path.Combine(lib, "构件库测试记录.txt");//查看构件库是否测试通过的记录文件
                    if (File.Exists(lastRecordPath))
                    {
                        JsString.split(File.ReadAllText(lastRecordPath), ",").ToList().ForEach(m =>
                        {
                            var comRelaPath = JsString.replace(m.Trim(), "\n", "");
                            if (!string.IsNullOrEmpty(comRelaPath))
                            {
                                IsOKComLibPathsDic[localDbInfo.LibName].Add(comRelaPath);
                            }
                        });
                    }
                    else
                    {
                        File.Create(lastRecordPath).Dispose();
                    }
                }
                #region 初始化数据库

                // Tables are created only when missing, so stored rows and the user's optional and
                // commonly used selections survive across scans.
                if (!localDbInfo.DbHelper.TableExists(ComponentDefinitionManager.ComEleTableName))
                {
                    localDbInfo.ComEleRepos.CreateTable();
                }

                if (!localDbInfo.DbHelper.TableExists(ComponentDefinitionManager.CptionalComEleTableName))
                {
                    localDbInfo.OptionalComEleRepos.CreateTable();
                }

                if (!localDbInfo.DbHelper.TableExists(ComponentDefinitionManager.CommonlyUsedComCateTableName))
                {
                    localDbInfo.CommonlyUsedComCateRepos.CreateTable();
                }
                #endregion

                // Loaded once per library; UpsertComponentIndexRecord appends newly inserted rows
                // to this list, so files later in the same scan are matched against them too.
                List<Com_Category> comEles = localDbInfo.ComEleRepos.GetAll();

                var commonlyUsedComCates = localDbInfo.CommonlyUsedComCateRepos.GetAll();//常用构件
                var optionalComs = localDbInfo.OptionalComEleRepos.GetAll();//自选构件
                //设置常用构件UUID组
                localDbInfo.CommonlyUsedComUUIds = commonlyUsedComCates.OrderByDescending(k => k.RecentUseTime).Select(m => m.ComDefUUId).ToList();
                //设置自选构件UUID组
                localDbInfo.OptionalComUUIds = optionalComs.Select(m => m.ComDefUUId).ToList();

                // Major folders are selected and ordered by the component load configuration: for
                // each configured entry in turn, every folder of this library whose full path
                // contains a separator followed by that entry is taken. A folder matching no entry
                // is not scanned, and one matching two entries is scanned twice. Because this is a
                // substring test over the full path, an entry "A" also matches a folder "AB", and
                // it matches every folder when some parent directory's name begins with "A".
                var majorDirs = Directory.GetDirectories(lib, "*", SearchOption.TopDirectoryOnly);
                List<string> majorDirs_sort = new List<string>();
                ComponentDefinitionManager.GetComponentLoadCfg().ForEach(m =>// 根据配置，决定那些文件夹要依读取；
                {
                    for (global::System.Int32 mi = 0; mi < majorDirs.Length; mi++)
                    {
                        if (majorDirs[mi].Contains(Path.DirectorySeparatorChar + m))
                            majorDirs_sort.Add(majorDirs[mi]);
                    }
                });
                foreach (var majorDir in majorDirs_sort)
                {
                    string majorName = GetPathLastNode(majorDir);
                    // With the "all" label every selected major folder is walked; otherwise only
                    // the folder whose name equals the constructor's major name.
                    if (_majorName != "全部" && _majorName != majorName) continue;//接受筛选参数
                    // Below each major folder, the next two levels are the category and
                    // subcategory folders, and their names are the fallbacks used for rows.
                    var categoryDirs = Directory.GetDirectories(majorDir, "*", SearchOption.TopDirectoryOnly);//专业
                    foreach (var categoryDir in categoryDirs)
                    {
                        string categoryName = GetPathLastNode(categoryDir);
                        var subCategoryDirs = Directory.GetDirectories(categoryDir, "*.*", SearchOption.TopDirectoryOnly);//子分类
                        foreach (var subCategoryDir in subCategoryDirs)
                        {
                            string subCategoryName = GetPathLastNode(subCategoryDir);
                            // Files of any extension at any depth below a subcategory folder are
                            // indexed, each with the same category and subcategory names.
                            var filePaths = Directory.GetFiles(subCategoryDir, "*.*", SearchOption.AllDirectories);
                            foreach (var filePath in filePaths)
                            {
                                // The fast path avoids reading the file when a usable stored row
                                // exists; otherwise the file's fields are read and its row
                                // inserted or rewritten.
                                if (!TryAddExistingComponentIndexRecord(localDbInfo, comEles, filePath, majorName, categoryName, subCategoryName))
                                {
                                    UpsertComponentIndexRecord(localDbInfo, comEles, filePath, majorName, categoryName, subCategoryName);
                                }
                            }
                        }
                    }
                }
                // The entry is added even when the major filter skipped every folder, so each
                // library folder has an entry.
                _localDbInfoDic.Add(localDbInfo.LibName, localDbInfo);
            }
        }
        #endregion

        /// <summary>
        /// 获取系统构件库构件列表
        /// </summary>
        /// <param name="majorCodes"></param>
        /// <param name="searchTexts"></param>
        /// <param name="com_Ele_Type_Enum"></param>
        /// <returns></returns>
        public Dictionary<string, List<LcComDefJsonDataInfo>> GetSysComponentInfo(List<string> majorCodes, List<string> searchTexts, Com_Cate_Type_Enum com_Ele_Type_Enum = Com_Cate_Type_Enum.All)
        {
            // Returns one list per library, keyed by library name, each built from that library's
            // SysCom_Eles through SearchComCategory with the same filters.
            Dictionary<string, List<LcComDefJsonDataInfo>> comDefJsonDataInfosDic = new Dictionary<string, List<LcComDefJsonDataInfo>>();
            foreach (var localDbInfoPath in _localDbInfoDic)
            {
                var key = localDbInfoPath.Key;
                var localDbInfo = localDbInfoPath.Value;
                var comDefJsonDataInfos = SearchComCategory(localDbInfo, localDbInfo.SysCom_Eles, majorCodes, searchTexts, com_Ele_Type_Enum);
                comDefJsonDataInfosDic.Add(key, comDefJsonDataInfos);
            }
            return comDefJsonDataInfosDic;
        }

        /// <summary>
        /// 获取常用构件构件列表
        /// </summary>
        /// <param name="majorCodes"></param>
        /// <param name="searchTexts"></param>
        /// <param name="com_Ele_Type_Enum"></param>
        /// <returns></returns>
        public List<LcComDefJsonDataInfo> GetCommonlyUsedComInfo(List<string> majorCodes, List<string> searchTexts, Com_Cate_Type_Enum com_Ele_Type_Enum = Com_Cate_Type_Enum.All)
        {
            // Reads the commonly used table from the database on every call, rather than using
            // CommonlyUsedComUUIds, and keeps the SysCom_Eles records whose key appears in it.
            // Results follow SysCom_Eles order, not recent-use order, and the results of all
            // libraries are concatenated.
            List<LcComDefJsonDataInfo> lcComDefJsonDataInfos = new List<LcComDefJsonDataInfo>();
            foreach (var localDbInfoPath in _localDbInfoDic)
            {
                var localDbInfo = localDbInfoPath.Value;
                var commonlyUsedComCates = localDbInfo.CommonlyUsedComCateRepos.GetAll();
                List<Com_Category> comEles = new List<Com_Category>();
                localDbInfo.SysCom_Eles.ForEach(m =>
                {
                    if (commonlyUsedComCates.Any(k => k.ComDefUUId == m.ComDefUUid))
                    {
                        comEles.Add(m);
                    }
                });
                var comDefJsonDataInfos = SearchComCategory(localDbInfo, comEles, majorCodes, searchTexts, com_Ele_Type_Enum);
                lcComDefJsonDataInfos.AddRange(comDefJsonDataInfos);
            }
            return lcComDefJsonDataInfos;
        }

        /// <summary>
        /// 获取自选构件构件列表
        /// </summary>
        /// <param name="majorCodes"></param>
        /// <param name="searchTexts"></param>
        /// <param name="com_Ele_Type_Enum"></param>
        /// <returns></returns>
        public List<LcComDefJsonDataInfo> GetOptionalComInfo(List<string> majorCodes, List<string> searchTexts, Com_Cate_Type_Enum com_Ele_Type_Enum = Com_Cate_Type_Enum.All)
        {
            // Same selection as GetCommonlyUsedComInfo, but against the optional table read fresh
            // from the database.
            List<LcComDefJsonDataInfo> lcComDefJsonDataInfos = new List<LcComDefJsonDataInfo>();
            foreach (var localDbInfoPath in _localDbInfoDic)
            {
                var localDbInfo = localDbInfoPath.Value;
                var optionalComs = localDbInfo.OptionalComEleRepos.GetAll();
                List<Com_Category> comEles = new List<Com_Category>();
                localDbInfo.SysCom_Eles.ForEach(m =>
                {
                    if (optionalComs.Any(k => k.ComDefUUId == m.ComDefUUid))
                    {
                        comEles.Add(m);
                    }
                });

                var comDefJsonDataInfos = SearchComCategory(localDbInfo, comEles, majorCodes, searchTexts, com_Ele_Type_Enum);
                lcComDefJsonDataInfos.AddRange(comDefJsonDataInfos);
            }
            return lcComDefJsonDataInfos;
        }

        /// <summary>
        /// Filters records by major code, then by type, then by text, and returns the ComDefDic
        /// entry for each record left. An empty majorCodes or searchTexts list turns that step off,
        /// and All skips the type step. Each search text adds its own matches, so for ["a","b"] a
        /// record whose Name contains both appears twice. A record whose key is missing from
        /// ComDefDic makes the final lookup throw KeyNotFoundException.
        /// </summary>
        private List<LcComDefJsonDataInfo> SearchComCategory(LocalDbInfo localDbInfo, List<Com_Category> comCategorys, List<string> majorCodes
            , List<string> searchTexts, Com_Cate_Type_Enum com_Ele_Type_Enum = Com_Cate_Type_Enum.All)
        {
            //专业过滤
            List<Com_Category> tmpComCategorys = new List<Com_Category>();
            List<LcComDefJsonDataInfo> resComDefs = new List<LcComDefJsonDataInfo>();
            foreach (var comEle in comCategorys)//专业过滤
            {
                if (majorCodes.Count > 0)
                {
                    if (majorCodes.Any(m => m == comEle.MajorCode))
                    {
                        tmpComCategorys.Add(comEle);
                    }
                }
                else tmpComCategorys.Add(comEle);
            }

            // The type step compares each stored integer Com_Cate_Type with the enum's numeric
            // value.
            if (com_Ele_Type_Enum != Com_Cate_Type_Enum.All)
            {
                tmpComCategorys = tmpComCategorys.Where(m => m.Com_Cate_Type == (int)com_Ele_Type_Enum).ToList();
            }

            //String搜索
            List<Com_Category> comEles_2 = new List<Com_Category>();
            // Matching is a case-sensitive substring search over Name, CategoryName and
            // SubCategoryName; with no search texts every record that passed the earlier steps is
            // kept.
            if (searchTexts.Count > 0)
            {
                foreach (var searchText in searchTexts)
                {
                    var comEles_2_1 = tmpComCategorys.Where(m =>
                    m.Name.Contains(searchText)
                    || m.CategoryName.Contains(searchText)
                    || m.SubCategoryName.Contains(searchText)).ToList();
                    comEles_2.AddRange(comEles_2_1);
                }
            }
            else comEles_2 = tmpComCategorys;

            //获取构件信息
            comEles_2.ForEach(m => resComDefs.Add(localDbInfo.ComDefDic[m.ComDefUUid]));
            return resComDefs;
        }

        /// <summary>
        /// 获取构件详细信息
        /// </summary>
        /// <param name="comDefJsonDataInfos">构件定义JSON</param>
        /// <param name="searchText">搜索关键词</param>
        /// <returns></returns>
        public List<Com_CategoryDetails> GetComponentDetailedInfo(List<LcComDefJsonDataInfo> comDefJsonDataInfos, string searchText = null)
        {
            // Builds one detail row per definition. When searchText is given, only rows where the
            // text occurs in the name, file path, relative path, source, subcategory or major are
            // kept. The library root here prefers the entry assembly's folder, then the executing
            // assembly's, then AppContext.BaseDirectory; elsewhere in the class the executing
            // assembly's folder is used.
            List<Com_CategoryDetails> comCategoryDetailss = new List<Com_CategoryDetails>();
            string comLibRootPath = Path.Combine(System.IO.Path.GetDirectoryName(
                Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location)
                ?? AppContext.BaseDirectory, ComponentDefinitionManager.ComLibRootName);

            foreach (var comDefJsonDataInfo in comDefJsonDataInfos)
            {
                Com_CategoryDetails comCategoryDetails = new Com_CategoryDetails();
                // Remote data is looked up by Uuid in the cache from the last
                // RefreshRemoteComponents; null means there is no remote counterpart and the row
                // is treated as purely local.
                RemoteComponentItemInfo remoteComponentInfo = FindRemoteComponentInfo(comDefJsonDataInfo);
                string comPath = comDefJsonDataInfo.LocadFilePath;
                // When the file is present, its size in bytes and local last-write time come from
                // disk. The action text offers an update only when the remote hash differs and the
                // user may download.
                if (!string.IsNullOrWhiteSpace(comPath) && File.Exists(comPath))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(comPath);
                    comCategoryDetails.ComSize = fileInfo.Length.ToString();
                    comCategoryDetails.Modifydata = fileInfo.LastWriteTime.ToString();
                    comCategoryDetails.ComRelativePath = AlbeDor.Compatibility.FrameworkCompatibility.GetRelativePath(comLibRootPath, comPath);
                    comCategoryDetails.OpenLocalPath = remoteComponentInfo != null && remoteComponentInfo.IsUpdateAvailable
                        ? GetRemoteActionText(remoteComponentInfo, "更新")
                        : "打开路径";
                    // Purely local files are reported as installed; files with a remote entry get
                    // their status from GetRemoteInstallStatus.
                    comCategoryDetails.InstallStatus = remoteComponentInfo == null ? "已安装" : GetRemoteInstallStatus(remoteComponentInfo);
                    // A local file can be opened unless it has a remote counterpart that is
                    // neither downloadable nor marked installed.
                    comCategoryDetails.CanOpenLocalPath = remoteComponentInfo == null || remoteComponentInfo.CanDownload || remoteComponentInfo.IsInstalled;
                }
                else
                {
                    // When the file is missing, the relative path and action come from the remote
                    // entry if one exists, and the row cannot be loaded; CanLoadComponent is left
                    // unassigned in the other branch.
                    comCategoryDetails.ComRelativePath = remoteComponentInfo?.RelativePath;
                    comCategoryDetails.OpenLocalPath = remoteComponentInfo != null
                        ? GetRemoteActionText(remoteComponentInfo, "下载")
                        : "打开路径";
                    comCategoryDetails.InstallStatus = remoteComponentInfo != null ? GetRemoteInstallStatus(remoteComponentInfo) : string.Empty;
                    comCategoryDetails.CanOpenLocalPath = remoteComponentInfo != null && remoteComponentInfo.CanDownload;
                    comCategoryDetails.CanLoadComponent = false;
                }

                // The version text is empty for components without a remote entry.
                comCategoryDetails.CurrentVersion = remoteComponentInfo?.VersionNo ?? string.Empty;
                comCategoryDetails.ComName = string.IsNullOrEmpty(comDefJsonDataInfo.DisplayName)
                    ? comDefJsonDataInfo.Name
                    : comDefJsonDataInfo.DisplayName;
                comCategoryDetails.ComPath = comPath;
                comCategoryDetails.ComDefJsonDataInfo = comDefJsonDataInfo;
                comCategoryDetails.RemoteComponentInfo = remoteComponentInfo;
                comCategoryDetails.ComSource = remoteComponentInfo != null
                    ? GetRemoteComponentSourceText(remoteComponentInfo)
                    : comDefJsonDataInfo.FromType.ToString();
                // Shows the major name when the code is known, else the raw code; a null Major is
                // looked up as an empty string so TryGetValue does not throw.
                comCategoryDetails.ComMajor = ComponentDefinitionManager.MajorCodeDic.TryGetValue(comDefJsonDataInfo.Major ?? string.Empty, out string comDefMajorName)
                    ? comDefMajorName
                    : comDefJsonDataInfo.Major;

                // A row is dropped only when the text occurs in none of the six fields. The
                // comparisons are case-sensitive, and a missing path, subcategory or major counts
                // as no match.
                if (!string.IsNullOrEmpty(searchText)
                    && !comCategoryDetails.ComName.Contains(searchText)
                    && !(comDefJsonDataInfo.LocadFilePath?.Contains(searchText) ?? false)
                    && !(comCategoryDetails.ComRelativePath?.Contains(searchText) ?? false)
                    && !comCategoryDetails.ComSource.Contains(searchText)
                    && !(comDefJsonDataInfo.SubCategoryName?.Contains(searchText) ?? false)
                    && !(comCategoryDetails.ComMajor?.Contains(searchText) ?? false))
                {
                    continue;
                }
                comCategoryDetailss.Add(comCategoryDetails);
            }
            return comCategoryDetailss;
        }

        /// <summary>
        /// 保存自选构件
        /// </summary>
        /// <param name="comDefJsonDataInfos"></param>

        public void SaveOptionalCom(List<LcComDefJsonDataInfo> comDefJsonDataInfos)
        {
            // Replaces the optional table of every library named in the input with exactly the
            // given components; libraries that are not named keep their table. An unknown LibName
            // throws KeyNotFoundException. Each row gets a fresh GUID id and stores m.Uuid,
            // whereas the single-item AddOptionalCom stores the record's ComDefUUid index key.
            // Only the table changes; OptionalComUUIds in memory stays as it was.
            var relsDic = comDefJsonDataInfos.GroupBy(p => p.LibName)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var rels in relsDic)
            {
                var comdefs = rels.Value;
                var localDbInfo = _localDbInfoDic[rels.Key];

                List<Optional_ComDef> optionalComDefs = new List<Optional_ComDef>();
                foreach (var m in comdefs)
                {
                    Optional_ComDef comEle = new Optional_ComDef();
                    comEle.Id = Guid.NewGuid().ToString();
                    comEle.ComDefUUId = m.Uuid;
                    comEle.ComDefName = m.Name;

                    optionalComDefs.Add(comEle);
                }
                localDbInfo.DbHelper.DropTable(ComponentDefinitionManager.CptionalComEleTableName);
                localDbInfo.OptionalComEleRepos.CreateTable();
                localDbInfo.OptionalComEleRepos.BatchInsert(optionalComDefs);
            }
        }

        /// <summary>
        /// 保存常用构件
        /// </summary>
        /// <param name="commonlyUsedComInfoDic"></param>
        public void SaveCommonlyUsedComs(Dictionary<LcComDefJsonDataInfo, DateTime> commonlyUsedComInfoDic)
        {
            // Replaces each named library's commonly used table with the given components. A
            // component already in the table keeps its stored RecentUseTime, and the dictionary's
            // time is used only for new ones; e.g. an entry stored with time T1 and passed with T2
            // is saved with T1. Entries of that library left out of the input are removed by the
            // drop.
            var relsDic = commonlyUsedComInfoDic.Keys.GroupBy(p => p.LibName)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var rels in relsDic)
            {
                var comdefs = rels.Value;
                var localDbInfo = _localDbInfoDic[rels.Key];
                List<CommonlyUsed_Com_Cate> commonlyUsedComCates = new List<CommonlyUsed_Com_Cate>();
                var usedComCates = localDbInfo.CommonlyUsedComCateRepos.GetAll();

                foreach (var comDefJsonDataInfo in comdefs)
                {
                    CommonlyUsed_Com_Cate comEle = new CommonlyUsed_Com_Cate();

                    comEle.Id = Guid.NewGuid().ToString();
                    comEle.ComDefUUId = comDefJsonDataInfo.Uuid;
                    comEle.ComDefName = comDefJsonDataInfo.Name;
                    var usedComdef = usedComCates.FirstOrDefault(m => m.ComDefUUId == comDefJsonDataInfo.Uuid);
                    if (usedComdef != null)
                    {
                        comEle.RecentUseTime = usedComdef.RecentUseTime;
                    }
                    else
                    {
                        comEle.RecentUseTime = commonlyUsedComInfoDic[comDefJsonDataInfo];
                    }

                    commonlyUsedComCates.Add(comEle);
                }
                localDbInfo.DbHelper.DropTable(ComponentDefinitionManager.CommonlyUsedComCateTableName);
                localDbInfo.CommonlyUsedComCateRepos.CreateTable();
                localDbInfo.CommonlyUsedComCateRepos.BatchInsert(commonlyUsedComCates);
            }
        }

        /// <summary>
        /// 添加自选构件
        /// </summary>
        /// <param name="comLibModel"></param>
        /// <returns></returns>
        public bool AddOptionalCom(ComLibModel comLibModel)
        {
            // Adds one component to its library's optional table unless its key is already there.
            // It returns false for a duplicate and otherwise the repository's insert result. The
            // key used is ComCategory.ComDefUUid, and it is added to OptionalComUUIds before the
            // insert, so the in-memory list includes it whatever Insert returns. An unknown
            // LibName throws KeyNotFoundException.
            var localDbInfo = _localDbInfoDic[comLibModel.LibName];
            var dbComDef = localDbInfo.OptionalComEleRepos.GetAll();
            //检查是否存在
            if (dbComDef.Any(m => m.ComDefUUId == comLibModel.ComCategory.ComDefUUid))
            {
                return false;
            }

            var optional_ComDef = new Optional_ComDef();
            optional_ComDef.Id = Guid.NewGuid().ToString();
            optional_ComDef.ComDefUUId = comLibModel.ComCategory.ComDefUUid;
            optional_ComDef.ComDefName = comLibModel.ComCategory.Name;
            localDbInfo.OptionalComUUIds.Add(optional_ComDef.ComDefUUId);

            return localDbInfo.OptionalComEleRepos.Insert(optional_ComDef);
        }

        /// <summary>
        /// 批量添加自选构件
        /// </summary>
        /// <param name="treeNodeTagModel"></param>
        public int AddOptionalCom(TreeNodeTagModel treeNodeTagModel)
        {
            // The count includes every child model passed to AddOptionalCom, also those it
            // rejected as already present.
            int res = 0;
            foreach (var comMd in treeNodeTagModel.AllChildComLibModels)
            {
                AddOptionalCom(comMd);
                res++;
            }
            return res;
        }

        /// <summary>
        /// 获取检索构件库类型
        /// </summary>
        /// <returns></returns>
        public List<string> GetComLibSearchType()
        {
            // Builds the labels for the library search selector: three fixed entries, then for
            // each type a heading followed by indented entries of the form "
            // prefix.libraryName". categoryDir refers to the same list as comLibTypes, so the
            // loop's additions end up in the returned list. GetComInfo parses these labels back by
            // splitting on the dot, so the prefix-and-dot format has to stay in step with it.
            List<string> comLibTypes = new List<string>
            {
                "所有构件库",
                "已加载的构件",
                UserTypeMarketComponents
            };

            //构件库所有构件节点
            var categoryDir = comLibTypes;
            var comTypeList = new Dictionary<string, Com_Cate_Type_Enum>()
            {
                { "所有系统构件库", Com_Cate_Type_Enum.Sys },
                { "所有企业构件库", Com_Cate_Type_Enum.Com },
                { "所有自建构件库", Com_Cate_Type_Enum.Self }
            };
            foreach (var comTypeInfo in comTypeList)
            {
                var comTypeName = comTypeInfo.Key;
                var comType = comTypeInfo.Value;
                // The company section also gets an entry naming the company user-type label;
                // GetComInfo turns that into the company library folder plus the remote company
                // list.
                categoryDir.Add(comTypeName);
                switch (comType)
                {
                    case Com_Cate_Type_Enum.Sys:
                        // Every local library is listed under each of the three types, including
                        // the remote-install library folders.
                        _localDbInfoDic.Keys.ToList().ForEach(m =>
                        {
                            categoryDir.Add("    系统." + m);
                        });
                        break;
                    case Com_Cate_Type_Enum.Com:
                        categoryDir.Add("    企业." + UserTypeCompanyComponents);
                        _localDbInfoDic.Keys.ToList().ForEach(m =>
                        {
                            categoryDir.Add("    企业." + m);
                        });
                        break;
                    case Com_Cate_Type_Enum.Self:
                        _localDbInfoDic.Keys.ToList().ForEach(m =>
                        {
                            categoryDir.Add("    自建." + m);
                        });
                        break;
                }
            }
            return comLibTypes;
        }

        /// <summary>
        /// 查找构件
        /// </summary>
        /// <param name="searchLibTypeName"></param>
        /// <param name="majorTypeStr"></param>
        /// <param name="searchText"></param>
        /// <returns></returns>
        public List<ComLibModel> GetComInfo(string searchLibTypeName = null, string majorTypeStr = null, string searchText = null)
        {
            // For each remote system model whose ComponentUuid matches an installed model's
            // definition Uuid, ignoring case, copies the installed category, definition and major
            // data onto the remote model and marks it installed and not a placeholder. Installed
            // models are grouped by Uuid, and the first model of each group is the one used.
            void MergeRemoteSystemComs(List<ComLibModel> installedComs, List<ComLibModel> remoteComs)
            {
                if (installedComs.Count == 0 || remoteComs.Count == 0)
                {
                    return;
                }

                var installedComByUuid = installedComs
                    .Where(m => !string.IsNullOrWhiteSpace(m.LcComDefDataInfo?.Uuid))
                    .GroupBy(m => m.LcComDefDataInfo.Uuid)
                    .ToDictionary(m => m.Key, m => m.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var remoteCom in remoteComs)
                {
                    var remoteUuid = remoteCom.RemoteComponentInfo?.ComponentUuid;
                    if (string.IsNullOrWhiteSpace(remoteUuid)
                        || !installedComByUuid.TryGetValue(remoteUuid, out var installedCom))
                    {
                        continue;
                    }

                    remoteCom.ComCategory = installedCom.ComCategory;
                    remoteCom.LcComDefDataInfo = installedCom.LcComDefDataInfo;
                    remoteCom.MajorName = installedCom.MajorName;
                    remoteCom.MajorCode = installedCom.MajorCode;
                    remoteCom.IsRemotePlaceholder = false;
                    if (remoteCom.RemoteComponentInfo != null)
                    {
                        remoteCom.RemoteComponentInfo.IsInstalled = true;
                    }
                }
            }

            // After merging, drops installed models whose Uuid is now carried by a remote model
            // with IsRemotePlaceholder false, so each merged component is listed once, as the
            // remote entry. Remote models that were already installed when built also count, since
            // their definition Uuid is the remote ItemId.
            void RemoveDuplicatedInstalledSystemComs(List<ComLibModel> installedComs, List<ComLibModel> remoteComs)
            {
                if (installedComs.Count == 0 || remoteComs.Count == 0)
                {
                    return;
                }

                var remoteInstalledUuids = new HashSet<string>(
                    remoteComs
                        .Where(m => !m.IsRemotePlaceholder && !string.IsNullOrWhiteSpace(m.LcComDefDataInfo?.Uuid))
                        .Select(m => m.LcComDefDataInfo.Uuid),
                    StringComparer.OrdinalIgnoreCase);
                if (remoteInstalledUuids.Count == 0)
                {
                    return;
                }

                installedComs.RemoveAll(m =>
                    !string.IsNullOrWhiteSpace(m.LcComDefDataInfo?.Uuid)
                    && remoteInstalledUuids.Contains(m.LcComDefDataInfo.Uuid));
            }

            // Removes local-only models that share a uuid or normalized path key with a remote
            // model marked installed, so a downloaded remote component is not listed again as a
            // separate local entry. Models that carry remote info are never removed here.
            void RemoveDuplicatedInstalledRemoteComs(List<ComLibModel> models)
            {
                var remoteInstalledKeys = new HashSet<string>(
                    models
                        .Where(m => m.RemoteComponentInfo != null && m.RemoteComponentInfo.IsInstalled)
                        .SelectMany(m => GetComDefIndexKeys(m))
                        .Where(m => !string.IsNullOrWhiteSpace(m)),
                    StringComparer.OrdinalIgnoreCase);
                if (remoteInstalledKeys.Count == 0)
                {
                    return;
                }

                models.RemoveAll(m =>
                    m.RemoteComponentInfo == null
                    && GetComDefIndexKeys(m).Any(remoteInstalledKeys.Contains));
            }

            // Turns stored records into models. Records are filtered by major code when any codes
            // are given, and by a case-sensitive substring of LibName, CategoryName or
            // SubCategoryName when filterText is set; Name is not searched. Each record's
            // definition comes from ComDefDic by key, so a record missing there throws
            // KeyNotFoundException.
            List<ComLibModel> ConvertCom_CagegoryToComLibModel(LocalDbInfo localDbInfo, List<Com_Category> categories, List<string> filterMajorCodes, string filterText, string userType = "")
            {
                var comLibModels = new List<ComLibModel>();
                List<Com_Category> filteredCategories;
                if (filterMajorCodes.Count > 0)
                {
                    filteredCategories = categories.Where(c => filterMajorCodes.Contains(c.MajorCode)).ToList();
                }
                else
                {
                    filteredCategories = categories;
                }

                if (!string.IsNullOrEmpty(filterText))
                {
                    filteredCategories = filteredCategories.Where(m =>
                        m.LibName.Contains(filterText)
                        || m.CategoryName.Contains(filterText)
                        || m.SubCategoryName.Contains(filterText)).ToList();
                }

                foreach (var category in filteredCategories)
                {
                    var comLibModel = new ComLibModel();
                    comLibModel.ComCategory = category;
                    comLibModel.LcComDefDataInfo = localDbInfo.ComDefDic[category.ComDefUUid];
                    comLibModel.MajorName = category.MajorName;
                    comLibModel.MajorCode = category.MajorCode;
                    comLibModel.UserType = userType;
                    comLibModel.LibName = localDbInfo.LibName;
                    comLibModels.Add(comLibModel);
                }
                return comLibModels;
            }

            // Builds models from the cached remote items of one user type. Items without a major
            // code pass the major filter. The text filter checks library, name, display name,
            // category and subcategory, and treats null fields as no match. Each model gets its
            // own Com_Category and definition keyed by the remote ItemId.
            List<ComLibModel> GetRemoteComInfo(List<string> filterMajorCodes, string filterText, string userType = "")
            {
                var remoteComModels = new List<ComLibModel>();
                foreach (var remoteItem in _remoteComponentDic.Values.Where(m => string.Equals(m.UserType, userType, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!string.IsNullOrWhiteSpace(remoteItem.MajorCode)
                        && filterMajorCodes.Count > 0
                        && !filterMajorCodes.Contains(remoteItem.MajorCode))
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(filterText)
                        && !(remoteItem.LibName?.Contains(filterText) ?? false)
                        && !(remoteItem.Name?.Contains(filterText) ?? false)
                        && !(remoteItem.DisplayName?.Contains(filterText) ?? false)
                        && !(remoteItem.CategoryName?.Contains(filterText) ?? false)
                        && !(remoteItem.SubCategoryName?.Contains(filterText) ?? false))
                    {
                        continue;
                    }

                    var comCategory = new Com_Category();
                    comCategory.ComDefUUid = remoteItem.ItemId;
                    comCategory.MajorCode = remoteItem.MajorCode;
                    // A blank major code shows under the unclassified name, while an unknown code
                    // is shown as the code itself.
                    comCategory.MajorName = ResolveMajorName(remoteItem.MajorCode) ?? "未分类";
                    comCategory.Com_Cate_Type = 0;
                    comCategory.Name = remoteItem.Name;
                    comCategory.DisplayName = remoteItem.DisplayName;
                    comCategory.Description = remoteItem.Description;
                    comCategory.Category = remoteItem.Category;
                    comCategory.CategoryName = remoteItem.CategoryName;
                    comCategory.SubCategoryName = remoteItem.SubCategoryName;
                    comCategory.FileName = remoteItem.FileName;
                    comCategory.LibName = remoteItem.LibName;
                    comCategory.HashCode = remoteItem.RemoteHashCode;
                    comCategory.LocalFilePath = remoteItem.LocalFilePath;
                    comCategory.FilePath_Relative = remoteItem.RelativePath;

                    var dataInfo = new LcComDefJsonDataInfo();
                    dataInfo.Uuid = remoteItem.ItemId;
                    dataInfo.Major = remoteItem.MajorCode;
                    dataInfo.Name = remoteItem.Name;
                    dataInfo.DisplayName = remoteItem.DisplayName;
                    dataInfo.Description = remoteItem.Description;
                    dataInfo.Category = remoteItem.Category;
                    dataInfo.CategoryName = remoteItem.CategoryName;
                    dataInfo.SubCategoryName = remoteItem.SubCategoryName;
                    dataInfo.LocadFilePath = remoteItem.LocalPath;
                    dataInfo.LibName = remoteItem.LibName;
                    dataInfo.FromType = ((FromType)1).ToString();

                    var comLibModel = new ComLibModel();
                    comLibModel.ComCategory = comCategory;
                    comLibModel.LcComDefDataInfo = dataInfo;
                    comLibModel.MajorName = comCategory.MajorName;
                    comLibModel.MajorCode = comCategory.MajorCode;
                    comLibModel.UserType = userType;
                    comLibModel.LibName = remoteItem.LibName;
                    // Set to true while the item's file was not found locally, and to false once
                    // it is installed.
                    comLibModel.IsRemotePlaceholder = !remoteItem.IsInstalled;
                    comLibModel.RemoteComponentInfo = remoteItem;
                    remoteComModels.Add(comLibModel);
                }
                return remoteComModels;
            }

            // Yields the identity keys used to detect duplicates: "uuid:" plus the remote
            // ComponentUuid and plus the definition Uuid, and "path:" plus each of the six paths
            // that is non-blank after normalizing. The prefixes keep a Uuid from ever equaling a
            // path.
            IEnumerable<string> GetComDefIndexKeys(ComLibModel model)
            {
                if (!string.IsNullOrWhiteSpace(model.RemoteComponentInfo?.ComponentUuid))
                {
                    yield return "uuid:" + model.RemoteComponentInfo.ComponentUuid;
                }
                if (!string.IsNullOrWhiteSpace(model.LcComDefDataInfo?.Uuid))
                {
                    yield return "uuid:" + model.LcComDefDataInfo.Uuid;
                }
                foreach (var path in new[]
                {
                    model.RemoteComponentInfo?.LocalPath,
                    model.RemoteComponentInfo?.RelativePath,
                    model.RemoteComponentInfo?.LocalFilePath,
                    model.LcComDefDataInfo?.LocadFilePath,
                    model.ComCategory?.FilePath_Relative,
                    model.ComCategory?.LocalFilePath
                })
                {
                    var normalizedPath = NormalizeComponentIndexPath(path);
                    if (!string.IsNullOrWhiteSpace(normalizedPath))
                    {
                        yield return "path:" + normalizedPath;
                    }
                }
            }

            // Produces a comparable path. Alternate separators become the platform separator and
            // whitespace is trimmed. Rooted paths are made relative to the library root; if that
            // fails, the path is kept as it was. Finally leading separators are removed and the
            // result is lowercased. Example on Windows: "<root>/Lib/Major/X.lcpt" and
            // "Lib\Major\x.lcpt" both become "lib\major\x.lcpt". Blank input returns null.
            string NormalizeComponentIndexPath(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                var normalizedPath = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Trim();
                try
                {
                    if (Path.IsPathRooted(normalizedPath))
                    {
                        normalizedPath = FrameworkCompatibility.GetRelativePath(GetComponentLibraryRootPath(), normalizedPath);
                    }
                }
                catch
                {
                    // 无法转换为相对路径时保留原路径
                }
                return normalizedPath
                    .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                    .TrimStart(Path.DirectorySeparatorChar)
                    .ToLowerInvariant();
            }

            // The remote cache is rebuilt on every search, so each call makes the catalog requests
            // of RefreshRemoteComponents before any local data is read.
            RefreshRemoteComponents();

            var comModels = new List<ComLibModel>();
            List<string> searchMajorCodes = new List<string>();
            if (!string.IsNullOrEmpty(majorTypeStr))
            {
                // Reached only with a non-empty string, so an empty majorTypeStr leaves the major
                // filter off.
                searchMajorCodes = ParseMajorCodes(majorTypeStr);
            }
            var comTypes = new List<Com_Cate_Type_Enum>();
            string repositorySubTypeName = null;
            bool includeCompanyComponents = false;
            bool includeMarketComponents = false;

            // Maps the search label to the component types and to whether the remote company and
            // market lists are added. The loaded-components label sets none of these, so every
            // library yields an empty list and no remote list is added, giving an empty result.
            if (searchLibTypeName == null || searchLibTypeName == "所有构件库")
            {
                comTypes.Add(Com_Cate_Type_Enum.Sys);
                comTypes.Add(Com_Cate_Type_Enum.Com);
                comTypes.Add(Com_Cate_Type_Enum.Self);
                includeCompanyComponents = true;
                includeMarketComponents = true;
            }
            else if (searchLibTypeName == "已加载的构件")
            {

            }
            else if (searchLibTypeName == "所有系统构件库")
            {
                comTypes.Add(Com_Cate_Type_Enum.Sys);
            }
            else if (searchLibTypeName == "所有企业构件库")
            {
                comTypes.Add(Com_Cate_Type_Enum.Com);
                includeCompanyComponents = true;
            }
            else if (searchLibTypeName == "所有自建构件库")
            {
                comTypes.Add(Com_Cate_Type_Enum.Self);
            }
            else if (searchLibTypeName == UserTypeMarketComponents)
            {
                includeMarketComponents = true;
            }
            else
            {
                // Other labels come from GetComLibSearchType's indented entries. "    prefix.Lib1"
                // splits into a trimmed prefix and the library name "Lib1", which then limits the
                // loop to that library. Anything after a second dot is ignored, and an unknown
                // prefix adds no type.
                var dirPath = searchLibTypeName.Split(new char[] { '.' });
                var typeName = dirPath[0].Trim();
                repositorySubTypeName = dirPath.Length > 1 ? dirPath[1].Trim() : null;

                switch (typeName)
                {
                    case "系统":
                        comTypes.Add(Com_Cate_Type_Enum.Sys);
                        break;
                    case "企业":
                        comTypes.Add(Com_Cate_Type_Enum.Com);
                        // A company entry adds the remote company list only when it names no
                        // library or names the company label itself.
                        includeCompanyComponents = string.IsNullOrWhiteSpace(repositorySubTypeName)
                            || string.Equals(repositorySubTypeName, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase);
                        break;
                    case "自建":
                        comTypes.Add(Com_Cate_Type_Enum.Self);
                        break;
                    case "市场":
                        includeMarketComponents = true;
                        break;
                }
            }

            foreach (var localDbInfoPair in _localDbInfoDic)
            {
                string libraryName = localDbInfoPair.Key;
                var localDbInfo = localDbInfoPair.Value;
                string libraryUserType = ResolveLocalLibraryUserType(libraryName);
                // A label naming one library skips all others; names are compared
                // case-sensitively.
                if (!string.IsNullOrEmpty(repositorySubTypeName) && libraryName != repositorySubTypeName)
                {
                    continue;
                }
                // The company and market library folders take part only when their remote lists
                // are requested too.
                if (string.Equals(libraryUserType, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase)
                    && !includeCompanyComponents)
                {
                    continue;
                }
                if (string.Equals(libraryUserType, UserTypeMarketComponents, StringComparison.OrdinalIgnoreCase)
                    && !includeMarketComponents)
                {
                    continue;
                }

                // The company and market library folders contribute all their records regardless
                // of type. The system library and user libraries are filtered by the requested
                // types through each record's Com_Cate_Type.
                List<Com_Category> sysComEles = IsRemoteInstallLibrary(libraryUserType)
                    && !string.Equals(libraryUserType, UserTypeSystemComponents, StringComparison.OrdinalIgnoreCase)
                    ? localDbInfo.SysCom_Eles
                    : localDbInfo.SysCom_Eles.Where(c => comTypes.Contains((Com_Cate_Type_Enum)c.Com_Cate_Type)).ToList();

                //系统构件库
                var sysComModels = ConvertCom_CagegoryToComLibModel(localDbInfo, sysComEles, searchMajorCodes, searchText, libraryUserType);
                // Only the system library is merged with the remote system list. Matching remote
                // entries take over installed ones, the remaining installed models come first, and
                // the remote models follow.
                if (comTypes.Contains(Com_Cate_Type_Enum.Sys)
                    && string.Equals(localDbInfo.LibName, GetSystemCatalogName(), StringComparison.OrdinalIgnoreCase))
                {
                    var remoteSysComModels = GetRemoteComInfo(searchMajorCodes, searchText, UserTypeSystemComponents);
                    MergeRemoteSystemComs(sysComModels, remoteSysComModels);
                    RemoveDuplicatedInstalledSystemComs(sysComModels, remoteSysComModels);
                    comModels.AddRange(sysComModels);
                    comModels.AddRange(remoteSysComModels);
                }
                else
                {
                    comModels.AddRange(sysComModels);
                }

                // Optional and commonly used records are filtered by type only and labeled with
                // fixed user-type texts; they are added per library, after that library's own
                // models.
                List<Com_Category> cpsComEles = localDbInfo.OptionalComs.Where(c => comTypes.Contains((Com_Cate_Type_Enum)c.Com_Cate_Type)).ToList();
                //自选构件
                var cpsComModels = ConvertCom_CagegoryToComLibModel(localDbInfo, cpsComEles, searchMajorCodes, searchText, "自选构件");
                comModels.AddRange(cpsComModels);

                List<Com_Category> cmyUsedComEles = localDbInfo.CommonlyUsedComs.Where(c => comTypes.Contains((Com_Cate_Type_Enum)c.Com_Cate_Type)).ToList();
                //常用构件
                var cmyUsedComModels = ConvertCom_CagegoryToComLibModel(localDbInfo, cmyUsedComEles, searchMajorCodes, searchText, "常用构件");
                comModels.AddRange(cmyUsedComModels);
            }

            // The remote company and market lists are added once after the loop, not per library,
            // and only when no library name was given or the name is that list's own label.
            if (includeCompanyComponents
                && (string.IsNullOrEmpty(repositorySubTypeName)
                    || string.Equals(repositorySubTypeName, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase)))
            {
                comModels.AddRange(GetRemoteComInfo(searchMajorCodes, searchText, UserTypeCompanyComponents));
            }
            if (includeMarketComponents
                && (string.IsNullOrEmpty(repositorySubTypeName)
                    || string.Equals(repositorySubTypeName, UserTypeMarketComponents, StringComparison.OrdinalIgnoreCase)))
            {
                comModels.AddRange(GetRemoteComInfo(searchMajorCodes, searchText, UserTypeMarketComponents));
            }
            // Runs over the complete list, so local models from any library that duplicate an
            // installed remote model are removed.
            RemoveDuplicatedInstalledRemoteComs(comModels);

            return comModels;
        }

        /// <summary>
        /// 解析专业代码，输入的格式一般是英文简码以点分隔，为空则返回全部
        /// </summary>
        /// <param name="majorTypeStr"></param>
        /// <returns></returns>
        public List<string> ParseMajorCodes(string majorTypeStr)
        {
            // Turns a major name into the list of codes used for filtering. Empty input returns a
            // fixed six-code list, "All" returns seven codes, "MEP" returns three, and any other
            // value becomes a one-code list. Non-empty input is looked up with the MajorNameDic
            // indexer, so a name not in it throws KeyNotFoundException.
            var res = new List<string>();
            if (string.IsNullOrEmpty(majorTypeStr))
            {
                res = new List<string> { "A", "S", "W", "H", "E", "SL" };//所有专业
            }
            else
            {
                var result = ComponentDefinitionManager.MajorNameDic[majorTypeStr];
                switch (result)
                {
                    case "All":
                        res = new List<string> { "A", "S", "W", "H", "E", "M", "SL" };//所有专业
                        break;
                    case "MEP":
                        res = new List<string> { "W", "H", "E" };
                        break;
                    default:
                        res = new List<string> { result };
                        break;
                }
            }
            return res;
        }

        /// <summary>
        /// 获取检索构件专业类型
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetComLibSearchMajor()
        {
            // Exposes the name-to-code map that ParseMajorCodes looks names up in, so names picked
            // from it can be parsed.
            return ComponentDefinitionManager.MajorNameDic;
        }


        /// <summary>
        /// 构件库管理
        /// </summary>
        /// <param name="needCopyLibNames">需要复制的构件库，dic（原库名，复制名）</param>
        /// <param name="needAddLibNames">需要新建的构件库</param>
        public void LibManage(Dictionary<string, string> needCopyLibNames, List<string> needAddLibNames)
        {
            // Copies each known source library folder to a sibling folder with the new name,
            // overwriting files; names not in _localDbInfoDic are skipped. The copy includes the
            // source's database file and record file, and the rescan below reconciles them against
            // the copied files.
            if (needCopyLibNames.Count > 0)
            {
                foreach (var libp in needCopyLibNames)
                {
                    string key = libp.Key;
                    string value = libp.Value;
                    if (_localDbInfoDic.ContainsKey(key))
                    {
                        string destPath = System.IO.Path.Combine(_localDbInfoDic[key].RootPath, value);
                        CopyDirectory(_localDbInfoDic[key].LibPath, destPath);
                    }
                }
            }
            // New libraries are only empty folders at this point; the rescan creates their
            // database tables.
            if (needAddLibNames.Count > 0)
            {
                var loaction = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                loaction = System.IO.Path.Combine(loaction, ComponentDefinitionManager.ComLibRootName);
                foreach (var libname in needAddLibNames)
                {
                    string destPath = System.IO.Path.Combine(loaction, libname);
                    if (!Directory.Exists(destPath))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                }
            }

            // A full rescan rebuilds every library's in-memory state; when both inputs are empty
            // nothing is rescanned.
            if (needCopyLibNames.Count > 0 || needAddLibNames.Count > 0)
            {
                InitLocationComLibDb();
            }
        }

        /// <summary>
        /// 复制构件库
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="destDir"></param>
        private void CopyDirectory(string sourceDir, string destDir, bool overwrite = true)
        {
            // 检查源目录是否存在
            if (!Directory.Exists(sourceDir))
            {
                throw new DirectoryNotFoundException($"源目录不存在: {sourceDir}");
            }

            // 创建目标目录
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // 复制所有文件
            foreach (string filePath in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(filePath);
                string destFilePath = Path.Combine(destDir, fileName);

                // A failed file copy is written to the console and skipped, so the method can
                // finish with a partial copy.
                try
                {
                    File.Copy(filePath, destFilePath, overwrite);
                    Console.WriteLine($"复制文件: {filePath} -> {destFilePath}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"复制文件失败: {filePath} - {ex.Message}");
                }
            }

            // 递归复制所有子目录
            foreach (string subDirPath in Directory.GetDirectories(sourceDir))
            {
                string subDirName = Path.GetFileName(subDirPath);
                string destSubDirPath = Path.Combine(destDir, subDirName);

                // 递归调用复制子目录
                CopyDirectory(subDirPath, destSubDirPath, overwrite);
            }
        }

        /// <summary>
        /// 导入构件库
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="libName"></param>
        /// <param name="majorName"></param>
        /// <param name="category"></param>
        /// <param name="subCategory"></param>
        public void InsertComLib(string filePath, string libName, string majorName, string category, string subCategory)
        {
            // Copies the file into libName/majorName/category/subCategory under the library root,
            // replacing any file of the same name. For a known library, the paths are reset and
            // only this file's row is inserted or updated, matched against rows freshly read from
            // the database. For an unknown library, such as a new folder, a full rescan picks it
            // up.
            var loaction = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            loaction = System.IO.Path.Combine(loaction, ComponentDefinitionManager.ComLibRootName);
            string destPath = System.IO.Path.Combine(loaction, libName, majorName, category, subCategory);
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }
            var destFilePathName = System.IO.Path.Combine(destPath, System.IO.Path.GetFileName(filePath));
            File.Copy(filePath, destFilePathName, true);
            if (_localDbInfoDic.TryGetValue(libName, out LocalDbInfo value))
            {
                value.RootPath = loaction;
                value.LibPath = System.IO.Path.Combine(loaction, libName);
                var comEles = value.ComEleRepos.GetAll();
                UpsertComponentIndexRecord(value, comEles, destFilePathName, majorName, category, subCategory);
            }
            else
            {
                InitLocationComLibDb();
            }
        }

        /// <summary>
        /// 下载远程系统构件库单个构件并刷新索引
        /// </summary>
        /// <param name="remoteItem"></param>
        /// <returns></returns>
        public string InstallRemoteSystemComponent(RemoteComponentItemInfo remoteItem, bool refreshAfterInstall = true)
        {
            // Downloads one remote component into its install folder and returns a message. The
            // success and up-to-date messages begin with the prefixes InstallRemoteComponents
            // tests for, so those prefixes must not change. Steps: rights and id checks, download
            // info for the file name and hash, and a folder path from sanitized major, category
            // and subcategory names. The download is skipped when the local file already matches;
            // a downloaded file that fails the hash check is deleted. Finally the refresh sequence
            // runs unless refreshAfterInstall is false.
            if (remoteItem == null)
            {
                return "未找到远程构件信息";
            }
            if (!remoteItem.CanDownload)
            {
                return string.IsNullOrWhiteSpace(remoteItem.AccessMessage)
                    ? "无权限下载" + GetRemoteInstallRootName(remoteItem) + "：" + remoteItem.DisplayNameOrName
                    : remoteItem.AccessMessage;
            }

            string itemId = remoteItem.ItemId;
            string versionId = remoteItem.VersionId;
            if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(versionId))
            {
                return "远程构件版本信息不完整";
            }

            // System items get a context without ids; company and market items send the current
            // company, user and account ids.
            var requestContext = GetRemoteRequestContext(remoteItem);
            CallResult downLoadResult;
            try
            {
                downLoadResult = _componentCatalogApiClient.GetDownloadInfo(
                    itemId,
                    versionId,
                    requestContext.CompanyId,
                    requestContext.UserId,
                    requestContext.AccountId);
            }
            catch (Exception ex)
            {
                return BuildRemoteAccessFailureMessage(remoteItem, ex, "获取构件下载信息失败");
            }
            if (!downLoadResult.IsSucc)
            {
                return BuildRemoteAccessFailureMessage(remoteItem, downLoadResult, "获取构件下载信息失败");
            }

            var downloadData = downLoadResult.Data;
            string fileName = downloadData?.Value<string>("fileName");
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "构件文件名为空";
            }
            // Invalid file-name characters become underscores; a name made only of dots, such as
            // "..", is rejected.
            fileName = SanitizePathSegment(fileName);
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Trim('.').Length == 0)
            {
                return "构件文件名无效";
            }

            // An unknown major code is used as the folder name as given; a blank one falls back to
            // the default folder name.
            string majorDir = SanitizePathSegment(ResolveMajorName(remoteItem.MajorCode ?? string.Empty) ?? string.Empty);
            if (string.IsNullOrWhiteSpace(majorDir))
            {
                majorDir = "未分类";
            }
            string categoryDir = SanitizePathSegment(remoteItem.CategoryName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(categoryDir))
            {
                categoryDir = "未分类";
            }
            string subCategoryDir = SanitizePathSegment(remoteItem.SubCategoryName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(subCategoryDir))
            {
                // Without a subcategory, the file's stem names the folder, e.g. "beam.lcpt" goes
                // into a "beam" folder.
                subCategoryDir = SanitizePathSegment(Path.GetFileNameWithoutExtension(fileName) ?? string.Empty);
            }
            if (string.IsNullOrWhiteSpace(subCategoryDir))
            {
                subCategoryDir = "未命名构件";
            }

            // Makes sure the three remote-install library folders exist, one of which is the root
            // of the destination.
            EnsureRemoteComponentLibraries();
            var destDir = Path.Combine(
                GetComponentLibraryRootPath(),
                GetRemoteInstallRootName(remoteItem),
                majorDir,
                categoryDir,
                subCategoryDir);
            Directory.CreateDirectory(destDir);
            var destFilePath = Path.Combine(destDir, fileName);

            var remoteHashCode = downloadData?.Value<string>("hashCode");
            // Hashing reads the whole existing file; when there is no file, the local hash is
            // null.
            var localHashCode = File.Exists(destFilePath) ? GetHashCodeByPath(destFilePath) : null;
            // The download is skipped only when the service supplied a hash and the existing file
            // matches it ignoring case; without a remote hash the file is downloaded again.
            if (!string.IsNullOrWhiteSpace(remoteHashCode)
                && string.Equals(localHashCode, remoteHashCode, StringComparison.OrdinalIgnoreCase))
            {
                // The item is updated in place, so callers holding it see it as installed even
                // without a refresh.
                remoteItem.LocalPath = destFilePath;
                remoteItem.IsInstalled = true;
                remoteItem.LocalHashCode = localHashCode;
                if (refreshAfterInstall)
                {
                    RefreshAfterRemoteComponentInstall();
                }
                return "构件已是最新：" + remoteItem.DisplayNameOrName;
            }

            CallResult downloadResult;
            try
            {
                downloadResult = _componentCatalogApiClient.DownloadPackage(
                    itemId,
                    versionId,
                    requestContext.CompanyId,
                    requestContext.UserId,
                    requestContext.AccountId);
            }
            catch (Exception ex)
            {
                return BuildRemoteAccessFailureMessage(remoteItem, ex, "构件下载失败");
            }
            if (!downloadResult.IsSucc || downloadResult.BinData == null || downloadResult.BinData.Length == 0)
            {
                return BuildRemoteAccessFailureMessage(remoteItem, downloadResult, "构件下载失败");
            }

            // Overwrites any existing file at the destination.
            File.WriteAllBytes(destFilePath, downloadResult.BinData);
            // With a remote hash, a mismatching download is deleted and reported, and the item's
            // install state is left unchanged.
            if (!string.IsNullOrWhiteSpace(remoteHashCode))
            {
                var downloadedHashCode = GetHashCodeByPath(destFilePath);
                if (!string.Equals(downloadedHashCode, remoteHashCode, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(destFilePath);
                    return "构件校验失败";
                }
                remoteItem.LocalHashCode = downloadedHashCode;
            }
            remoteItem.LocalPath = destFilePath;
            remoteItem.IsInstalled = true;
            if (refreshAfterInstall)
            {
                RefreshAfterRemoteComponentInstall();
            }
            return "下载完成：" + remoteItem.DisplayNameOrName;
        }

        /// <summary>
        /// 批量下载远程构件并统一刷新索引
        /// </summary>
        /// <param name="remoteItems"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public RemoteComponentBatchInstallResult InstallRemoteComponents(IEnumerable<RemoteComponentItemInfo> remoteItems, Action<int, int, string> progress = null)
        {
            // Installs a batch, dropping duplicates by BuildRemoteComponentBatchKey (ignoring
            // case, first occurrence kept) and refreshing the indexes once at the end instead of
            // per item. progress receives (index, total, name) before each item and (total, total,
            // "") at the end. Items without download rights are counted as denied without any
            // request. Other results are sorted by message prefix into downloaded, skipped or
            // failed; only failure and denial messages are collected.
            var result = new RemoteComponentBatchInstallResult();
            var items = remoteItems?
                .Where(m => m != null)
                .GroupBy(BuildRemoteComponentBatchKey, StringComparer.OrdinalIgnoreCase)
                .Select(m => m.First())
                .ToList()
                ?? new List<RemoteComponentItemInfo>();
            result.Total = items.Count;

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                progress?.Invoke(i, items.Count, item.DisplayNameOrName);
                if (!item.CanDownload)
                {
                    result.DeniedCount++;
                    result.Messages.Add(string.IsNullOrWhiteSpace(item.AccessMessage)
                        ? "无权限下载" + GetRemoteInstallRootName(item) + "：" + item.DisplayNameOrName
                        : item.AccessMessage);
                    continue;
                }
                string message = InstallRemoteSystemComponent(item, refreshAfterInstall: false);
                if (message?.StartsWith("下载完成", StringComparison.Ordinal) == true)
                {
                    result.DownloadedCount++;
                }
                else if (message?.StartsWith("构件已是最新", StringComparison.Ordinal) == true)
                {
                    result.SkippedCount++;
                }
                else
                {
                    result.FailedCount++;
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        result.Messages.Add(message);
                    }
                }
            }

            progress?.Invoke(items.Count, items.Count, string.Empty);
            // The refresh runs whenever the batch had at least one item, even if nothing was
            // downloaded.
            if (items.Count > 0)
            {
                RefreshAfterRemoteComponentInstall();
            }
            // Example: 3 downloaded, 1 up to date, 0 failed and 0 denied give the short summary;
            // any failure or denial switches to the long form with all four counts.
            result.Message = result.FailedCount > 0 || result.DeniedCount > 0
                ? $"批量下载完成，成功 {result.DownloadedCount} 个，已是最新 {result.SkippedCount} 个，失败 {result.FailedCount} 个，无权限 {result.DeniedCount} 个。"
                : $"批量下载完成，成功 {result.DownloadedCount} 个，已是最新 {result.SkippedCount} 个。";
            return result;
        }

        /// <summary>
        /// Batch identity is "sourceType:itemId:versionId" when either id is non-blank, e.g.
        /// "company:42:7". Otherwise it is "uuid:" plus ComponentUuid, then "path:" plus
        /// RelativePath, and last the user type, display name and file name joined by colons.
        /// </summary>
        private static string BuildRemoteComponentBatchKey(RemoteComponentItemInfo remoteItem)
        {
            if (!string.IsNullOrWhiteSpace(remoteItem.ItemId) || !string.IsNullOrWhiteSpace(remoteItem.VersionId))
            {
                return remoteItem.SourceType + ":" + remoteItem.ItemId + ":" + remoteItem.VersionId;
            }
            if (!string.IsNullOrWhiteSpace(remoteItem.ComponentUuid))
            {
                return "uuid:" + remoteItem.ComponentUuid;
            }
            if (!string.IsNullOrWhiteSpace(remoteItem.RelativePath))
            {
                return "path:" + remoteItem.RelativePath;
            }
            return remoteItem.UserType + ":" + remoteItem.DisplayNameOrName + ":" + remoteItem.FileName;
        }

        /// <summary>
        /// The order matters. ComponentDefinitionManager's index is refreshed first, then the local
        /// libraries are rescanned so ComDefDic includes new files. Only then is the remote cache
        /// rebuilt, because ResolveInstalledPath looks installed components up in ComDefDic.
        /// </summary>
        private void RefreshAfterRemoteComponentInstall()
        {
            RefreshInstalledComponentIndex();
            InitLocationComLibDb();
            RefreshRemoteComponents();
        }

        /// <summary>
        /// 给3D构件定义添加略图资源
        /// </summary>
        /// <param name="lcComDef"></param>
        public void LcComDefThumbnailBase64ToThumbnail(LcComponentDefinition lcComDef)
        {
            // Nothing happens when there is no 3D provider or the last one has no Base64
            // thumbnail. Otherwise the decoded image is cached as a PNG in an FYComImg folder
            // under the temp path, named from the definition file's last-write time
            // (yyyyMMdd_HHmmss) and its SubCategoryName. An existing file is reused without
            // decoding, so two definitions with the same subcategory saved in the same second
            // share one image. Invalid Base64 makes FromBase64String throw FormatException.
            if (lcComDef.Solid3dProviders.Count == 0) return;
            if (string.IsNullOrEmpty(lcComDef.Solid3dProviders.Last().ThumbnailBase64)) return;
            DateTime lastModified = File.GetLastWriteTime(lcComDef.FilePath);
            var tempPath = Path.GetTempPath();
            string FYComImgPath = Path.Combine(tempPath, "FYComImg");
            if (!Directory.Exists(FYComImgPath))
            {
                Directory.CreateDirectory(FYComImgPath);
            }
            var filePath_temp = Path.Combine(FYComImgPath, lastModified.ToString("yyyyMMdd_HHmmss") + "_" + lcComDef.SubCategoryName + ".png");
            if (!File.Exists(filePath_temp))
            {
                byte[] bytes = System.Convert.FromBase64String(lcComDef.Solid3dProviders.Last().ThumbnailBase64);
                File.WriteAllBytes(filePath_temp, bytes);
            }
            lcComDef.Thumbnail = new ImageResource(filePath_temp);
        }

        /// <summary>
        /// 同步构件库
        /// </summary>
        /// <returns></returns>
        public string SyncComLib()
        {
            // Downloads the latest version of every system catalog item whose local file is
            // missing or differs from the remote hash, runs the same refresh sequence as an
            // install, and reports the download count. Items are skipped silently when they lack
            // an id or a resolvable latest version, or when the download info fails, the file name
            // is empty or invalid, or the package download fails. Exceptions thrown by the API
            // client are not caught here.
            var syncResult = _componentCatalogApiClient.GetCatalogTree(SourceTypeSystem, null, null, null, null);
            if (!syncResult.IsSucc)
            {
                // Message precedence: the error's message, then Info, then a fixed fallback.
                return syncResult.Error?.Message ?? syncResult.Info ?? "获取系统构件库失败";
            }

            var syncData = syncResult.Data;
            JToken itemsToken = syncData?["items"];
            JToken versionsToken = syncData?["versions"];
            if (itemsToken == null || versionsToken == null)
            {
                return "系统构件数据格式异常";
            }

            var sysItemArray = itemsToken.ToObject<List<JObject>>() ?? new List<JObject>();
            var sysVersionArray = versionsToken.ToObject<List<JObject>>() ?? new List<JObject>();

            // Versions are indexed by id ignoring case; a later version with the same id replaces
            // an earlier one.
            var sysVersionById = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var version in sysVersionArray)
            {
                var versionId = version.Value<string>("id");
                if (!string.IsNullOrWhiteSpace(versionId))
                {
                    sysVersionById[versionId] = version;
                }
            }

            EnsureRemoteComponentLibraries();
            int downloadedCount = 0;
            foreach (var item in sysItemArray)
            {
                var itemId = item.Value<string>("id");
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    continue;
                }

                var latestVersionId = item.Value<string>("latestVersionId");
                if (string.IsNullOrWhiteSpace(latestVersionId)
                    || !sysVersionById.TryGetValue(latestVersionId, out var latestVersion))
                {
                    continue;
                }

                // The system source carries no company, user or account id.
                var requestContext = GetRemoteRequestContext(SourceTypeSystem);
                var downLoadResult = _componentCatalogApiClient.GetDownloadInfo(
                    itemId,
                    latestVersionId,
                    requestContext.CompanyId,
                    requestContext.UserId,
                    requestContext.AccountId);
                if (!downLoadResult.IsSucc)
                {
                    continue;
                }

                string fileName = downLoadResult.Data?.Value<string>("fileName");
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }
                fileName = SanitizePathSegment(fileName);
                if (string.IsNullOrWhiteSpace(fileName) || fileName.Trim('.').Length == 0)
                {
                    continue;
                }

                // The folder names follow the same rules as InstallRemoteSystemComponent and
                // BuildExpectedRelativePath.
                string majorDir = SanitizePathSegment(ResolveMajorName(item.Value<string>("majorCode") ?? string.Empty) ?? string.Empty);
                if (string.IsNullOrWhiteSpace(majorDir))
                {
                    majorDir = "未分类";
                }
                string categoryDir = SanitizePathSegment(item.Value<string>("categoryName") ?? string.Empty);
                if (string.IsNullOrWhiteSpace(categoryDir))
                {
                    categoryDir = "未分类";
                }
                string subCategoryDir = SanitizePathSegment(item.Value<string>("subCategoryName") ?? string.Empty);
                if (string.IsNullOrWhiteSpace(subCategoryDir))
                {
                    subCategoryDir = SanitizePathSegment(Path.GetFileNameWithoutExtension(fileName) ?? string.Empty);
                }
                if (string.IsNullOrWhiteSpace(subCategoryDir))
                {
                    subCategoryDir = "未命名构件";
                }

                // The item built here only supplies the install root name; it is not stored in the
                // cache.
                var remoteItem = BuildRemoteComponentItem(SourceTypeSystem, UserTypeSystemComponents, GetSystemCatalogName(), item, latestVersion);
                remoteItem.FileName = fileName;
                var destDir = Path.Combine(
                    GetComponentLibraryRootPath(),
                    GetRemoteInstallRootName(remoteItem),
                    majorDir,
                    categoryDir,
                    subCategoryDir);
                Directory.CreateDirectory(destDir);
                var destFilePath = Path.Combine(destDir, fileName);

                var remoteHashCode = downLoadResult.Data?.Value<string>("hashCode");
                var localHashCode = File.Exists(destFilePath)
                    ? GetHashCodeByPath(destFilePath)
                    : null;

                if (!string.IsNullOrWhiteSpace(remoteHashCode)
                    && string.Equals(localHashCode, remoteHashCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var downloadResult = _componentCatalogApiClient.DownloadPackage(
                    itemId,
                    latestVersionId,
                    requestContext.CompanyId,
                    requestContext.UserId,
                    requestContext.AccountId);
                if (!downloadResult.IsSucc || downloadResult.BinData == null || downloadResult.BinData.Length == 0)
                {
                    continue;
                }

                // Each written file adds one to the count reported in the result.
                File.WriteAllBytes(destFilePath, downloadResult.BinData);
                downloadedCount++;
            }

            // Same order as RefreshAfterRemoteComponentInstall, and it runs even when nothing was
            // downloaded.
            RefreshInstalledComponentIndex();
            InitLocationComLibDb();
            RefreshRemoteComponents();
            return $"同步完成，下载 {downloadedCount} 个系统构件。";
        }

        /// <summary>
        /// 刷新自有系统构件、企业构件和构件市场缓存
        /// </summary>
        private void RefreshRemoteComponents()
        {
            // Fills a new dictionary from the three sources and swaps it in at the end, so the old
            // cache stays in place until all three have been read. A source whose request fails or
            // throws contributes only what was added before the failure, and previous entries not
            // added again are dropped. Keys carry the source type, so one item id from two sources
            // keeps two entries.
            var remoteItems = new Dictionary<string, RemoteComponentItemInfo>(StringComparer.OrdinalIgnoreCase);
            RefreshRemoteComponents(SourceTypeSystem, UserTypeSystemComponents, GetSystemCatalogName(), remoteItems);
            RefreshRemoteComponents(SourceTypeCompany, UserTypeCompanyComponents, UserTypeCompanyComponents, remoteItems);
            RefreshRemoteComponents(SourceTypeMarket, UserTypeMarketComponents, UserTypeMarketComponents, remoteItems);
            _remoteComponentDic = remoteItems;
        }

        /// <summary>
        /// 刷新指定来源的远程构件列表
        /// </summary>
        /// <param name="sourceType"></param>
        /// <param name="userType"></param>
        /// <param name="libName"></param>
        /// <param name="remoteItems"></param>
        private void RefreshRemoteComponents(string sourceType, string userType, string libName, Dictionary<string, RemoteComponentItemInfo> remoteItems)
        {
            // Loads one source's catalog tree and adds one RemoteComponentItemInfo, keyed
            // "sourceType:itemId", for each item with a resolvable latest version. Entitlements
            // come from the tree's payload first. For market items only, when none was found and
            // the item's own fields leave the right undecided, one extra entitlement request is
            // made per item. Any exception is swallowed, leaving the items already added for this
            // source.
            try
            {
                var requestContext = GetRemoteRequestContext(sourceType);
                var treeResult = _componentCatalogApiClient.GetCatalogTree(
                    sourceType,
                    null,
                    requestContext.CompanyId,
                    requestContext.UserId,
                    requestContext.AccountId);
                if (!treeResult.IsSucc)
                {
                    return;
                }

                var remoteItemArray = treeResult.Data?["items"]?.ToObject<List<JObject>>() ?? new List<JObject>();
                var remoteVersionArray = treeResult.Data?["versions"]?.ToObject<List<JObject>>() ?? new List<JObject>();
                var entitlementByItemId = BuildEntitlementLookup(treeResult.Data, requestContext);
                var remoteVersionById = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                foreach (var version in remoteVersionArray)
                {
                    var versionId = version.Value<string>("id");
                    if (!string.IsNullOrWhiteSpace(versionId))
                    {
                        remoteVersionById[versionId] = version;
                    }
                }

                foreach (var item in remoteItemArray)
                {
                    var itemId = item.Value<string>("id");
                    if (string.IsNullOrWhiteSpace(itemId))
                    {
                        continue;
                    }

                    var latestVersionId = item.Value<string>("latestVersionId");
                    if (string.IsNullOrWhiteSpace(latestVersionId)
                        || !remoteVersionById.TryGetValue(latestVersionId, out var latestVersion))
                    {
                        continue;
                    }

                    JObject entitlement = null;
                    entitlementByItemId.TryGetValue(itemId, out entitlement);
                    if (entitlement == null
                        && string.Equals(sourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase)
                        && NeedsRemoteEntitlementLookup(item, latestVersion))
                    {
                        entitlement = TryGetRemoteEntitlement(itemId, requestContext);
                    }

                    // An item that appears twice in one source's tree keeps the later entry.
                    var remoteItem = BuildRemoteComponentItem(sourceType, userType, libName, item, latestVersion, entitlement);
                    var cacheKey = sourceType + ":" + itemId;
                    remoteItems[cacheKey] = remoteItem;
                }
            }
            catch (Exception)
            {
                // 远程构件属于增强入口，不影响构件库主流程。
            }
        }

        /// <summary>
        /// Returns the entitlement that applies to the current principal, or null for a blank id,
        /// an unsuccessful result or any exception.
        /// </summary>
        private JObject TryGetRemoteEntitlement(string itemId, RemoteRequestContext requestContext)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return null;
            }

            try
            {
                var result = _componentCatalogApiClient.QueryEntitlements(
                    itemId,
                    requestContext?.CompanyId,
                    requestContext?.UserId,
                    requestContext?.AccountId);
                if (!result.IsSucc)
                {
                    return null;
                }

                return ResolveApplicableEntitlement(result.Data, requestContext);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides whether a market item needs a separate entitlement request. The answer is no
        /// when an explicit download flag is present (whatever its value), when the item is free,
        /// when an explicit entitlement or purchase flag is present, or when the status is a
        /// recognized positive or negative word. Example: status "pending" with no flags and no
        /// zero price returns true; status "expired" returns false.
        /// </summary>
        private static bool NeedsRemoteEntitlementLookup(JObject item, JObject version)
        {
            var hasExplicitDownload = ReadNullableBoolean(item, "canDownload")
                ?? ReadNullableBoolean(item, "isDownloadable")
                ?? ReadNullableBoolean(item, "hasDownloadPermission")
                ?? ReadNullableBoolean(version, "canDownload")
                ?? ReadNullableBoolean(version, "isDownloadable")
                ?? ReadNullableBoolean(version, "hasDownloadPermission");
            if (hasExplicitDownload.HasValue)
            {
                return false;
            }

            if (ResolveRemoteIsFree(item, version))
            {
                return false;
            }

            var hasExplicitEntitlement = ReadNullableBoolean(item, "hasEntitlement")
                ?? ReadNullableBoolean(item, "isEntitled")
                ?? ReadNullableBoolean(item, "isPurchased")
                ?? ReadNullableBoolean(item, "purchased")
                ?? ReadNullableBoolean(version, "hasEntitlement")
                ?? ReadNullableBoolean(version, "isPurchased");
            if (hasExplicitEntitlement.HasValue)
            {
                return false;
            }

            var status = ResolveRemoteEntitlementStatus(item, version, null);
            return !IsPositiveEntitlementStatus(status) && !IsNegativeEntitlementStatus(status);
        }

        /// <summary>
        /// Builds a cache entry from catalog JSON, and the assignment order matters. The file name,
        /// major code and category names must be set before ResolveInstalledPath, which builds the
        /// expected path from them. The entitlement fields must be set before
        /// ResolveRemoteCanDownload, which reads them, and RelativePath before BuildLocalFilePath.
        /// Installed items are hashed on every refresh to detect updates.
        /// </summary>
        private RemoteComponentItemInfo BuildRemoteComponentItem(
            string sourceType,
            string userType,
            string libName,
            JObject item,
            JObject version,
            JObject entitlement = null)
        {
            var remoteItem = new RemoteComponentItemInfo();
            remoteItem.SourceType = sourceType;
            remoteItem.UserType = userType;
            remoteItem.ItemId = item.Value<string>("id") ?? string.Empty;
            remoteItem.VersionId = item.Value<string>("latestVersionId") ?? string.Empty;
            remoteItem.ComponentUuid = item.Value<string>("componentUuid") ?? string.Empty;
            remoteItem.MajorCode = item.Value<string>("majorCode") ?? string.Empty;
            remoteItem.Name = item.Value<string>("name") ?? string.Empty;
            remoteItem.DisplayName = item.Value<string>("displayName") ?? string.Empty;
            remoteItem.Description = item.Value<string>("description") ?? string.Empty;
            remoteItem.CatalogId = item.Value<string>("catalogId") ?? string.Empty;
            remoteItem.CompanyId = ResolveRemoteCompanyId(item);
            remoteItem.DownloadPermission = ResolveRemoteDownloadPermission(item, version);
            remoteItem.AccessMessage = ResolveRemoteAccessMessage(item, version);
            remoteItem.EntitlementStatus = ResolveRemoteEntitlementStatus(item, version, entitlement);
            remoteItem.GrantType = ResolveRemoteGrantType(item, version, entitlement);
            remoteItem.EntitlementMessage = ResolveRemoteEntitlementMessage(item, version, entitlement);
            remoteItem.IsPublic = ResolveRemoteIsPublic(item, version);
            remoteItem.IsFree = ResolveRemoteIsFree(item, version);
            remoteItem.HasEntitlement = ResolveRemoteHasEntitlement(item, version, entitlement);
            remoteItem.IsPurchased = ResolveRemoteIsPurchased(item, version, entitlement);
            remoteItem.Category = item.Value<string>("category") ?? string.Empty;
            remoteItem.CategoryName = item.Value<string>("categoryName") ?? string.Empty;
            remoteItem.SubCategoryName = item.Value<string>("subCategoryName") ?? string.Empty;
            // File name precedence: the version's package file name, then its file name, then the
            // item's file name, then the display name with ".lcpt" appended.
            remoteItem.FileName = version.Value<string>("packageFileName")
                ?? version.Value<string>("fileName")
                ?? item.Value<string>("fileName")
                ?? remoteItem.DisplayNameOrName + ".lcpt";
            remoteItem.VersionNo = version.Value<string>("versionNo") ?? string.Empty;
            remoteItem.RemoteHashCode = version.Value<string>("hashCode") ?? string.Empty;
            remoteItem.LibName = libName;
            remoteItem.LocalPath = ResolveInstalledPath(remoteItem);
            remoteItem.IsInstalled = !string.IsNullOrWhiteSpace(remoteItem.LocalPath) && File.Exists(remoteItem.LocalPath);
            remoteItem.LocalHashCode = remoteItem.IsInstalled ? GetHashCodeByPath(remoteItem.LocalPath) : null;
            // An update is offered only for installed items whose remote hash is known and differs
            // from the local one, ignoring case.
            remoteItem.IsUpdateAvailable = remoteItem.IsInstalled
                && !string.IsNullOrWhiteSpace(remoteItem.RemoteHashCode)
                && !string.Equals(remoteItem.LocalHashCode, remoteItem.RemoteHashCode, StringComparison.OrdinalIgnoreCase);
            remoteItem.CanDownload = ResolveRemoteCanDownload(remoteItem, item, version, entitlement);
            if (!remoteItem.CanDownload && string.IsNullOrWhiteSpace(remoteItem.AccessMessage))
            {
                remoteItem.AccessMessage = BuildRemoteAccessDeniedMessage(remoteItem);
            }
            // Installed items report their actual location relative to the library root; others
            // report where an install would put them.
            remoteItem.RelativePath = remoteItem.IsInstalled && !string.IsNullOrWhiteSpace(remoteItem.LocalPath)
                ? GetRelativeComponentPath(remoteItem.LocalPath)
                : BuildExpectedRelativePath(remoteItem);
            remoteItem.LocalFilePath = BuildLocalFilePath(remoteItem);
            return remoteItem;
        }

        /// <summary>
        /// First looks for a scanned definition, in any library, whose Uuid equals the item's
        /// ComponentUuid ignoring case, and returns its file path without checking that the file
        /// exists. Otherwise it returns the expected install path when that file exists, else null.
        /// The first step depends on ComDefDic from the last scan, so a file installed since then
        /// is found only by the expected-path step.
        /// </summary>
        private string ResolveInstalledPath(RemoteComponentItemInfo remoteItem)
        {
            if (!string.IsNullOrWhiteSpace(remoteItem.ComponentUuid))
            {
                foreach (var localDbInfo in _localDbInfoDic.Values)
                {
                    foreach (var comDefPair in localDbInfo.ComDefDic)
                    {
                        var comDefDataInfo = comDefPair.Value;
                        if (comDefDataInfo != null
                            && string.Equals(comDefDataInfo.Uuid, remoteItem.ComponentUuid, StringComparison.OrdinalIgnoreCase))
                        {
                            return comDefDataInfo.LocadFilePath;
                        }
                    }
                }
            }

            var expectedPath = Path.Combine(
                GetComponentLibraryRootPath(),
                BuildExpectedRelativePath(remoteItem));
            return File.Exists(expectedPath) ? expectedPath : null;
        }

        /// <summary>
        /// Relative to the library root, so the result starts with the library folder name.
        /// </summary>
        private string GetRelativeComponentPath(string localPath)
        {
            var comLibRootPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                    ?? AppContext.BaseDirectory,
                ComponentDefinitionManager.ComLibRootName);
            return FrameworkCompatibility.GetRelativePath(comLibRootPath, localPath);
        }

        /// <summary>
        /// Computes where an install places the file, relative to the library root: install root,
        /// major folder, category folder, subcategory folder, file name. Example: a system item
        /// with major code "X" that MajorCodeDic lacks, blank category and subcategory, and
        /// FileName "beam.lcpt" gives systemRoot\X\未分类\beam\beam.lcpt.
        /// </summary>
        private string BuildExpectedRelativePath(RemoteComponentItemInfo remoteItem)
        {
            string majorDir = SanitizePathSegment(ResolveMajorName(remoteItem.MajorCode ?? string.Empty) ?? string.Empty);
            if (string.IsNullOrWhiteSpace(majorDir))
            {
                majorDir = "未分类";
            }

            string categoryDir = SanitizePathSegment(remoteItem.CategoryName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(categoryDir))
            {
                categoryDir = "未分类";
            }

            string subCategoryDir = SanitizePathSegment(remoteItem.SubCategoryName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(subCategoryDir))
            {
                subCategoryDir = SanitizePathSegment(Path.GetFileNameWithoutExtension(remoteItem.FileName) ?? string.Empty);
            }
            if (string.IsNullOrWhiteSpace(subCategoryDir))
            {
                subCategoryDir = "未命名构件";
            }

            string fileName = string.IsNullOrWhiteSpace(remoteItem.FileName)
                ? remoteItem.DisplayNameOrName + ".lcpt"
                : remoteItem.FileName;
            return Path.Combine(
                GetRemoteInstallRootName(remoteItem),
                majorDir,
                categoryDir,
                subCategoryDir,
                fileName);
        }

        /// <summary>
        /// Makes the relative path start with the install root folder. With root "Sys",
        /// "Sys\A\b.lcpt" is returned as is while "A\b.lcpt" becomes "Sys\A\b.lcpt". The prefix
        /// test ignores case and accepts either separator; blank input returns null.
        /// </summary>
        private string BuildLocalFilePath(RemoteComponentItemInfo remoteItem)
        {
            var relativePath = remoteItem.RelativePath;
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            var rootName = GetRemoteInstallRootName(remoteItem);
            if (relativePath.StartsWith(rootName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith(rootName + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return relativePath;
            }

            return Path.Combine(rootName, relativePath);
        }

        /// <summary>
        /// Company and market requests are made on behalf of the signed-in user; system requests,
        /// and a null source type, get a context whose ids are all null.
        /// </summary>
        private static RemoteRequestContext GetRemoteRequestContext(string sourceType)
        {
            var userScoped = string.Equals(sourceType, SourceTypeCompany, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase);
            return new RemoteRequestContext
            {
                CompanyId = userScoped ? GetCurrentCompanyId() : null,
                UserId = userScoped ? GetCurrentUserId() : null,
                AccountId = userScoped ? GetCurrentAccountId() : null
            };
        }

        private static RemoteRequestContext GetRemoteRequestContext(RemoteComponentItemInfo remoteItem)
        {
            return GetRemoteRequestContext(remoteItem?.SourceType);
        }

        /// <summary>
        /// These getters return null when no user or account is signed in, which leaves the
        /// context's ids null.
        /// </summary>
        private static string GetCurrentCompanyId()
        {
            return AlbeDor.WebCore.Acs.User?.CompanyId;
        }

        private static string GetCurrentUserId()
        {
            return AlbeDor.WebCore.Acs.User?.Id;
        }

        private static string GetCurrentAccountId()
        {
            return AlbeDor.WebCore.Acs.Account?.Id;
        }

        /// <summary>
        /// Indexes entitlements by component item id, reading five possible payload keys in order.
        /// Entitlements owned by someone else, and those without an item id, are skipped. The first
        /// entitlement seen for an item is kept unless a later one has a positive status and
        /// replaces it. So "expired" followed by "active" keeps "active", and "active" followed by
        /// "expired" also keeps "active".
        /// </summary>
        private static Dictionary<string, JObject> BuildEntitlementLookup(JObject data, RemoteRequestContext requestContext)
        {
            var result = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            if (data == null)
            {
                return result;
            }

            foreach (var key in new[] { "entitlements", "componentEntitlements", "marketEntitlements", "authorizations", "componentAuthorizations" })
            {
                foreach (var entitlement in EnumerateObjects(data[key]))
                {
                    if (!IsEntitlementForCurrentPrincipal(entitlement, requestContext))
                    {
                        continue;
                    }

                    var itemId = ResolveEntitlementItemId(entitlement);
                    if (string.IsNullOrWhiteSpace(itemId))
                    {
                        continue;
                    }

                    if (!result.ContainsKey(itemId)
                        || IsPositiveEntitlementStatus(ResolveRemoteEntitlementStatus(null, null, entitlement)))
                    {
                        result[itemId] = entitlement;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the entitlement that applies: the first principal-matching one with a positive
        /// status across the known keys, otherwise the first principal-matching one. If the known
        /// keys yield nothing, the payload itself is enumerated, and in that pass the fallback
        /// becomes the last matching object rather than the first. Returns null when nothing
        /// matches.
        /// </summary>
        private static JObject ResolveApplicableEntitlement(JObject data, RemoteRequestContext requestContext)
        {
            JObject fallback = null;
            foreach (var key in new[] { "entitlements", "componentEntitlements", "marketEntitlements", "authorizations", "componentAuthorizations", "items", "value" })
            {
                foreach (var entitlement in EnumerateObjects(data?[key]))
                {
                    if (!IsEntitlementForCurrentPrincipal(entitlement, requestContext))
                    {
                        continue;
                    }
                    if (fallback == null)
                    {
                        fallback = entitlement;
                    }
                    if (IsPositiveEntitlementStatus(ResolveRemoteEntitlementStatus(null, null, entitlement)))
                    {
                        return entitlement;
                    }
                }
            }

            if (fallback == null)
            {
                foreach (var entitlement in EnumerateObjects(data))
                {
                    if (!IsEntitlementForCurrentPrincipal(entitlement, requestContext))
                    {
                        continue;
                    }
                    fallback = entitlement;
                    if (IsPositiveEntitlementStatus(ResolveRemoteEntitlementStatus(null, null, entitlement)))
                    {
                        return entitlement;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// An entitlement without any owner id applies to everyone. Otherwise it applies when any
        /// one of its user, company or account ids equals the context's, ignoring case. Example:
        /// userId "u1" and companyId "c1" against a context of user "u2" and company "c1" applies
        /// through the company. A null entitlement returns false.
        /// </summary>
        private static bool IsEntitlementForCurrentPrincipal(JObject entitlement, RemoteRequestContext requestContext)
        {
            if (entitlement == null)
            {
                return false;
            }

            var userId = entitlement.Value<string>("userId") ?? entitlement.Value<string>("ownerUserId");
            var companyId = entitlement.Value<string>("companyId") ?? entitlement.Value<string>("ownerCompanyId");
            var accountId = entitlement.Value<string>("accountId") ?? entitlement.Value<string>("ownerAccountId");
            if (string.IsNullOrWhiteSpace(userId)
                && string.IsNullOrWhiteSpace(companyId)
                && string.IsNullOrWhiteSpace(accountId))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(userId)
                && string.Equals(userId, requestContext?.UserId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(companyId)
                && string.Equals(companyId, requestContext?.CompanyId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return !string.IsNullOrWhiteSpace(accountId)
                && string.Equals(accountId, requestContext?.AccountId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flattens a payload into objects. Arrays yield their object elements. Objects yield,
        /// recursively, the objects under their "items" and "value" keys, or themselves when they
        /// have neither key. Null and other primitive tokens yield nothing. Example:
        /// {"items":[{...},{...}]} yields the two inner objects and not the wrapper.
        /// </summary>
        private static IEnumerable<JObject> EnumerateObjects(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                yield break;
            }
            if (token.Type == JTokenType.Array)
            {
                foreach (var child in token.Children<JObject>())
                {
                    yield return child;
                }
                yield break;
            }
            if (token.Type == JTokenType.Object)
            {
                var obj = (JObject)token;
                foreach (var child in EnumerateObjects(obj["items"]))
                {
                    yield return child;
                }
                foreach (var child in EnumerateObjects(obj["value"]))
                {
                    yield return child;
                }
                if (obj["items"] == null && obj["value"] == null)
                {
                    yield return obj;
                }
            }
        }

        /// <summary>
        /// First non-null of four possible id fields, or an empty string, which callers treat as
        /// having no id.
        /// </summary>
        private static string ResolveEntitlementItemId(JObject entitlement)
        {
            return entitlement?.Value<string>("componentItemId")
                ?? entitlement?.Value<string>("itemId")
                ?? entitlement?.Value<string>("componentId")
                ?? entitlement?.Value<string>("componentItemID")
                ?? string.Empty;
        }

        /// <summary>
        /// Owner company id from the first field present, or an empty string.
        /// </summary>
        private static string ResolveRemoteCompanyId(JObject item)
        {
            return item.Value<string>("companyId")
                ?? item.Value<string>("ownerCompanyId")
                ?? item.Value<string>("ownerId")
                ?? item.Value<string>("companyID")
                ?? string.Empty;
        }

        /// <summary>
        /// Download permission text from the item's fields first, then the version's; an empty
        /// string when none is present.
        /// </summary>
        private static string ResolveRemoteDownloadPermission(JObject item, JObject version)
        {
            return item.Value<string>("downloadPermission")
                ?? item.Value<string>("permission")
                ?? item.Value<string>("accessPermission")
                ?? version.Value<string>("downloadPermission")
                ?? version.Value<string>("permission")
                ?? string.Empty;
        }

        /// <summary>
        /// Access message from the item's fields first, then the version's; empty when none is
        /// present, which lets BuildRemoteComponentItem fill in a built message later.
        /// </summary>
        private static string ResolveRemoteAccessMessage(JObject item, JObject version)
        {
            return item.Value<string>("accessMessage")
                ?? item.Value<string>("authMessage")
                ?? item.Value<string>("permissionMessage")
                ?? version.Value<string>("accessMessage")
                ?? version.Value<string>("authMessage")
                ?? string.Empty;
        }

        /// <summary>
        /// Entitlement fields take precedence over item fields, which take precedence over version
        /// fields; callers pass (null, null, entitlement) to judge an entitlement on its own.
        /// Returns an empty string when no field is present.
        /// </summary>
        private static string ResolveRemoteEntitlementStatus(JObject item, JObject version, JObject entitlement)
        {
            return entitlement?.Value<string>("status")
                ?? entitlement?.Value<string>("entitlementStatus")
                ?? entitlement?.Value<string>("authStatus")
                ?? entitlement?.Value<string>("authorizationStatus")
                ?? entitlement?.Value<string>("purchaseStatus")
                ?? item?.Value<string>("entitlementStatus")
                ?? item?.Value<string>("authStatus")
                ?? item?.Value<string>("authorizationStatus")
                ?? item?.Value<string>("purchaseStatus")
                ?? version?.Value<string>("entitlementStatus")
                ?? version?.Value<string>("authStatus")
                ?? string.Empty;
        }

        /// <summary>
        /// Same precedence as the status lookup: entitlement, then item, then version.
        /// </summary>
        private static string ResolveRemoteGrantType(JObject item, JObject version, JObject entitlement)
        {
            return entitlement?.Value<string>("grantType")
                ?? entitlement?.Value<string>("entitlementType")
                ?? entitlement?.Value<string>("authType")
                ?? entitlement?.Value<string>("authorizationType")
                ?? item?.Value<string>("grantType")
                ?? item?.Value<string>("entitlementType")
                ?? item?.Value<string>("authType")
                ?? version?.Value<string>("grantType")
                ?? string.Empty;
        }

        /// <summary>
        /// Entitlement message, with the same entitlement-item-version precedence;
        /// BuildRemoteAccessDeniedMessage prefers it over the texts it builds.
        /// </summary>
        private static string ResolveRemoteEntitlementMessage(JObject item, JObject version, JObject entitlement)
        {
            return entitlement?.Value<string>("message")
                ?? entitlement?.Value<string>("entitlementMessage")
                ?? entitlement?.Value<string>("purchaseMessage")
                ?? entitlement?.Value<string>("authMessage")
                ?? item?.Value<string>("entitlementMessage")
                ?? item?.Value<string>("purchaseMessage")
                ?? item?.Value<string>("marketMessage")
                ?? version?.Value<string>("entitlementMessage")
                ?? string.Empty;
        }

        /// <summary>
        /// An explicit boolean wins, including false; otherwise the visibility text must be
        /// "public" or "open", ignoring case.
        /// </summary>
        private static bool ResolveRemoteIsPublic(JObject item, JObject version)
        {
            var explicitValue = ReadNullableBoolean(item, "isPublic")
                ?? ReadNullableBoolean(item, "publicVisible")
                ?? ReadNullableBoolean(item, "isPublicVisible")
                ?? ReadNullableBoolean(item, "public")
                ?? ReadNullableBoolean(item, "isOpen")
                ?? ReadNullableBoolean(version, "isPublic")
                ?? ReadNullableBoolean(version, "publicVisible");
            if (explicitValue.HasValue)
            {
                return explicitValue.Value;
            }

            var visibility = item?.Value<string>("visibility") ?? version?.Value<string>("visibility");
            return string.Equals(visibility, "public", StringComparison.OrdinalIgnoreCase)
                || string.Equals(visibility, "open", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An explicit boolean wins. Otherwise the item is free only when a price is present and
        /// not above zero: a price of 0 or "0" is free, and a missing price is not.
        /// </summary>
        private static bool ResolveRemoteIsFree(JObject item, JObject version)
        {
            var explicitValue = ReadNullableBoolean(item, "isFree")
                ?? ReadNullableBoolean(item, "free")
                ?? ReadNullableBoolean(item, "freeDownload")
                ?? ReadNullableBoolean(item, "isFreeDownload")
                ?? ReadNullableBoolean(version, "isFree")
                ?? ReadNullableBoolean(version, "free");
            if (explicitValue.HasValue)
            {
                return explicitValue.Value;
            }

            var price = ReadNullableDecimal(item, "price")
                ?? ReadNullableDecimal(item, "marketPrice")
                ?? ReadNullableDecimal(item, "salePrice")
                ?? ReadNullableDecimal(version, "price")
                ?? ReadNullableDecimal(version, "marketPrice");
            return price.HasValue && price.Value <= 0M;
        }

        /// <summary>
        /// Explicit flags on the item and version come before those on the entitlement, and a true
        /// flag still counts as false when the entitlement has expired. Without flags, a negative
        /// status gives false and a positive one gives true unless expired. Otherwise a positive
        /// grant type, such as owner, free or trial, decides.
        /// </summary>
        private static bool ResolveRemoteHasEntitlement(JObject item, JObject version, JObject entitlement)
        {
            var explicitValue = ReadNullableBoolean(item, "hasEntitlement")
                ?? ReadNullableBoolean(item, "isEntitled")
                ?? ReadNullableBoolean(item, "entitled")
                ?? ReadNullableBoolean(item, "hasAuthorization")
                ?? ReadNullableBoolean(item, "isAuthorized")
                ?? ReadNullableBoolean(item, "authorized")
                ?? ReadNullableBoolean(item, "owned")
                ?? ReadNullableBoolean(version, "hasEntitlement")
                ?? ReadNullableBoolean(version, "isEntitled")
                ?? ReadNullableBoolean(version, "isAuthorized")
                ?? ReadNullableBoolean(entitlement, "hasEntitlement")
                ?? ReadNullableBoolean(entitlement, "isEntitled")
                ?? ReadNullableBoolean(entitlement, "isAuthorized")
                ?? ReadNullableBoolean(entitlement, "authorized");
            if (explicitValue.HasValue)
            {
                return explicitValue.Value && !IsEntitlementExpired(entitlement);
            }

            var status = ResolveRemoteEntitlementStatus(item, version, entitlement);
            if (IsNegativeEntitlementStatus(status))
            {
                return false;
            }
            if (IsPositiveEntitlementStatus(status))
            {
                return !IsEntitlementExpired(entitlement);
            }

            var grantType = ResolveRemoteGrantType(item, version, entitlement);
            return IsPositiveGrantType(grantType) && !IsEntitlementExpired(entitlement);
        }

        /// <summary>
        /// An explicit purchase flag wins, subject to expiry; otherwise only a purchase-like grant
        /// type counts.
        /// </summary>
        private static bool ResolveRemoteIsPurchased(JObject item, JObject version, JObject entitlement)
        {
            var explicitValue = ReadNullableBoolean(item, "isPurchased")
                ?? ReadNullableBoolean(item, "purchased")
                ?? ReadNullableBoolean(item, "hasPurchased")
                ?? ReadNullableBoolean(version, "isPurchased")
                ?? ReadNullableBoolean(version, "purchased")
                ?? ReadNullableBoolean(entitlement, "isPurchased")
                ?? ReadNullableBoolean(entitlement, "purchased");
            if (explicitValue.HasValue)
            {
                return explicitValue.Value && !IsEntitlementExpired(entitlement);
            }

            var grantType = ResolveRemoteGrantType(item, version, entitlement);
            return IsPurchaseGrantType(grantType) && !IsEntitlementExpired(entitlement);
        }

        /// <summary>
        /// Decides download rights in this order. An explicit flag on item, version or entitlement
        /// wins outright, with no expiry check. Company items need a current company id. Market
        /// items are refused on a negative status, a negative permission or an expired entitlement;
        /// they are allowed when entitled, purchased or free, and otherwise follow a positive
        /// download permission. All other sources are allowed. Example: a market item with no
        /// flags, price 0 and no status is allowed because it is free.
        /// </summary>
        private static bool ResolveRemoteCanDownload(
            RemoteComponentItemInfo remoteItem,
            JObject item,
            JObject version,
            JObject entitlement)
        {
            var explicitValue = ReadNullableBoolean(item, "canDownload")
                ?? ReadNullableBoolean(item, "isDownloadable")
                ?? ReadNullableBoolean(item, "hasDownloadPermission")
                ?? ReadNullableBoolean(item, "isAuthorized")
                ?? ReadNullableBoolean(item, "authorized")
                ?? ReadNullableBoolean(version, "canDownload")
                ?? ReadNullableBoolean(version, "isDownloadable")
                ?? ReadNullableBoolean(version, "hasDownloadPermission")
                ?? ReadNullableBoolean(version, "isAuthorized")
                ?? ReadNullableBoolean(version, "authorized")
                ?? ReadNullableBoolean(entitlement, "canDownload")
                ?? ReadNullableBoolean(entitlement, "isDownloadable")
                ?? ReadNullableBoolean(entitlement, "hasDownloadPermission");
            if (explicitValue.HasValue)
            {
                return explicitValue.Value;
            }

            if (string.Equals(remoteItem.SourceType, SourceTypeCompany, StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(GetCurrentCompanyId());
            }

            if (string.Equals(remoteItem.SourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase))
            {
                if (IsNegativeEntitlementStatus(remoteItem.EntitlementStatus)
                    || IsNegativeDownloadPermission(remoteItem.DownloadPermission)
                    || IsEntitlementExpired(entitlement))
                {
                    return false;
                }
                if (remoteItem.HasEntitlement || remoteItem.IsPurchased || remoteItem.IsFree)
                {
                    return true;
                }
                return IsPositiveDownloadPermission(remoteItem.DownloadPermission);
            }

            return true;
        }

        /// <summary>
        /// JSON numbers convert directly; other tokens are read as text and parsed with
        /// decimal.TryParse, and unparseable text returns null.
        /// </summary>
        private static decimal? ReadNullableDecimal(JObject obj, string name)
        {
            var token = obj?[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                return token.Value<decimal>();
            }
            return decimal.TryParse(token.Value<string>(), out var value) ? value : (decimal?)null;
        }

        /// <summary>
        /// Accepts JSON booleans, "true"/"false" text, and integer text, where non-zero is true
        /// ("1" gives true, "0" false). It also accepts fixed positive and negative words, compared
        /// ignoring case. Anything else, such as "pending", returns null so the caller's ?? chain
        /// moves on to the next field.
        /// </summary>
        private static bool? ReadNullableBoolean(JObject obj, string name)
        {
            var token = obj?[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            var text = token.Value<string>();
            if (bool.TryParse(text, out var boolValue))
            {
                return boolValue;
            }
            if (int.TryParse(text, out var intValue))
            {
                return intValue != 0;
            }
            if (string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "allow", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "download", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "authorized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "entitled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "purchased", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "owned", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "granted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "active", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(text, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "n", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "deny", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "forbidden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "unauthorized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "expired", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "revoked", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Recognized positive status words, compared ignoring case; blank and unknown words count
        /// as neither positive nor negative.
        /// </summary>
        private static bool IsPositiveEntitlementStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }
            return string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "valid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "enabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "authorized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "entitled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "purchased", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "owned", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "granted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "normal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognized negative status words; an unknown word counts as neither, and
        /// NeedsRemoteEntitlementLookup relies on that to request a separate lookup.
        /// </summary>
        private static bool IsNegativeEntitlementStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }
            return string.Equals(status, "inactive", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "invalid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "disabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "denied", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "forbidden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "unauthorized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "unlicensed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "unpaid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "unpurchased", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Purchase-like grant types, plus owner, system, company, user, free and trial grants,
        /// count as positive.
        /// </summary>
        private static bool IsPositiveGrantType(string grantType)
        {
            if (string.IsNullOrWhiteSpace(grantType))
            {
                return false;
            }
            return IsPurchaseGrantType(grantType)
                || string.Equals(grantType, "owner", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "systemGrant", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "companyGrant", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "userGrant", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "free", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "trial", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPurchaseGrantType(string grantType)
        {
            if (string.IsNullOrWhiteSpace(grantType))
            {
                return false;
            }
            return string.Equals(grantType, "purchase", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "purchased", StringComparison.OrdinalIgnoreCase)
                || string.Equals(grantType, "paid", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Permission words that let a market item download when it has no entitlement, purchase or
        /// free flag; blank text is not positive.
        /// </summary>
        private static bool IsPositiveDownloadPermission(string permission)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                return false;
            }
            return string.Equals(permission, "allow", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "download", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "free", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "authorized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "entitled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "purchased", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "owned", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "paid" counts as a negative download permission here, whereas as a grant type it counts
        /// as a purchase.
        /// </summary>
        private static bool IsNegativeDownloadPermission(string permission)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                return false;
            }
            return string.Equals(permission, "deny", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "forbidden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "unauthorized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "purchaseRequired", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "notPurchased", StringComparison.OrdinalIgnoreCase)
                || string.Equals(permission, "paid", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the first expiry field present. A missing or unparseable value means not expired,
        /// and a parsed time is compared with the local DateTime.Now. A null entitlement is never
        /// expired.
        /// </summary>
        private static bool IsEntitlementExpired(JObject entitlement)
        {
            var expireText = entitlement?.Value<string>("endTime")
                ?? entitlement?.Value<string>("expireTime")
                ?? entitlement?.Value<string>("expiresAt")
                ?? entitlement?.Value<string>("validTo");
            return DateTime.TryParse(expireText, out var expireTime) && expireTime < DateTime.Now;
        }

        /// <summary>
        /// Status text for detail rows. Installed items are split into current, update available
        /// and update not permitted, the last worded differently for market items. Items not
        /// installed are either downloadable or get the no-access text. A null item returns an
        /// empty string.
        /// </summary>
        private static string GetRemoteInstallStatus(RemoteComponentItemInfo remoteItem)
        {
            if (remoteItem == null)
            {
                return string.Empty;
            }
            if (remoteItem.IsInstalled)
            {
                if (remoteItem.IsUpdateAvailable && !remoteItem.CanDownload)
                {
                    return string.Equals(remoteItem.SourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase)
                        ? "已安装/未授权更新"
                        : "已安装/无更新权限";
                }
                return remoteItem.IsUpdateAvailable ? "已安装/可更新" : "已安装/已是当前";
            }
            return remoteItem.CanDownload ? "未下载" : GetRemoteNoAccessStatus(remoteItem);
        }

        /// <summary>
        /// Without download rights, an installed item still offers to open its path and a missing
        /// one shows the no-access text; otherwise the caller's default action text is used.
        /// </summary>
        private static string GetRemoteActionText(RemoteComponentItemInfo remoteItem, string defaultText)
        {
            if (remoteItem == null)
            {
                return defaultText;
            }
            if (!remoteItem.CanDownload)
            {
                return remoteItem.IsInstalled ? "打开路径" : GetRemoteNoAccessStatus(remoteItem);
            }
            return defaultText;
        }

        /// <summary>
        /// Market items distinguish an expired entitlement, a free item that is not authorized, and
        /// a paid item that was not bought; every other source gets the generic no-permission text.
        /// </summary>
        private static string GetRemoteNoAccessStatus(RemoteComponentItemInfo remoteItem)
        {
            if (string.Equals(remoteItem?.SourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase))
            {
                if (IsNegativeEntitlementStatus(remoteItem.EntitlementStatus)
                    && string.Equals(remoteItem.EntitlementStatus, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    return "授权过期";
                }
                return remoteItem.IsFree ? "未授权" : "未购买";
            }
            return "无权限";
        }

        /// <summary>
        /// The service's entitlement message takes precedence over the built texts; the market
        /// wording follows GetRemoteNoAccessStatus.
        /// </summary>
        private static string BuildRemoteAccessDeniedMessage(RemoteComponentItemInfo remoteItem)
        {
            if (remoteItem == null)
            {
                return "无权限下载远程构件";
            }
            if (!string.IsNullOrWhiteSpace(remoteItem.EntitlementMessage))
            {
                return remoteItem.EntitlementMessage;
            }
            if (string.Equals(remoteItem.SourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase))
            {
                var status = GetRemoteNoAccessStatus(remoteItem);
                if (status == "授权过期")
                {
                    return "市场构件授权已过期：" + remoteItem.DisplayNameOrName;
                }
                return status == "未购买"
                    ? "市场构件未购买：" + remoteItem.DisplayNameOrName
                    : "市场构件未授权下载：" + remoteItem.DisplayNameOrName;
            }
            if (string.Equals(remoteItem.SourceType, SourceTypeCompany, StringComparison.OrdinalIgnoreCase))
            {
                return "无权限下载企业构件：" + remoteItem.DisplayNameOrName;
            }
            return "无权限下载" + GetRemoteInstallRootName(remoteItem) + "：" + remoteItem.DisplayNameOrName;
        }

        /// <summary>
        /// Message precedence: the result's error message, then its Info, then the fallback.
        /// </summary>
        private static string BuildRemoteAccessFailureMessage(RemoteComponentItemInfo remoteItem, CallResult result, string fallbackMessage)
        {
            string message = result?.Error?.Message ?? result?.Info ?? fallbackMessage;
            return BuildRemoteAccessFailureMessage(remoteItem, message, fallbackMessage);
        }

        /// <summary>
        /// The inner exception's message is appended after a separator unless the outer message
        /// already contains it.
        /// </summary>
        private static string BuildRemoteAccessFailureMessage(RemoteComponentItemInfo remoteItem, Exception exception, string fallbackMessage)
        {
            string message = exception?.Message ?? fallbackMessage;
            string innerMessage = exception?.InnerException?.Message;
            if (!string.IsNullOrWhiteSpace(innerMessage) && !message.Contains(innerMessage))
            {
                message += "：" + innerMessage;
            }
            return BuildRemoteAccessFailureMessage(remoteItem, message, fallbackMessage);
        }

        /// <summary>
        /// Company and market failures that look like authorization problems get a source-specific
        /// prefix; other messages pass through unchanged, and a blank message is replaced by the
        /// fallback.
        /// </summary>
        private static string BuildRemoteAccessFailureMessage(RemoteComponentItemInfo remoteItem, string message, string fallbackMessage)
        {
            message = string.IsNullOrWhiteSpace(message) ? fallbackMessage : message;
            if (string.Equals(remoteItem?.SourceType, SourceTypeCompany, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(message)
                && IsRemoteAuthFailureMessage(message))
            {
                return "企业构件下载鉴权失败：" + message;
            }
            if (string.Equals(remoteItem?.SourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(message)
                && IsRemoteAuthFailureMessage(message))
            {
                return "市场构件下载授权失败：" + message;
            }
            return message;
        }

        /// <summary>
        /// Example: "The remote server returned an error: (403) Forbidden." matches, while a
        /// message about a timeout does not. The English words are matched ignoring case, and
        /// status codes only in the " 403 " or "(403)" forms.
        /// </summary>
        private static bool IsRemoteAuthFailureMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }
            return message.Contains("权限")
                || message.Contains("授权")
                || message.Contains("未购买")
                || message.Contains("未授权")
                || message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
                || message.Contains(" 403 ")
                || message.Contains("(403)")
                || message.Contains(" 401 ")
                || message.Contains("(401)");
        }

        /// <summary>
        /// 查找本地构件对应的远程构件信息
        /// 优先按组件UUID匹配，避免同名构件误绑定
        /// </summary>
        private RemoteComponentItemInfo FindRemoteComponentInfo(LcComDefJsonDataInfo comDefDataInfo)
        {
            // The definition's Uuid is compared with both the remote ComponentUuid and ItemId,
            // ignoring case, and the first hit in cache order is returned; a blank Uuid finds
            // nothing.
            if (comDefDataInfo == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(comDefDataInfo.Uuid))
            {
                foreach (var remoteItem in _remoteComponentDic.Values)
                {
                    if (string.Equals(remoteItem.ComponentUuid, comDefDataInfo.Uuid, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(remoteItem.ItemId, comDefDataInfo.Uuid, StringComparison.OrdinalIgnoreCase))
                    {
                        return remoteItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 获取系统构件库显示名称
        /// </summary>
        /// <returns></returns>
        private static string GetSystemCatalogName()
        {
            // The system user-type label also names the system library folder, so the system
            // library is recognized by its folder name.
            return UserTypeSystemComponents;
        }

        /// <summary>
        /// True for the three folder names that remote installs write into.
        /// </summary>
        private static bool IsRemoteInstallLibrary(string userType)
        {
            return string.Equals(userType, UserTypeSystemComponents, StringComparison.OrdinalIgnoreCase)
                || string.Equals(userType, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase)
                || string.Equals(userType, UserTypeMarketComponents, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the three special folder names map to a user type; every other library gets an
        /// empty string, which GetComInfo passes on as the models' user type.
        /// </summary>
        private static string ResolveLocalLibraryUserType(string libName)
        {
            if (string.Equals(libName, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase))
            {
                return UserTypeCompanyComponents;
            }
            if (string.Equals(libName, UserTypeMarketComponents, StringComparison.OrdinalIgnoreCase))
            {
                return UserTypeMarketComponents;
            }
            if (string.Equals(libName, GetSystemCatalogName(), StringComparison.OrdinalIgnoreCase))
            {
                return UserTypeSystemComponents;
            }
            return string.Empty;
        }

        /// <summary>
        /// The source type decides first, after trimming and lowercasing, so " Company " maps to
        /// the company folder. When the source type is unknown the user type decides, and the
        /// system folder is the default, also for a null item.
        /// </summary>
        private static string GetRemoteInstallRootName(RemoteComponentItemInfo remoteItem)
        {
            if (remoteItem == null)
            {
                return GetSystemCatalogName();
            }
            switch (remoteItem.SourceType?.Trim().ToLowerInvariant())
            {
                case SourceTypeCompany:
                    return UserTypeCompanyComponents;
                case SourceTypeMarket:
                    return UserTypeMarketComponents;
                case SourceTypeSystem:
                    return GetSystemCatalogName();
            }
            if (string.Equals(remoteItem.UserType, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase))
            {
                return UserTypeCompanyComponents;
            }
            if (string.Equals(remoteItem.UserType, UserTypeMarketComponents, StringComparison.OrdinalIgnoreCase))
            {
                return UserTypeMarketComponents;
            }
            return GetSystemCatalogName();
        }

        /// <summary>
        /// Source label for detail rows; checks user type or source type for company and market,
        /// and labels everything else as a system cloud component.
        /// </summary>
        private static string GetRemoteComponentSourceText(RemoteComponentItemInfo remoteItem)
        {
            if (remoteItem == null)
            {
                return string.Empty;
            }
            if (string.Equals(remoteItem.UserType, UserTypeCompanyComponents, StringComparison.OrdinalIgnoreCase)
                || string.Equals(remoteItem.SourceType, SourceTypeCompany, StringComparison.OrdinalIgnoreCase))
            {
                return "企业云构件";
            }
            if (string.Equals(remoteItem.UserType, UserTypeMarketComponents, StringComparison.OrdinalIgnoreCase)
                || string.Equals(remoteItem.SourceType, SourceTypeMarket, StringComparison.OrdinalIgnoreCase))
            {
                return "市场构件";
            }
            return "系统云构件";
        }

        /// <summary>
        /// Root of all libraries, next to the executing assembly; AppContext.BaseDirectory is used
        /// when the assembly location has no directory.
        /// </summary>
        private static string GetComponentLibraryRootPath()
        {
            var programLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? AppContext.BaseDirectory;
            return System.IO.Path.Combine(programLocation, ComponentDefinitionManager.ComLibRootName);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so this can run
        /// before every install or sync.
        /// </summary>
        private static void EnsureRemoteComponentLibraries()
        {
            var comLibRootPath = GetComponentLibraryRootPath();
            Directory.CreateDirectory(comLibRootPath);
            Directory.CreateDirectory(System.IO.Path.Combine(comLibRootPath, GetSystemCatalogName()));
            Directory.CreateDirectory(System.IO.Path.Combine(comLibRootPath, UserTypeCompanyComponents));
            Directory.CreateDirectory(System.IO.Path.Combine(comLibRootPath, UserTypeMarketComponents));
        }

        private static void RefreshInstalledComponentIndex()
        {
            ComponentDefinitionManager.RefreshLocalComponentIndex(true);
        }

        /// <summary>
        /// 将专业编码转换为专业目录名称
        /// 如果是未知编码则原样返回
        /// </summary>
        /// <param name="majorCode"></param>
        /// <returns></returns>
        private static string ResolveMajorName(string majorCode)
        {
            // Blank input returns null, which callers replace with a default folder or major name.
            if (string.IsNullOrWhiteSpace(majorCode))
            {
                return null;
            }
            return ComponentDefinitionManager.MajorCodeDic.TryGetValue(majorCode, out var majorName)
                ? majorName
                : majorCode;
        }

        /// <summary>
        /// 去掉路径中非法字符，避免远程目录结构污染本地构件库
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SanitizePathSegment(string value)
        {
            // Trims, then replaces every character that is invalid in a file name with '_'; these
            // include directory separators, so "A/B" becomes "A_B" and a remote name cannot add
            // folder levels. Null and whitespace-only input is returned untouched, so callers
            // check for blank results. Dots survive, which is why callers also reject names made
            // only of dots.
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new System.Text.StringBuilder(value.Trim());
            foreach (var invalidChar in invalidChars)
            {
                builder.Replace(invalidChar, '_');
            }
            return builder.ToString();
        }

        /// <summary>
        /// 获取文件HashCode
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>

        public string GetHashCodeByPath(string path)
        {
            // Returns the SHA-1 of the file's bytes as 40 uppercase hexadecimal characters;
            // callers compare it with remote hashes ignoring case. The file is opened for reading
            // with read sharing, and a missing file throws.
            using (SHA1 sha = SHA1.Create())
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hashBytes = sha.ComputeHash(stream);
                    var sb = new StringBuilder();
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        sb.Append(hashBytes[i].ToString("X2"));
                    }

                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// 填充构件略图
        /// </summary>
        /// <param name="lcComDef"></param>
        public void FillShapeProviderThumbnail(LcComponentDefinition lcComDef)
        {
            // Only providers with no thumbnail or an empty Src are filled;
            // GetImageResourceByThumbnail can return null, and that null is then stored.
            for (int i = 0; i < lcComDef.Shape2dProviders.Count; i++)
            {
                var shape2dProvider = lcComDef.Shape2dProviders[i];
                if (shape2dProvider.Thumbnail == null || string.IsNullOrEmpty(shape2dProvider.Thumbnail.Src))
                {
                    lcComDef.Shape2dProviders[i].Thumbnail = GetImageResourceByThumbnail(lcComDef, shape2dProvider, shape2dProvider.Name);
                }
            }
        }

        /// <summary>
        /// 根据二维图形提供者的略图数据生成略图资源
        /// </summary>
        /// <param name="lcComDef"></param>
        /// <returns></returns>
        public ImageResource GetImageResourceByThumbnail(
            LcComponentDefinition lcComDef,
            Shape2dProviderSource shape2dProvider,
            string shapeProviderName)
        {
            // Requires at least one 3D provider whose last entry has a Base64 thumbnail, but
            // decodes the 2D provider's own Base64 data. The PNG is cached under the temp FYComImg
            // folder, named from the definition file's last-write time, its SubCategoryName and
            // the provider name, and an existing file is reused.
            if (lcComDef.Solid3dProviders.Count == 0
                || string.IsNullOrEmpty(shapeProviderName)
                || shape2dProvider.ThumbnailBase64 == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(lcComDef.Solid3dProviders.Last().ThumbnailBase64))
            {
                return null;
            }
            DateTime lastModified = File.GetLastWriteTime(lcComDef.FilePath);
            var tempPath = Path.GetTempPath();
            string FYComImgPath = Path.Combine(tempPath, "FYComImg");
            if (!Directory.Exists(FYComImgPath))
            {

                Directory.CreateDirectory(FYComImgPath);
            }
            var filePath_temp = Path.Combine(
                FYComImgPath,
                lastModified.ToString("yyyyMMdd_HHmmss")
                + "_" + lcComDef.SubCategoryName
                + "_" + shapeProviderName + ".png");
            if (!File.Exists(filePath_temp))
            {
                byte[] bytes = System.Convert.FromBase64String(shape2dProvider.ThumbnailBase64);
                File.WriteAllBytes(filePath_temp, bytes);
            }
            return new ImageResource(filePath_temp);
        }

        public ComLibCfg GetComLibCfg()
        {
            // Reads the configuration file with Newtonsoft.Json once and caches the object; while
            // the file is missing, each call returns null and tries again.
            if (_comLibCfg == null)
            {
                string comLibCfgPath = System.IO.Path.Combine(
                    System.IO.Path.Combine(Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location),
                    ComponentDefinitionManager.ComLibRootName),
                    "ComLibCfg.json");
                if (File.Exists(comLibCfgPath))
                {
                    string jsonString = File.ReadAllText(comLibCfgPath);
                    _comLibCfg = JsonConvert.DeserializeObject<ComLibCfg>(jsonString);
                }
            }
            return _comLibCfg;
        }

        /// <summary>
        /// 保存本地构件库搜索信息
        /// </summary>
        /// <param name="recentSearches"></param>
        public void SaveComLibCfg(List<string> recentSearches)
        {
            // Nothing is saved when no configuration was loaded. The searches are joined with
            // commas into RecentSearches on the cached object, which is the same object serialized
            // just after.
            var comLibCfg = GetComLibCfg();
            if (comLibCfg == null) return;
            comLibCfg.RecentSearches = string.Join(",", recentSearches);
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            var jsonText = System.Text.Json.JsonSerializer.Serialize(_comLibCfg, options);

            string comLibCfgPath = System.IO.Path.Combine(
                    System.IO.Path.Combine(Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location),
                    ComponentDefinitionManager.ComLibRootName),
                    "ComLibCfg.json");
            // 重新序列化，保留中文字符不转义
            var jsonDocument = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonText);
            // SerializeToUtf8Bytes produces bytes without a byte order mark, and WriteAllBytes
            // replaces the whole file with them.
            var utf8Bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(jsonDocument, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(
                    System.Text.Unicode.UnicodeRanges.All)
            });

            // 写入文件
            System.IO.File.WriteAllBytes(comLibCfgPath, utf8Bytes);
        }

        /// <summary>
        /// 保存构件库常用构件
        /// </summary>
        /// <param name="ele"></param>
        public void SaveCommonlyUsedComInfo(CommonlyUsed_Com_Cate ele)
        {

        }

        /// <summary>
        /// 保存构件库配置信息
        /// </summary>
        public void SaveInfo()
        {

        }
    }
}
