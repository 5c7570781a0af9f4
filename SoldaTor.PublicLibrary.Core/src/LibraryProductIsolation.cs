/*
 * Keeps Lightning's write targets away from the library directories that FsHolu is configured to
 * use. ReadFsHoluLibraryRoots reads FsHolu's CommonLibraryConfig.json from the application-data
 * folder and resolves every UserLibraryRootPath entry to a physical path. The Validate methods
 * then reject volume roots, any target that overlaps those protected roots, and, for conversion,
 * any target that overlaps the source.
 */
namespace SoldaTor.PublicLibrary.Core
{
    using SoldaTor.PublicLibrary.Contracts;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    public static class LibraryProductIsolation
    {
        /// <summary>
        /// Passing applicationDataDirectory replaces the per-user application-data folder as the
        /// place to look for the config.
        /// </summary>
        public static IReadOnlyList<string> ReadFsHoluLibraryRoots(string? applicationDataDirectory = null)
        {
            string appData = applicationDataDirectory
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // With no application-data folder or no config file, the result is empty; validation
            // then only rejects volume roots.
            if (string.IsNullOrEmpty(appData))
                return Array.Empty<string>();
            string settings = Path.Combine(appData, "FsHolu", "UserProfiles", "CommonLibraryConfig.json");
            if (!File.Exists(settings))
                return Array.Empty<string>();
            try
            {
                // FileShare.ReadWrite lets the file be read even while another process holds it
                // open for writing.
                using var stream = new FileStream(settings, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using JsonDocument document = JsonDocument.Parse(stream);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new JsonException("配置必须为对象。");
                var roots = new List<string>();
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    // Every property whose name matches ignoring case is collected, so duplicate
                    // keys yield several roots.
                    if (!string.Equals(property.Name, "UserLibraryRootPath", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (property.Value.ValueKind != JsonValueKind.String)
                        throw new JsonException("库路径必须为文本。");
                    string root = property.Value.GetString() ?? "";
                    // Blank paths are skipped instead of resolved, because Resolve would reject
                    // them.
                    if (!string.IsNullOrWhiteSpace(root))
                        roots.Add(PhysicalLibraryPath.Resolve(root));
                }
                return roots;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException
                || ex is UnauthorizedAccessException || ex is ResourceContractException)
            {
                // Any failure to read or resolve the config becomes a contract error. Writing is
                // blocked instead of going ahead with no protected roots.
                throw new ResourceContractException(
                    "无法核实 FsHolu 公共库的位置，暂不能向当前目录写入 Lightning 资料。请检查 FsHolu 的库配置。", ex);
            }
        }

        public static void ValidateLightningDirectory(string directory)
        {
            // The FsHolu config is re-read on every call, so edits to it take effect immediately.
            ValidateWritableDirectory(directory, ReadFsHoluLibraryRoots());
        }

        public static void ValidateWritableDirectory(string directory, IEnumerable<string> protectedRoots)
        {
            string target = PhysicalLibraryPath.Resolve(directory);
            // A resolved path equal to its own root, e.g. "D:\", is a whole volume and is refused.
            if (string.Equals(target, Path.GetPathRoot(target), System.StringComparison.OrdinalIgnoreCase))
                throw new ResourceContractException("请为 Lightning 指定独立库目录，不能使用卷根目录。");
            foreach (string root in protectedRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
            {
                // Overlaps catches equality and containment in both directions, so a parent or a
                // child of an FsHolu root is also refused.
                if (PhysicalLibraryPath.Overlaps(target, root))
                    throw new ResourceContractException(
                        "此目录与 FsHolu 使用的库目录重叠。请将原资料复制到 Lightning 独立工作区后再编辑或转换；FsHolu 原资料应保留。");
            }
        }

        public static void ValidateConversionTarget(string originalRoot, string candidateRoot, IEnumerable<string>? protectedRoots = null)
        {
            // The source check runs first; when protectedRoots is null, the FsHolu config supplies
            // the roots.
            if (PhysicalLibraryPath.Overlaps(originalRoot, candidateRoot))
                throw new ResourceContractException("转换目标必须与原资料目录分离，不能覆盖原资料或写入其子目录。");
            ValidateWritableDirectory(candidateRoot, protectedRoots ?? ReadFsHoluLibraryRoots());
        }
    }
}
