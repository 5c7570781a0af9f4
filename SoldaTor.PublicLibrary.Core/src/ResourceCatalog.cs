using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

/// <summary>
/// The result of one read of a source folder: the records found, the "Root/id/file" paths that
/// belong to them, and what could not be read.
/// </summary>
public sealed class ResourceCatalog
{
    public List<ResourceRecord> Resources { get; } = [];
    public List<string> FilePaths { get; } = [];
    /// <summary>
    /// Read and layout failures plus every record's business and asset problems.
    /// </summary>
    public List<string> Errors { get; } = [];
    /// <summary>
    /// Read and layout failures only; a save is refused while any exist.
    /// </summary>
    public List<string> StructuralErrors { get; } = [];
    public List<string> Warnings { get; } = [];
    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// One resource to write. A new resource has no expected fingerprint; an existing one carries the
/// fingerprint it was read with. Hosts the resource leaves out are kept unless listed in
/// RemovedHosts.
/// </summary>
public sealed class ResourceSaveRequest
{
    /// <param name="DrawingPath">A drawing file to store as the resource's cad asset.</param>
    /// <param name="Metadata">Raw resource.json bytes to write as they are.</param>
    /// <param name="Assets">Host to file path of the asset files to store.</param>
    public ResourceSaveRequest(
        LibraryResource Resource,
        string? ExpectedFingerprint = null,
        string? DrawingPath = null,
        byte[]? Metadata = null,
        IReadOnlyDictionary<string, string>? Assets = null,
        IEnumerable<string>? RemovedHosts = null)
    {
        this.Resource = Resource ?? throw new ArgumentNullException(nameof(Resource));
        this.ExpectedFingerprint = ExpectedFingerprint;
        MetadataBytes = Metadata;
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Assets != null)
            foreach (var asset in Assets) sources.Add(asset.Key, asset.Value);
        if (DrawingPath != null)
        {
            sources[ResourceHosts.Cad] = DrawingPath;
            // A drawing handed over without a registration (an upgraded schema 1 resource) is
            // registered here from the file itself.
            if (!Resource.Representations.ContainsKey(ResourceHosts.Cad))
                Resource.Representations.Add(ResourceHosts.Cad, new ResourceRepresentation
                {
                    FileName = ResourceHosts.FileName(ResourceHosts.Cad),
                    Sha256 = ResourceStore.FileHash(DrawingPath),
                });
        }
        AssetSources = sources;
        this.RemovedHosts = new HashSet<string>(RemovedHosts ?? [], StringComparer.Ordinal);
    }

    public LibraryResource Resource { get; }
    public string? ExpectedFingerprint { get; }
    public byte[]? MetadataBytes { get; }
    public IReadOnlyDictionary<string, string> AssetSources { get; }
    public ICollection<string> RemovedHosts { get; }
}

/// <summary>
/// Deletes one resource, provided it still has the fingerprint it was read with.
/// </summary>
public sealed class ResourceDeleteRequest
{
    public ResourceDeleteRequest(string kind, string id, string? expectedFingerprint)
    {
        Kind = kind;
        Id = id;
        ExpectedFingerprint = expectedFingerprint;
    }

    public string Kind { get; }
    public string Id { get; }
    public string? ExpectedFingerprint { get; }
}

/// <summary>
/// The saved records, in request order, and the warnings of the presentation refresh that
/// followed the save.
/// </summary>
public sealed class ResourceSaveResult : IReadOnlyList<ResourceRecord>
{
    private readonly IReadOnlyList<ResourceRecord> _records;

    public ResourceSaveResult(IReadOnlyList<ResourceRecord> records, IReadOnlyList<string> presentationWarnings)
    {
        _records = records;
        PresentationWarnings = presentationWarnings;
    }

    public IReadOnlyList<string> PresentationWarnings { get; }
    public ResourceRecord this[int index] => _records[index];
    public int Count => _records.Count;
    public IEnumerator<ResourceRecord> GetEnumerator() => _records.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// The library changed since it was read (another window or program wrote to it), so the operation
/// was refused and nothing was written.
/// </summary>
public class ResourceChangedException : ResourceContractException
{
    public ResourceChangedException(string message) : base(message) { }
    public ResourceChangedException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// One registered host file of a record: where it should be and the hash actually found there
/// (null when the file is missing).
/// </summary>
public sealed class ResourceAssetRecord
{
    public ResourceAssetRecord(string host, string path, ResourceRepresentation representation, string? actualHash)
    {
        Host = host;
        Path = path;
        Representation = representation;
        ActualHash = actualHash;
    }

    public string Host { get; }
    public string Path { get; }
    public ResourceRepresentation Representation { get; }
    public string? ActualHash { get; }

    public IEnumerable<string> Problems
    {
        get
        {
            if (ActualHash == null) yield return "宿主资产文件缺失：" + System.IO.Path.GetFileName(Path) + "。";
            else if (ActualHash != Representation.Sha256) yield return "宿主资产与登记摘要不符：" + Host + "。";
        }
    }

    public bool IsIntact => !Problems.Any();
}
