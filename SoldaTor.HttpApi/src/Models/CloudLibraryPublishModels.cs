/*
 * Request bodies for a two-step publish of files to a library space: a prepare body, and a commit
 * body with the same fields plus a publish identifier.
 */
using SoldaTor.Infrastructure.CloudLibraries;

namespace SoldaTor.HttpApi.Models;

public sealed class CloudLibraryPublishPrepareRequest
{
    public string LibrarySpaceId { get; set; } = string.Empty;
    public List<CloudLibraryManifestFile> Files { get; set; } = [];
    /// <summary>
    /// Defaults to zero when omitted, while the string and list properties default to empty rather
    /// than null.
    /// </summary>
    public long BaseGeneration { get; set; }
}

public sealed class CloudLibraryPublishCommitRequest
{
    public string LibrarySpaceId { get; set; } = string.Empty;
    public string PublishId { get; set; } = string.Empty;
    public List<CloudLibraryManifestFile> Files { get; set; } = [];
    public long BaseGeneration { get; set; }
}
