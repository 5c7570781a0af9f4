using System.Linq;

namespace SoldaTor.Support
{
    /// <summary>
    /// App
    /// </summary>
    public class App : global::System.Windows.Application
    {
        private bool _contentLoaded;

        public global::SoldaTor.Support.Services.Diagnostics.ProductInstallation Installation { get; private set; } = new SoldaTor.Support.Services.Diagnostics.ProductInstallation();

        public string CadHint { get; private set; } = "";

        protected override async void OnStartup(global::System.Windows.StartupEventArgs e)
		{
            try
            {
                SupportBundle.Validate(global::System.AppDomain.CurrentDomain.BaseDirectory);
                var options = global::SoldaTor.Support.Models.StartupOptions.Parse(e.Args);
                Installation = new global::SoldaTor.Support.Services.Diagnostics.ProductInstallLocator().Detect(options.InstallRoot);
                CadHint = options.CadExecutable;
                if (options.ReportDirectory.Length > 0)
                {
                    if (!global::System.IO.Directory.Exists(options.ReportDirectory)) throw new global::System.IO.DirectoryNotFoundException("请选择已有报告目录。");
                    var snapshot = await global::SoldaTor.Support.AppServices.CreateCoordinator().RunAsync(Installation.CreateContext(), null, global::System.Threading.CancellationToken.None);
                    new global::SoldaTor.Support.Services.Diagnostics.DiagnosticReportService().Export(snapshot, options.ReportDirectory);
                    Shutdown(snapshot.Sections.Any(s => s.State == global::OpsTools.Models.CollectionState.Failed) ? 3 : 0);
                    return;
                }
                base.OnStartup(e);
                new global::SoldaTor.Support.Views.MainWindow().Show();
            }
            catch (global::System.Exception ex)
            {
                var log = global::System.IO.Path.Combine(global::System.IO.Path.GetTempPath(), "LightningCAD-Support-" + global::System.Guid.NewGuid().ToString("N") + ".log");
                global::System.IO.File.WriteAllText(log, ex.ToString(), new global::System.Text.UTF8Encoding(false));
                if (global::System.Array.IndexOf(e.Args, "--check") < 0) global::System.Windows.MessageBox.Show("支持工具启动未完成：" + ex.Message + "\n日志：" + log, "闪电围护支持工具", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Error);
                Shutdown(1);
            }
		}

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            #pragma warning disable 1634, 1691
            global::System.Uri resourceLocater = new global::System.Uri("/SoldaTor.Support;V1.0.0.0;component/app.xaml", global::System.UriKind.Relative);
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            #pragma warning restore 1634, 1691
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        [global::System.STAThreadAttribute()]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

namespace SoldaTor.Support
{
    /// <summary>
    /// AppServices
    /// </summary>
    public static class AppServices
    {
        public static global::SoldaTor.Support.Services.Diagnostics.DiagnosticCoordinator CreateCoordinator() { var cad = new global::OpsTools.Services.Diagnostics.CadInstallationService(); return CreateCoordinator(new global::SoldaTor.Support.Services.Diagnostics.CadEnvironmentService(cad), cad); }
        static global::SoldaTor.Support.Services.Diagnostics.DiagnosticCoordinator CreateCoordinator(global::SoldaTor.Support.Services.Diagnostics.CadEnvironmentService cad, global::OpsTools.Services.Diagnostics.CadInstallationService installations) => new(new global::OpsTools.Services.SystemInfoService(), new global::OpsTools.Services.HardwareInfoService(), cad, new global::SoldaTor.Support.Services.Diagnostics.NativeLibraryDiagnosticService(), new global::SoldaTor.Support.Services.Diagnostics.RuntimeEnvironmentService(), installations);
        public static global::SoldaTor.Support.ViewModels.MainViewModel CreateMainViewModel(global::SoldaTor.Support.Services.Diagnostics.ProductInstallation installation, string cadHint) { var cad = new global::OpsTools.Services.Diagnostics.CadInstallationService(); var env = new global::SoldaTor.Support.Services.Diagnostics.CadEnvironmentService(cad); return new(installation, CreateCoordinator(env, cad), env, new global::SoldaTor.Support.Services.Diagnostics.DiagnosticReportService(), new global::SoldaTor.Support.Services.RuntimeHelpService(), cadHint); }
    }
}

namespace SoldaTor.Support
{
    /// <summary>
    /// SupportBundle
    /// </summary>
    public static class SupportBundle
    {
        [global::System.Runtime.Serialization.DataContract]
        sealed class Configuration
        {
            [global::System.Runtime.Serialization.DataMember]
            public string ProductId { get; set; } = "";
            [global::System.Runtime.Serialization.DataMember]
            public string Mode { get; set; } = "";
            [global::System.Runtime.Serialization.DataMember]
            public string ToolVersion { get; set; } = "";
            [global::System.Runtime.Serialization.DataMember]
            public string RuleVersion { get; set; } = "";
            [global::System.Runtime.Serialization.DataMember]
            public string CoreCommit { get; set; } = "";
        }

