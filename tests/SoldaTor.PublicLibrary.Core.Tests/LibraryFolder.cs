using System.Text;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Core.Tests;

/// <summary>A scratch folder for one test, removed afterwards.</summary>
public abstract class LibraryFolder : IDisposable
{
    protected const string SpaceId = "main-library";
    protected readonly string Scratch = Path.Combine(Path.GetTempPath(), "soldator-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly ResourceStore Store = new();

    protected string Folder(string name)
    {
        var path = Path.Combine(Scratch, name);
        Directory.CreateDirectory(path);
        return path;
    }

    protected static EdgeResource Edge(string code) => new() { Code = code, Name = "收边" + code, Data = { ThicknessMm = 0.5, Lengths = { "10", "20" } } };

    protected static NodeResource Node(string code, params EdgeResource[] edges)
    {
        var node = new NodeResource { Code = code, Name = "节点" + code };
        node.Data.EdgeIds.AddRange(edges.Select(edge => edge.Id));
        return node;
    }

    protected static string Drawing(string folder, string text)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".dwg");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The manifest a server would publish for the library as it stands.</summary>
    protected static CloudLibraryBaselineSnapshot Publish(ResourceCatalog catalog, long generation = 1)
    {
        var files = catalog.Resources.SelectMany(CloudLibraryUploadSelection.Files).OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
        var manifest = new CloudLibraryManifest
        {
            ResourceSchemaVersion = 2, LibraryId = SpaceId, DisplayName = "主库", Generation = generation,
            PublishId = Guid.NewGuid().ToString("N"), PublishedAtUtc = DateTimeOffset.UtcNow, Files = files,
        };
        var metadata = catalog.Resources.ToDictionary(r => ResourceLayout.MetadataPath(r.Key.Kind, r.Key.Id), r => File.ReadAllBytes(r.MetadataPath), StringComparer.Ordinal);
        return new CloudLibraryBaselineSnapshot(manifest, metadata);
    }

    public void Dispose()
    {
        if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
    }
}
