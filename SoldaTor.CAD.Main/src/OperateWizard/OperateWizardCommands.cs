using System.IO;
using Alrato.Core.FsSettings;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.ViewModels;
using SoldaTor.OperateWizard.Views;

namespace SoldaTor.CAD.Main.OperateWizard
{
    /// <summary>
    /// The operate wizard palette (the status-bar button of the launcher sends this command): shown
    /// on first use, then shown or hidden on each call.
    /// </summary>
    public sealed class OperateWizardCommands
    {
        public const string GlobalName = "SoldaTorToggleOperateWizard";

        private static PaletteSet _palette;

        [CommandMethod("SoldaTorGroup", GlobalName, CommandFlags.Modal)]
        public void Toggle()
        {
            if (_palette != null)
            {
                _palette.Visible = !_palette.Visible;
                return;
            }
            var palette = new PaletteSet("操作向导");
            palette.AddVisual("操作向导", new OperateWizardView(CreateViewModel()));
            palette.Visible = true;
            _palette = palette;
        }

        /// <summary>The wizard over the shipped command catalog, its state kept under %AppData%\SoldaTor.</summary>
        internal static OperateWizardViewModel CreateViewModel()
        {
            var data = Path.Combine(MainApp.PluginFolder, "data");
            var catalog = OperateWizardCatalogLoader.Load(new OperateWizardOptions
            {
                CmdsMenuCsvPath = Path.Combine(data, "OperateWizardCmdsMenu.csv"),
                LayoutJsonPath = Path.Combine(data, "OperateWizardLayout.json")
            });
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor");
            var store = new JsonScopedSettingsStore(new ScopedSettingsPathOptions(
                "OperateWizard.json",
                Path.Combine(profile, "OperateWizard.user.json"),
                Path.Combine(profile, "OperateWizard.machine.json")));
            return new OperateWizardViewModel(catalog, new AcadCommandDispatcher(), store);
        }
    }
}
