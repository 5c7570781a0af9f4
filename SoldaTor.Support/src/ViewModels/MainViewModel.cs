/*
 * Drives the support tool's main window. It builds the list of diagnostic pages and finds CAD
 * targets and their running sessions through the CAD service. It runs either base or CAD checks
 * through the coordinator, and it exports, copies or opens reports of the latest result. Every
 * long operation sets IsBusy, which re-evaluates every command, so only one operation runs at a
 * time. Each finished run is pushed by Publish into every page and the summary line. Changing the
 * CAD or session selection bumps a revision counter, so a run that ends after such a change is
 * dropped and CAD results already shown are removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SoldaTor.Support.Helpers;
using SoldaTor.Support.Models;
using SoldaTor.Support.Services;
using SoldaTor.Support.Services.Diagnostics;

using OpsTools.Models;

namespace SoldaTor.Support.ViewModels {
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public partial class MainViewModel : ObservableObject {

        private readonly ProductInstallation _installation;
        private readonly DiagnosticCoordinator _coordinator;
        private readonly CadEnvironmentService _cad;
        private readonly DiagnosticReportService _reports;
        private readonly RuntimeHelpService _runtimeHelp;
        private readonly string _cadHint;
        /// <summary>
        /// Starts at the desktop and is replaced only after a successful export, so the next folder
        /// dialog opens where the last report went.
        /// </summary>
        private string _outputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// Non-null only while RunChecksAsync is in flight; CanCancel depends on it.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Stops the CAD page from starting discovery again on every visit. It is set after a
        /// successful discovery or when there is no installation; after an exception it stays
        /// false, so the next visit retries.
        /// </summary>
        private bool _targetsLoaded;
        /// <summary>
        /// Incremented by InvalidateCad. RunChecksAsync captures it before awaiting and discards
        /// its result if the value has moved.
        /// </summary>
        private int _revision;

        public ObservableCollection<CadTargetInfo> CadTargets { get; } = new ObservableCollection<CadTargetInfo>();
        public ObservableCollection<CadProcessInfo> Processes { get; } = new ObservableCollection<CadProcessInfo>();
        public ObservableCollection<DiagnosticPageViewModel> Pages { get; } = new ObservableCollection<DiagnosticPageViewModel>();

        [ObservableProperty] private CadTargetInfo _selectedCad;
        [ObservableProperty] private CadProcessInfo _selectedProcess;
        [ObservableProperty] private DiagnosticPageViewModel _selectedPage;
        [ObservableProperty] private string _cadStatus = "选择需要排查的 CAD。";
        [ObservableProperty] private string _statusText = "就绪";
        [ObservableProperty] private string _summary = "尚未检查";
        [ObservableProperty] private string _componentHelpStatus = "";
        [ObservableProperty] private DiagnosticStatus _summaryStatus;
        /// <summary>
        /// Raising IsBusy re-evaluates every listed command, including CancelCommand, which is
        /// enabled only while busy.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit)), NotifyCanExecuteChangedFor(
            nameof(StartChecksCommand), nameof(StartCadChecksCommand), nameof(RefreshTargetsCommand),
            nameof(RefreshProcessesCommand), nameof(BrowseCadCommand), nameof(ExportReportCommand),
            nameof(CopySummaryCommand), nameof(OpenReportCommand), nameof(OpenReportFolderCommand),
            nameof(CancelCommand), nameof(OpenRuntimeHelpCommand), nameof(OpenCadDownloadCommand))]
        private bool _isBusy;
        [ObservableProperty, NotifyCanExecuteChangedFor(
            nameof(CopySummaryCommand), nameof(OpenRuntimeHelpCommand))]
        private DiagnosticSessionSnapshot _snapshot;
        [ObservableProperty, NotifyCanExecuteChangedFor(
            nameof(OpenReportCommand), nameof(OpenReportFolderCommand))]
        private string _lastReportPath = "";

        public MainViewModel(ProductInstallation installation,
            DiagnosticCoordinator coordinator, CadEnvironmentService cad,
            DiagnosticReportService reports, RuntimeHelpService runtimeHelp, string cadHint = "") {
            _installation = installation;
            _coordinator = coordinator;
            _cad = cad; _reports = reports; _runtimeHelp = runtimeHelp; _cadHint = cadHint;
            // Page order is the overview first, then the non-CAD sections in the order
            // DiagnosticSections.Create returns, then the CAD page last.
            Pages.Add(new DiagnosticPageViewModel("overview", "检查总览"));
            foreach (var section in DiagnosticSections.Create().Where(s => !DiagnosticSections.IsCad(s.Id))) {
                Pages.Add(new DiagnosticPageViewModel(section.Id, section.Title));
            }
            Pages.Add(new DiagnosticPageViewModel("cad", "CAD 加载排查"));
            // Assigning the backing field skips OnSelectedPageChanged during construction.
            _selectedPage = Pages[0];
        }

        public string WindowTitle => _installation.WindowTitle;
        public string ProductName => _installation.DisplayName;
        /// <summary>
        /// For example, a root of "D:\App" gives Source + "：D:\App", and any installation error
        /// follows on a new line.
        /// </summary>
        public string InstallationDescription => _installation.Source + (_installation.Root.Length > 0 ? "：" + _installation.Root : "")
            + (_installation.Error.Length > 0 ? "\n" + _installation.Error : "");
        public string CadDiagnosticDescription => "核对" + ProductName + "的 CAD 加载配置和依赖文件。";
        public bool IsOverviewPage => SelectedPage.Id == "overview";
        public bool IsCadPage => SelectedPage.Id == "cad";
        public bool IsCadInventoryPage => SelectedPage.Id == "cad-inventory";
        public bool HasProductInstallation => _installation.Root.Length > 0;
        public bool RequiresProductInstallation => !HasProductInstallation;

        public bool CanEdit => !IsBusy;
        private bool CanRun() => !IsBusy;
        private bool CanBrowseCad() => !IsBusy && HasProductInstallation;
        private bool CanRunCad() => !IsBusy && SelectedCad != null && HasProductInstallation;
        private bool CanRefreshProcesses() => !IsBusy && SelectedCad != null;
        private bool CanCopy() => !IsBusy && Snapshot != null;
        private bool CanOpen() => !IsBusy && File.Exists(LastReportPath);
        private bool CanCancel() => IsBusy && _cancellation != null;
        /// <summary>
        /// Requires a runtime in the current snapshot with this id that is available, is not a
        /// reference inventory entry and has no error. The "== true" turns a null Snapshot into
        /// false.
        /// </summary>
        private bool CanOpenRuntimeHelp(string id) => !IsBusy && id != null && RuntimeHelpService.Supports(id)
            && Snapshot?.Sections.SelectMany(s => s.Runtimes).Any(r => r.Id == id
                && r.InstallationAvailable && !r.IsReferenceInventory && r.Error.Length == 0) == true;
        /// <summary>
        /// Always bumps the revision. Only a snapshot from a CAD run is replaced, by a copy without
        /// CAD results built from a fresh context, so base results survive.
        /// </summary>
        private void InvalidateCad() {
            _revision++;
            if (Snapshot == null || !Snapshot.Context.CadRequested) return;
            Publish(DiagnosticSnapshots.WithoutCad(Snapshot, _installation.CreateContext()));
            StatusText = "CAD 目标已变化，原 CAD 结果已移除；基础检查结果仍保留。";
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task RefreshTargetsAsync() {
            // Repeats the CanExecute rule because OnSelectedPageChanged calls this method
            // directly.
            if (IsBusy) return;
            if (_installation.Root.Length == 0) {
                _targetsLoaded = true;
                CadStatus = "CAD 排查需要安装后的程序文件。请从产品安装目录运行此工具。";
                return;
            }
            IsBusy = true;
            CadStatus = "正在识别可排查的 CAD…";
            // Remembers the current executable, or the hint on first load, so SelectTarget can
            // reselect it after the list is rebuilt.
            string previousPath = SelectedCad?.ExecutablePath ?? _cadHint;
            try {
                List<CadTargetInfo> targets = await Task.Run(() => _cad.DiscoverTargets(_installation));
                // A hinted executable missing from discovery is read on its own. A failure is only
                // traced, so discovery still completes.
                if (_cadHint.Length > 0 && !targets.Any(t => t.ExecutablePath.Equals(_cadHint, StringComparison.OrdinalIgnoreCase))) {
                    try {
                        CadTargetInfo hinted = await Task.Run(() => CadEnvironmentService.ReadTarget(_cadHint, _installation));
                        if (hinted != null) targets.Add(hinted);
                    } catch (Exception ex) {
                        Trace.TraceWarning("CAD 预选线索读取失败：{0}；{1}", _cadHint, ex);
                    }
                }
                CadTargets.Clear();
                foreach (CadTargetInfo target in targets) CadTargets.Add(target);
                // Assigning SelectedCad runs OnSelectedCadChanged, which resets the session list
                // and invalidates CAD results.
                SelectedCad = CadEnvironmentService.SelectTarget(targets, previousPath);
                _targetsLoaded = true;
                CadStatus = targets.Count == 0 ? "未找到可排查的 CAD，请选择程序文件。" :
                    SelectedCad != null ? "未启动 CAD 时仍可检查安装文件。" : "请选择需要排查的 CAD。";
            } catch (Exception ex) { CadStatus = ex.Message; }
            finally { IsBusy = false; }
        }

        [RelayCommand(CanExecute = nameof(CanRefreshProcesses))]
        private async Task RefreshProcessesAsync() {
            // Captured before awaiting so the search uses the target chosen at start even if the
            // selection changes meanwhile.
            CadTargetInfo target = SelectedCad;
            if (IsBusy || target == null) return;
            IsBusy = true;
            CadStatus = "正在识别目标 CAD 的运行会话…";
            try {
                List<CadProcessInfo> found = await Task.Run(() => _cad.Discover(target));
                Processes.Clear();
                // The empty CadProcessInfo stands for "no running session". It is selected when
                // zero or several sessions are found; a single session is preselected instead.
                Processes.Add(new CadProcessInfo());
                foreach (CadProcessInfo process in found) Processes.Add(process);
                SelectedProcess = found.Count == 1 ? found[0] : Processes[0];
                CadStatus = found.Count == 0 ? "未发现可读取的目标 CAD 会话，可直接检查安装文件。" :
                    found.Count == 1 ? "已选择目标 CAD 会话。请开始 CAD 排查。" : "目标 CAD 有多个运行会话，请选择出问题的窗口。";
            } catch (Exception ex) {
                Trace.TraceWarning("CAD 会话识别失败：{0}", ex);
                CadStatus = "运行会话识别未完成，可检查安装文件，或保持 CAD 打开后重新刷新。";
            } finally { IsBusy = false; }
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task StartChecksAsync() => await RunChecksAsync(includeCad: false);

        [RelayCommand(CanExecute = nameof(CanRun))]
        private void OpenCadDownload() {
            try {
                Process.Start(new ProcessStartInfo(
                    "https://downloads.example/s/cad-installer?pwd=<EXTRACT_CODE>") { UseShellExecute = true });
                StatusText = "已打开中望 CAD 2022 安装包链接，百度网盘提取码：<EXTRACT_CODE>。";
            } catch (Exception ex) { StatusText = "打开 CAD 安装包链接失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanRunCad))]
        private async Task StartCadChecksAsync() => await RunChecksAsync(includeCad: true);

        private async Task RunChecksAsync(bool includeCad) {
            // Repeats the command rules because ExportReportAsync also reaches this method through
            // StartChecksAsync. A base run jumps back to the overview page.
            if (IsBusy || (includeCad && !CanRunCad())) return;
            if (!includeCad) SelectedPage = Pages[0];
            DiagnosticContext context = _installation.CreateContext();
            context.CadRequested = includeCad;
            if (includeCad) {
                context.PlatformId = SelectedCad.PlatformId;
                context.CadName = SelectedCad.DisplayName;
                context.CadDirectory = SelectedCad.Directory;
                // Only a real session (ProcessId > 0) is passed, as a copy. The placeholder entry
                // gives null, meaning only installed files are checked.
                context.Process = SelectedProcess?.ProcessId > 0 ? SelectedProcess.Copy() : null;
            }
            int revision = _revision;
            // A CAD run hands the current snapshot to the coordinator; a base run passes null.
            DiagnosticSessionSnapshot previous = includeCad ? Snapshot : null;
            LastReportPath = "";
            // The token source is disposed and cleared in the finally block whatever the outcome,
            // which also disables CancelCommand again.
            _cancellation = new CancellationTokenSource();
            IsBusy = true;
            Summary = includeCad ? "正在排查 CAD…" : "正在检查环境…";
            SummaryStatus = DiagnosticStatus.Information;
            try {
                // Progress<string> is created on the UI thread, so its reports update StatusText
                // there.
                DiagnosticSessionSnapshot snapshot = await _coordinator.RunAsync(context,
                    new Progress<string>(text => StatusText = text), _cancellation.Token, previous);
                // The selection changed during the run, so the result is discarded; the finally
                // block still clears IsBusy.
                if (revision != _revision) { StatusText = "目标已变化，请重新检查。"; return; }
                Publish(snapshot);
                if (includeCad) CadStatus = snapshot.Canceled ? "排查已取消，可重新开始。" : "本轮排查已结束，请查看下方结果。";
                StatusText = snapshot.Canceled ? "检查已取消，已完成的数据仍可导出。" :
                    includeCad ? "CAD 加载排查已结束，可导出报告。" : "环境检查已完成，可导出报告。";
            } catch (Exception ex) {
                Summary = "检查未能开始";
                StatusText = ex.Message;
                if (includeCad) CadStatus = "排查未完成，请重新检查。";
            } finally { _cancellation.Dispose(); _cancellation = null; IsBusy = false; }
        }

        /// <summary>
        /// Clearing LastReportPath disables the open commands, because any exported report
        /// describes an older snapshot.
        /// </summary>
        private void Publish(DiagnosticSessionSnapshot snapshot) {
            Snapshot = snapshot; LastReportPath = "";
            foreach (DiagnosticPageViewModel page in Pages) page.Update(snapshot);
            (DiagnosticStatus status, string text) = DiagnosticSummary.For(snapshot);
            Summary = text; SummaryStatus = status;
        }

        [RelayCommand(CanExecute = nameof(CanCancel))]
        private void Cancel() { _cancellation?.Cancel(); StatusText = "正在取消；当前查询结束后保留已完成的数据。"; }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task ExportReportAsync() {
            // A null folder means the dialog was dismissed. Without a snapshot a base check runs
            // first; if it fails or another operation holds IsBusy, export stops.
            string output = WorkspaceFileDialogs.Folder("选择报告的输出位置", _outputDirectory);
            if (output == null) return;
            if (Snapshot == null) await StartChecksAsync();
            if (Snapshot == null || IsBusy) return;
            // Captured so the export works on this snapshot even if Snapshot is replaced while it
            // runs.
            DiagnosticSessionSnapshot snapshot = Snapshot;
            IsBusy = true; StatusText = "正在生成报告…";
            try {
                ReportExportResult result = await Task.Run(() => _reports.Export(snapshot, output));
                // Storing the HTML path enables the open commands, while the status line points to
                // the ZIP.
                _outputDirectory = output; LastReportPath = result.HtmlPath;
                StatusText = "报告已导出，可发送的 ZIP：" + result.ZipPath;
            } catch (Exception ex) { StatusText = "报告导出失败：" + ex.Message; }
            finally { IsBusy = false; }
        }

        [RelayCommand(CanExecute = nameof(CanCopy))]
        private void CopySummary() {
            // Copies a text summary of the current snapshot; a clipboard failure is only reported
            // in StatusText.
            try { Clipboard.SetText(DiagnosticReportService.Summary(Snapshot)); StatusText = "检查摘要已复制。"; }
            catch (Exception ex) { StatusText = "复制失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanOpen))]
        private void OpenReport() {
            try { Process.Start(new ProcessStartInfo(LastReportPath) { UseShellExecute = true }); }
            catch (Exception ex) { StatusText = "打开报告失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanOpen))]
        private void OpenReportFolder() {
            // "/select," with the quoted path opens the folder with the report highlighted.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + LastReportPath + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { StatusText = "打开报告位置失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanBrowseCad))]
        private void BrowseCad() {
            // A null path means the file dialog was cancelled.
            string path = WorkspaceFileDialogs.CadExecutable();
            if (path == null) return;
            try {
                CadTargetInfo target = CadEnvironmentService.ReadTarget(path, _installation);
                // A null target means the installation declares no support for this executable.
                if (target == null) {
                    CadStatus = "当前产品安装未声明支持此 CAD。请选择对应版本的 CAD。";
                    return;
                }
                // A path that is already listed, compared case-insensitively, is reselected
                // instead of added a second time.
                CadTargetInfo existing = CadTargets.FirstOrDefault(t => t.ExecutablePath.Equals(path, StringComparison.OrdinalIgnoreCase));
                if (existing == null) CadTargets.Add(target);
                SelectedCad = existing ?? target;
                CadStatus = "已选择 CAD 程序，可开始排查。";
            } catch (Exception ex) {
                Trace.TraceWarning("CAD 文件读取失败：{0}", ex);
                CadStatus = "CAD 程序信息读取未完成，请确认文件可访问后重新选择。";
            }
        }

        [RelayCommand(CanExecute = nameof(CanOpenRuntimeHelp))]
        private void OpenRuntimeHelp(string id) {
            // Rechecked because a command parameter can reach this method even when CanExecute
            // would refuse it.
            if (id == null || !CanOpenRuntimeHelp(id)) return;
            try {
                _runtimeHelp.Open(id); ComponentHelpStatus = "已打开对应微软页面。处理后请重新检查。";
            } catch (Exception ex) { ComponentHelpStatus = "组件页面打开未完成：" + ex.Message; }
        }


        partial void OnSelectedCadChanged(CadTargetInfo value) {
            // A new CAD starts with only the placeholder entry, so old sessions of another target
            // cannot be chosen.
            Processes.Clear(); Processes.Add(new CadProcessInfo());
            SelectedProcess = Processes[0];
            InvalidateCad();
            // These two commands depend on SelectedCad, which is not in any
            // NotifyCanExecuteChangedFor list, so they are refreshed here.
            StartCadChecksCommand.NotifyCanExecuteChanged();
            RefreshProcessesCommand.NotifyCanExecuteChanged();
        }

        partial void OnSelectedProcessChanged(CadProcessInfo value) {
            InvalidateCad();
            // Selecting a real session or the placeholder changes only the hint; CAD results were
            // already invalidated above.
            CadStatus = SelectedCad == null ? "请选择需要排查的 CAD。" :
                value?.ProcessId > 0 ? "已选择目标 CAD 会话，可开始排查。" : "未选择运行中的 CAD，可检查安装文件。";
        }

        partial void OnSelectedPageChanged(DiagnosticPageViewModel value) {
            // The page flags are computed, so their change notifications are raised by hand.
            OnPropertyChanged(nameof(IsOverviewPage)); OnPropertyChanged(nameof(IsCadPage)); OnPropertyChanged(nameof(IsCadInventoryPage));
            // The first visit to the CAD page starts discovery without awaiting it.
            // RefreshTargetsAsync catches its own exceptions and reports them in CadStatus.
            if (IsCadPage && !_targetsLoaded && !IsBusy) _ = RefreshTargetsAsync();
        }
    }
}
