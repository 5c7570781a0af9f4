/*
 * Stores typed settings sections in one JSON file per scope, and ScopedSettingsPathOptions maps a
 * scope (plus a root directory for projects) to an absolute file path. LoadSection and SaveSection
 * each resolve the path, take a process-wide lock keyed by that path, and read through
 * ReadDocument, which enforces the schema version. Saving is read-modify-write: the whole document
 * is reloaded, one section is replaced, and the full file is rewritten through a temporary file,
 * so other sections survive. Apart from argument checks, failures surface as
 * ScopedSettingsPersistenceException.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrato.Core.FsSettings;

/// <summary>
/// JSON 文件作用域设置存储（线程安全，全量重写）。
/// </summary>
/// <remarks>
/// 文件格式示例：
/// <code>
/// {
///   "schemaVersion": 1,
///   "sections": {
///     "debugStats": {
///       "showMode": "毫秒",
///       "timeFormat": "0.000"
///     }
///   }
/// }
/// </code>
/// </remarks>
public sealed class JsonScopedSettingsStore : IScopedSettingsStore
{
    private const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Static, so every store instance shares one lock per path. Keys compare case-insensitively,
    /// so differently cased spellings of one path get the same lock. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks =
        new ConcurrentDictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used both for section values and for the document. Relaxed escaping writes non-ASCII text,
    /// such as the values in the example, as is rather than as escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly ScopedSettingsPathOptions _pathOptions;

    /// <summary>
    /// 初始化 JSON 存储。
    /// </summary>
    /// <param name="pathOptions">路径解析配置。</param>
    /// <exception cref="System.ArgumentNullException">路径配置为空时抛出。</exception>
    public JsonScopedSettingsStore(ScopedSettingsPathOptions pathOptions)
    {
        _pathOptions = pathOptions ?? throw new System.ArgumentNullException(nameof(pathOptions));
    }

    /// <inheritdoc />
    public T LoadSection<T>(SettingsScope scope, string sectionKey, string? projectRoot = null)
    {
        ValidateSectionKey(sectionKey);

        // Resolved outside the try block, so argument errors from path resolution reach the caller
        // unwrapped.
        var filePath = _pathOptions.ResolveFilePath(scope, projectRoot);
        var fileLock = FileLocks.GetOrAdd(filePath, static _ => new object());

        lock (fileLock)
        {
            // A missing file is not an error. The result is default(T): null for classes, zero or
            // false for value types.
            if (!File.Exists(filePath))
            {
                return default;
            }

            try
            {
                var document = ReadDocument(filePath);
                // An absent section also yields default(T), so callers cannot tell a missing file
                // from a missing section.
                if (!document.Sections.TryGetValue(sectionKey, out var element))
                {
                    return default;
                }

                // Uses the same options as SaveSection, so camelCase property names round-trip.
                return System.Text.Json.JsonSerializer.Deserialize<T>(element, SerializerOptions);
            }
            catch (ScopedSettingsPersistenceException)
            {
                // Rethrown as is, so it is not wrapped twice.
                throw;
            }
            catch (System.Exception ex)
            {
                // Wraps everything else under the read label, including malformed JSON, an
                // unsupported schema version raised by ReadDocument, and IO errors.
                throw new ScopedSettingsPersistenceException("读取", filePath, ex);
            }
        }
    }

    /// <inheritdoc />
    public void SaveSection<T>(SettingsScope scope, string sectionKey, T value, string? projectRoot = null)
    {
        ValidateSectionKey(sectionKey);
        if (value is null)
        {
            throw new System.ArgumentNullException(nameof(value));
        }

        var filePath = _pathOptions.ResolveFilePath(scope, projectRoot);
        var fileLock = FileLocks.GetOrAdd(filePath, static _ => new object());

        lock (fileLock)
        {
            string? tempFilePath = null;
            try
            {
                // The existing document is read under the same lock, so other sections are kept. A
                // corrupt or wrong-version file makes the save fail instead of being overwritten.
                var document = File.Exists(filePath)
                    ? ReadDocument(filePath)
                    : new ScopedSettingsDocument();
                // Replaces the whole section; fields are not merged with the stored ones.
                document.Sections[sectionKey] = System.Text.Json.JsonSerializer.SerializeToElement(value, SerializerOptions);

                var directory = Path.GetDirectoryName(filePath);
                // GetDirectoryName gives null for a bare root path, which leaves no folder to
                // write into.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    throw new System.InvalidOperationException("无法确定设置文件目录。");
                }

                System.IO.Directory.CreateDirectory(directory);
                // The temp file sits beside the target, so Replace and Move stay on one volume,
                // and the GUID keeps concurrent writers apart. For example, settings.json gets a
                // temp file named .settings.json.<32 hex digits>.tmp.
                tempFilePath = Path.Combine(directory, $".{Path.GetFileName(filePath)}.{System.Guid.NewGuid():N}.tmp");

                var content = System.Text.Json.JsonSerializer.Serialize(document, SerializerOptions);
                File.WriteAllText(tempFilePath, content, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                if (File.Exists(filePath))
                {
                    // The null backup argument means no copy of the old file is kept.
                    File.Replace(tempFilePath, filePath, null);
                }
                else
                {
                    File.Move(tempFilePath, filePath);
                }

                // Cleared only after the swap succeeds, which tells the finally block there is
                // nothing to delete.
                tempFilePath = null;
            }
            catch (ScopedSettingsPersistenceException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new ScopedSettingsPersistenceException("保存", filePath, ex);
            }
            finally
            {
                // On failure the leftover temp file is removed. IO and access errors are swallowed
                // so they do not hide the exception already propagating.
                if (!string.IsNullOrWhiteSpace(tempFilePath) && File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// 读取并校验设置文档。
    /// </summary>
    /// <param name="filePath">文件路径。</param>
    /// <returns>设置文档。</returns>
    private static ScopedSettingsDocument ReadDocument(string filePath)
    {
        var json = File.ReadAllText(filePath);
        // An empty file fails in the JSON parser, while a literal null deserializes to null and is
        // turned into InvalidDataException here. The callers wrap both.
        var document = System.Text.Json.JsonSerializer.Deserialize<ScopedSettingsDocument>(json, SerializerOptions)
            ?? throw new System.IO.InvalidDataException("设置文件内容为空。");

        // A file without schemaVersion keeps the initializer value 1 and passes. Any other
        // explicit number, such as 0 or 2, is rejected.
        if (document.SchemaVersion != CurrentSchemaVersion)
        {
            throw new System.IO.InvalidDataException($"不支持的设置文件版本：{document.SchemaVersion}。");
        }

        // Covers an explicit "sections": null, so callers can index Sections without a null check.
        document.Sections ??= new Dictionary<string, JsonElement>(System.StringComparer.Ordinal);
        return document;
    }

    /// <summary>
    /// 验证 section 名称。
    /// </summary>
    /// <param name="sectionKey">section 名称。</param>
    private static void ValidateSectionKey(string sectionKey)
    {
        if (string.IsNullOrWhiteSpace(sectionKey))
        {
            throw new System.ArgumentException("设置 section 名称不能为空。", nameof(sectionKey));
        }
    }

    /// <summary>
    /// JSON 设置文档结构。
    /// </summary>
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    private sealed class ScopedSettingsDocument
    {
        /// <summary>
        /// 设置文档 schema 版本。
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// 各业务模块的顶层 section。
        /// </summary>
        [JsonPropertyName("sections")]
        public Dictionary<string, JsonElement> Sections { get; set; } =
            new Dictionary<string, JsonElement>(System.StringComparer.Ordinal);
    }
}

/// <summary>
/// 作用域设置路径选项。
/// </summary>
public sealed class ScopedSettingsPathOptions
{
    /// <summary>
    /// 初始化作用域设置路径选项。
    /// </summary>
    /// <param name="projectRelativeFilePath">项目相对路径。</param>
    /// <param name="userFilePath">用户设置绝对路径。</param>
    /// <param name="machineFilePath">当前机器绝对路径。</param>
    public ScopedSettingsPathOptions(
        string projectRelativeFilePath,
        string userFilePath,
        string machineFilePath)
    {
        if (string.IsNullOrWhiteSpace(projectRelativeFilePath))
        {
            throw new System.ArgumentException("项目设置相对路径不能为空。", nameof(projectRelativeFilePath));
        }

        // A rooted value would make Path.Combine ignore the project root entirely, so it is
        // refused here.
        if (Path.IsPathRooted(projectRelativeFilePath))
        {
            throw new System.ArgumentException("项目设置路径必须是相对路径。", nameof(projectRelativeFilePath));
        }

        // Only the project path is checked for escape; the user and machine paths just have to be
        // absolute.
        ProjectRelativeFilePath = NormalizeProjectRelativePath(projectRelativeFilePath);
        UserFilePath = NormalizeAbsoluteFilePath(userFilePath, nameof(userFilePath));
        MachineFilePath = NormalizeAbsoluteFilePath(machineFilePath, nameof(machineFilePath));
    }

    /// <summary>
    /// 项目设置相对路径。
    /// </summary>
    public string ProjectRelativeFilePath { get; }

    /// <summary>
    /// 用户设置绝对路径。
    /// </summary>
    public string UserFilePath { get; }

    /// <summary>
    /// 当前计算机设置绝对路径。
    /// </summary>
    public string MachineFilePath { get; }

    /// <summary>
    /// 解析指定作用域的设置文件路径。
    /// </summary>
    /// <param name="scope">设置作用域。</param>
    /// <param name="projectRoot">项目根目录，仅 <see cref="SettingsScope.Project"/> 需要。</param>
    /// <returns>设置文件绝对路径。</returns>
    public string ResolveFilePath(SettingsScope scope, string? projectRoot = null)
    {
        return scope switch
        {
            SettingsScope.Project => ResolveProjectFilePath(projectRoot),
            SettingsScope.User => UserFilePath,
            SettingsScope.Machine => MachineFilePath,
            _ => throw new System.ArgumentOutOfRangeException(nameof(scope), scope, "未知的设置作用域。")
        };
    }

    /// <summary>
    /// 解析项目级设置路径。
    /// </summary>
    /// <param name="projectRoot">项目根目录。</param>
    /// <returns>项目级设置文件绝对路径。</returns>
    private string ResolveProjectFilePath(string? projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            throw new System.ArgumentException("项目作用域必须提供项目根目录。", nameof(projectRoot));
        }

        if (!Path.IsPathRooted(projectRoot))
        {
            throw new System.ArgumentException("项目根目录必须是绝对路径。", nameof(projectRoot));
        }

        // GetFullPath collapses . and .. segments, so the containment test compares real
        // locations.
        var normalizedRoot = Path.GetFullPath(projectRoot);
        var rootPath = Path.GetPathRoot(normalizedRoot) ?? string.Empty;
        // Trailing separators are trimmed except on a bare root such as C:\ or /, where trimming
        // would change the meaning.
        if (!string.Equals(normalizedRoot, rootPath, System.StringComparison.OrdinalIgnoreCase))
        {
            normalizedRoot = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        var combinedPath = Path.GetFullPath(Path.Combine(normalizedRoot, ProjectRelativeFilePath));
        // The added separator keeps a sibling such as C:\proj2 from passing the prefix test for
        // root C:\proj.
        var rootWithSeparator = normalizedRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), System.StringComparison.Ordinal)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;

        if (!combinedPath.StartsWith(rootWithSeparator, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.ArgumentException("项目设置路径不能位于项目根目录之外。", nameof(projectRoot));
        }

        return combinedPath;
    }

    /// <summary>
    /// 规范化项目相对路径。
    /// </summary>
    /// <param name="path">待规范化的项目相对路径。</param>
    /// <returns>规范化后的相对路径。</returns>
    private static string NormalizeProjectRelativePath(string path)
    {
        // Unifies separators to the platform one and drops any leading separators.
        var normalized = path
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        // The escape test resolves the path against a fixed folder under the temp directory. It is
        // pure string work and creates nothing on disk.
        var baseRoot = Path.Combine(Path.GetTempPath(), "FsScopedSettingsPathValidation");
        var candidate = Path.GetFullPath(Path.Combine(baseRoot, normalized));
        var normalizedBaseRoot = baseRoot.TrimEnd(Path.DirectorySeparatorChar);
        var rootWithSeparator = normalizedBaseRoot + Path.DirectorySeparatorChar;
        // Anything resolving outside that folder, or to the folder itself, is refused: for example
        // ..\x.json, a lone ., or a\.. .
        if (!candidate.StartsWith(rootWithSeparator, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.ArgumentException("项目设置相对路径不能跳出项目根目录。", nameof(path));
        }

        // The unresolved form is kept; any remaining .. segments are collapsed later, when the
        // path is combined with a real root.
        return normalized;
    }

    /// <summary>
    /// 规范化绝对路径。
    /// </summary>
    /// <param name="path">文件路径。</param>
    /// <param name="parameterName">参数名称。</param>
    /// <returns>规范化后的绝对路径。</returns>
    private static string NormalizeAbsoluteFilePath(string path, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new System.ArgumentException("设置文件路径不能为空。", parameterName);
        }

        if (!Path.IsPathRooted(path))
        {
            throw new System.ArgumentException("设置文件路径必须是绝对路径。", parameterName);
        }

        return Path.GetFullPath(path);
    }
}
