/*
 * Keeps the official default presets apart from the user's preset file and merges the two through
 * FontPresetRules.Reconcile. The defaults come from a given file, or else from a resource embedded
 * in the assembly. They are reread on every call, and Load, RestoreDefaults and Save share one
 * lock. Save writes a temporary file and swaps it into place, whereas RestoreDefaults only returns
 * the merged list.
 */
using System.IO;
using Alrato.CAD.Kit.Text.Fonts.Models;

namespace Alrato.CAD.Kit.Text.Fonts.Configuration;

/// <summary>
/// 维护 Kit 自有默认层与宿主层并汇总为有效清单。
/// </summary>
public sealed class FontPresetStore
{
    private const string ResourceName = "Alrato.CAD.Kit.Text.Fonts.DefaultPresets.json";
    private readonly string? _defaultFile;
    private readonly object _sync = new();

    /// <summary>
    /// 获取用户预设文件。
    /// </summary>
    public string UserFile { get; }

    /// <summary>
    /// 创建预设仓库。
    /// </summary>
    /// <param name="defaultFile">官方文件；为 null 时使用内嵌模板。</param>
    /// <param name="userFile">用户文件。</param>
    public FontPresetStore(string? defaultFile, string userFile)
    {
        if (string.IsNullOrWhiteSpace(userFile)) throw new ArgumentException("用户预设路径不能为空。", nameof(userFile));
        // Both paths are made absolute so that the case-insensitive comparison below catches one
        // file given in two forms, such as a relative path and a full one.
        _defaultFile = string.IsNullOrWhiteSpace(defaultFile) ? null : Path.GetFullPath(defaultFile);
        UserFile = Path.GetFullPath(userFile);
        if (string.Equals(_defaultFile, UserFile, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("默认文件与用户文件必须分离。");
    }

    /// <summary>
    /// 读取有效清单；用户文件损坏时只抛出异常不改文件。
    /// </summary>
    public IReadOnlyList<FontPreset> Load()
    {
        lock (_sync)
        {
            var defaults = ReadDefaults();
            try
            {
                // A missing file or directory counts as an empty user list. Other failures,
                // including InvalidDataException from corrupt content, propagate, and nothing is
                // written.
                using var stream = File.OpenRead(UserFile);
                var user = FontPresetJson.Read(stream);
                return FontPresetRules.Reconcile(user, defaults);
            }
            catch (FileNotFoundException)
            {
                return FontPresetRules.Reconcile([], defaults);
            }
            catch (DirectoryNotFoundException)
            {
                return FontPresetRules.Reconcile([], defaults);
            }
        }
    }

    /// <summary>
    /// 只读出官方清单名称，不读取或改动用户文件。
    /// </summary>
    public IReadOnlyList<string> ReadOfficialNames()
        => ReadDefaults().Select(item => item.Name).ToArray();

    /// <summary>
    /// 按官方字段恢复同名项；结果不写入用户文件。
    /// </summary>
    public IReadOnlyList<FontPreset> RestoreDefaults(IEnumerable<FontPreset> draft)
    {
        lock (_sync) return FontPresetRules.Reconcile(draft, ReadDefaults(), true);
    }

    /// <summary>
    /// 与官方清单合并后经临时文件写入用户文件。
    /// </summary>
    public IReadOnlyList<FontPreset> Save(IEnumerable<FontPreset> draft)
    {
        lock (_sync)
        {
            var normalized = FontPresetRules.Reconcile(draft, ReadDefaults());
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile)!);
            // The unique name sits beside the user file, so the swap stays within one directory.
            var temporary = UserFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails instead of overwriting a file that already exists.
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                    FontPresetJson.Write(stream, normalized);
                // File.Replace requires an existing destination, so a first save moves the
                // temporary file instead.
                if (File.Exists(UserFile)) File.Replace(temporary, UserFile, null);
                else File.Move(temporary, UserFile);
            }
            finally
            {
                // The temporary file remains only if writing or swapping failed; a failed delete
                // is just logged, so it does not replace the exception already in flight.
                if (File.Exists(temporary))
                {
                    try { File.Delete(temporary); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Fonts.Presets] 临时文件清理失败：" + ex); }
                }
            }
            return normalized;
        }
    }

    private IReadOnlyList<FontPreset> ReadDefaults()
    {
        using var stream = _defaultFile is null
            ? typeof(FontPresetStore).Assembly.GetManifestResourceStream(ResourceName) ??
                throw new InvalidDataException("未找到 Kit 内嵌字体默认配置。")
            : File.OpenRead(_defaultFile);
        var presets = FontPresetJson.Read(stream);
        // Because of this check, ReadOfficialNames never returns an empty array.
        if (presets.Count == 0) throw new InvalidDataException("默认预设清单不能为空。");
        return presets;
    }
}
