using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;

namespace SoldaTor.PublicLibrary.Core.Tests;

public class ResourceStoreTests : LibraryFolder
{
    [Fact]
    public void ResourceIsSavedReadChangedAndDeleted()
    {
        var root = Folder("Local");
        var edge = Edge("E-001");
        var saved = Store.Save("local", root, [new ResourceSaveRequest(edge, null, Drawing(Scratch, "dwg"))]);
        Assert.Single(saved);

        var record = Assert.Single(Store.Read("local", root).Resources);
        Assert.True(Store.Read("local", root).IsValid);
        Assert.Equal("收边E-001", record.Resource.Name);
        Assert.True(record.Assets["cad"].IsIntact);
        Assert.True(File.Exists(Path.Combine(root, "ShouBianLibrary", edge.Id, "drawing.dwg")));

        var changed = ResourceJson.Clone(record.Resource);
        changed.Name = "改名";
        Store.Save("local", root, [new ResourceSaveRequest(changed, record.Fingerprint)]);
        var updated = Assert.Single(Store.Read("local", root).Resources);
        Assert.Equal("改名", updated.Resource.Name);
        Assert.True(updated.Assets["cad"].IsIntact);

        Store.Save("local", root, [], [new ResourceDeleteRequest("edge", edge.Id, updated.Fingerprint)]);
        Assert.Empty(Store.Read("local", root).Resources);
        Assert.False(Directory.Exists(Path.Combine(root, "ShouBianLibrary", edge.Id)));
    }

    [Fact]
    public void SaveOfAResourceChangedSinceItWasReadIsRefused()
    {
        var root = Folder("Local");
        var edge = Edge("E-001");
        Store.Save("local", root, [new ResourceSaveRequest(edge)]);
        var stale = Assert.Single(Store.Read("local", root).Resources);
        var first = ResourceJson.Clone(stale.Resource);
        first.Name = "甲";
        Store.Save("local", root, [new ResourceSaveRequest(first, stale.Fingerprint)]);

        var second = ResourceJson.Clone(stale.Resource);
        second.Name = "乙";
        Assert.Throws<ResourceChangedException>(() => Store.Save("local", root, [new ResourceSaveRequest(second, stale.Fingerprint)]));
        Assert.Throws<ResourceChangedException>(() => Store.Save("local", root, [new ResourceSaveRequest(ResourceJson.Clone(stale.Resource))]));
        Assert.Equal("甲", Assert.Single(Store.Read("local", root).Resources).Resource.Name);
    }

