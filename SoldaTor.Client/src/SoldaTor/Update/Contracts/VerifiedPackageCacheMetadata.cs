/*
 * Data contract for one cached package: its channel, version and kind, the file's name, size and
 * SHA-256, and its manifest's file name and SHA-256. Every member is required, so metadata missing
 * any of them cannot be deserialized.
 */
using System.Runtime.Serialization;

namespace SoldaTor.Update.Contracts
{
    [DataContract]
    public sealed class VerifiedPackageCacheMetadata
    {
        /// <summary>
        /// The default of 1 applies only to new instances; deserialized ones take the stored value.
        /// </summary>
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
}
