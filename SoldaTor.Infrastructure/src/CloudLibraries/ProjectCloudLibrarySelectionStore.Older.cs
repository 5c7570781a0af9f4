/*
 * Stores, per project, the list of cloud library space IDs the project uses, as JSON in a
 * ".lightning" folder under the project directory. Load returns null when the file is missing,
 * which the resolver treats as "use every cloud copy". A present file must have schema version 1
 * and a list of valid, case-insensitively unique IDs. Save applies the same ID rules and replaces
 * the file atomically through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 项目 .lightning 私有的订阅集合；账户邀请、容量、下载状态和安装记录都不得写入此文件。
    /// </summary>
    public sealed class ProjectCloudLibrarySelectionStore
    {
        private const int SchemaVersion = 1;

        /// <summary>
        /// 计算项目目录下订阅集合文件的受控路径。
        /// </summary>
        /// <param name="projectDirectory">进入受控上下文时的项目目录。</param>
        /// <returns>项目私有订阅集合文件路径。</returns>
        public string GetFilePath(string projectDirectory)
        {
            // A null directory throws, and a relative one resolves against the current directory.
            return Path.Combine(Path.GetFullPath(projectDirectory ?? throw new ArgumentNullException(nameof(projectDirectory))),
                ".lightning", "public-libraries.json");
        }

        /// <summary>
        /// 读取项目目录中已校验的订阅集合。
        /// </summary>
        /// <param name="projectDirectory">进入受控上下文时的项目目录。</param>
        /// <returns>订阅集合；兼容项目文件尚未产生时返回 null。</returns>
        public IReadOnlyList<string> Load(string projectDirectory)
        {
            var path = GetFilePath(projectDirectory);
            if (!File.Exists(path))
            {
                // Null means no file exists. A file holding an empty list returns an empty list,
                // which is a different case.
                return null;
            }

            using (var stream = File.OpenRead(path))
            {
                // Property names are matched case-insensitively, so the camelCase names written by
                // Save are read back. A JSON literal null throws.
                var selection = JsonSerializer.Deserialize<ProjectSelection>(stream, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? throw new CloudLibraryContractException("项目公共库配置为空。");

                if (selection.SchemaVersion != SchemaVersion || selection.CloudLibrarySpaceIds == null)
                {
                    throw new CloudLibraryContractException("项目公共库配置版本或空间列表无效。");
                }

                var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var id in selection.CloudLibrarySpaceIds)
                {
                    // IDs are compared case-insensitively, so "abc" and "ABC" count as duplicates
                    // and the whole file is rejected.
                    if (!CloudLibraryPath.IsValidSpaceId(id) || !unique.Add(id))
                    {
                        throw new CloudLibraryContractException("项目公共库配置包含无效或重复的空间 ID。");
                    }
                }

                return selection.CloudLibrarySpaceIds;
            }
        }

        /// <summary>
        /// 原子替换项目亲和订阅集合。
        /// </summary>
        /// <param name="projectDirectory">进入受控上下文时的项目目录。</param>
        /// <param name="spaceIds">当前项目需要的云端公共库；不同项目可以拥有不同集合。</param>
        public void Save(string projectDirectory, IEnumerable<string> spaceIds)
        {
            if (spaceIds == null)
            {
                throw new ArgumentNullException(nameof(spaceIds));
            }

            var values = spaceIds.ToList();
            // Save uses the same validity and duplicate rules as Load, so any file it writes can
            // be loaded again. An empty list is accepted.
            if (values.Any(id => !CloudLibraryPath.IsValidSpaceId(id))
                || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count)
            {
                throw new CloudLibraryContractException("项目公共库配置包含无效或重复的空间 ID。");
            }

            var path = GetFilePath(projectDirectory);
            var directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);

            // A GUID in the temporary name keeps concurrent saves from colliding, and CreateNew
            // refuses an existing file.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new ProjectSelection
                    {
                        SchemaVersion = SchemaVersion,
                        CloudLibrarySpaceIds = values
                    }, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                    // Flushing to disk before the swap means the replaced file is complete even
                    // after a crash.
                    stream.Flush(true);
                }

                if (File.Exists(path))
                {
                    // File.Replace swaps the new file in and keeps the previous contents as
                    // ".bak". When no file exists yet, a move is used.
                    File.Replace(tempPath, path, path + ".bak", ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                // After success the temporary file has already been moved or replaced, so only
                // leftovers from a failure are deleted.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        private sealed class ProjectSelection
        {
            public int SchemaVersion { get; set; }

            public List<string> CloudLibrarySpaceIds { get; set; }
        }
    }
}