    [Fact]
    public void FailedSaveIsRolledBackFromItsJournal()
    {
        var root = Folder("Local");
        var first = Edge("E-001");
        var second = Edge("E-002");
        Store.Save("local", root, [new ResourceSaveRequest(first), new ResourceSaveRequest(second)]);
        var before = Store.Read("local", root).Resources.ToDictionary(r => r.Key.Id, r => r.Fingerprint);

        // The save stops after the first resource has been swapped in and before the second.
        var failing = new ResourceStore(commitCheckpoint: step =>
        {
            if (step == "installed:" + first.Id) throw new IOException("磁盘已满");
        });
        var changedFirst = ResourceJson.Clone(first); changedFirst.Name = "新一";
        var changedSecond = ResourceJson.Clone(second); changedSecond.Name = "新二";
        Assert.Throws<IOException>(() => failing.Save("local", root,
            [new ResourceSaveRequest(changedFirst, before[first.Id]), new ResourceSaveRequest(changedSecond, before[second.Id])]));

        var after = Store.Read("local", root);
        Assert.True(after.IsValid);
        Assert.Equal(before, after.Resources.ToDictionary(r => r.Key.Id, r => r.Fingerprint));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, ".soldator", "transactions")));
        Assert.NotEmpty(Directory.EnumerateDirectories(Path.Combine(root, ".soldator", "recovery")));
    }

    [Fact]
    public void NodeAndEdgeFoldersGetANoteThatReadsDoNotCountAsAFile()
    {
        var root = Folder("Local");
        var edge = Edge("E-001");
        var node = Node("N-001", edge);
        var result = Store.Save("local", root, [new ResourceSaveRequest(edge), new ResourceSaveRequest(node)]);
        Assert.Empty(result.PresentationWarnings);

        var note = Path.Combine(root, "ShouBianLibrary", edge.Id, "E-001 收边E-001.txt");
        Assert.Contains("N-001 节点N-001", File.ReadAllText(note));
        var catalog = Store.Read("local", root);
        Assert.True(catalog.IsValid, string.Join("；", catalog.Errors));
        Assert.Equal(2, catalog.FilePaths.Count);
    }

    [Fact]
    public void RestoreToPublishedSwapsInTheDownloadAndKeepsTheOldCopy()
    {
        var root = Folder("Cloud");
        var candidate = Folder("Download");
        var recovery = Folder("Recovery");
        var local = Edge("E-009");
        Store.Save(SpaceId, root, [new ResourceSaveRequest(local)]);
        var published = Edge("E-001");
        Store.Save(SpaceId, candidate, [new ResourceSaveRequest(published)]);
        var snapshot = Publish(Store.Read(SpaceId, candidate));

        string previous;
        using (var session = Store.Open(SpaceId, root))
            previous = session.RestoreToPublished(candidate, recovery, snapshot, session.CaptureRestoreFingerprint());

        Assert.Equal(published.Id, Assert.Single(Store.Read(SpaceId, root).Resources).Key.Id);
        Assert.StartsWith(Path.GetFullPath(recovery), previous);
        Assert.True(File.Exists(Path.Combine(previous, "ShouBianLibrary", local.Id, "resource.json")));
        using (var session = Store.Open(SpaceId, root))
            Assert.Equal(snapshot.Manifest.PublishId, session.LoadBaseline(SpaceId).Manifest.PublishId);
    }

    [Fact]
    public void RestoreIsRefusedWhenTheLibraryChangedAfterTheFingerprint()
    {
        var root = Folder("Cloud");
        var candidate = Folder("Download");
        Store.Save(SpaceId, candidate, [new ResourceSaveRequest(Edge("E-001"))]);
        var snapshot = Publish(Store.Read(SpaceId, candidate));
        using var session = Store.Open(SpaceId, root);
        var fingerprint = session.CaptureRestoreFingerprint();
        session.Save([new ResourceSaveRequest(Edge("E-002"))]);

        Assert.Throws<ResourceChangedException>(() => session.RestoreToPublished(candidate, Folder("Recovery"), snapshot, fingerprint));
        Assert.Equal("E-002", Assert.Single(session.Read().Resources).Resource.Code);
    }

    [Fact]
    public void RestoreGoesAheadOverABaselineThatIsNotValidUtf8AndSetsItAside()
    {
        var root = Folder("Cloud");
        var candidate = Folder("Download");
        Store.Save(SpaceId, candidate, [new ResourceSaveRequest(Edge("E-001"))]);
        var snapshot = Publish(Store.Read(SpaceId, candidate));
        using (var session = Store.Open(SpaceId, root))
            session.AcceptPublishedBaseline(snapshot);
        var manifest = Path.Combine(root, ".soldator", "baselines", snapshot.Manifest.PublishId, "library.manifest.json");
        var bytes = File.ReadAllBytes(manifest);
        bytes[0] = 0xFF;
        File.WriteAllBytes(manifest, bytes);

        using (var session = Store.Open(SpaceId, root))
        {
            session.RestoreToPublished(candidate, Folder("Recovery"), snapshot, session.CaptureRestoreFingerprint());
            Assert.Equal(snapshot.Manifest.PublishId, session.LoadBaseline(SpaceId).Manifest.PublishId);
        }
        Assert.Single(Directory.EnumerateDirectories(Path.Combine(root, ".soldator", "recovery", "baselines")));
    }
}
