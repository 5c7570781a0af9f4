/*
 * Declares the data contracts passed around during an update. They cover a release descriptor that
 * lists packages and their download sources, and the install manifest each package points to. They
 * also cover the apply request given to the host, the result it reports, and metadata records kept
 * for a verified package cache and for a resumable download. Each type only holds data and has no
 * logic. Each Name sets the serialized key and each Order sets the member's position on output.
 * Members marked IsRequired make deserialization fail when their key is absent, and members with
 * EmitDefaultValue = false are left out of the output when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SoldaTor.Update.Contracts;

/// <summary>
/// Top level of a release document. The SchemaVersion value of 3 applies only to instances built in
/// code, because IsRequired means a document being read must carry the key itself.
/// </summary>
[DataContract]
public sealed class UpdateReleaseDescriptor
{
    [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; } = 3;

    [DataMember(Name = "channel", Order = 2, IsRequired = true)]
    public string Channel { get; set; } = string.Empty;

    [DataMember(Name = "version", Order = 3, IsRequired = true)]
    public string Version { get; set; } = string.Empty;

    [DataMember(Name = "mandatory", Order = 4, IsRequired = true)]
    public bool Mandatory { get; set; }

    [DataMember(Name = "publishedAtUtc", Order = 5, IsRequired = true)]
    public string PublishedAtUtc { get; set; } = string.Empty;

    [DataMember(Name = "changelogUrl", Order = 6, IsRequired = true)]
    public string ChangelogUrl { get; set; } = string.Empty;

    /// <summary>
    /// Each entry describes one downloadable package of this release; nothing in this type requires
    /// the list to be non-empty.
    /// </summary>
    [DataMember(Name = "packages", Order = 7, IsRequired = true)]
    public List<UpdatePackageDescriptor> Packages { get; set; } = new();
}

[DataContract]
public sealed class UpdatePackageDescriptor
{
    /// <summary>
    /// Free-form kind string; UpdateSourcePolicy treats the ordinal value "msi" specially by
    /// requiring a fixed installer file name, and other values skip that check.
    /// </summary>
    [DataMember(Name = "kind", Order = 1, IsRequired = true)]
    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// Optional, unlike its neighbours: a null value is omitted when written, and a document
    /// without the key still deserializes.
    /// </summary>
    [DataMember(Name = "fromVersion", Order = 2, EmitDefaultValue = false)]
    public string? FromVersion { get; set; }

    [DataMember(Name = "size", Order = 3, IsRequired = true)]
    public long Size { get; set; }

    /// <summary>
    /// Stored as text; this type does not enforce its length, case or encoding.
    /// </summary>
    [DataMember(Name = "sha256", Order = 4, IsRequired = true)]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// The install manifest is fetched separately by this URL and pinned by its own SHA-256 in the
    /// next member.
    /// </summary>
    [DataMember(Name = "installManifestUrl", Order = 5, IsRequired = true)]
    public string InstallManifestUrl { get; set; } = string.Empty;

    [DataMember(Name = "installManifestSha256", Order = 6, IsRequired = true)]
    public string InstallManifestSha256 { get; set; } = string.Empty;

    /// <summary>
    /// UpdateSourcePolicy.HasAutomaticPackageSources accepts only exactly two entries, in the order
    /// r2 then cloudflare.
    /// </summary>
    [DataMember(Name = "sources", Order = 7, IsRequired = true)]
    public List<UpdatePackageSourceDescriptor> Sources { get; set; } = new();
}

[DataContract]
public sealed class UpdatePackageSourceDescriptor
{
    /// <summary>
    /// Matched by property patterns in UpdateSourcePolicy, which compare ordinally, so "R2" does
    /// not count as "r2".
    /// </summary>
    [DataMember(Name = "id", Order = 1, IsRequired = true)]
    public string Id { get; set; } = string.Empty;

    [DataMember(Name = "url", Order = 2, IsRequired = true)]
    public string Url { get; set; } = string.Empty;

    [DataMember(Name = "automatic", Order = 3, IsRequired = true)]
    public bool Automatic { get; set; }
}

/// <summary>
/// Describes one package file and every file it installs, each with a size and SHA-256.
/// ProductVersion is free text, and this type does not tie it to the release Version.
/// </summary>
[DataContract]
public sealed class InstallManifest
{
    [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "productVersion", Order = 2, IsRequired = true)]
    public string ProductVersion { get; set; } = string.Empty;

    [DataMember(Name = "package", Order = 3, IsRequired = true)]
    public InstallManifestPackage Package { get; set; } = new();

    [DataMember(Name = "files", Order = 4, IsRequired = true)]
    public List<InstallManifestFile> Files { get; set; } = new();
}

[DataContract]
public sealed class InstallManifestPackage
{
    [DataMember(Name = "fileName", Order = 1, IsRequired = true)]
    public string FileName { get; set; } = string.Empty;

    [DataMember(Name = "size", Order = 2, IsRequired = true)]
    public long Size { get; set; }

    [DataMember(Name = "sha256", Order = 3, IsRequired = true)]
    public string Sha256 { get; set; } = string.Empty;
}

[DataContract]
public sealed class InstallManifestFile
{
    [DataMember(Name = "path", Order = 1, IsRequired = true)]
    public string Path { get; set; } = string.Empty;

    [DataMember(Name = "size", Order = 2, IsRequired = true)]
    public long Size { get; set; }

    [DataMember(Name = "sha256", Order = 3, IsRequired = true)]
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Request the host reads from the path given on the command line. It identifies the client process
/// by both its id and its start time in UTC ticks, as DateTime.Ticks counts them, and pins the
/// release descriptor file by SHA-256.
/// </summary>
[DataContract]
public sealed class UpdateApplyRequest
{
    [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "operationId", Order = 2, IsRequired = true)]
    public string OperationId { get; set; } = string.Empty;

    [DataMember(Name = "sourceVersion", Order = 3, IsRequired = true)]
    public string SourceVersion { get; set; } = string.Empty;

    [DataMember(Name = "releaseDescriptorPath", Order = 4, IsRequired = true)]
    public string ReleaseDescriptorPath { get; set; } = string.Empty;

    [DataMember(Name = "releaseDescriptorSha256", Order = 5, IsRequired = true)]
    public string ReleaseDescriptorSha256 { get; set; } = string.Empty;

    [DataMember(Name = "clientProcessId", Order = 6, IsRequired = true)]
    public int ClientProcessId { get; set; }

    [DataMember(Name = "clientProcessStartTimeUtcTicks", Order = 7, IsRequired = true)]
    public long ClientProcessStartTimeUtcTicks { get; set; }

    [DataMember(Name = "clientExecutablePath", Order = 8, IsRequired = true)]
    public string ClientExecutablePath { get; set; } = string.Empty;

    [DataMember(Name = "readyEventName", Order = 9, IsRequired = true)]
    public string ReadyEventName { get; set; } = string.Empty;

    /// <summary>
    /// Set for instances built in code; a deserialized request must carry its own value because the
    /// member is required.
    /// </summary>
    [DataMember(Name = "restartPolicy", Order = 10, IsRequired = true)]
    public string RestartPolicy { get; set; } = "restart-on-success";
}

/// <summary>
/// Outcome of an apply operation; unlike the other contracts, none of its members is required.
/// State starts as "failed", so a result built in code reports failure until something sets it
/// otherwise.
/// </summary>
[DataContract]
public sealed class UpdateApplyResult
{
    [DataMember(Name = "schemaVersion", Order = 1)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "operationId", Order = 2)]
    public string OperationId { get; set; } = string.Empty;

    [DataMember(Name = "state", Order = 3)]
    public string State { get; set; } = "failed";

    [DataMember(Name = "targetVersion", Order = 4, EmitDefaultValue = false)]
    public string? TargetVersion { get; set; }

    /// <summary>
    /// Because the type is int?, EmitDefaultValue = false drops only null, so an exit code of 0 is
    /// still written.
    /// </summary>
    [DataMember(Name = "msiExitCode", Order = 5, EmitDefaultValue = false)]
    public int? MsiExitCode { get; set; }

    [DataMember(Name = "restartRequired", Order = 6)]
    public bool RestartRequired { get; set; }

    [DataMember(Name = "message", Order = 7)]
    public string Message { get; set; } = string.Empty;

    [DataMember(Name = "completedAtUtc", Order = 8)]
    public string CompletedAtUtc { get; set; } = string.Empty;

    [DataMember(Name = "logPath", Order = 9, EmitDefaultValue = false)]
    public string? LogPath { get; set; }

    [DataMember(Name = "packagePath", Order = 10, EmitDefaultValue = false)]
    public string? PackagePath { get; set; }

    [DataMember(Name = "manifestPath", Order = 11, EmitDefaultValue = false)]
    public string? ManifestPath { get; set; }

    /// <summary>
    /// Has no EmitDefaultValue setting, so it is always written; an empty list is written as an
    /// empty collection rather than omitted.
    /// </summary>
    [DataMember(Name = "validationErrors", Order = 12)]
    public List<string> ValidationErrors { get; set; } = new();
}

/// <summary>
/// Combines the release channel and version with the package's kind, file name, size and hash, and
/// with the name and hash of its install manifest, all required.
/// </summary>
[DataContract]
public sealed class VerifiedPackageCacheMetadata
{
    [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "channel", Order = 2, IsRequired = true)]
    public string Channel { get; set; } = string.Empty;

    [DataMember(Name = "version", Order = 3, IsRequired = true)]
    public string Version { get; set; } = string.Empty;

    [DataMember(Name = "kind", Order = 4, IsRequired = true)]
    public string Kind { get; set; } = string.Empty;

    [DataMember(Name = "fileName", Order = 5, IsRequired = true)]
    public string FileName { get; set; } = string.Empty;

    [DataMember(Name = "size", Order = 6, IsRequired = true)]
    public long Size { get; set; }

    [DataMember(Name = "sha256", Order = 7, IsRequired = true)]
    public string Sha256 { get; set; } = string.Empty;

    [DataMember(Name = "manifestFileName", Order = 8, IsRequired = true)]
    public string ManifestFileName { get; set; } = string.Empty;

    [DataMember(Name = "manifestSha256", Order = 9, IsRequired = true)]
    public string ManifestSha256 { get; set; } = string.Empty;
}

/// <summary>
/// Identifies a partial download by target file name, size and SHA-256 and by the source it came
/// from. ETag and LastModified hold HTTP validator values and are omitted when null.
/// </summary>
[DataContract]
public sealed class ResumableDownloadMetadata
{
    [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "channel", Order = 2, IsRequired = true)]
    public string Channel { get; set; } = string.Empty;

    [DataMember(Name = "version", Order = 3, IsRequired = true)]
    public string Version { get; set; } = string.Empty;

    [DataMember(Name = "fileName", Order = 4, IsRequired = true)]
    public string FileName { get; set; } = string.Empty;

    [DataMember(Name = "size", Order = 5, IsRequired = true)]
    public long Size { get; set; }

    [DataMember(Name = "sha256", Order = 6, IsRequired = true)]
    public string Sha256 { get; set; } = string.Empty;

    [DataMember(Name = "sourceId", Order = 7, IsRequired = true)]
    public string SourceId { get; set; } = string.Empty;

    [DataMember(Name = "sourceUrl", Order = 8, IsRequired = true)]
    public string SourceUrl { get; set; } = string.Empty;

    [DataMember(Name = "eTag", Order = 9, EmitDefaultValue = false)]
    public string? ETag { get; set; }

    [DataMember(Name = "lastModified", Order = 10, EmitDefaultValue = false)]
    public string? LastModified { get; set; }
}
