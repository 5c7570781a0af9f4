using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;

namespace SoldaTor.PublicLibrary.Core.Tests;

public class FieldTests : LibraryFolder
{
    [Fact]
    public void ThreeWayMergeTakesIncomingEditsAndReportsFieldsEditedOnBothSides()
    {
        var baseline = Edge("E-001");
        baseline.Notes = "原备注";
        var current = (EdgeResource)ResourceJson.Clone(baseline);
        current.Notes = "本机备注";
        current.Data.ThicknessMm = 0.8;
        var incoming = ResourceJson.Clone(baseline);
        incoming.Notes = "表格备注";
        incoming.Name = "表格名称";

        Assert.Equal(new[] { "/name", "/notes" }, ResourceFieldDiff.Compare(baseline, incoming).Select(c => c.Path));
        var merged = ResourceFieldDiff.Merge(baseline, current, incoming);

        var conflict = Assert.Single(merged.Conflicts);
        Assert.Equal("/notes", conflict.Path);
        Assert.Equal("本机备注", conflict.Current.GetString());
        var result = Assert.IsType<EdgeResource>(merged.Resource);
        Assert.Equal("表格名称", result.Name);
        Assert.Equal("本机备注", result.Notes);
        Assert.Equal(0.8, result.Data.ThicknessMm);
    }

    [Fact]
    public void ApplyRefusesToChangeTheIdentity()
    {
        var edge = Edge("E-001");
        var value = ResourceFieldDiff.Values(Edge("E-002"))["/code"];
        Assert.Throws<ResourceContractException>(() => ResourceFieldDiff.Apply(edge, new Dictionary<string, System.Text.Json.JsonElement> { ["/id"] = value }));
    }

    [Fact]
    public void CopyOfANodeWithItsEdgesGetsNewIdsCodesAndLinks()
    {
        var root = Folder("Local");
        var edge = Edge("E-001");
        var node = Node("N-001", edge);
        Store.Save("local", root, [new ResourceSaveRequest(edge), new ResourceSaveRequest(node, null, Drawing(Scratch, "node"))]);
        var catalog = Store.Read("local", root);

        var copies = ResourceOperations.CopyDefinitions(catalog.Resources.Single(r => r.Key.Kind == "node"), catalog.Resources, includeRelatedEdges: true);
        var nodeCopy = Assert.IsType<NodeResource>(copies[0]);
        var edgeCopy = Assert.IsType<EdgeResource>(copies[1]);
        Assert.Equal("N-001-COPY-001", nodeCopy.Code);
        Assert.Equal(new[] { edgeCopy.Id }, nodeCopy.Data.EdgeIds);
        Assert.NotEqual(edge.Id, edgeCopy.Id);
        Assert.Empty(nodeCopy.Representations);

        Store.Save("local", root, copies.Select(copy => new ResourceSaveRequest(copy)));
        Assert.Equal(4, Store.Read("local", root).Resources.Count);
    }

    [Fact]
    public void AnEdgeStillUsedByANodeIsNotDeleted()
    {
        var root = Folder("Local");
        var edge = Edge("E-001");
        Store.Save("local", root, [new ResourceSaveRequest(edge), new ResourceSaveRequest(Node("N-001", edge))]);
        var catalog = Store.Read("local", root);

        var edgeRecord = catalog.Resources.Single(r => r.Key.Kind == "edge");
        Assert.Throws<ResourceContractException>(() => ResourceOperations.Delete(Store, "local", root, [edgeRecord]));
        var deleted = ResourceOperations.Delete(Store, "local", root, catalog.Resources);
        Assert.Empty(deleted);
        Assert.Empty(Store.Read("local", root).Resources);
    }
}
