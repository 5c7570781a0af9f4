using System.IO;
using System.Threading;
using Alrato.Core.Utils;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SoldaTor.CAD.AecEntity.Panel.Business;
using SoldaTor.CAD.Common.Utils;
using SoldaTor.CAD.Kit;
using SoldaTor.CAD.Kit.UI;
using SoldaTor.Infrastructure;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Main
{
    /// <summary>
    /// The main plug-in's start: builds the kit's services, registers its dialogs and sets the kit
    /// going on AutoCAD's main thread.
    /// </summary>
    public class MainApp : IExtensionApplication
    {
        /// <summary>The folder this plug-in was loaded from; its config and data files lie there.</summary>
        internal static string PluginFolder => Path.GetDirectoryName(typeof(MainApp).Assembly.Location) ?? string.Empty;

        /// <summary>Answers the desktop client, which hands drawings to this CAD.</summary>
        CadHostPipeServer? _hostPipe;

        /// <summary>
        /// A failure is logged and shown on the command line instead of thrown, so it does not stop
        /// the host loading other plug-ins; what was set going before it keeps working.
        /// </summary>
        public void Initialize()
        {
            try
            {
                _hostPipe = new CadHostPipeServer();
                Start();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "主插件初始化失败");
                AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n主插件初始化失败: " + ex.Message + "\n");
            }
        }

        private static void Start()
        {
            // The user folders under the client's application name, before any kit service keeps settings there.
            PathHelper.Initialize(FsAppShared.ConstNames.AppName);
            var config = KitAppConfig.Load(Path.Combine(PluginFolder, "Config", "KitAppConfig.json"));
            var services = new ServiceCollection();
            services.AddSingleton<ILogger>(Log.Logger);
            services.AddSingleton<IPanelHatchPatternProvider>(new PanelHatchPatternProvider(Path.Combine(PluginFolder, "Config", "PanelHatchPatterns.json")));
            services.AddSingleton<IExperimentalFeature, ExperimentalFeature>();
            services.AddKitServices(config);

            var provider = services.BuildServiceProvider();
            KitApp.Initialize(provider, Thread.CurrentThread.ManagedThreadId);
            // The WPF dialog service is resolved here; the kit's commands are already going.
            provider.GetRequiredService<IDialogRegistry>().RegisterKitDialogs();
        }

        public void Terminate()
        {
            _hostPipe?.Dispose();
            _hostPipe = null;
        }
    }
}
