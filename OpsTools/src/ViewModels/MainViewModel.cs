/*
 * Drives the diagnostic tool's main window. It owns the CAD target and process lists, the
 * diagnostic pages and the latest session snapshot, and every command's availability is gated by
 * IsBusy. Checks run through the coordinator, with a progress callback that writes StatusText and
 * a cancellation source held for the Cancel command. Results pass through Publish, which stores
 * the snapshot, refreshes each page and recomputes the summary. Changing the selected CAD or
 * process bumps a revision counter: a run started for the old target then discards its result, and
 * CAD results are stripped from the current snapshot. Report export, summary copy and runtime
 * installation all work from that snapshot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OpsTools.Helpers;
using OpsTools.Models;
using OpsTools.Services;
using OpsTools.Services.Diagnostics;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OpsTools.ViewModels
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
    public partial class MainViewModel : ObservableObject
    {
        private readonly ProductInstallation _installation;
        private readonly DiagnosticCoordinator _coordinator;
        private readonly CadEnvironmentService _cad;
        private readonly DiagnosticReportService _reports;
        private readonly RuntimeMaintenanceService _maintenance;
        private readonly string _cadHint;
        /// <summary>
        /// Non-null only while RunChecksAsync is running. CanCancel depends on this, and that
        /// method's finally block disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _cancellation;
        /// <summary>
        /// Becomes true once the target list has been loaded, or found unavailable for lack of an
        /// installation, so opening the CAD page starts discovery only until then.
        /// </summary>
        private bool _targetsLoaded;
        /// <summary>
        /// Incremented by InvalidateCad. RunChecksAsync captures it before awaiting: if it captured
        /// 3 and the user picks another CAD mid-run, making it 4, the result is dropped.
        /// </summary>
        private int _revision;
        /// <summary>
        /// Starting folder for the export dialog; it changes only after a successful export.
        /// </summary>
        private string _outputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public ObservableCollection<CadTargetInfo> CadTargets { get; } = new();
        public ObservableCollection<CadProcessInfo> Processes { get; } = new();
        public ObservableCollection<DiagnosticPageViewModel> Pages { get; } = new();

        [ObservableProperty] private CadTargetInfo? _selectedCad;
        [ObservableProperty] private CadProcessInfo? _selectedProcess;
        [ObservableProperty] private DiagnosticPageViewModel? _selectedPage;
        [ObservableProperty] private string _cadStatus = "可选择需要排查的 CAD，安装文件检查不要求 CAD 正在运行。";
        [ObservableProperty] private string _statusText = "点击“检查基础环境”开始；需要时进入“CAD 加载排查”。";
        [ObservableProperty] private string _summary = "准备检查基础运行环境";
        [ObservableProperty] private string _maintenanceStatus = "";
        [ObservableProperty] private DiagnosticStatus _summaryStatus;
        /// <summary>
        /// Every command's CanExecute reads IsBusy, so each is listed here to be re-queried
        /// whenever it flips; CanEdit mirrors it for binding.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit)), NotifyCanExecuteChangedFor(nameof(StartChecksCommand), nameof(StartCadChecksCommand), nameof(RefreshTargetsCommand), nameof(RefreshProcessesCommand), nameof(BrowseCadCommand), nameof(ExportReportCommand), nameof(CopySummaryCommand), nameof(OpenReportCommand), nameof(OpenReportFolderCommand), nameof(CancelCommand), nameof(InstallRuntimeCommand), nameof(OpenCadDownloadCommand))]
        private bool _isBusy;
        /// <summary>
        /// Copy and install depend on the snapshot existing, so both are re-queried when it is
        /// replaced.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopySummaryCommand), nameof(InstallRuntimeCommand))]
        private DiagnosticSessionSnapshot? _snapshot;
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenReportCommand), nameof(OpenReportFolderCommand))]
        private string _lastReportPath = "";

        public MainViewModel(ProductInstallation installation, DiagnosticCoordinator coordinator, CadEnvironmentService cad,
            DiagnosticReportService reports, RuntimeMaintenanceService maintenance, string cadHint = "")
        {
            _installation = installation;
            _coordinator = coordinator;
            _cad = cad;
            _reports = reports;
            _maintenance = maintenance;
            _cadHint = cadHint;
            // Pages are ordered as the overview first, then each non-CAD section in the order
            // DiagnosticSections.Create returns, then the CAD page last.
            Pages.Add(new DiagnosticPageViewModel("overview", "检查总览"));
            foreach (DiagnosticSection section in DiagnosticSections.Create().Where(s => !DiagnosticSections.IsCad(s.Id))) Pages.Add(new DiagnosticPageViewModel(section.Id, section.Title));
            Pages.Add(new DiagnosticPageViewModel("cad", "CAD 加载排查"));
            // Assigns the backing field rather than the property, so OnSelectedPageChanged does
            // not run and no discovery starts during construction.
            _selectedPage = Pages[0];
        }

        public string WindowTitle => _installation.WindowTitle;
        public string ProductName => _installation.DisplayName;
        public bool IsOverviewPage => SelectedPage?.Id == "overview";
        public bool IsCadPage => SelectedPage?.Id == "cad";
        public bool IsCadInventoryPage => SelectedPage?.Id == "cad-inventory";
        /// <summary>
        /// An empty installation root means no installed product files are available; browsing and
        /// CAD runs are then disabled.
        /// </summary>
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
        /// Offered only for an id the maintenance service supports and that appears among the
        /// current snapshot's runtimes with an empty Error. Without a snapshot, the Any chain
        /// yields null, which is not true, so the command stays disabled.
        /// </summary>
        private bool CanInstall(string? id) => !IsBusy && id != null && _maintenance.CanInstall(id)
            && Snapshot?.Sections.SelectMany(s => s.Runtimes).Any(r => r.Id == id && r.Error.Length == 0) == true;
        private void InvalidateCad()
        {
            // The revision is bumped even when no snapshot is rewritten, so an in-flight run is
            // still discarded. Only snapshots that requested CAD checks are replaced, using a
            // fresh context.
            _revision++;
            if (Snapshot?.Context.CadRequested != true) return;
            Publish(DiagnosticSnapshots.WithoutCad(Snapshot, _installation.CreateContext()));
            StatusText = "CAD 目标已变化，原 CAD 结果已移除；基础检查结果仍保留。";
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task RefreshTargetsAsync()
        {
            if (IsBusy) return;
            if (_installation.Root.Length == 0)
            {
                _targetsLoaded = true;
                CadStatus = "CAD 排查需要安装后的程序文件。请从产品安装目录运行此工具。";
                return;
            }
            IsBusy = true;
            CadStatus = "正在识别可排查的 CAD…";
            // Remembers the current executable, or else the hint path, so the same target can be
            // reselected after the list is rebuilt.
            string? previousPath = SelectedCad?.ExecutablePath ?? _cadHint;
            try
            {
                var targets = await Task.Run(() => _cad.DiscoverTargets(_installation));
                // A hint path that discovery did not return is read directly and appended; any
                // exception there is swallowed, and the hint simply stays out of the list.
                if (_cadHint.Length > 0 && !targets.Any(t => t.ExecutablePath.Equals(_cadHint, StringComparison.OrdinalIgnoreCase)))
                    try { var selected = await Task.Run(() => CadEnvironmentService.ReadTarget(_cadHint, _installation)); if (selected != null) targets.Add(selected); } catch (Exception) { }
                CadTargets.Clear();
                foreach (var target in targets) CadTargets.Add(target);
                // Reselects by case-insensitive path match. Otherwise it auto-selects only a sole
                // target: with two targets and no match, nothing is selected. Setting SelectedCad
                // runs OnSelectedCadChanged.
                SelectedCad = targets.FirstOrDefault(t => t.ExecutablePath.Equals(previousPath, StringComparison.OrdinalIgnoreCase))
                    ?? (targets.Count == 1 ? targets[0] : null);
                _targetsLoaded = true;
                CadStatus = targets.Count == 0 ? "未发现当前安装支持的 CAD。可选择 CAD 程序后排查。"
                    : SelectedCad != null ? "已选择 CAD。可检查安装文件，也可选择运行中的 CAD 核对实际加载路径。"
                    : "请选择需要排查的 CAD。";
            }
            catch (Exception ex) { CadStatus = ex.Message; }
            finally { IsBusy = false; }
        }

        [RelayCommand(CanExecute = nameof(CanRefreshProcesses))]
        private async Task RefreshProcessesAsync()
        {
            var target = SelectedCad;
            if (IsBusy || target == null) return;
            IsBusy = true;
            CadStatus = "正在识别目标 CAD 的运行会话…";
            try
            {
                var found = await Task.Run(() => _cad.Discover(target));
                // A new CadProcessInfo is kept at index 0 as a choice besides the discovered
                // sessions. It is selected unless exactly one session was found.
                Processes.Clear(); Processes.Add(new CadProcessInfo());
                foreach (var p in found) Processes.Add(p);
                SelectedProcess = found.Count == 1 ? found[0] : Processes[0];
                CadStatus = found.Count == 0 ? "未发现可读取的目标 CAD 会话，可直接检查安装文件。"
                    : found.Count == 1 ? "已选择目标 CAD 会话。请开始 CAD 排查。"
                    : "目标 CAD 有多个运行会话，请选择出问题的窗口。";
            }
            catch (Exception) { CadStatus = "运行会话识别未完成，可检查安装文件，或保持 CAD 打开后重新刷新。"; }
            finally { IsBusy = false; }
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task StartChecksAsync() => await RunChecksAsync(false);

        [RelayCommand(CanExecute = nameof(CanRun))]
        private void OpenCadDownload()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://pan.baidu.com/s/SHARE_ID_PLACEHOLDER?pwd=PASSWORD_PLACEHOLDER") { UseShellExecute = true });
                StatusText = "已打开中望 CAD 2022 安装包链接，百度网盘提取码：PASSWORD_PLACEHOLDER。";
            }
            catch (Exception ex) { StatusText = "打开 CAD 安装包链接失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanRunCad))]
        private async Task StartCadChecksAsync() => await RunChecksAsync(true);

        private async Task RunChecksAsync(bool includeCad)
        {
            // CanRunCad is checked again because this method is reached directly, not only through
            // the command's CanExecute.
            if (IsBusy || includeCad && !CanRunCad()) return;
            if (!includeCad) SelectedPage = Pages[0];
            DiagnosticContext context = _installation.CreateContext();
            context.CadRequested = includeCad;
            if (includeCad)
            {
                context.PlatformId = SelectedCad!.PlatformId; context.CadName = SelectedCad.DisplayName; context.CadDirectory = SelectedCad.Directory;
                // Only a selection with a positive ProcessId is attached, via its Copy() result;
                // otherwise the run gets no process.
                context.Process = SelectedProcess?.ProcessId > 0 ? SelectedProcess.Copy() : null;
            }
            int revision = _revision;
            // A CAD run hands the existing snapshot to the coordinator as retained data; a basic
            // run starts without one.
            DiagnosticSessionSnapshot? retained = includeCad ? Snapshot : null;
            // Clearing the path disables the open-report commands until a new export.
            LastReportPath = "";
            _cancellation = new CancellationTokenSource();
            IsBusy = true;
            Summary = includeCad ? "正在进行 CAD 加载排查…" : "正在检查基础运行环境…";
            SummaryStatus = DiagnosticStatus.Information;
            try
            {
                var progress = new Progress<string>(text => StatusText = text);
                DiagnosticSessionSnapshot result = await _coordinator.RunAsync(context, progress, _cancellation.Token, retained);
                // Drops the result if the CAD or process selection changed mid-run, leaving
                // whatever InvalidateCad published.
                if (revision != _revision) { StatusText = "目标已变化，请重新检查。"; return; }
                Publish(result);
                StatusText = result.Canceled ? "检查已取消，已完成的数据仍可导出。"
                    : includeCad ? "CAD 加载排查已结束，可导出报告。"
                    : "基础环境检查已结束，可导出报告。";
            }
            catch (Exception ex) { Summary = "检查未能开始"; StatusText = ex.Message; }
            finally { _cancellation.Dispose(); _cancellation = null; IsBusy = false; }
        }

        private void Publish(DiagnosticSessionSnapshot snapshot)
        {
            // Any new snapshot clears the last report path, since that report describes older
            // data.
            Snapshot = snapshot; LastReportPath = "";
            foreach (var page in Pages) page.Update(snapshot);
            (DiagnosticStatus status, string text) = DiagnosticSummary.For(snapshot);
            Summary = text; SummaryStatus = status;
        }

        [RelayCommand(CanExecute = nameof(CanCancel))]
        private void Cancel() { _cancellation?.Cancel(); StatusText = "正在取消；当前查询结束后保留已完成的数据。"; }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task ExportReportAsync()
        {
            string? output = WorkspaceFileDialogs.Folder("选择报告的输出位置", _outputDirectory);
            if (output == null) return;
            // Without a snapshot, the basic checks run first. If that still yields nothing, or
            // something else is busy, the export is abandoned after the folder was already chosen.
            if (Snapshot == null) await StartChecksAsync();
            if (Snapshot == null || IsBusy) return;
            // Captured in a local so the background export works on one fixed snapshot even if the
            // property is replaced.
            DiagnosticSessionSnapshot snapshot = Snapshot;
            IsBusy = true; StatusText = "正在生成报告…";
            try
            {
                var result = await Task.Run(() => _reports.Export(snapshot, output));
                // The HTML path feeds the open commands; only the ZIP path is shown to the user.
                _outputDirectory = output; LastReportPath = result.HtmlPath;
                StatusText = "报告已导出，可发送的 ZIP：" + result.ZipPath;
            }
            catch (Exception ex) { StatusText = "报告导出失败：" + ex.Message; }
            finally { IsBusy = false; }
        }

        [RelayCommand(CanExecute = nameof(CanCopy))]
        private void CopySummary()
        {
            // CanCopy guarantees a non-null Snapshot when invoked as a command.
            try { System.Windows.Clipboard.SetText(DiagnosticReportService.Summary(Snapshot)); StatusText = "检查摘要已复制。"; }
            catch (Exception ex) { StatusText = "复制失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanOpen))]
        private void OpenReport()
        {
            try { Process.Start(new ProcessStartInfo(LastReportPath) { UseShellExecute = true }); }
            catch (Exception ex) { StatusText = "打开报告失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanOpen))]
        private void OpenReportFolder()
        {
            // Explorer's /select switch with the quoted path opens the containing folder with the
            // report highlighted.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + LastReportPath + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { StatusText = "打开报告位置失败：" + ex.Message; }
        }

        [RelayCommand(CanExecute = nameof(CanBrowseCad))]
        private void BrowseCad()
        {
            string? path = WorkspaceFileDialogs.CadExecutable();
            if (path == null) return;
            try
            {
                var selected = CadEnvironmentService.ReadTarget(path, _installation);
                // A null result is reported as the installation not declaring support for the
                // chosen executable.
                if (selected == null) { CadStatus = "当前产品安装未声明支持此 CAD。请选择对应版本的 CAD。"; return; }
                // An entry with the same path, compared case-insensitively, is reused instead of
                // adding a duplicate.
                var existing = CadTargets.FirstOrDefault(t => t.ExecutablePath.Equals(path, StringComparison.OrdinalIgnoreCase));
                if (existing == null) CadTargets.Add(selected);
                SelectedCad = existing ?? selected;
                CadStatus = "已选择 CAD 程序，可开始排查。";
            }
            catch (Exception) { CadStatus = "CAD 程序信息读取未完成，请确认文件可访问后重新选择。"; }
        }

        [RelayCommand(CanExecute = nameof(CanInstall))]
        private async Task InstallRuntimeAsync(string? id)
        {
            if (id == null || !CanInstall(id)) return;
            // The id check is repeated because the command parameter may have changed since
            // CanExecute was evaluated.
            IsBusy = true; MaintenanceStatus = "正在执行所选组件安装…"; InstallResult? result = null;
            try { result = await _maintenance.InstallAsync(id, new Progress<string>(text => StatusText = text)); }
            catch (Exception ex) { MaintenanceStatus = "安装未完成：" + ex.Message; }
            finally { IsBusy = false; }
            // IsBusy is already false here, which StartChecksAsync needs. The checks rerun whether
            // or not installation succeeded, so runtime rows reflect the new state.
            if (result != null) MaintenanceStatus = result.Message;
            await StartChecksAsync();
        }

        partial void OnSelectedCadChanged(CadTargetInfo? value)
        {
            // Resets the session list to the placeholder alone, so sessions of the previous CAD
            // cannot be chosen. Setting SelectedProcess also triggers InvalidateCad.
            Processes.Clear(); Processes.Add(new CadProcessInfo()); SelectedProcess = Processes[0];
            InvalidateCad();
            // These two commands read SelectedCad, which has no NotifyCanExecuteChangedFor
            // attribute, so they are refreshed by hand.
            StartCadChecksCommand.NotifyCanExecuteChanged(); RefreshProcessesCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// A different session makes CAD results stale in the same way a different CAD does.
        /// </summary>
        partial void OnSelectedProcessChanged(CadProcessInfo? value) => InvalidateCad();

        partial void OnSelectedPageChanged(DiagnosticPageViewModel? value)
        {
            // These computed flags depend on SelectedPage and are raised by hand because they have
            // no backing field.
            OnPropertyChanged(nameof(IsOverviewPage));
            OnPropertyChanged(nameof(IsCadPage));
            OnPropertyChanged(nameof(IsCadInventoryPage));
            // The first visit to the CAD page starts target discovery without awaiting it; an
            // already busy operation defers discovery to a later visit.
            if (IsCadPage && !_targetsLoaded && !IsBusy) RefreshTargetsAsync();
        }
    }
}
