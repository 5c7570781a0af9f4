/*
 * A data contract for an update file, recording its channel, version, name, expected size and
 * SHA-256 digest, its source, and optional ETag and Last-Modified values, with fixed member names
 * and order.
 */
using System.Runtime.Serialization;

namespace SoldaTor.Update.Contracts;

[DataContract]
public sealed class ResumableDownloadMetadata
{
    /// <summary>
    /// With IsRequired, deserialization fails when the member is absent; these initializers apply
    /// only to objects built in code.
    /// </summary>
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

    /// <summary>
    /// EmitDefaultValue = false leaves the member out when it is null, so stored data may lack eTag
    /// and lastModified.
    /// </summary>
    [DataMember(Name = "eTag", Order = 9, EmitDefaultValue = false)]
    public string? ETag { get; set; }

    [DataMember(Name = "lastModified", Order = 10, EmitDefaultValue = false)]
    public string? LastModified { get; set; }
}
