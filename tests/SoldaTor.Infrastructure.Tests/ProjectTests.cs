using SoldaTor.Infrastructure.Projects;
using Xunit;

namespace SoldaTor.Infrastructure.Tests;

public sealed class ProjectTests : IDisposable
{
    private readonly string _scratch = Path.Combine(Path.GetTempPath(), "soldator-projects-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ACreatedProjectIsFoundInTheRecentIndexAndCanBePinnedRelocatedAndRemoved()
    {
        var repository = new LocalJsonProjectRepository();
        var index = new RecentProjectIndexStore(Path.Combine(_scratch, "recent-projects.json"));
        var root = Path.Combine(_scratch, "厂房一期");
        var project = new DesignProjectService(repository).Create(root, "厂房一期", "P-001");
        index.AddReference(root, project);

        var entry = Assert.Single(index.Read());
        Assert.Equal((project.ProjectId, "厂房一期", "P-001"), (entry.ProjectId, entry.ProjectName, entry.ProjectNo));

        index.SetPinned(root, true, project.ProjectId);
        Assert.True(Assert.Single(index.Read()).IsPinned);

        var moved = Path.Combine(_scratch, "归档", "厂房一期");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        Directory.Move(root, moved);
        index.Relocate(root, moved, repository.Load(moved));
        var relocated = Assert.Single(index.Read());
        Assert.Equal(ProjectPaths.GetFullProjectRoot(moved), relocated.ProjectRoot);
        Assert.True(relocated.IsPinned);

        index.Remove(moved, project.ProjectId);
        Assert.Empty(index.Read());
    }

    [Fact]
    public void AFolderHoldsOnlyOneProject()
    {
        var service = new DesignProjectService(new LocalJsonProjectRepository());
        var root = Path.Combine(_scratch, "项目");
        service.Create(root, "第一个");

        Assert.Throws<ProjectValidationException>(() => service.Create(root, "第二个"));
        Assert.Equal("第一个", new LocalJsonProjectRepository().Load(root).ProjectName);
    }

    public void Dispose()
    {
        if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true);
    }
}
