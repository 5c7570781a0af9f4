using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>本机登记的云端库空间：名称、上传资格与最近一次同步和版本检查。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class CloudLibrarySpaceState
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool CanPublish { get; set; }
        public string WorkingCopyPath { get; set; } = string.Empty;
        public long? LastSynchronizedGeneration { get; set; }
        public DateTimeOffset? LastSynchronizedAtUtc { get; set; }
        public long? LastKnownCloudGeneration { get; set; }
        public DateTimeOffset? LastKnownCloudPublishedAtUtc { get; set; }
        public DateTimeOffset? LastCloudVersionCheckAtUtc { get; set; }
        public bool LastCloudVersionCheckFailed { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class CloudLibraryClientState
    {
        public List<CloudLibrarySpaceState> Spaces { get; set; } = new List<CloudLibrarySpaceState>();
    }

    /// <summary>
    /// 本机云端库登记文件（用户配置目录下的 public-libraries.json）。文件不存在时为空登记。
    /// </summary>
    public sealed class CloudLibraryClientStateStore
    {
        private const int SchemaVersion = 1;
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        private readonly string _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor", "UserProfiles", "public-libraries.json");

        /// <summary>
        /// A file of another version, without a space list, or with an invalid or repeated space id
        /// (ignoring case) is refused rather than repaired.
        /// </summary>
        public CloudLibraryClientState Load()
        {
            if (!File.Exists(_filePath)) return new CloudLibraryClientState();
            using (var stream = File.OpenRead(_filePath))
            {
                var document = JsonSerializer.Deserialize<StateDocument>(stream, JsonOptions)
                    ?? throw new CloudLibraryContractException("云端库本机登记为空。");
                if (document.SchemaVersion != SchemaVersion || document.Spaces == null ||
                    document.Spaces.Any(space => space == null || !CloudLibraryPath.IsValidSpaceId(space.Id)) ||
                    document.Spaces.Select(space => space.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.Spaces.Count)
                    throw new CloudLibraryContractException("云端库本机登记的版本或空间列表无效。");
                return new CloudLibraryClientState { Spaces = document.Spaces };
            }
        }

        /// <summary>
        /// Written to a temporary file and swapped in, keeping the previous file as .bak.
        /// </summary>
        public void Save(CloudLibraryClientState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            var temporary = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new StateDocument { SchemaVersion = SchemaVersion, Spaces = state.Spaces }, JsonOptions);
                    stream.Flush(true);
                }
                if (File.Exists(_filePath)) File.Replace(temporary, _filePath, _filePath + ".bak", ignoreMetadataErrors: true);
                else File.Move(temporary, _filePath);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>The space's folder under the workspace's Cloud folder.</summary>
        public string GetDefaultWorkingCopyPath(string librarySpaceId) =>
            new PublicLibraryWorkspaceStore().GetCloudPath(librarySpaceId);

        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        private sealed class StateDocument
        {
            [JsonPropertyName("schemaVersion")]
            public int SchemaVersion { get; set; }
            [JsonPropertyName("spaces")]
            public List<CloudLibrarySpaceState> Spaces { get; set; }
        }
    }
}
