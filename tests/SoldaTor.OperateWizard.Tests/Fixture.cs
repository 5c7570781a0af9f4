using Alrato.Core.FsSettings;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Tests;

/// <summary>The shipped catalog data and a settings store in a fresh temporary folder.</summary>
public sealed class Fixture : IDisposable
{
    public Fixture()
    {
        Folder = Path.Combine(Path.GetTempPath(), "OperateWizardTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Store = new JsonScopedSettingsStore(new ScopedSettingsPathOptions(
            "settings.json", Path.Combine(Folder, "user.json"), Path.Combine(Folder, "machine.json")));
        var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        Catalog = OperateWizardCatalogLoader.Load(new OperateWizardOptions
        {
            CmdsMenuCsvPath = Path.Combine(data, "OperateWizardCmdsMenu.csv"),
            LayoutJsonPath = Path.Combine(data, "OperateWizardLayout.json")
        });
    }

    public string Folder { get; }

    public IScopedSettingsStore Store { get; }

    public OperateWizardCatalog Catalog { get; }

    public CategoryModel Category => Catalog.Categories[0];

    public void Dispose() => Directory.Delete(Folder, true);
}
