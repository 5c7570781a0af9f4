using System.IO.Compression;
using System.Text;
using OpsTools.Models;
using OpsTools.Services.Diagnostics;
using SoldaTor.Support.Models;
using SoldaTor.Support.Services.Diagnostics;
using SoldaTor.Support.ViewModels;
using Xunit;

namespace SoldaTor.Support.Tests;

public class DiagnosticsCoreTests
{
    [Fact]
    public void ShippedBundleMatchesTheToolAndAChangedOneIsRefused()
    {
        var built = AppDomain.CurrentDomain.BaseDirectory;
        SupportBundle.Validate(built);

        var copy = Path.Combine(Path.GetTempPath(), "support-bundle-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copy);
        try
        {
            foreach (var name in new[] { "SoldaTor.Support.exe.config", "THIRD-PARTY-NOTICES.txt" }) File.Copy(Path.Combine(built, name), Path.Combine(copy, name));
            File.WriteAllText(Path.Combine(copy, "Support.product.json"), File.ReadAllText(Path.Combine(built, "Support.product.json")).Replace("\"read-only\"", "\"full\""));
            Assert.Throws<InvalidDataException>(() => SupportBundle.Validate(copy));
        }
        finally { Directory.Delete(copy, true); }
    }

    [Fact]
    public void PeFileGivesMachineArchitectureAndImports()
    {
        var image = new NativePeReader().Read(NativePeReader.ReadBytes(typeof(NativePeReader).Assembly.Location), true);

        Assert.Equal(0x14C, image.Machine);
        Assert.Equal("AnyCPU (.NET)", image.Architecture);
        Assert.True(image.CompatibleWithX64);
        var import = Assert.Single(image.Imports);
        Assert.Equal("mscoree.dll", import.Module, ignoreCase: true);
        Assert.Contains("_CorDllMain", import.Symbols);
    }

    [Fact]
    public void FileWithoutPeHeaderIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => new NativePeReader().Read(Encoding.ASCII.GetBytes("MZ not a portable executable, just text padding it out"), false));
    }

    [Fact]
    public void RuntimeConfigGivesRequirements()
    {
        var json = "{\"runtimeOptions\":{\"tfm\":\"net8.0\",\"rollForward\":\"LatestMinor\",\"frameworks\":[" +
                   "{\"name\":\"Microsoft.NETCore.App\",\"version\":\"8.0.5\"},{\"name\":\"Microsoft.WindowsDesktop.App\",\"version\":\"8.0.5\"}]," +
                   "\"includedFrameworks\":[{\"name\":\"Microsoft.AspNetCore.App\",\"version\":\"8.0.1\"}]}}";

        var requirements = RuntimeConfigReader.Read(Encoding.UTF8.GetBytes(json), @"C:\P\FsAecBaseMgd.runtimeconfig.json");

        Assert.Equal(new[] { "Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App", "Microsoft.AspNetCore.App" }, requirements.Select(r => r.Name));
        Assert.All(requirements.Take(2), r => Assert.Equal(("8.0.5", "LatestMinor", false), (r.Version, r.RollForward, r.ProvidedByPackage)));
        Assert.True(requirements[2].ProvidedByPackage);
        Assert.Equal(@"C:\P\FsAecBaseMgd.runtimeconfig.json", requirements[0].Source);
    }

    [Fact]
    public void RuntimeVersionsPickNewestOfTheMajor()
    {
        Assert.Equal("8.0.11", RuntimeInventory.LatestVersion(new[] { "8.0.2", "8.0.11", "9.0.0", "8.0.11-rc.1" }, 8));
        Assert.Equal("", RuntimeInventory.LatestVersion(new[] { "9.0.0" }, 8));
    }

    [Fact]
    public void SectionFindingsRollIntoSummaryOrderedByStatus()
    {
        var snapshot = new DiagnosticSessionSnapshot();
        var section = snapshot.Sections.First(s => s.Id == DiagnosticSections.DotNet);
        section.State = CollectionState.Completed;
        section.Finding("A", "参考", DiagnosticStatus.Information, "", "", "", false);
        section.Finding("B", "待核实", DiagnosticStatus.Unknown, "", "", "", true);
        section.Finding("C", "风险", DiagnosticStatus.Risk, "", "", "", true);
        section.Finding("D", "问题", DiagnosticStatus.Problem, "", "", "", true);
        var page = new DiagnosticPageViewModel(DiagnosticSections.DotNet, section.Title);

        page.Update(snapshot);

        Assert.Equal(new[] { "D", "C", "B", "A" }, page.Findings.Select(f => f.Code));
        Assert.Equal(DiagnosticStatus.Problem, page.Status);
        Assert.Equal((DiagnosticStatus.Problem, "有 1 项需要处理"), DiagnosticSummary.For(snapshot));
    }

    [Fact]
    public void FindingsOfSectionsNotRunAndOptionalFindingsStayOutOfSummary()
    {
        var snapshot = new DiagnosticSessionSnapshot();
        snapshot.Sections.First(s => s.Id == DiagnosticSections.Libraries).Finding("X", "未执行", DiagnosticStatus.Problem, "", "", "", true);
        var system = snapshot.Sections.First(s => s.Id == DiagnosticSections.System);
        system.State = CollectionState.Completed;
        system.Finding("R", "参考信息", DiagnosticStatus.Risk, "", "", "", false);
        system.Findings.Add(new DiagnosticFinding { Code = "OsCompatibility", Status = DiagnosticStatus.Unknown });

        Assert.Equal((DiagnosticStatus.Unknown, "有 1 项检查未完成"), DiagnosticSummary.For(snapshot));
    }

    [Fact]
    public void ExportWritesReportFilesAndZip()
    {
        var parent = Path.Combine(Path.GetTempPath(), "support-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(parent);
        try
        {
            var snapshot = new DiagnosticSessionSnapshot();
            var section = snapshot.Sections.First(s => s.Id == DiagnosticSections.WebView2);
            section.State = CollectionState.Completed;
            section.Finding("WebView2", "WebView2 客户端运行环境", DiagnosticStatus.Risk, "未检测到 WebView2", "", "", true);

            var result = new DiagnosticReportService().Export(snapshot, parent);

            Assert.Equal(result.Directory + ".zip", result.ZipPath);
            Assert.Contains("class=\"finding Risk\"", File.ReadAllText(result.HtmlPath));
            Assert.Contains("未检测到 WebView2", File.ReadAllText(result.TextPath));
            Assert.Contains("\"RunId\":\"" + snapshot.RunId + "\"", File.ReadAllText(result.JsonPath));
            using var zip = ZipFile.OpenRead(result.ZipPath);
            Assert.Equal(new[] { "report.html", "report.json", "report.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            Assert.Equal(File.ReadAllBytes(result.JsonPath).Length, zip.GetEntry("report.json")!.Length);

            var second = new DiagnosticReportService().Export(snapshot, parent);
            Assert.NotEqual(result.Directory, second.Directory);
        }
        finally { Directory.Delete(parent, true); }
    }
}
