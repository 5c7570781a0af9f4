using SoldaTor.Update.Contracts;

namespace SoldaTor.Update.Core;

/// <summary>
/// A cache entry that VerifiedPackageCache has just re-verified: its metadata, its folder and the
/// paths of the package and the install manifest inside it.
/// </summary>
public sealed class VerifiedPackageCacheEntry
{
    public VerifiedPackageCacheEntry(
        VerifiedPackageCacheMetadata metadata,
        string directoryPath,
        string packagePath,
        string manifestPath)
    {
        Metadata = metadata;
        DirectoryPath = directoryPath;
        PackagePath = packagePath;
        ManifestPath = manifestPath;
    }

    public VerifiedPackageCacheMetadata Metadata { get; }
    public string DirectoryPath { get; }
    public string PackagePath { get; }
    public string ManifestPath { get; }
}
