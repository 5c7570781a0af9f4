using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;

namespace SoldaTor.PublicLibrary.Core.Tests;

public class PublicationTests : LibraryFolder
{
    [Fact]
    public void LocalChangesAreCapturedAgainstTheBaselineAndCompletedAfterCommit()
    {
        var root = Folder("Cloud");
        var kept = Edge("E-001");
        var edited = Edge("E-002");
        Store.Save(SpaceId, root, [new ResourceSaveRequest(kept), new ResourceSaveRequest(edited)]);
        using var session = Store.Open(SpaceId, root);
        session.AcceptPublishedBaseline(Publish(session.Read()));

        var record = session.Read().Resources.Single(r => r.Key.Id == edited.Id);
        var change = ResourceJson.Clone(record.Resource);
        change.Name = "已修改";
        var added = Edge("E-003");
        session.Save([new ResourceSaveRequest(change, record.Fingerprint), new ResourceSaveRequest(added)]);

        var baseline = session.LoadBaseline(SpaceId);
        var changed = CloudLibraryUploadSelection.ChangedResources(session.Read(), baseline).Select(r => r.Key.Id).ToList();
        Assert.Equal(new[] { edited.Id, added.Id }.OrderBy(id => id), changed.OrderBy(id => id));

        var publications = new CloudLibraryPublicationStore(session);
        var plan = publications.Capture(SpaceId);
        Assert.Equal(2, plan.Files.Count);
        Assert.Equal(plan.PublishId, publications.Capture(SpaceId).PublishId);
        var description = publications.Describe(plan);
        Assert.Contains(description, d => !d.IsAdded && d.FieldChanges.Any(f => f.Path == "/name"));
        Assert.True(File.Exists(publications.UploadPath(plan, plan.Files[0].Path)));

        publications.MarkCommitAttempted(SpaceId, plan.PublishId);
        var manifest = new CloudLibraryManifest
        {
            ResourceSchemaVersion = 2, LibraryId = SpaceId, DisplayName = "主库", PublishId = plan.PublishId,
            Generation = plan.BaseManifest.Generation + 1, PublishedAtUtc = DateTimeOffset.UtcNow,
            Files = ResourcePublishRules.ReplaceResources(plan.BaseManifest.Files, plan.Resources),
        };
        publications.Complete(plan, new CloudLibraryPublishCommitResult { PublishId = plan.PublishId, Manifest = manifest });

        Assert.Null(publications.Load(SpaceId));
        Assert.Equal(plan.PublishId, session.LoadBaseline(SpaceId).Manifest.PublishId);
        Assert.Empty(CloudLibraryUploadSelection.ChangedResources(session.Read(), session.LoadBaseline(SpaceId)));
    }

    [Fact]
    public void APlanWhoseCommitWasAttemptedCannotBeEndedAsUnknown()
    {
        var root = Folder("Cloud");
        Store.Save(SpaceId, root, [new ResourceSaveRequest(Edge("E-001"))]);
        using var session = Store.Open(SpaceId, root);
        session.AcceptPublishedBaseline(Publish(session.Read()));
        session.Save([new ResourceSaveRequest(Edge("E-002"))]);
        var publications = new CloudLibraryPublicationStore(session);
        var plan = publications.Capture(SpaceId);
        publications.MarkCommitAttempted(SpaceId, plan.PublishId);

        Assert.Throws<ResourceContractException>(() => publications.EndUncommitted(SpaceId, plan.PublishId, "unknown"));
        Assert.NotNull(publications.Load(SpaceId));
        publications.EndUncommitted(SpaceId, plan.PublishId, "expired");
        Assert.Null(publications.Load(SpaceId));
    }
}
