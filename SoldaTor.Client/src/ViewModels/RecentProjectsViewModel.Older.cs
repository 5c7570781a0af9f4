/*
 * Backs the home page's list of recent projects, which are entries kept in a local index that
 * point at project roots on disk, and opens their registered drawings in CAD through the main
 * window. LoadAsync reads the index off the UI thread, rebuilds the rows, and starts one
 * background check per row. Two counters, _loadVersion and _selectionVersion, let late results
 * from older loads or older selections be dropped. Every index-changing command writes through the
 * store, then calls LoadAsync, so the list always reflects the stored index. Drawing opens
 * re-validate the project on disk and are serialized by the _openingDrawing flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.Client.Services;
using SoldaTor.Client.Utils;
using SoldaTor.Infrastructure.Projects;
using Serilog;

namespace SoldaTor.Client.ViewModels;

/// <summary>
/// 首页“恢复最近项目”的项目列入口。
/// 打开动作复用严格项目解析，再交给 MainWindowViewModel。
/// </summary>
public partial class RecentProjectsViewModel : ObservableObject
{
    private readonly RecentProjectIndexStore _indexStore;
    private readonly IProjectRepository _repository;
    private readonly MainWindowViewModel _mainWindow;
    private readonly ILogger _logger;
    /// <summary>
    /// Incremented once per LoadAsync; background work compares its captured value to this and
    /// drops its result if a newer load has started.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Bumped on every change of SelectedProject so a row check can tell whether the user has
    /// picked another project since the load began.
    /// </summary>
    private int _selectionVersion;
    /// <summary>
    /// Set while a drawing open is in flight; it blocks a second open and disables both open
    /// commands.
    /// </summary>
    private bool _openingDrawing;

    public ObservableCollection<RecentProjectRow> Projects { get; } = new();

    public RecentProjectsViewModel(
        RecentProjectIndexStore indexStore,
        IProjectRepository repository,
        MainWindowViewModel mainWindow,
        ILogger logger)
    {
        _indexStore = indexStore;
        _repository = repository;
        _mainWindow = mainWindow;
        _logger = logger;
    }

    public bool IsEmpty => Projects.Count == 0;

    public bool HasSelectedProject => SelectedProject != null;

    /// <summary>
    /// False when nothing is selected, because the null-conditional falls back to false.
    /// </summary>
    public bool CanContinue => !_openingDrawing && (SelectedProject?.CanContinue ?? false);

    public bool CanOpenDrawing =>
        !_openingDrawing && (SelectedProject?.IsReady ?? false) && SelectedDrawing != null;

    public string PinActionText => SelectedProject?.IsPinned == true ? "取消置顶" : "置顶";
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsOpeningDrawing => _openingDrawing;

    [ObservableProperty]
    private RecentProjectRow? _selectedProject;

    [ObservableProperty]
    private ProjectDrawing? _selectedDrawing;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty] private bool _canRebuild;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _openingDrawingText;

    partial void OnSelectedProjectChanged(RecentProjectRow? value)
    {
        // SelectedDrawing is cleared so a drawing chosen for the previous project can never be
        // opened against the new one.
        _selectionVersion++;
        SelectedDrawing = null;
        OnPropertyChanged(nameof(HasSelectedProject));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanOpenDrawing));
        OnPropertyChanged(nameof(PinActionText));
    }

    partial void OnSelectedDrawingChanged(ProjectDrawing? value)
    {
        OnPropertyChanged(nameof(CanOpenDrawing));
    }
    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasErrorMessage));
    }

    partial void OnStatusMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // IsLoading 不能提前短路：工作流可能完成后才清除本地忙碌态再重载。
        // 版本号归这一次刷新独占；晚到的结果只能带着旧版本被丢弃。
        int version = ++_loadVersion;
        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = null;
        CanRebuild = false;
        try
        {
            // If a second load starts while this read runs, say version 1 and then 2, the first
            // read returns into a check of 1 against 2 and stops without touching the list.
            var index = await Task.Run(_indexStore.Read);
            if (version != _loadVersion) return;
            // Captured before Clear because the rows are replaced by new objects, so the selection
            // can only be matched again by root path.
            var selectedRoot = SelectedProject?.Entry.ProjectRoot;
            var selectedId = SelectedProject?.Entry.ProjectId;
            var selectedDrawing = SelectedDrawing?.DwgRelativePath;
            Projects.Clear();
            foreach (var entry in index)
            {
                Projects.Add(new RecentProjectRow(entry));
            }

            // The old root is matched case-insensitively; otherwise the first row is selected, or
            // null when the index is empty.
            SelectedProject = Projects.FirstOrDefault(x => string.Equals(
                                  x.Entry.ProjectRoot,
                                  selectedRoot,
                                  StringComparison.OrdinalIgnoreCase))
                              ?? Projects.FirstOrDefault();
            OnPropertyChanged(nameof(IsEmpty));
            foreach (var row in Projects)
            {
                // 选择只是给首屏列表一个确定默认值；图纸选择必须等异步
                // 核验结果回来后，并且仍是同一个已选条目时，才能恢复。
                string? restoreDrawingPath = ReferenceEquals(row, SelectedProject) &&
                                             string.Equals(
                                                 row.Entry.ProjectId,
                                                 selectedId,
                                                 StringComparison.OrdinalIgnoreCase)
                    ? selectedDrawing
                    : null;
                // Each check is started without being awaited, so the rows are checked
                // concurrently; the selection version is read after the assignment above has
                // already bumped it.
                _ = CheckProjectAsync(row, version, restoreDrawingPath, _selectionVersion);
            }
        }
        catch (RecentProjectIndexException ex)
        {
            // Only this exception type enables the rebuild command; any other failure just shows a
            // retry message.
            ErrorMessage = $"{ex.Message} 可重建本机列表；原索引会保留备份。";
            CanRebuild = true;
            _logger.Warning(ex, "最近项目索引不可读");
        }
        catch (Exception ex)
        {
            ErrorMessage = "读取最近项目列表失败，请稍后重试。项目文件未受影响。";
            _logger.Warning(ex, "读取最近项目索引失败");
        }
        finally
        {
            // A superseded load leaves IsLoading alone so the newer load still owns the busy
            // state.
            if (version == _loadVersion) IsLoading = false;
        }
    }

    private async Task CheckProjectAsync(
        RecentProjectRow row,
        int version,
        string? restoreDrawingPath,
        int selectionVersion)
    {
        try
        {
            var assessment = await Task.Run(() => Assess(row.Entry));
            // Results are dropped if a newer load replaced the list or the row is no longer in it.
            if (version != _loadVersion || !Projects.Contains(row)) return;
            row.Apply(assessment);
            if (ReferenceEquals(row, SelectedProject))
            {
                // The drawing is restored only if the user has not changed selection since the
                // load and has not already picked a drawing.
                if (selectionVersion == _selectionVersion &&
                    SelectedDrawing == null && restoreDrawingPath != null)
                {
                    SelectedDrawing = row.Drawings.FirstOrDefault(x =>
                        string.Equals(x.DwgRelativePath,
                            restoreDrawingPath, StringComparison.OrdinalIgnoreCase));
                }
                OnPropertyChanged(nameof(CanContinue));
                OnPropertyChanged(nameof(CanOpenDrawing));
            }
        }
        catch (Exception ex)
        {
            // Failures are caught here because the task is never awaited, and only this row is
            // marked as failed.
            _logger.Warning(ex, "核验最近项目入口失败: {Root}", row.Entry.ProjectRoot);
            if (version == _loadVersion && Projects.Contains(row))
                row.Apply(new ProjectAssessment(null, "检查失败", "稍后刷新重试；其他项目不受影响。"));
        }
    }

    /// <summary>把现有项目根加入本机入口；不复制、不搬移。</summary>
    [RelayCommand]
    private async Task AddProjectAsync()
    {
        var root = ChooseFolder("选择已有设计项目的根目录");
        if (root == null) return;
        try
        {
            // Loading first checks that the folder really is a project before the index is
            // touched; if it throws, nothing is added.
            var project = await Task.Run(() => _repository.Load(root));
            await Task.Run(() => _indexStore.AddReference(root, project));
            await LoadAsync();
            // The reload replaced all rows, so the new entry is found again by path comparison.
            SelectedProject = Projects.FirstOrDefault(x => ProjectPaths.PathsEqual(x.Entry.ProjectRoot, root));
            // No success message is shown if the reload itself set an error.
            if (ErrorMessage == null) StatusMessage = $"已添加“{project.ProjectName}”；项目文件仍保留在原位置。";
        }
        catch (Exception ex)
        {
            ShowOperationError("添加项目失败。请确认选中的是包含 .lightning/project.json 的项目根目录。", ex);
        }
    }

    [RelayCommand]
    private async Task TogglePinAsync()
    {
        var row = SelectedProject;
        if (row == null) return;
        try
        {
            // Stores the opposite of the row's current pin state, then reloads to pick up the new
            // ordering and flags.
            await Task.Run(() => _indexStore.SetPinned(row.Entry.ProjectRoot, !row.IsPinned));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowOperationError("更新置顶状态失败。", ex);
        }
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        var row = SelectedProject;
        if (row == null) return;
        // Only OK continues; closing the dialog or pressing Cancel leaves the index unchanged.
        if (MessageBox.Show($"仅从这台电脑的最近项目列表移除“{row.ProjectName}”？\n项目文件和图纸不会删除。",
                "移除列表项", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        try
        {
            await Task.Run(() => _indexStore.Remove(row.Entry.ProjectRoot));
            await LoadAsync();
            if (ErrorMessage == null) StatusMessage = "已从本机列表移除；项目文件未被修改。";
        }
        catch (Exception ex)
        {
            ShowOperationError("移除列表项失败。", ex);
        }
    }

    [RelayCommand]
    private async Task RelocateSelectedAsync()
    {
        var row = SelectedProject;
        if (row == null) return;
        var root = ChooseFolder("选择搬移后项目的根目录", row.RootPath);
        if (root == null) return;
        try
        {
            var project = await Task.Run(() => _repository.Load(root));
            // The target folder is loaded first, so the index entry moves from the old root to the
            // new one only once that folder parses as a project.
            await Task.Run(() => _indexStore.Relocate(row.Entry.ProjectRoot, root, project));
            await LoadAsync();
            SelectedProject = Projects.FirstOrDefault(x => ProjectPaths.PathsEqual(x.Entry.ProjectRoot, root));
            if (ErrorMessage == null) StatusMessage = "项目入口位置已更新；项目文件未被修改。";
        }
        catch (Exception ex)
        {
            ShowOperationError("重新定位失败；项目 ID 或项目文件可能不匹配。", ex);
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        var root = SelectedProject?.Entry.ProjectRoot;
        if (root == null) return;
        try
        {
            // The existence check turns a missing folder into a shown error instead of launching
            // Explorer with a bad path; the path is quoted so spaces survive.
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{root}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowOperationError("无法打开项目文件夹。", ex);
        }
    }

    [RelayCommand]
    private async Task ContinueAsync()
    {
        // Requires a recorded last drawing and a row that allows continuing; otherwise the command
        // does nothing.
        if (SelectedProject is not { Entry.LastDrawingRelativePath: { } drawing } row ||
            !row.CanContinue) return;
        await OpenRegisteredDrawingAsync(row, drawing);
    }

    [RelayCommand]
    private async Task OpenDrawingAsync()
    {
        if (SelectedProject is { } row && SelectedDrawing is { } drawing)
            await OpenRegisteredDrawingAsync(row, drawing.DwgRelativePath);
    }

    private async Task OpenRegisteredDrawingAsync(RecentProjectRow row, string relativePath)
    {
        // A second call while an open is running returns at once rather than queuing a second
        // launch.
        if (_openingDrawing) return;
        ErrorMessage = null;
        StatusMessage = null;
        _openingDrawing = true;
        OpeningDrawingText = $"正在打开“{relativePath}”…";
        OnPropertyChanged(nameof(IsOpeningDrawing));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanOpenDrawing));
        try
        {
            var drawingPath = await Task.Run(() =>
            {
                // The project is read again from disk because the row's data may be stale: the ID
                // must still match and the drawing must still be registered.
                var project = _repository.Load(row.Entry.ProjectRoot);
                if (!string.Equals(project.ProjectId, row.Entry.ProjectId, StringComparison.OrdinalIgnoreCase) ||
                    project.Drawings.All(x => !string.Equals(
                        x.DwgRelativePath, relativePath, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("项目或图纸登记已变化，请刷新列表后重试。");
                var full = ProjectPaths.GetFullProjectPath(row.Entry.ProjectRoot, relativePath);
                if (!File.Exists(full)) throw new FileNotFoundException("图纸不存在或暂不可访问。", full);
                // 严格查找更近项目根，避免被外层 .lightning 误当成当前项目边界。
                var containing = ProjectPaths.FindProjectRoot(Path.GetDirectoryName(full));
                // The nearest project root above the drawing must be this entry's root; a nested
                // project directory in between makes the open fail.
                if (containing == null || !ProjectPaths.PathsEqual(containing, row.Entry.ProjectRoot))
                    throw new InvalidOperationException("图纸已属于更近的项目边界，不能按原项目打开。");
                return full;
            });
            var result = await _mainWindow.LaunchDrawingAsync(drawingPath);
            // A canceled launch leaves no status message; the other three results each have their
            // own wording.
            if (result == CadDrawingLaunchResult.Canceled) return;
            StatusMessage = result == CadDrawingLaunchResult.OpenedInRunningCad
                ? $"已在 CAD 中打开“{relativePath}”。刷新列表可查看最近访问。"
                : result == CadDrawingLaunchResult.ActivatedInRunningCad
                    ? $"已在 CAD 中切换到“{relativePath}”。刷新列表可查看最近访问。"
                    : $"已启动 CAD，请求打开“{relativePath}”。载入完成后，刷新列表可查看最近访问。";
        }
        catch (Exception ex)
        {
            ShowOperationError("无法打开图纸。请核对项目位置与图纸登记。", ex);
        }
        finally
        {
            // Reset in finally so a failed or canceled open always re-enables the commands.
            _openingDrawing = false;
            OpeningDrawingText = null;
            OnPropertyChanged(nameof(IsOpeningDrawing));
            OnPropertyChanged(nameof(CanContinue));
            OnPropertyChanged(nameof(CanOpenDrawing));
        }
    }

    [RelayCommand]
    private async Task RebuildAsync()
    {
        // CanRebuild is only set after the index failed to read, so the command is a no-op
        // otherwise.
        if (!CanRebuild) return;
        if (MessageBox.Show("重建本机最近项目列表？原索引会改名保留，项目目录和图纸不受影响。",
                "重建列表", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            // A null backup path means no old index was renamed, which picks the shorter message
            // below.
            var backup = await Task.Run(_indexStore.Rebuild);
            await LoadAsync();
            if (ErrorMessage == null)
                StatusMessage = backup == null ? "已建立新的本机列表。" : $"已重建本机列表；旧索引保留在 {backup}";
        }
        catch (Exception ex)
        {
            ShowOperationError("重建本机列表失败。", ex);
        }
    }
    private void ShowOperationError(string message, Exception ex)
    {
        _logger.Warning(ex, "最近项目操作失败: {Message}", message);
        // Status is cleared so a stale success message never shows next to the error; the
        // exception text is appended to the fixed message.
        StatusMessage = null;
        ErrorMessage = $"{message} {ex.Message}";
    }

    private static string? ChooseFolder(string description, string? initialPath = null)
    {
        var dlg = new FolderPickerDialog
        {
            Title = description,
            InitialPath = initialPath ?? string.Empty
        };
        // Returns null when the dialog is dismissed; callers treat null as cancel.
        return dlg.ShowDialog(System.Windows.Application.Current?.MainWindow)
            ? dlg.ResultPath
            : null;
    }
}
