/*
 * Remembers, for the current Windows user, the space ID last used as a save target, in a small
 * JSON file under the roaming application data folder. Load is forgiving: a missing, unreadable,
 * wrong-version or invalid file yields null instead of throwing. Save validates the ID and writes
 * through a temporary file that is flushed and then swapped in, keeping the previous file as .bak.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>保留上次保存来源的轻量用户偏好；所有保存仍需再次检查、预览并确认。</summary>
    public sealed class PublicLibrarySaveTargetStore
    {
        private readonly string _filePath;

        public PublicLibrarySaveTargetStore()
            : this(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "SoldaTor", "UserProfiles",
                "LastPublicLibrarySaveTarget.json"))
        { }

        public PublicLibrarySaveTargetStore(string filePath)
        {
            // The path is made absolute once, so later calls do not depend on the current
            // directory.
            _filePath = Path.GetFullPath(filePath ?? throw new ArgumentNullException("filePath"));
        }

        public string Load()
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                using (FileStream stream = File.OpenRead(_filePath))
                {
                    var value = JsonSerializer.Deserialize<SaveTarget>(stream);
                    // Only schema version 1 with a valid ID is returned. A file holding
                    // SchemaVersion 2, or an ID that fails IsValidSpaceId, gives null.
                    return value?.SchemaVersion == 1 && CloudLibraryPath.IsValidSpaceId(value.Id)
                        ? value.Id : null;
                }
            }
            catch (Exception)
            {
                // Any read or parse error counts as having no remembered target.
                return null;
            }
        }

        public void Save(string id)
        {
            if (!CloudLibraryPath.IsValidSpaceId(id))
                throw new CloudLibraryContractException("保存目标的来源 ID 无效。");
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            // The random temporary name in the same folder keeps concurrent saves apart and keeps
            // the final move on one volume.
            string temporary = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new SaveTarget { SchemaVersion = 1, Id = id });
                    stream.Flush(true);
                }
                // Replace keeps the old file as .bak and ignores metadata errors. Move covers the
                // first save.
                if (File.Exists(_filePath)) File.Replace(temporary, _filePath, _filePath + ".bak", true);
                else File.Move(temporary, _filePath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        private sealed class SaveTarget
        {
            /// <summary>
            /// The names match the default serializer naming, and Load reads case-sensitively, so
            /// files must use exactly SchemaVersion and Id.
            /// </summary>
            [JsonPropertyName("SchemaVersion")] public int SchemaVersion { get; set; }
            [JsonPropertyName("Id")] public string Id { get; set; } = string.Empty;
        }
    }
}
