using SoldaTor.Update.Contracts;

namespace SoldaTor.UpdateHost.Services;

/// <summary>
/// A package and its install manifest, both verified and copied into the operation directory.
/// </summary>
internal sealed class PreparedUpdatePackage
{
    public PreparedUpdatePackage(
        UpdateReleaseDescriptor release,
        UpdatePackageDescriptor descriptor,
        InstallManifest manifest,
        string manifestPath,
        string packagePath)
    {
        Release = release;
        Descriptor = descriptor;
        Manifest = manifest;
        ManifestPath = manifestPath;
        PackagePath = packagePath;
    }

    public UpdateReleaseDescriptor Release { get; }
    public UpdatePackageDescriptor Descriptor { get; }
    public InstallManifest Manifest { get; }
    public string ManifestPath { get; }
    public string PackagePath { get; }
}
