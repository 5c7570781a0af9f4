/*
 * Keeps a project's ordered list of cloud library space IDs in .lightning/public-libraries.json
 * under the project directory. Load returns null when the file is absent. Otherwise it returns the
 * IDs in file order, after checking the schema version, each ID's validity and case-insensitive
 * uniqueness. Save applies the same ID checks, writes a uniquely named temporary file, flushes it
 * to disk and swaps it into place, keeping the previous file as .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 工程本地的有序选择；与宏、标记主表和审计表完全无关。旧工程没有该文件时默认全部启用。
    /// </summary>
    public sealed class ProjectCloudLibrarySelectionStore
    {
        /// <summary>
        /// Only files with this version load, and Save always writes it.
        /// </summary>
        private const int SchemaVersion = 1;

        public string GetFilePath(string projectDirectory)
        {
            if (projectDirectory == null) throw new ArgumentNullException("projectDirectory");
            // The project path is made absolute first, so a relative one resolves against the
            // current directory.
            return Path.Combine(Path.GetFullPath(projectDirectory), ".lightning", "public-libraries.json");
        }

        public IReadOnlyList<string> Load(string projectDirectory)
        {
            string path = GetFilePath(projectDirectory);
            // Null, not an empty list, means there is no file. An empty saved list is valid and
            // selects no cloud spaces.
            if (!File.Exists(path)) return null;
            using (FileStream stream = File.OpenRead(path))
            {
                // Names match case-insensitively. The JsonPropertyName attributes fix the
                // camel-case names that Save writes.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A document that is the JSON literal null deserializes to null and is rejected
                // here.
                var document = JsonSerializer.Deserialize<ProjectSelection>(stream, options)
                    ?? throw new CloudLibraryContractException("项目公共库配置为空。");
                if (document.SchemaVersion != SchemaVersion || document.CloudLibrarySpaceIds == null)
                    throw new CloudLibraryContractException("项目公共库配置版本或空间列表无效。");
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string id in document.CloudLibrarySpaceIds)
                {
                    // Uniqueness ignores letter case, so the second of two IDs that differ only in
                    // case throws.
                    if (!CloudLibraryPath.IsValidSpaceId(id) || !seen.Add(id))
                        throw new CloudLibraryContractException("项目公共库配置包含无效或重复的空间 ID。");
                }
                return document.CloudLibrarySpaceIds;
            }
        }

        public void Save(string projectDirectory, IEnumerable<string> spaceIds)
        {
            if (spaceIds == null) throw new ArgumentNullException("spaceIds");
            // The input is materialized once, so it is not enumerated twice and its order is kept
            // exactly as written.
            List<string> ordered = spaceIds.ToList();
            if (ordered.Any(id => !CloudLibraryPath.IsValidSpaceId(id))
                || ordered.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ordered.Count)
            {
                throw new CloudLibraryContractException("项目公共库配置包含无效或重复的空间 ID。");
            }
            string path = GetFilePath(projectDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The random name in the same folder keeps concurrent saves from colliding and keeps
            // the final move on one volume.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new ProjectSelection
                    {
                        SchemaVersion = SchemaVersion,
                        CloudLibrarySpaceIds = ordered
                    }, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                    // Flush(true) forces the data to disk before the swap, so the file that
                    // replaces the old one is complete.
                    stream.Flush(true);
                }
                // File.Replace swaps in the new file and keeps the old one as .bak. File.Move
                // handles the first save, when there is nothing to replace.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", ignoreMetadataErrors: true);
                else File.Move(temporary, path);
            }
            finally
            {
                // The temporary file is left over only if the swap did not consume it, for example
                // when serialization or the replace threw.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        private sealed class ProjectSelection
        {
            [JsonPropertyName("schemaVersion")]
            public int SchemaVersion { get; set; }
            [JsonPropertyName("cloudLibrarySpaceIds")]
            public List<string> CloudLibrarySpaceIds { get; set; }
        }
    }
}
