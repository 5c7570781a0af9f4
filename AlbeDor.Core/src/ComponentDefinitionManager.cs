using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AlbeDor.Core
{
    /// <summary>
    /// 构件定义管理：the registry of loaded component definitions (by Uuid), and reading
    /// definitions and documents from their JSON form. The local component library is the
    /// ComLibRootName folder beside the program: one folder per library, holding the component
    /// definition files (*.lcpt) under major, category and subcategory folders; each library keeps
    /// its SQLite index (ComLib.db) with the tables named here.
    /// </summary>
    public static class ComponentDefinitionManager
    {
        private static readonly ConcurrentDictionary<string, LcComponentDefinition> _definitions =
            new ConcurrentDictionary<string, LcComponentDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>构件库根目录 (beside the program).</summary>
        public const string ComLibRootName = "ComLib";
        /// <summary>构件主表</summary>
        public const string ComEleTableName = "Com_Category";
        /// <summary>自选构件表</summary>
        public const string CptionalComEleTableName = "Optional_ComDef";
        /// <summary>用户个人常用构件表</summary>
        public const string CommonlyUsedComCateTableName = "CommonlyUsed_Com_Cate";
        /// <summary>Extension of a component definition file.</summary>
        private const string ComponentFileExtension = ".lcpt";

        /// <summary>专业代码 → 专业名 (the name is also the major's folder in a library).</summary>
        public static Dictionary<string, string> MajorCodeDic { get; } = new Dictionary<string, string>
        {
            { "A", "建筑" },
            { "S", "结构" },
            { "W", "给排水" },
            { "H", "暖通" },
            { "E", "电气" },
        };

        /// <summary>专业名 → 专业代码, with the search choices for all majors and for MEP.</summary>
        public static Dictionary<string, string> MajorNameDic { get; } = new Dictionary<string, string>
        {
            { "全部", "All" },
            { "建筑", "A" },
            { "结构", "S" },
            { "给排水", "W" },
            { "暖通", "H" },
            { "电气", "E" },
            { "机电", "MEP" },
        };

        private static readonly object _libraryLock = new object();
        /// <summary>Library name → its definitions, in load order.</summary>
        private static readonly Dictionary<string, List<LcComponentDefinition>> _libraryDefs =
            new Dictionary<string, List<LcComponentDefinition>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Full file path → definition read from it.</summary>
        private static readonly ConcurrentDictionary<string, LcComponentDefinition> _defsByPath =
            new ConcurrentDictionary<string, LcComponentDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> _loadFailures = new List<string>();
        private static bool _localIndexLoaded;

        /// <summary>
        /// Once the categories and assemblies are registered: finds the definition classes of the
        /// registered assemblies, then reads the local component libraries.
        /// </summary>
        public static void Initialize()
        {
            ComponentDefClassManager.Initialize();
            RefreshLocalComponentIndex(false);
        }

        /// <summary>The folder of the local component libraries.</summary>
        private static string GetComLibRootPath()
        {
            string location = Path.GetDirectoryName(typeof(ComponentDefinitionManager).Assembly.Location)
                ?? AppContext.BaseDirectory;
            return Path.Combine(location, ComLibRootName);
        }

        private static string NormalizeSeparators(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The full path of a component file: a relative path is taken under the component library
        /// root; null or empty is returned as it is.
        /// </summary>
        public static string ResolveComponentFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return filePath;
            string path = NormalizeSeparators(filePath.Trim());
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(GetComLibRootPath(), path));
        }

        /// <summary>Whether two (relative) component paths name the same file, whichever separators and case they use.</summary>
        public static bool IsSameComponentFilePath(string path1, string path2)
        {
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
                return false;
            string Normalize(string p) => NormalizeSeparators(p.Trim()).TrimStart('.', Path.DirectorySeparatorChar);
            return string.Equals(Normalize(path1), Normalize(path2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The major folders of a library to read, in order (专业名 of each major code).</summary>
        public static List<string> GetComponentLoadCfg()
        {
            return MajorCodeDic.Values.ToList();
        }

        /// <summary>The component files that failed to load in the last refresh, one a line; empty when none.</summary>
        public static string GetComponentLoadFailures()
        {
            lock (_libraryLock)
            {
                return string.Join(Environment.NewLine, _loadFailures);
            }
        }

        /// <summary>
        /// Reads the definitions of every library under the component library root and registers
        /// them; already read unless forced.
        /// </summary>
        public static void RefreshLocalComponentIndex(bool force)
        {
            lock (_libraryLock)
            {
                if (_localIndexLoaded && !force)
                    return;
                _localIndexLoaded = true;
                _loadFailures.Clear();
                _libraryDefs.Clear();
                string root = GetComLibRootPath();
                if (!Directory.Exists(root))
                    return;
                foreach (var libDir in Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
                {
                    var defs = new List<LcComponentDefinition>();
                    foreach (var filePath in Directory.GetFiles(libDir, "*" + ComponentFileExtension, SearchOption.AllDirectories))
                    {
                        try
                        {
                            var def = LoadFile(filePath, null);
                            if (def != null)
                                defs.Add(def);
                        }
                        catch (Exception ex)
                        {
                            _loadFailures.Add($"{filePath}: {ex.Message}");
                        }
                    }
                    _libraryDefs[Path.GetFileName(libDir)] = defs;
                }
            }
        }

        /// <summary>Library name → the definitions read from it.</summary>
        public static Dictionary<string, List<LcComponentDefinition>> GetAllLibraryDefs()
        {
            lock (_libraryLock)
            {
                return _libraryDefs.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The given definitions of one library, grouped by the folder under the library they were
        /// read from (the major's folder); definitions read from elsewhere are left out.
        /// </summary>
        public static Dictionary<string, List<LcComponentDefinition>> LoadSingleLibraryDefs(List<LcComponentDefinition> defs, string libName)
        {
            var result = new Dictionary<string, List<LcComponentDefinition>>();
            string libPath = Path.Combine(GetComLibRootPath(), libName) + Path.DirectorySeparatorChar;
            foreach (var def in defs ?? new List<LcComponentDefinition>())
            {
                if (string.IsNullOrEmpty(def?.FilePath) || !def.FilePath.StartsWith(libPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                string rest = def.FilePath.Substring(libPath.Length);
                int sep = rest.IndexOf(Path.DirectorySeparatorChar);
                if (sep <= 0)
                    continue;
                string key = rest.Substring(0, sep);
                if (!result.TryGetValue(key, out var list))
                    result[key] = list = new List<LcComponentDefinition>();
                list.Add(def);
            }
            return result;
        }

        /// <summary>A new definition of the category with a new Uuid.</summary>
        public static LcComponentDefinition CreateComDef(LcCategory category)
        {
            var def = ComponentDefClassManager.CreateComponentDefinition(category, null, null);
            def.Uuid = Guid.NewGuid().ToString();
            return def;
        }

        /// <summary>
        /// The values of the named top-level fields of a JSON file: strings as they are, other
        /// values as their JSON text; fields that are missing or null are left out.
        /// </summary>
        public static Dictionary<string, string> GetMultipleFields(string jsonFilePath, params string[] fieldNames)
        {
            var result = new Dictionary<string, string>();
            var wanted = new HashSet<string>(fieldNames ?? new string[0]);
            using (var stream = OpenJsonStream(jsonFilePath))
            using (var jsonDoc = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true }))
            {
                if (jsonDoc.RootElement.ValueKind != JsonValueKind.Object)
                    return result;
                foreach (var prop in jsonDoc.RootElement.EnumerateObject())
                {
                    if (!wanted.Contains(prop.Name) || result.ContainsKey(prop.Name))
                        continue;
                    switch (prop.Value.ValueKind)
                    {
                        case JsonValueKind.Null:
                        case JsonValueKind.Undefined:
                            break;
                        case JsonValueKind.String:
                            result[prop.Name] = prop.Value.GetString();
                            break;
                        default:
                            result[prop.Name] = prop.Value.GetRawText();
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>The file as a stream of its JSON text, unpacking it when it is gzip-compressed.</summary>
        private static Stream OpenJsonStream(string filePath)
        {
            var fileStream = File.OpenRead(filePath);
            if (JsonCompressUtil.IsGZipCompressed(fileStream))
                return new GZipStream(fileStream, CompressionMode.Decompress);
            return fileStream;
        }

        /// <summary>The definition read from this file, reading and registering it the first time.</summary>
        public static LcComponentDefinition GetDefByPath(string filePath, Action<string> progress)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;
            string fullPath = ResolveComponentFilePath(filePath);
            if (_defsByPath.TryGetValue(fullPath, out var def))
                return def;
            return LoadFile(fullPath, progress);
        }

        /// <summary>
        /// Reads a component definition file and registers the definition; one inside a library
        /// under the component library root is also listed with that library.
        /// </summary>
        public static LcComponentDefinition Load(string filePath, Action<string> progress)
        {
            string fullPath = ResolveComponentFilePath(filePath);
            var def = LoadFile(fullPath, progress);
            if (def == null)
                return null;
            string root = GetComLibRootPath() + Path.DirectorySeparatorChar;
            if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                string rest = fullPath.Substring(root.Length);
                int sep = rest.IndexOf(Path.DirectorySeparatorChar);
                if (sep > 0)
                    AddToLibrary(rest.Substring(0, sep), def);
            }
            return def;
        }

        private static LcComponentDefinition LoadFile(string fullPath, Action<string> progress)
        {
            progress?.Invoke("正在读取构件定义...");
            Dictionary<string, PropertyObject> dict;
            using (var stream = OpenJsonStream(fullPath))
            {
                dict = ParseJsonDictionaryFromStream(stream);
            }
            progress?.Invoke("正在加载构件定义...");
            var def = Load(dict, dict?.GetString("SerializationVersion"));
            if (def == null)
                return null;
            def.FilePath = fullPath;
            SetLcComDef(def);
            _defsByPath[fullPath] = def;
            return def;
        }

        private static void AddToLibrary(string libName, LcComponentDefinition def)
        {
            lock (_libraryLock)
            {
                if (!_libraryDefs.TryGetValue(libName, out var list))
                    _libraryDefs[libName] = list = new List<LcComponentDefinition>();
                list.RemoveAll(d => string.Equals(d.Uuid, def.Uuid, StringComparison.OrdinalIgnoreCase));
                list.Add(def);
            }
        }

        /// <summary>
        /// Reads the component definition files (*.lcpt) packed in a library zip (*.lclib) and
        /// lists them as the library named after the zip file.
        /// </summary>
        public static void LoadLibraryZip(string zipPath)
        {
            string libName = Path.GetFileNameWithoutExtension(zipPath);
            using (var zip = new ZipArchive(File.OpenRead(zipPath), ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    if (!entry.FullName.EndsWith(ComponentFileExtension, StringComparison.OrdinalIgnoreCase))
                        continue;
                    Dictionary<string, PropertyObject> dict;
                    using (var stream = entry.Open())
                    {
                        dict = ParseJsonDictionaryFromStream(stream);
                    }
                    var def = Load(dict, dict?.GetString("SerializationVersion"));
                    if (def == null)
                        continue;
                    SetLcComDef(def);
                    AddToLibrary(libName, def);
                }
            }
        }

        /// <summary>Parses a JSON document (a drawing, a component) into its PropertyObject tree.</summary>
        public static Dictionary<string, PropertyObject> ParseJsonDictionaryFromStream(Stream stream)
        {
            using (var jsonDoc = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true }))
            {
                return jsonDoc.RootElement.ConvertToDictionaryObject();
            }
        }

        /// <summary>
        /// Creates a definition of the class its "ClassName" (or category and name) selects and
        /// fills it from the dictionary.
        /// </summary>
        public static LcComponentDefinition Load(Dictionary<string, PropertyObject> dict, string serializationVersion)
        {
            if (dict == null || dict.Count == 0)
                return null;
            var category = LcCategoryManager.GetCategory(dict.GetString("Category"));
            var definition = category != null
                ? ComponentDefClassManager.CreateComponentDefinition(category, dict.GetString("ClassName"), dict.GetString("Name"))
                : new GeneralComponentDefinition();
            definition.FromDictionary(dict);
            return definition;
        }

        /// <summary>Registers the definition under its Uuid (a later one replaces an earlier one).</summary>
        public static void SetLcComDef(LcComponentDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Uuid))
                return;
            _definitions[definition.Uuid] = definition;
        }

        /// <summary>Whether a definition with this Uuid is registered, and which.</summary>
        public static bool CheckIsLoadLcComDef(string uuid, out LcComponentDefinition definition)
        {
            definition = null;
            return !string.IsNullOrWhiteSpace(uuid) && _definitions.TryGetValue(uuid, out definition) && definition != null;
        }

        public static LcComponentDefinition Get(string uuid)
        {
            return CheckIsLoadLcComDef(uuid, out var definition) ? definition : null;
        }

        /// <summary>Definitions of a category; a null or empty subcategory matches all of them.</summary>
        public static IEnumerable<LcComponentDefinition> Get(string categoryKey, string subCategoryName)
        {
            return _definitions.Values.Where(d => d.Category?.Key == categoryKey
                && (string.IsNullOrEmpty(subCategoryName) || d.SubCategoryName == subCategoryName));
        }

        public static IEnumerable<LcComponentDefinition> GetAll()
        {
            return _definitions.Values.ToList();
        }

        /// <summary>
        /// Definitions whose instances in the open document must be pointed at a newly read copy;
        /// the insert-component action rebinds them and then clears the list.
        /// </summary>
        public static HashSet<LcComponentDefinition> NeedRefLcComponentDefinitions { get; } = new HashSet<LcComponentDefinition>();

        /// <summary>The loaded definitions of one major (discipline code).</summary>
        public static IEnumerable<LcComponentDefinition> GetByMajor(string major)
        {
            return _definitions.Values.Where(d => d.Major == major).ToList();
        }

        /// <summary>
        /// Writes the definitions as a library zip (*.lclib, one *.lcpt per definition) that
        /// LoadLibraryZip reads back; a null path writes the built-in library under the
        /// component library root.
        /// </summary>
        public static void SaveBuiltinDefs(List<LcComponentDefinition> defs, string zipPath)
        {
            zipPath = zipPath ?? Path.Combine(GetComLibRootPath(), BuiltinLibraryName + ".lclib");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
            {
                foreach (var def in defs)
                {
                    var entry = zip.CreateEntry(def.Uuid + ComponentFileExtension);
                    using (var stream = entry.Open())
                    using (var writer = new Utf8JsonWriter(stream))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("SerializationVersion", "1.0");
                        foreach (var kv in def.ToDictionary())
                        {
                            if (kv.Key == "SerializationVersion")
                                continue;
                            writer.WritePropertyObject(kv.Key, kv.Value, null);
                        }
                        writer.WriteEndObject();
                    }
                }
            }
        }

        private const string BuiltinLibraryName = "Builtin";
    }
}
