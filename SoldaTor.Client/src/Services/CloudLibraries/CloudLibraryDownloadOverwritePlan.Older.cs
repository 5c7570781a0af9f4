/*
 * Carries everything one download overwrite needs as read-only values: the space id, the source
 * root and fingerprint, the manifest, the local change set, and the recovery root.
 */
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Client.Services.CloudLibraries;

/// <summary>客户端只信任下载收敛时独立计算的本地改动集，不接受调用方手写的确认结果。</summary>
public sealed class CloudLibraryDownloadOverwritePlan
{
    public CloudLibraryDownloadOverwritePlan(string librarySpaceId, string sourceRoot,
        string sourceFingerprint, CloudLibraryManifest manifest,
        CloudLibraryLocalChangeSet changes, string recoveryRoot)
    {
        LibrarySpaceId = librarySpaceId;
        SourceRoot = sourceRoot;
        SourceFingerprint = sourceFingerprint;
        // Serializes and reparses the manifest against the space id, so the plan keeps its own
        // object rather than the caller's instance.
        Manifest = ManifestJson.Parse(ManifestJson.Serialize(manifest), librarySpaceId);
        Changes = changes;
        RecoveryRoot = recoveryRoot;
    }

    public string LibrarySpaceId { get; }
    public string SourceRoot { get; }
    public string SourceFingerprint { get; }
    public CloudLibraryManifest Manifest { get; }
    public CloudLibraryLocalChangeSet Changes { get; }
    public string RecoveryRoot { get; }
}
