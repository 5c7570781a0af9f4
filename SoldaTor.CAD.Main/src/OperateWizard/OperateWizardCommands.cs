using System.IO;
using Alrato.Core.FsSettings;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Toolsets;
using SoldaTor.OperateWizard.ViewModels;
using SoldaTor.OperateWizard.Views;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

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
        private static PaletteSet _toolboxPalette;

        [CommandMethod("SoldaTorGroup", GlobalName, CommandFlags.Modal)]
        public void Toggle()
        {
            if (_palette != null)
            {
                _palette.Visible = !_palette.Visible;
                return;
            }
            var palette = new PaletteSet("操作向导");
            var viewModel = CreateViewModel();
            var view = new OperateWizardView(viewModel);
            // The quick command window leaves closing to its host: it ends its session and hides,
            // and the next request begins a new session in the same window.
            QuickCommandWindow quickCommands = null;
            view.QuickCommandsRequested += (_, _) =>
            {
                if (quickCommands == null)
                {
                    var window = quickCommands = new QuickCommandWindow(viewModel, viewModel.TryExecuteQuickCommand);
                    EventHandler hide = (_, _) => { window.EndSession(); window.Hide(); };
                    window.CloseRequested += hide;
                    window.DismissRequested += hide;
                }
                quickCommands.BeginSession();
                quickCommands.Show();
                quickCommands.FocusSearch();
            };
            palette.AddVisual("操作向导", view);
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
            // The kit's shortcut settings let the wizard warn of shortcut conflicts; its toolbox button
            // shows or hides the toolbox, which keeps its state in the same store.
            return new OperateWizardViewModel(catalog, new AcadCommandDispatcher(), store,
                shortcutSettings: (ShortcutSettings)SoldaTor.CAD.Kit.KitApp.Services.GetService(typeof(ShortcutSettings)),
                toggleCadToolbox: () => ToggleToolbox(store));
        }

        /// <summary>The personal toolbox palette: shown on first use, then shown or hidden on each call.</summary>
        static void ToggleToolbox(IScopedSettingsStore store)
        {
            if (_toolboxPalette != null)
            {
                _toolboxPalette.Visible = !_toolboxPalette.Visible;
                return;
            }
            _toolboxPalette = CreateToolboxPalette(new CadToolsetsViewModel(store, new AcadCommandDispatcher()));
        }

        /// <summary>Its buttons are enabled while a drawing is current; its close button hides the palette.</summary>
        static PaletteSet CreateToolboxPalette(CadToolsetsViewModel viewModel)
        {
            var palette = new PaletteSet("个人工具箱");
            var view = new CadToolsetsView(viewModel);
            view.CloseRequested += (_, _) => palette.Visible = false;
            viewModel.HasActiveDocument = AcApp.DocumentManager.MdiActiveDocument != null;
            AcApp.DocumentManager.DocumentBecameCurrent += (_, e) => viewModel.HasActiveDocument = e.Document != null;
            palette.AddVisual("个人工具箱", view);
            palette.Visible = true;
            return palette;
        }
    }
}
