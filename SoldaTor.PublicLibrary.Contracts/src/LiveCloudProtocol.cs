/*
 * Defines the data exchanged with the cloud public library: the v2 manifest and its file entries,
 * the format status reported for a library space, the download and upload entries with their URLs,
 * and the prepare, commit and status messages of a publish. Manifest and format-status types carry
 * explicit JSON names, which ManifestJson relies on when it parses and writes manifests.
 * CloudLibraryFormatCompatibility is the only logic here. It rejects any format status other than
 * resource and manifest schema 2 for the expected space, and picks an error message that says
 * which side needs upgrading.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.PublicLibrary.Contracts
{
    /// <summary>
    /// Format and SchemaVersion default to the same values ManifestJson.Validate requires.
    /// ManifestJson.Parse checks that these properties are present in the raw JSON, because a
    /// missing one would otherwise deserialize to the default and pass validation.
    /// </summary>
    public sealed class CloudLibraryManifest
    {
        [JsonPropertyName("format")] public string Format { get; set; } = "lightning-public-library";
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// Omitted from output when null; ManifestJson.GetResourceSchemaVersion reads a null value
        /// as LegacyResourceSchemaVersion (1).
        /// </summary>
        [JsonPropertyName("resourceSchemaVersion"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ResourceSchemaVersion { get; set; }
        [JsonPropertyName("libraryId")] public string LibraryId { get; set; } = "";
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("generation")] public long Generation { get; set; }
        [JsonPropertyName("publishId")] public string PublishId { get; set; } = "";
        [JsonPropertyName("publishedAtUtc")] public DateTimeOffset PublishedAtUtc { get; set; }
        [JsonPropertyName("files")] public List<CloudLibraryManifestFile> Files { get; set; } = new List<CloudLibraryManifestFile>();
    }

    /// <summary>
    /// ManifestJson.ValidateFiles requires Size above zero, at most 1 MiB for metadata paths, and
    /// Sha256 as exactly 64 lowercase hex characters.
    /// </summary>
    public sealed class CloudLibraryManifestFile
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    public sealed class CloudLibrarySpaceInfo
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool CanPublish { get; set; }
    }

    public sealed class CloudLibraryFormatStatus
    {
        [JsonPropertyName("librarySpaceId")] public string LibrarySpaceId { get; set; } = "";
        [JsonPropertyName("resourceSchemaVersion")] public int ResourceSchemaVersion { get; set; }
        [JsonPropertyName("manifestSchemaVersion")] public int ManifestSchemaVersion { get; set; }
        [JsonPropertyName("generation")] public long Generation { get; set; }
        [JsonPropertyName("minimumClientVersion")] public string? MinimumClientVersion { get; set; }
    }

    public static class CloudLibraryFormatCompatibility
    {
        /// <summary>
        /// Returns only for resource and manifest schema both equal to 2. Anything else throws
        /// ResourceContractException.
        /// </summary>
        public static void RequireCurrent(CloudLibraryFormatStatus? status, string expectedSpaceId)
        {
            // A null status, a different space id, a negative generation or a schema below 1
            // counts as malformed. Generation 0 is accepted here, although a parsed manifest needs
            // a generation of at least 1.
            if (status == null || status.LibrarySpaceId != expectedSpaceId ||
                status.Generation < 0 || status.ResourceSchemaVersion < 1 ||
                status.ManifestSchemaVersion < 1)
                throw new ResourceContractException("云端公共库格式状态无效，请稍后重试或联系管理员。");
            const int supported = 2;
            if (status.ResourceSchemaVersion == supported && status.ManifestSchemaVersion == supported) return;
            // Both versions at most 2 and not both 2, e.g. 1/2 or 1/1: the cloud data is older and
            // must be upgraded in the cloud.
            if (status.ResourceSchemaVersion <= supported && status.ManifestSchemaVersion <= supported)
                throw new ResourceContractException(string.Format(
                    "云端公共库 {0} 仍使用旧格式（资源 schema {1}、清单 schema {2}）。请先完成云端资料升级；本机资料未改变。",
                    expectedSpaceId, status.ResourceSchemaVersion, status.ManifestSchemaVersion));
            // Both versions at least 2 with one above 2, e.g. 3/2: a newer client is needed.
            // MinimumClientVersion is named in the message when it is present.
            if (status.ResourceSchemaVersion >= 2 && status.ManifestSchemaVersion >= 2)
            {
                string minimum = string.IsNullOrWhiteSpace(status.MinimumClientVersion)
                    ? "支持该资料格式的新版客户端"
                    : "客户端 " + status.MinimumClientVersion + " 或更高版本";
                throw new ResourceContractException(string.Format(
                    "云端公共库 {0} 使用资源 schema {1}、清单 schema {2}；当前程序只支持 {3}/{4}。请安装{5}后重试，本机资料未改变。",
                    expectedSpaceId, status.ResourceSchemaVersion, status.ManifestSchemaVersion,
                    supported, supported, minimum));
            }
            // Reached only when one version is above 2 and the other is 1, e.g. 3/1, a mix that
            // neither an upgrade nor a newer client resolves.
            throw new ResourceContractException(string.Format(
                "云端公共库 {0} 的资源与清单 schema 组合无法由当前程序处理（{1}/{2}）。请联系管理员核对资料格式；本机资料未改变。",
                expectedSpaceId, status.ResourceSchemaVersion, status.ManifestSchemaVersion));
        }
    }

    /// <summary>
    /// Describes one file to fetch; Path, Size and Sha256 mirror a manifest file entry, and Url is
    /// where it is downloaded from.
    /// </summary>
    public sealed class CloudLibraryDownloadTicket
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public string Url { get; set; } = "";
    }

    public sealed class CloudLibraryDownloadBatch
    {
        public string LibrarySpaceId { get; set; } = "";
        public long Generation { get; set; }
        /// <summary>
        /// Time after which the batch's URLs are expected to stop working.
        /// </summary>
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public List<CloudLibraryDownloadTicket> Files { get; set; } = new List<CloudLibraryDownloadTicket>();
    }

    public sealed class CloudLibraryUploadTicket
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public string ContentType { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// Server reply to a prepare request: the publish id and base generation the publish is tied
    /// to, plus one upload entry for each file.
    /// </summary>
    public sealed class CloudLibraryPublishPreparation
    {
        public string LibrarySpaceId { get; set; } = "";
        public string PublishId { get; set; } = "";
        public long BaseGeneration { get; set; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public List<CloudLibraryUploadTicket> Files { get; set; } = new List<CloudLibraryUploadTicket>();
    }

    public sealed class CloudLibraryPublishPrepareRequest
    {
        /// <summary>
        /// Both publish requests carry the client's protocol and schema versions so the server can
        /// refuse a client it does not support.
        /// </summary>
        public int PublicationProtocolVersion { get; set; }
        public string LibrarySpaceId { get; set; } = "";
        public string PublishId { get; set; } = "";
        /// <summary>
        /// Generation the client built its file list on.
        /// </summary>
        public long BaseGeneration { get; set; }
        public int ClientResourceSchemaVersion { get; set; }
        public int ClientManifestSchemaVersion { get; set; }
        public List<CloudLibraryManifestFile> Files { get; set; } = new List<CloudLibraryManifestFile>();
        public List<CloudLibraryPublishResource> Resources { get; set; } = new List<CloudLibraryPublishResource>();
    }

    public sealed class CloudLibraryPublishCommitRequest
    {
        public int PublicationProtocolVersion { get; set; }
        public string LibrarySpaceId { get; set; } = "";
        public string PublishId { get; set; } = "";
        public int ClientResourceSchemaVersion { get; set; }
        public int ClientManifestSchemaVersion { get; set; }
    }

    public sealed class CloudLibraryPublishCommitResult
    {
        public string PublishId { get; set; } = "";
        public CloudLibraryManifest Manifest { get; set; } = new CloudLibraryManifest();
    }

    public sealed class CloudLibraryPublishStatusResult
    {
        public string PublishId { get; set; } = "";
        /// <summary>
        /// Publish state as a plain string; Result is nullable and may be absent.
        /// </summary>
        public string Status { get; set; } = "";
        public CloudLibraryPublishCommitResult? Result { get; set; }
    }

    public sealed class CloudLibraryPublishPlan
    {
        public CloudLibraryPublishKind Kind { get; set; }
        public string DisplayName { get; set; } = "";
        public List<string> ResourceIds { get; set; } = new List<string>();
        public List<CloudLibraryManifestFile> Files { get; set; } = new List<CloudLibraryManifestFile>();
        public List<CloudLibraryPublishResource> Resources { get; set; } = new List<CloudLibraryPublishResource>();
    }

    public sealed class CloudLibraryPublishResource
    {
        public string Kind { get; set; } = "";
        public string Id { get; set; } = "";
        public List<CloudLibraryManifestFile> Files { get; set; } = new List<CloudLibraryManifestFile>();
    }
}
