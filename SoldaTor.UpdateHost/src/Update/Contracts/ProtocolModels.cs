/*
 * Defines the JSON data contracts of the update protocol and the path rules that go with them. A
 * release descriptor lists packages, each package lists its download sources, and an install
 * manifest describes the package file and the files it installs. UpdateSourcePolicy builds the
 * canonical download paths for each channel and checks that a URI matches one exactly. The Name
 * and Order values in the DataMember attributes fix the wire format, so renaming a property leaves
 * the JSON unchanged but changing Name does not. Every string and list member starts non-null
 * except FromVersion.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SoldaTor.Update.Contracts
{
    /// <summary>
    /// The preview test in both path builders is an ordinal, case-sensitive comparison with the
    /// preview channel constant. Any other value, including null or a differently cased name,
    /// yields the release layout.
    /// </summary>
    public static class UpdateSourcePolicy
    {
        public const string CloudflareHost = "downloads.cdn.example";
        public const string OssHost = "package-bucket.oss.example";

        /// <summary>
        /// The version is prefixed with "v". For example, channel preview, version 1.2.0 and file
        /// a.msi give "/preview/releases/v1.2.0/a.msi", and any other channel gives
        /// "/releases/v1.2.0/a.msi".
        /// </summary>
        public static string GetCloudflarePackagePath(string channel, string version, string fileName)
        {
            var root = string.Equals(channel, UpdateContractConstants.PreviewChannel, System.StringComparison.Ordinal)
                ? "/preview/releases/"
                : "/releases/";
            return root + "v" + version + "/" + fileName;
        }

        /// <summary>
        /// Has no version folder, so channel preview and file a.msi give "/preview/a.msi", and any
        /// other channel gives "/a.msi".
        /// </summary>
        public static string GetOssAssetPath(string channel, string fileName)
        {
            return (string.Equals(channel, UpdateContractConstants.PreviewChannel, System.StringComparison.Ordinal)
                ? "/preview/"
                : "/") + fileName;
        }

        /// <summary>
        /// Every test must pass: https scheme, host equal ignoring case, default port, and no user
        /// info, query or fragment. The path is compared ordinally against Uri.AbsolutePath, which
        /// is the escaped form. For example, ":8443" fails the port test and "?x=1" fails the query
        /// test.
        /// </summary>
        public static bool MatchesCanonicalHttpsUri(System.Uri uri, string host, string path)
        {
            return uri != null &&
                string.Equals(uri.Scheme, System.Uri.UriSchemeHttps, System.StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Host, host, System.StringComparison.OrdinalIgnoreCase) &&
                uri.IsDefaultPort &&
                string.IsNullOrEmpty(uri.UserInfo) &&
                string.IsNullOrEmpty(uri.Query) &&
                string.IsNullOrEmpty(uri.Fragment) &&
                string.Equals(uri.AbsolutePath, path, System.StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// IsRequired members must appear in the JSON, or DataContractJsonSerializer throws
    /// SerializationException while reading. SchemaVersion defaults to the V2 constant only for
    /// objects built in code.
    /// </summary>
    [DataContract]
    public sealed class UpdateReleaseDescriptor
    {
        [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; } = UpdateContractConstants.ReleaseSchemaVersionV2;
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
        [DataMember(Name = "packages", Order = 7, IsRequired = true)]
        public List<UpdatePackageDescriptor> Packages { get; set; } = new List<UpdatePackageDescriptor>();
    }

    [DataContract]
    public sealed class UpdatePackageDescriptor
    {
        [DataMember(Name = "kind", Order = 1, IsRequired = true)]
        public string Kind { get; set; } = string.Empty;
        /// <summary>
        /// Null is left out when writing, and a missing value is accepted when reading.
        /// </summary>
        [DataMember(Name = "fromVersion", Order = 2, EmitDefaultValue = false)]
        public string FromVersion { get; set; }
        [DataMember(Name = "size", Order = 3, IsRequired = true)]
        public long Size { get; set; }
        [DataMember(Name = "sha256", Order = 4, IsRequired = true)]
        public string Sha256 { get; set; } = string.Empty;
        [DataMember(Name = "installManifestUrl", Order = 5, IsRequired = true)]
        public string InstallManifestUrl { get; set; } = string.Empty;
        [DataMember(Name = "installManifestSha256", Order = 6, IsRequired = true)]
        public string InstallManifestSha256 { get; set; } = string.Empty;
        /// <summary>
        /// List order matters to the cache: packages are fetched from sources in this order, and
        /// the package file name is taken from the first source's URL only.
        /// </summary>
        [DataMember(Name = "sources", Order = 7, IsRequired = true)]
        public List<UpdatePackageSourceDescriptor> Sources { get; set; } = new List<UpdatePackageSourceDescriptor>();
    }

    [DataContract]
    public sealed class UpdatePackageSourceDescriptor
    {
        [DataMember(Name = "id", Order = 1, IsRequired = true)]
        public string Id { get; set; } = string.Empty;
        [DataMember(Name = "url", Order = 2, IsRequired = true)]
        public string Url { get; set; } = string.Empty;
        [DataMember(Name = "automatic", Order = 3, IsRequired = true)]
        public bool Automatic { get; set; }
    }

    [DataContract]
    public sealed class InstallManifest
    {
        /// <summary>
        /// Defaults to the install-manifest schema constant for objects built in code; a
        /// deserialized value is whatever the JSON holds.
        /// </summary>
        [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; } = UpdateContractConstants.InstallManifestSchemaVersion;
        [DataMember(Name = "productVersion", Order = 2, IsRequired = true)]
        public string ProductVersion { get; set; } = string.Empty;
        [DataMember(Name = "package", Order = 3, IsRequired = true)]
        public InstallManifestPackage Package { get; set; } = new InstallManifestPackage();
        [DataMember(Name = "files", Order = 4, IsRequired = true)]
        public List<InstallManifestFile> Files { get; set; } = new List<InstallManifestFile>();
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
}
