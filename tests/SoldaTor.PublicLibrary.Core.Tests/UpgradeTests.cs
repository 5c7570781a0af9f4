using System.Text.Json.Nodes;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Upgrade;
using Xunit;

namespace SoldaTor.PublicLibrary.Core.Tests;

public class UpgradeTests : LibraryFolder
{
    /// <summary>Writes a resource the way schema 1 kept it: no representations, drawing beside it.</summary>
    private static void WriteSchema1(string root, LibraryResource resource)
    {
        var folder = Path.Combine(root, ResourceLayout.Root(resource.Kind), resource.Id);
        Directory.CreateDirectory(folder);
        var json = JsonNode.Parse(ResourceJson.Serialize(resource))!.AsObject();
        json["schemaVersion"] = 1;
        json.Remove("representations");
        File.WriteAllText(Path.Combine(folder, "resource.json"), json.ToJsonString());
        File.WriteAllText(Path.Combine(folder, "drawing.dwg"), "drawing of " + resource.Code);
    }

    [Fact]
    public void Schema1LibraryIsUpgradedIntoASchema2CandidateLeavingTheOriginal()
    {
        var source = Folder("Local");
        var edge = Edge("E-001");
        WriteSchema1(source, edge);
        WriteSchema1(source, Node("N-001", edge));
        Assert.Equal(SourceFormatState.NeedsMigration, SourceFormatInspector.Inspect(source).State);
        var before = Directory.GetFiles(source, "*", SearchOption.AllDirectories).ToDictionary(f => f, ResourceStore.FileHash);

        var upgrade = new LocalResourceUpgrade();
        var candidate = Path.Combine(Scratch, "Local-schema2");
        var result = upgrade.CreateCandidate(upgrade.Plan("local", source, candidate));

        Assert.Equal(2, result.Resources.Count);
        Assert.All(result.Resources, record => Assert.True(record.Assets["cad"].IsIntact));
        Assert.Equal(SourceFormatState.Current, SourceFormatInspector.Inspect(candidate).State);
        Assert.True(Store.Read("local", candidate).IsValid);
        Assert.Equal(before, Directory.GetFiles(source, "*", SearchOption.AllDirectories).ToDictionary(f => f, ResourceStore.FileHash));
    }

    [Fact]
    public void PlannedUpgradeIsRefusedWhenTheSourceChangesBeforeConversion()
    {
        var source = Folder("Local");
        var edge = Edge("E-001");
        WriteSchema1(source, edge);
        var upgrade = new LocalResourceUpgrade();
        var plan = upgrade.Plan("local", source, Path.Combine(Scratch, "Local-schema2"));
        File.AppendAllText(Path.Combine(source, "ShouBianLibrary", edge.Id, "drawing.dwg"), "edited");

        Assert.Throws<ResourceChangedException>(() => upgrade.CreateCandidate(plan));
        Assert.False(Directory.Exists(plan.CandidateRoot));
    }

    [Fact]
    public void CurrentLibraryHasNoUpgradePath()
    {
        var source = Folder("Local");
        Store.Save("local", source, [new ResourceSaveRequest(Edge("E-001"))]);
        Assert.Throws<ResourceContractException>(() => new LocalResourceUpgrade().Plan("local", source, Path.Combine(Scratch, "Local-schema2")));
    }
}
