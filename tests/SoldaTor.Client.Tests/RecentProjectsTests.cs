using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using SoldaTor.Client.ViewModels;
using SoldaTor.Infrastructure.Projects;
using Xunit;

// The recent-projects page's view model over the project files and the local index. The folder
// picker and the open command (its state holds the WPF MainWindowViewModel) do not load under
// Mono: relocation goes through the index as the relocate command does after its picker, and
// opening stops at the row that offers to continue with its last drawing.
public class RecentProjectsTests
{
    [Fact]
    public async Task ProjectsAreListedPinnedRelocatedAndOfferTheirLastDrawing()
    {
        var temp = Path.Combine(Path.GetTempPath(), "recent-" + Guid.NewGuid().ToString("N"));
        var repository = new LocalJsonProjectRepository();
        string NewProject(string name)
        {
            var root = Path.Combine(temp, name);
            var project = DesignProject.Create(name);
            project.Drawings.Add(new ProjectDrawing { DrawingId = "d1", DwgRelativePath = "a.dwg" });
            repository.Save(root, project);
            File.WriteAllText(Path.Combine(root, "a.dwg"), "drawing");
            return root;
        }
        var first = NewProject("first");
        var second = NewProject("second");
        var index = new RecentProjectIndexStore(Path.Combine(temp, "recent-projects.json"));
        index.AddReference(first, repository.Load(first));
        index.AddReference(second, repository.Load(second));
        index.RecordVisit(second, repository.Load(second), "a.dwg");
        var page = new RecentProjectsViewModel(index, repository, null!, new LoggerConfiguration().CreateLogger());

        await page.LoadCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "second", "first" }, page.Projects.Select(row => row.ProjectName));
        page.SelectedProject = page.Projects[1];
        await page.TogglePinCommand.ExecuteAsync(null);
        Assert.Equal("first", page.Projects[0].ProjectName);
        Assert.True(page.Projects[0].IsPinned);

        var moved = Path.Combine(temp, "moved");
        Directory.Move(first, moved);
        index.Relocate(first, moved, repository.Load(moved));
        await page.LoadCommand.ExecuteAsync(null);
        var relocated = page.Projects[0];
        Assert.Equal(Path.GetFullPath(moved), relocated.RootPath);
        Assert.True(relocated.IsPinned);
        for (int i = 0; i < 100 && !page.Projects.All(row => row.IsReady); i++) await Task.Delay(50);
        Assert.True(page.Projects.All(row => row.IsReady));

        page.SelectedProject = page.Projects.Single(row => row.ProjectName == "second");
        Assert.True(page.CanContinue);
        Directory.Delete(temp, true);
    }
}
