/*
 * Persists three settings in a small XML file at a path fixed at construction: the library root
 * directories, the current directory and the search scope. Load returns defaults when the file is
 * absent. Otherwise it reads the file with DTD processing prohibited, no resolver and a character
 * cap. It then checks the root element and version, normalizes and de-duplicates directories, and
 * validates the scope. Save applies the same normalization and writes a uniquely named temporary
 * file beside the target. It then replaces or moves that file into place, deleting the temporary
 * file if any step fails.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Alrato.CAD.Kit.Blocks.Library.Calculation;
using Alrato.CAD.Kit.Blocks.Library.Models;

namespace Alrato.CAD.Kit.Blocks.Library.Configuration;

/// <summary>按 Windows 用户保存资源目录配置。</summary>
public sealed class BlockLibraryStore
{
    /// <summary>
    /// Written as the version attribute; Load accepts only 1.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// A larger file makes the reader throw, and Load lets that exception reach the caller.
    /// </summary>
    private const long MaximumSettingsCharacters = 1048576L;
    private readonly string _path;

    /// <summary>创建配置存储。</summary>
    public BlockLibraryStore(string path) => _path = BlockLibraryPaths.Normalize(path);

    /// <summary>读取已校验的配置；不存在时使用默认值。</summary>
    /// <exception cref="InvalidDataException">配置版本或搜索范围非法。</exception>
    public BlockLibraryPreferences Load()
    {
        if (!File.Exists(_path))
        {
            // A missing file is not an error: there are no roots, no current directory, and the
            // scope is CurrentTree.
            return new([], "", BlockLibrarySearchScope.CurrentTree);
        }

        using var stream = File.OpenRead(_path);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumSettingsCharacters,
        });
        var document = XDocument.Load(reader);
        var root = document.Root;
        // A missing version attribute reads as null and fails this test. A non-numeric one makes
        // the int? cast throw instead.
        if (root?.Name != "BlockLibrary" || (int?)root.Attribute("version") != 1)
        {
            throw new InvalidDataException("资源中心配置版本不支持。");
        }

        // Any stored directory that is not a full path makes Normalize throw, failing the whole
        // load. Entries differing only in case or trailing separator collapse to the first one.
        var roots = root.Elements("Directory")
            .Select(item => BlockLibraryPaths.Normalize(item.Value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var current = (string?)root.Attribute("current") ?? "";
        if (current.Length > 0)
        {
            current = BlockLibraryPaths.Normalize(current);
        }

        // TryParse also accepts numeric text, so IsDefined is what rejects a value such as "7"
        // that names no member. A missing attribute fails TryParse.
        if (!Enum.TryParse<BlockLibrarySearchScope>((string?)root.Attribute("scope"), out var scope) ||
            !Enum.IsDefined(typeof(BlockLibrarySearchScope), scope))
        {
            throw new InvalidDataException("搜索范围无效。");
        }

        return new BlockLibraryPreferences(Array.AsReadOnly(roots), current, scope);
    }

    /// <summary>用临时文件替换方式保存资源目录和当前目录。</summary>
    /// <exception cref="ArgumentNullException">preferences 为空。</exception>
    /// <exception cref="ArgumentException">路径或范围非法。</exception>
    public void Save(BlockLibraryPreferences preferences)
    {
        if (preferences is null) throw new ArgumentNullException(nameof(preferences));
        if (!Enum.IsDefined(typeof(BlockLibrarySearchScope), preferences.SearchScope))
        {
            throw new ArgumentException("搜索范围无效。");
        }

        // Uses the same normalization as Load, so saved values read back unchanged.
        var roots = preferences.Roots.Select(BlockLibraryPaths.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var current = preferences.CurrentDirectory.Length == 0
            ? ""
            : BlockLibraryPaths.Normalize(preferences.CurrentDirectory);
        XDocument document = new(
            new XElement("BlockLibrary",
                new XAttribute("version", Version),
                new XAttribute("current", current),
                new XAttribute("scope", preferences.SearchScope),
                roots.Select(path => new XElement("Directory", path))));

        // Creates the parent folder so that the first save can succeed.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The GUID gives each save its own temporary file.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            document.Save(temporary);
            if (File.Exists(_path))
            {
                // Replace needs an existing destination, so Move covers the first save. The null
                // argument means no backup copy is kept.
                File.Replace(temporary, _path, null);
            }
            else
            {
                File.Move(temporary, _path);
            }
        }
        finally
        {
            // After a successful replace or move the temporary file is gone, so only a failed step
            // leaves one to delete.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
