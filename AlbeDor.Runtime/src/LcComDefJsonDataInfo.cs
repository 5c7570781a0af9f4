/*
 * Holds the display metadata of one .lcdef component definition and the local path used to load
 * the full definition. Instances are filled either from a category record with a given path, or by
 * finding the category whose relative file path matches a resolved file path under the library
 * root. The full definition is not kept here: each read of ComponentDefinition resolves the path
 * and asks ComponentDefinitionManager for it. Static helpers read a thumbnail string or chosen
 * fields straight from a definition file.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// 构件定义JSON数据信息类
/// 负责解析和管理.lcdef构件定义文件的元数据信息
/// 包括构件的基本信息、缩略图、分类等元数据
/// </summary>
public class LcComDefJsonDataInfo
{
    /// <summary>
    /// 数据是否已加载
    /// 标识构件定义数据是否已经从文件中读取
    /// </summary>
    public bool IsLoaded { get; set; }

    /// <summary>
    /// 构件唯一标识符
    /// 全局唯一的构件ID，用于构件识别和引用
    /// </summary>
    public string Uuid { get; set; }
    
    /// <summary>
    /// 专业代码
    /// 构件所属的专业类别代码，如建筑、结构、水暖电等
    /// </summary>
    public string Major { get; set; }
    
    /// <summary>
    /// 构件名称
    /// 构件的标识名称，通常用于代码中引用
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// 显示名称
    /// 构件在用户界面中显示的名称，支持国际化
    /// </summary>
    public string DisplayName { get; set; }
    
    /// <summary>
    /// 构件描述
    /// 构件的详细说明文本，可支持HTML格式
    /// </summary>
    public string Description { get; set; }
    
    /// <summary>
    /// 分类编码
    /// 构件分类的数字编码，用于分类管理
    /// </summary>
    public string Category { get; set; }
    
    /// <summary>
    /// 分类显示名称
    /// 构件分类的显示名称，用于用户界面显示
    /// </summary>
    public string CategoryName { get; set; }
    
    /// <summary>
    /// 构件缩略图URI
    /// 构件的预览图文件路径或URI
    /// </summary>
    public string Thumbnail { get; set; }

    /// <summary>
    /// Shape2d渲染时使用的缩略图
    /// </summary>
    public string Shape2dProviderDefaultThumbnail { get; set; }

    /// <summary>
    /// 子分类显示名称
    /// 构件分类的子分类显示名称
    /// </summary>
    public string SubCategoryName { get; set; }
    /// <summary>
    /// 生成当前数据功能类时的 .lcdef 构件文件本地路径。
    /// </summary>
    public string LocadFilePath { get; set; }
    /// <summary>
    /// 构件来源类型。
    /// 用于区分普通自定义构件与远端构件。
    /// </summary>
    public string FromType { get; set; }

    /// <summary>
    /// 构件库名称。
    /// </summary>
    public string LibName { get; set; }

    /// <summary>
    /// 构件定义实体对象
    /// 实际的构件数据对象，包含完整的几何信息和用户数据
    /// 通过LocadFilePath路径读取并创建
    /// </summary>
    private LcComponentDefinition _ComponentDefinition { get; set; }

    /// <summary>
    /// 构件定义实体对象
    /// 实际的构件数据对象，包含完整的几何信息和用户数据
    /// 通过LocadFilePath路径读取并创建
    /// </summary>
    public LcComponentDefinition ComponentDefinition
    {
        // Each read overwrites LocadFilePath with its resolved full path and then looks the
        // definition up by that path, so reading this property changes LocadFilePath and repeats
        // the lookup every time.
        get
        {
            // 将 LocadFilePath 统一转换为完整物理路径，后续读取会使用该值。
            LocadFilePath = ComponentDefinitionManager.ResolveComponentFilePath(LocadFilePath);
            return AlbeDor.Core.ComponentDefinitionManager.GetDefByPath(LocadFilePath, null);
        }
    }
    #region 静态方法
    /// <summary>
    /// 获取LCDEF文件中的thumbnail字段值
    /// </summary>
    /// <param name="jsonFilePath">JSON文件路径</param>
    /// <returns>thumbnail字段的值，如果不存在则返回null</returns>
    public static string GetLastThumbnailBase64(string jsonFilePath)
    {
        // Stays null when no Thumbnail string is found inside a Shape2dProviders array.
        string thumbnailValue = null;
        
        // 读取文件内容为字节数组
        byte[] jsonBytes = File.ReadAllBytes(jsonFilePath);
        // The file is scanned token by token with a forward-only reader; a missing file or
        // malformed JSON throws rather than returning null.
        var reader = new Utf8JsonReader(jsonBytes);
        
        // Scan state: whether the reader is inside the Shape2dProviders array, how many arrays
        // deep it is with that array counted as 1, and the latest property name seen at any depth.
        bool foundShape2dProviders = false;
        int bracketLevel = 0;
        string currentProperty = null;
        
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.PropertyName:
                    currentProperty = reader.GetString();
                    
                    // 检查是否到达Shape2dProviders数组
                    if (currentProperty == "Shape2dProviders")
                    {
                        // 读取数组开始
                        reader.Read();
                        // The extra Read consumes the array's own StartArray token, so the
                        // StartArray case below never sees it and the level is set to 1 here; if
                        // the value is not an array the flag stays false.
                        if (reader.TokenType == JsonTokenType.StartArray)
                        {
                            foundShape2dProviders = true;
                            bracketLevel = 1;
                        }
                    }
                    break;
                    
                // Arrays nested inside the providers raise the level, so strings inside them fail
                // the level-1 check.
                case JsonTokenType.StartArray:
                    if (foundShape2dProviders)
                    {
                        bracketLevel++;
                    }
                    break;
                    
                case JsonTokenType.EndArray:
                    if (foundShape2dProviders)
                    {
                        bracketLevel--;
                        // Level 0 is the closing bracket of Shape2dProviders itself; scanning goes
                        // on, but later strings are taken only if another Shape2dProviders array
                        // appears.
                        if (bracketLevel == 0)
                        {
                            // 已经读完Shape2dProviders数组的所有内容
                            foundShape2dProviders = false;
                        }
                    }
                    break;
                    
                case JsonTokenType.String:
                    // Objects do not change the level, so a Thumbnail string directly in any
                    // provider object counts. Example: [{"Thumbnail":"a"},{"Thumbnail":"b"}]
                    // yields "b"; a non-string Thumbnail value is ignored.
                    if (foundShape2dProviders && bracketLevel == 1 && currentProperty == "Thumbnail")
                    {
                        // 记录Shape2dProviders数组中出现的Thumbnail字段，保留最后一个
                        thumbnailValue = reader.GetString();
                    }
                    break;
            }
        }
        
        return thumbnailValue;
    }

    /// <summary>
    /// 同时获取多个字段的值，一次性解析JSON文件
    /// </summary>
    /// <param name="jsonFilePath">JSON文件路径</param>
    /// <param name="fieldNames">要获取的字段名称数组</param>
    /// <returns>字段名和字段值的键值对字典</returns>
    public static Dictionary<string, string> GetMultipleFields(string jsonFilePath, params string[] fieldNames)
    {
        // Delegates entirely to ComponentDefinitionManager.GetMultipleFields, so missing-field and
        // error behaviour is that method's.
        return ComponentDefinitionManager.GetMultipleFields(jsonFilePath, fieldNames);
    }
    #endregion
    /// <summary>
    /// Leaves every property at its default: null for strings and false for IsLoaded.
    /// </summary>
    public LcComDefJsonDataInfo()
    {
    }

    /// <summary>
    /// Copies the category's metadata, putting its base64 thumbnail into
    /// Shape2dProviderDefaultThumbnail, and marks the source as LocalLib; the path is stored as
    /// given and resolved only when ComponentDefinition is read. IsLoaded is not set.
    /// </summary>
    public LcComDefJsonDataInfo(Com_Category comCategory,string localFilePath)
    {
        this.Uuid = comCategory.ComDefUUid;
        this.Major = comCategory.MajorCode;
        this.Name = comCategory.Name;
        this.DisplayName = comCategory.DisplayName;
        this.Description = comCategory.Description;
        this.Category = comCategory.Category;
        this.CategoryName = comCategory.CategoryName;
        this.Thumbnail = comCategory.Thumbnail;
        this.Shape2dProviderDefaultThumbnail = comCategory.ThumbnailBase64;
        this.SubCategoryName = comCategory.SubCategoryName;
        LocadFilePath = localFilePath;
        this.FromType = AlbeDor.Core.FromType.LocalLib.ToString();
        this.LibName = comCategory.LibName;
    }



    /// <summary>
    /// 构造函数 - 从构件定义文件创建数据信息对象
    /// </summary>
    /// <param name="jsonFilePath">构件定义文件路径</param>
    public LcComDefJsonDataInfo(string jsonFilePath,List<Com_Category> com_Categorys)
    {
        // Resolved first, so that the relative path is taken from the full form.
        jsonFilePath = ComponentDefinitionManager.ResolveComponentFilePath(jsonFilePath);
        // The library root is the executing assembly's folder joined with ComLibRootName; the
        // file's path relative to that root is compared with each category's FilePath_Relative
        // through IsSameComponentFilePath, and the first match wins.
        string datapath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), ComponentDefinitionManager.ComLibRootName);
        string filePath_Relative = FrameworkCompatibility.GetRelativePath(datapath, jsonFilePath);
        Com_Category com_Category = com_Categorys.FirstOrDefault(m => ComponentDefinitionManager.IsSameComponentFilePath(m.FilePath_Relative, filePath_Relative));
        // With no matching category every property, LocadFilePath included, stays null. Unlike the
        // category constructor, this one sets neither LibName nor Shape2dProviderDefaultThumbnail.
        if (com_Category is not null)
        {
            this.Uuid = com_Category.ComDefUUid;
            this.Major = com_Category.MajorCode;
            this.Name = com_Category.Name;
            this.DisplayName = com_Category.DisplayName;
            this.Description = com_Category.Description;
            this.Category = com_Category.Category;
            this.CategoryName = com_Category.CategoryName;
            this.Thumbnail = com_Category.Thumbnail;
            this.SubCategoryName = com_Category.SubCategoryName;
            LocadFilePath = jsonFilePath;
            LocadFilePath = jsonFilePath;
            this.FromType = AlbeDor.Core.FromType.LocalLib.ToString();
        }
    }
    /// <summary>
    /// 远端 LOCAD 文件中读取的值既可能是对象、数组、字符串，也可能是数字或布尔值。
    /// 为了让小类名称、类别、图层、描述等字段在同步到 `LcComDefJsonDataInfo` 时尽量完整，
    /// 这里统一把 `JsonElement` 转成字符串；对象和数组则保留原始 JSON 文本方便后续展示与落库。
    /// </summary>
    private static string TryGetString(JsonElement root, string propertyName)
    {
        // A missing property gives null; a present one, even a JSON null, goes through the element
        // overload.
        if (!root.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return TryGetString(property);
    }

    private static string TryGetString(JsonElement element)
    {
        // Strings come back unquoted, numbers as written (3.50 stays "3.50"), booleans as "True"
        // or "False", and arrays or objects as raw JSON text; null and undefined give null.
        return element.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.Array => element.GetRawText(),
            JsonValueKind.Object => element.GetRawText(),
            JsonValueKind.False => bool.FalseString,
            JsonValueKind.True => bool.TrueString,
            _ => element.GetRawText()
        };
    }
}