        public static string Metadata(string key) => typeof(SupportBundle).Assembly.GetCustomAttributes(typeof(global::System.Reflection.AssemblyMetadataAttribute), false).Cast<global::System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";

        public static void Validate(string directory)
        {
            using var stream = global::System.IO.File.OpenRead(global::System.IO.Path.Combine(directory, "Support.product.json"));
            if (stream.Length > 65536) throw new global::System.IO.InvalidDataException("支持工具配置过大。");
            var configuration = (Configuration)new global::System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Configuration)).ReadObject(stream);
            if (configuration is null || configuration.ProductId != "lightningcad" || configuration.Mode != "read-only" || configuration.ToolVersion != typeof(SupportBundle).Assembly.GetName().Version.ToString(3) || configuration.RuleVersion != Metadata("SupportRuleVersion") || configuration.CoreCommit != Metadata("OpsToolsCoreCommit")) throw new global::System.IO.InvalidDataException("支持工具与产品配置不匹配，请使用同一版本的完整目录。");
            foreach (var required in new[] { "SoldaTor.Support.exe.config", "THIRD-PARTY-NOTICES.txt" })
                if (!global::System.IO.File.Exists(global::System.IO.Path.Combine(directory, required))) throw new global::System.IO.FileNotFoundException("支持工具缺少配套文件：" + required);
        }
    }
}

namespace SoldaTor.Support.Views
{
    /// <summary>
    /// DiagnosticSectionView
    /// </summary>
    public class DiagnosticSectionView : global::System.Windows.Controls.UserControl, global::System.Windows.Markup.IComponentConnector
    {

        #pragma warning disable 0169
        private bool _contentLoaded;
        #pragma warning restore 0169
        internal global::System.Windows.Controls.Expander ReferenceRuntimesExpander;
        internal global::System.Windows.Controls.Expander TechnicalDetailsExpander;

        public DiagnosticSectionView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                ReferenceRuntimesExpander.IsExpanded = false;
                TechnicalDetailsExpander.IsExpanded = false;
            };
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            global::System.Uri resourceLocater = new global::System.Uri("/SoldaTor.Support;V1.0.0.0;component/views/diagnosticsectionview.xaml", global::System.UriKind.Relative);

            #pragma warning disable 1634, 1691
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            #pragma warning restore 1634, 1691
        }

        /// <summary>
        /// Connect
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
        switch (connectionId)
        {
        case 1:
            this.ReferenceRuntimesExpander = (global::System.Windows.Controls.Expander)(target);
            return;
        case 2:
            this.TechnicalDetailsExpander = (global::System.Windows.Controls.Expander)(target);
            return;
        default:
            this._contentLoaded = true;
            break;
        }
        }
    }
}


namespace SoldaTor.Support.Views
{
    /// <summary>
    /// MainWindow
    /// </summary>
    public class MainWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector
    {

        #pragma warning disable 0169
        private bool _contentLoaded;
        #pragma warning restore 0169
        internal global::System.Windows.Controls.ScrollViewer PageScrollViewer;
        internal global::System.Windows.Controls.Border SummaryPanelBorder;

        public MainWindow()
        {
            InitializeComponent();
            var app = (App)global::System.Windows.Application.Current;
            var viewModel = SoldaTor.Support.AppServices.CreateMainViewModel(app.Installation, app.CadHint);
            DataContext = viewModel;
            viewModel.PropertyChanged += OnWorkspacePropertyChanged;
            Closed += (_, _) => viewModel.PropertyChanged -= OnWorkspacePropertyChanged;

            var workArea = global::System.Windows.SystemParameters.WorkArea;
            MinWidth = global::System.Math.Min(MinWidth, workArea.Width);
            MinHeight = global::System.Math.Min(MinHeight, workArea.Height);
            Width = global::System.Math.Min(Width, workArea.Width);
            Height = global::System.Math.Min(Height, workArea.Height);
        }

        private void OnWorkspacePropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(global::SoldaTor.Support.ViewModels.MainViewModel.SelectedPage))
                PageScrollViewer.ScrollToTop();
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            global::System.Uri resourceLocater = new global::System.Uri("/SoldaTor.Support;V1.0.0.0;component/views/mainwindow.xaml", global::System.UriKind.Relative);

            #pragma warning disable 1634, 1691
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            #pragma warning restore 1634, 1691
        }

        /// <summary>
        /// Connect
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
        switch (connectionId)
        {
        case 1:
            this.PageScrollViewer = (global::System.Windows.Controls.ScrollViewer)(target);
            return;
        case 2:
            this.SummaryPanelBorder = (global::System.Windows.Controls.Border)(target);
            return;
        default:
            this._contentLoaded = true;
            break;
        }
        }
    }
}
