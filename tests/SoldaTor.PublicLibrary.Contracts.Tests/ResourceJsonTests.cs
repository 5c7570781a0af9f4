using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;
using Xunit;

namespace SoldaTor.PublicLibrary.Contracts.Tests;

public class ResourceJsonTests
{
    [Fact]
    public void ResourceWrittenAndReadBackIsTheSameRecord()
    {
        var resource = new NodeResource { Code = "N-01", Name = "节点一", Notes = "note" };
        resource.Extensions["custom"] = JsonDocument.Parse("{\"a\":1}").RootElement.Clone();

        var text = ResourceJson.Serialize(resource);
        var read = Assert.IsType<NodeResource>(ResourceJson.Parse(text, "node", resource.Id));

        Assert.Equal(ResourceJson.BusinessHash(resource), ResourceJson.BusinessHash(read));
        Assert.Equal(text, ResourceJson.Serialize(read));
        Assert.Equal("节点一", read.Name);
        Assert.True(read.Extensions.ContainsKey("custom"));
    }

    [Fact]
    public void ManifestWithBadSha256IsRefused()
    {
        var id = Guid.NewGuid().ToString("N");
        var manifest = new CloudLibraryManifest
        {
            LibraryId = "main-library",
            DisplayName = "Main",
            Generation = 1,
            PublishId = Guid.NewGuid().ToString("N"),
            PublishedAtUtc = DateTimeOffset.UtcNow,
            Files = { new CloudLibraryManifestFile { Path = ResourceLayout.MetadataPath("node", id), Size = 10, Sha256 = new string('a', 64) } }
        };
        ManifestJson.Validate(manifest, "main-library");
        Assert.Equal(manifest.Files[0].Sha256, ManifestJson.Parse(ManifestJson.Serialize(manifest), "main-library").Files[0].Sha256);

        manifest.Files[0].Sha256 = new string('A', 64);
        Assert.Throws<ResourceContractException>(() => ManifestJson.Validate(manifest, "main-library"));
    }
}
