using SoldaTor.HttpApi;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;
using static SoldaTor.Infrastructure.Tests.CloudLibraryServer;

namespace SoldaTor.Infrastructure.Tests;

/// <summary>A cloud library working copy against the stand-in server, as the client's library page drives it.</summary>
public sealed class WorkingCopyTests : IDisposable
{
    private readonly CloudLibraryServer _server = new();
    private readonly string _workingCopy;
    private readonly string _recovery;
    private readonly CloudLibraryWorkingCopyService _workingCopies;

    public WorkingCopyTests()
    {
        _workingCopy = Path.Combine(_server.Scratch, "client", "Cloud", SpaceId);
        _recovery = Path.Combine(_server.Scratch, "client", "Recovery", SpaceId);
        _workingCopies = new CloudLibraryWorkingCopyService(new HttpCloudLibraryFileDownloader(_server.Storage));
    }

    [Fact]
    public async Task RefreshDownloadsVerifiedFilesAndKeepsUnchangedOnes()
    {
        var client = await _server.SignInAsync();

        var first = await RefreshAsync(client);
        Rename(_server.SpaceRoot, _server.Panels[0].Id, "云端改名");
        var second = await RefreshAsync(client);

        Assert.Equal(4, first.DownloadedFileCount);
        Assert.Equal((1, 3, first.Generation + 1), (second.DownloadedFileCount, second.UnchangedFileCount, second.Generation));
        var catalog = new ResourceStore().Read(SpaceId, _workingCopy);
        Assert.True(catalog.IsValid);
        Assert.Equal(new[] { "云端改名", "板材B" }, catalog.Resources.Select(r => r.Resource.Name).OrderBy(n => n));
        Assert.All(catalog.Resources, r => Assert.True(r.AreAssetsIntact));
    }

    [Fact]
    public async Task LocalChangesAreListedAgainstTheBaseline()
    {
        var client = await _server.SignInAsync();
        await RefreshAsync(client);
        Rename(_workingCopy, _server.Panels[0].Id, "本机改名");
        var added = Panel("本机新增");
        new ResourceStore().Save(SpaceId, _workingCopy, new[] { new ResourceSaveRequest(added) });

        var changes = await _workingCopies.DetectLocalChangesAsync(SpaceId, _workingCopy);

        Assert.Equal(4, changes.BaselineFiles.Count);
        var modified = Assert.Single(changes.Changes, c => c.Kind == CloudLibraryLocalChangeKind.Modified);
        Assert.Equal(ResourceLayout.MetadataPath("panel", _server.Panels[0].Id), modified.Path);
        Assert.Contains(modified.FieldChanges, f => f.Path == "/name");
        Assert.Equal("本机新增", Assert.Single(changes.Changes, c => c.Kind == CloudLibraryLocalChangeKind.Added).ResourceName);
        Assert.Equal(0, changes.MissingCount);
    }

    [Fact]
    public async Task PublishedChangesBecomeTheNextGeneration()
    {
        var client = await _server.SignInAsync();
        var before = await RefreshAsync(client);
        Rename(_workingCopy, _server.Panels[1].Id, "待发布");
        var publication = new CloudLibraryPublicationService(
            new HttpCloudLibraryFileUploader(_server.Storage), null, new HttpCloudLibraryFileDownloader(_server.Storage));

        var published = await publication.PublishAsync(SpaceId, _workingCopy,
            client.PrepareCloudLibraryPublishAsync, client.CommitCloudLibraryPublishAsync,
            (id, token) => client.GetCloudLibraryPublishResultAsync(SpaceId, id, token),
            publishedTickets: manifest => Tickets(client, manifest));

        Assert.Equal(before.Generation + 1, published.Generation);
        Assert.Equal(published.PublishId, (await client.GetCloudLibraryManifestAsync(SpaceId)).PublishId);
        Assert.Equal("待发布", new ResourceStore().Read(SpaceId, _server.SpaceRoot).Resources.Single(r => r.Key.Id == _server.Panels[1].Id).Resource.Name);
        Assert.Empty((await _workingCopies.DetectLocalChangesAsync(SpaceId, _workingCopy)).Changes);
        Assert.Null(publication.LoadPending(SpaceId, _workingCopy));
    }

    [Fact]
    public async Task SafeRestoreReturnsToThePublishedVersionAndKeepsTheOldCopy()
    {
        var client = await _server.SignInAsync();
        await RefreshAsync(client);
        Rename(_workingCopy, _server.Panels[0].Id, "本机改名");
        var manifest = await client.GetCloudLibraryManifestAsync(SpaceId);

        var restored = await _workingCopies.SafeRestoreAsync(SpaceId, _workingCopy, _recovery, manifest, Tickets(client, manifest));

        Assert.Equal(manifest.Generation, restored.Generation);
        Assert.Empty((await _workingCopies.DetectLocalChangesAsync(SpaceId, _workingCopy)).Changes);
        Assert.Equal("板材A", new ResourceStore().Read(SpaceId, _workingCopy).Resources.Single(r => r.Key.Id == _server.Panels[0].Id).Resource.Name);
        var kept = File.ReadAllText(Path.Combine(restored.PreviousCopyPath, ResourceLayout.MetadataPath("panel", _server.Panels[0].Id)));
        Assert.Contains("本机改名", kept);
    }

    [Fact]
    public async Task RefreshIsRefusedWhileTheWorkingCopyHasUnpublishedChanges()
    {
        var client = await _server.SignInAsync();
        await RefreshAsync(client);
        Rename(_workingCopy, _server.Panels[0].Id, "本机改名");
        Rename(_server.SpaceRoot, _server.Panels[1].Id, "云端改名");

        await Assert.ThrowsAsync<CloudLibraryWorkingCopyDirtyException>(() => RefreshAsync(client));

        var names = new ResourceStore().Read(SpaceId, _workingCopy).Resources.Select(r => r.Resource.Name).OrderBy(n => n);
        Assert.Equal(new[] { "本机改名", "板材B" }, names);
    }

    private async Task<CloudLibraryRefreshResult> RefreshAsync(ILtClientApiClient client)
    {
        var manifest = await client.GetCloudLibraryManifestAsync(SpaceId);
        return await _workingCopies.RefreshAsync(SpaceId, _workingCopy, manifest, Tickets(client, manifest));
    }

    private static void Rename(string root, string id, string name)
    {
        using var session = new ResourceStore().Open(SpaceId, root);
        var record = session.Read().Resources.Single(r => r.Key.Id == id);
        var resource = ResourceJson.Clone(record.Resource);
        resource.Name = name;
        session.Save(new[] { new ResourceSaveRequest(resource, record.Fingerprint) });
    }

    public void Dispose() => _server.Dispose();
}
