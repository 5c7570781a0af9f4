/*
 * Parses, validates and writes the v2 manifest that lists every file in a cloud library. Parse
 * caps the UTF-8 size and checks the raw JSON for duplicate properties and required fields. It
 * then deserializes with strict options and runs Validate, which checks the header and hands the
 * file list to ValidateFiles. Serialize validates the manifest against its own LibraryId,
 * canonicalizes the JSON through ResourceJson, and rechecks the size. MergeUpserts builds the
 * sorted file list for a publish by replacing or adding entries by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SoldaTor.PublicLibrary.Contracts
{
    public static class ManifestJson
    {
        public const string FormatName = "lightning-public-library";
        public const int SchemaVersion = 2;
        public const int LegacyResourceSchemaVersion = 1;
        public const string FileName = "library.manifest.json";
        public const int MaxFiles = 100000;
        /// <summary>
        /// 16,777,216 bytes, counted in UTF-8 bytes rather than characters so non-ASCII text counts
        /// at its encoded size.
        /// </summary>
        public const int MaxBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Lowercase only: a digest written in uppercase hex fails.
        /// </summary>
        private static readonly Regex HashPattern = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows 2 to 64 characters, starting with a lowercase letter or digit, so "a" and "-lib"
        /// fail and "my-lib" passes.
        /// </summary>
        private static readonly Regex SpacePattern = new Regex("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The camel-case policy affects only properties without JsonPropertyName. Disallow makes
        /// any unknown property throw JsonException, which Parse turns into
        /// ResourceContractException.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
        };

        public static CloudLibraryManifest Parse(string json, string expectedLibraryId)
        {
            // Measured before parsing, so oversized input is never parsed.
            if (Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new ResourceContractException("清单超过 16 MiB。");

            try
            {
                using var document = JsonDocument.Parse(json);

                // Checked on the parsed document because deserialization would keep only one value
                // of a repeated property.
                ResourceJson.CheckDuplicateProperties(document.RootElement, "$manifest");

                // Presence is checked on the raw JSON because a missing field would deserialize to
                // its class default, e.g. format and schemaVersion would pass Validate. A root
                // that is not an object fails on the first name. resourceSchemaVersion is
                // optional.
                foreach (var required in new[] { "format", "schemaVersion", "libraryId", "displayName",
                    "generation", "publishId", "publishedAtUtc", "files" })
                    if (document.RootElement.ValueKind != JsonValueKind.Object ||
                        !document.RootElement.TryGetProperty(required, out _))
                        throw new ResourceContractException("清单缺少字段：" + required);

                // The root is already known to be an object, so the result is not null.
                var manifest = JsonSerializer.Deserialize<CloudLibraryManifest>(json, Options)!;
                Validate(manifest, expectedLibraryId);
                return manifest;
            }
            catch (JsonException exception)
            {
                // Only JSON errors are wrapped here; ResourceContractException thrown by the
                // checks passes through unchanged.
                throw new ResourceContractException("清单 JSON 无效：" + exception.Message, exception);
            }
        }

        public static void Validate(CloudLibraryManifest manifest, string expectedLibraryId)
        {
            if (manifest == null) throw new ResourceContractException("云端库清单为空。");
            if (manifest.Format != FormatName || manifest.SchemaVersion != SchemaVersion)
                throw new ResourceContractException("云端库必须使用 JSON 资源清单 v2。");
            if (manifest.ResourceSchemaVersion.HasValue && manifest.ResourceSchemaVersion.Value <= 0)
                throw new ResourceContractException("清单资源版本必须是正整数。");
            // The ?? keeps a null id out of the regex, so it fails the match instead.
            if (!SpacePattern.IsMatch(manifest.LibraryId ?? "") || manifest.LibraryId != expectedLibraryId)
                throw new ResourceContractException("清单来源与当前云端库不一致。");
            if (string.IsNullOrWhiteSpace(manifest.DisplayName) || manifest.Generation <= 0)
                throw new ResourceContractException("清单名称或代次无效。");
            if (!ResourceLayout.IsValidId(manifest.PublishId))
                throw new ResourceContractException("清单 publishId 无效。");
            // Rejects the default value and any nonzero offset, so a timestamp written with +08:00
            // fails even though it names a valid instant.
            if (manifest.PublishedAtUtc == default(DateTimeOffset) || manifest.PublishedAtUtc.Offset != TimeSpan.Zero)
                throw new ResourceContractException("清单发布时间必须使用 UTC。");
            if (manifest.Files == null || manifest.Files.Count > MaxFiles)
                throw new ResourceContractException("清单文件数量无效。");

            // Manifests must already be sorted; other callers of ValidateFiles may skip ordering.
            ValidateFiles(manifest.Files, requireSorted: true);
        }

        /// <summary>
        /// Runs two passes. The first checks each entry: its path must parse, and its size, hash,
        /// uniqueness and optional ordinal order must be valid. The second requires that each
        /// path's kind and id also have their metadata file in the same list, so an asset cannot
        /// appear without its definition.
        /// </summary>
        public static void ValidateFiles(IEnumerable<CloudLibraryManifestFile> files, bool requireSorted = false)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            string? previous = null;
            foreach (var file in files)
            {
                if (file == null) throw new ResourceContractException("清单文件项为空。");
                var parsed = ResourceLayout.ParseFilePath(file.Path);
                // A zero size fails for every file, and metadata files may be at most 1 MiB
                // (1,048,576 bytes).
                if (file.Size <= 0 || (parsed.IsMetadata && file.Size > 1024 * 1024) ||
                    !IsValidSha256(file.Sha256))
                    throw new ResourceContractException("文件大小或哈希无效：" + file.Path);
                if (!set.Add(file.Path)) throw new ResourceContractException("文件路径重复：" + file.Path);
                // Ordinal comparison orders by character code, so "B" sorts before "a"; equal
                // neighbours are already rejected by the set.
                if (requireSorted && previous != null &&
                    StringComparer.Ordinal.Compare(previous, file.Path) >= 0)
                    throw new ResourceContractException("清单文件必须按 path 的序数升序排列。");
                previous = file.Path;
            }

            foreach (var path in set)
            {
                var parsed = ResourceLayout.ParseFilePath(path);
                var metadataPath = ResourceLayout.MetadataPath(parsed.Kind, parsed.Id);
                if (!set.Contains(metadataPath))
                    throw new ResourceContractException("候选库中的资产缺少业务定义：" + parsed.Kind + "/" + parsed.Id);
            }
        }

        public static string Serialize(CloudLibraryManifest manifest)
        {
            Validate(manifest, manifest.LibraryId);
            // Round-trips through JsonDocument so Canonicalize receives a JsonElement; the output
            // is indented and ends with a newline, which counts toward the size limit.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(manifest, Options));
            var text = ResourceJson.Canonicalize(document.RootElement, indented: true) + "\n";
            if (Encoding.UTF8.GetByteCount(text) > MaxBytes) throw new ResourceContractException("清单超过 16 MiB。");
            return text;
        }

        public static bool IsValidSha256(string hash)
        {
            return hash != null && HashPattern.IsMatch(hash);
        }

        public static int GetResourceSchemaVersion(CloudLibraryManifest manifest)
        {
            return manifest.ResourceSchemaVersion ?? LegacyResourceSchemaVersion;
        }

        /// <summary>
        /// Returns a new instance, so lists built from it do not share entry objects with their
        /// source.
        /// </summary>
        public static CloudLibraryManifestFile CloneFile(CloudLibraryManifestFile file)
        {
            return new CloudLibraryManifestFile
            {
                Path = file.Path,
                Size = file.Size,
                Sha256 = file.Sha256
            };
        }

        /// <summary>
        /// Entries can only be replaced or added, never removed. For example, current [a, b] with
        /// upserts [b2 at path b, c] gives [a, b2, c] in ordinal path order. A repeated path among
        /// the upserts throws, but current is not checked for repeats, and no sizes or hashes are
        /// validated here.
        /// </summary>
        public static List<CloudLibraryManifestFile> MergeUpserts(
            IEnumerable<CloudLibraryManifestFile> current,
            IEnumerable<CloudLibraryManifestFile> upserts)
        {
            var replacements = new Dictionary<string, CloudLibraryManifestFile>(StringComparer.Ordinal);
            foreach (var file in upserts)
            {
                if (file == null || string.IsNullOrWhiteSpace(file.Path))
                    throw new ResourceContractException("发布文件项或路径为空。");
                if (replacements.ContainsKey(file.Path))
                    throw new ResourceContractException("发布路径重复：" + file.Path);
                replacements.Add(file.Path, file);
            }

            return current
                .Where(file => !replacements.ContainsKey(file.Path))
                .Concat(replacements.Values)
                .OrderBy(file => file.Path, StringComparer.Ordinal)
                .Select(CloneFile)
                .ToList();
        }

    }
}
