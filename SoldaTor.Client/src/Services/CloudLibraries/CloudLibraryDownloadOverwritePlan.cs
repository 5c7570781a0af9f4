/*
 * Holds the inputs for overwriting a local cloud library with downloaded content: the space id,
 * the source root and its fingerprint, the manifest, the local change set and a recovery root.
 * Every value is set once in the constructor.
 */
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Client.Services.CloudLibraries;

public sealed class CloudLibraryDownloadOverwritePlan
{
    public CloudLibraryDownloadOverwritePlan(
        string librarySpaceId,
        string sourceRoot,
        string sourceFingerprint,
        CloudLibraryManifest manifest,
        CloudLibraryLocalChangeSet changes,
        string recoveryRoot)
    {
        LibrarySpaceId = librarySpaceId;
        SourceRoot = sourceRoot;
        SourceFingerprint = sourceFingerprint;
        // The manifest is serialized and parsed again against librarySpaceId rather than stored as
        // passed, so the plan keeps whatever that parse yields for this space.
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
