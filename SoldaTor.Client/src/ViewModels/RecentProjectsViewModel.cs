/*
 * Backs a list of recently used projects: it reads a local index of project entries off the UI
 * thread, merges them into Projects in place, and checks each new or changed row's project folder
 * in the background. User commands (add, pin, remove, relocate, rebuild) write through the index
 * store and then call LoadAsync, and afterwards read ErrorMessage to decide whether to show a
 * success status. Opening a drawing first re-checks the project id, the drawing's registration,
 * the file and the project boundary on disk, then hands the full path to the main window. A load
 * version counter discards superseded index reads, and a per-row assessment version does the same
 * for row checks.
 */
using System;
using System.Collections.Generic;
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

public partial class RecentProjectsViewModel : ObservableObject
{
    private readonly RecentProjectIndexStore _indexStore;
    private readonly IProjectRepository _repository;
    private readonly MainWindowViewModel _mainWindow;
    private readonly ILogger _logger;
    /// <summary>
    /// Incremented by every ReloadAsync; a read whose captured value no longer matches has been
    /// superseded and skips both its result and its finally-block work.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Visibility check queued by RefreshOnReturnAsync while a load is running; a later request
    /// replaces an earlier one, and the finishing load reloads only if it returns true.
    /// </summary>
    private Func<bool> _refreshAfterLoad;
    /// <summary>
    /// OR-ed across queued requests, so if any request asked for details the queued reload
    /// refreshes them; reset once that request is consumed.
    /// </summary>
    private bool _refreshDetailsAfterLoad;
    /// <summary>
    /// True while OpenRegisteredDrawingAsync runs; it turns CanContinue and CanOpenDrawing off and
    /// makes a second open return at once.
    /// </summary>
    private bool _openingDrawing;

    [ObservableProperty]
    private RecentProjectRow _selectedProject;

    [ObservableProperty]
    private ProjectDrawing _selectedDrawing;

    /// <summary>
    /// The operation and index errors are kept apart so that a reload can clear one without the
    /// other; both feed the combined ErrorMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorMessage), nameof(HasErrorMessage))]
    private string _operationErrorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorMessage), nameof(HasErrorMessage))]
    private string _indexErrorMessage;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _canRebuild;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _openingDrawingText;

    public ObservableCollection<RecentProjectRow> Projects { get; } = new();

    public RecentProjectsViewModel(RecentProjectIndexStore indexStore,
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
    public bool CanContinue => !_openingDrawing && (SelectedProject?.CanContinue ?? false);
    public bool CanOpenDrawing => !_openingDrawing &&
                                  (SelectedProject?.IsReady ?? false) &&
                                  SelectedDrawing != null;

    public string PinActionText => SelectedProject?.IsPinned == true ? "取消置顶" : "置顶";
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Operation error first, index error on a new line; with both null the result is null, which
    /// the commands test after LoadAsync to decide whether to show a success status.
    /// </summary>
    public string ErrorMessage =>
        IndexErrorMessage == null
            ? OperationErrorMessage
            : OperationErrorMessage == null
                ? IndexErrorMessage
                : OperationErrorMessage + "\n" + IndexErrorMessage;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsOpeningDrawing => _openingDrawing;

    partial void OnSelectedProjectChanged(RecentProjectRow value)
    {
        // A drawing from one project must not stay selected under another, so any change of
        // project drops it; CheckProjectAsync re-selects the drawing by path when the same row
        // stays selected.
        SelectedDrawing = null;
        OnPropertyChanged(nameof(HasSelectedProject));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanOpenDrawing));
        OnPropertyChanged(nameof(PinActionText));
    }

    partial void OnSelectedDrawingChanged(ProjectDrawing value)
    {
        OnPropertyChanged(nameof(CanOpenDrawing));
    }

    partial void OnStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    /// <summary>
    /// Reloads with details refreshed and clears earlier status and operation error; each command
    /// calls it after writing the index.
    /// </summary>
    [RelayCommand]
    private Task LoadAsync() => ReloadAsync(true, true);

    /// <summary>
    /// While a load is in flight this queues the request instead of starting a competing read; the
    /// running load's finally block decides whether to reload. Otherwise it reloads at once and
    /// keeps the current feedback messages.
    /// </summary>
    internal Task RefreshOnReturnAsync(Func<bool> isVisible, bool refreshDetails)
    {
        if (IsLoading)
        {
            _refreshAfterLoad = isVisible;
            _refreshDetailsAfterLoad |= refreshDetails;
            return Task.CompletedTask;
        }

        return ReloadAsync(refreshDetails, false);
    }

    private async Task ReloadAsync(bool refreshDetails, bool clearOperationFeedback = false)
    {
        // Taking the new version before awaiting makes any earlier read still inside Task.Run see
        // a mismatch and return without touching state.
        int version = ++_loadVersion;
        IsLoading = true;
        if (clearOperationFeedback)
        {
            OperationErrorMessage = null;
            StatusMessage = null;
        }
        try
        {
            IReadOnlyList<RecentProjectEntry> entries = await Task.Run(_indexStore.Read);
            if (version != _loadVersion)
            {
                return;
            }

            IndexErrorMessage = null;
            CanRebuild = false;
            ApplyIndex(entries, refreshDetails);
        }
        catch (RecentProjectIndexException ex)
        {
            if (version != _loadVersion) return;
            // Only this exception type offers a rebuild; any other failure leaves CanRebuild
            // false.
            IndexErrorMessage = ex.Message + " 可重建本机列表；原索引会保留备份。";
            CanRebuild = true;
            _logger.Warning(ex, "最近项目索引不可读");
        }
        catch (Exception ex)
        {
            if (version != _loadVersion) return;
            IndexErrorMessage = "读取最近项目列表失败，请稍后重试。项目文件未受影响。";
            CanRebuild = false;
            _logger.Warning(ex, "读取最近项目索引失败");
        }
        finally
        {
            // Only the newest load clears IsLoading, so a superseded load cannot hide the spinner
            // of the one still running. The queued request is copied and cleared before the reload
            // so that the reload starts with no request pending.
            if (version == _loadVersion)
            {
                IsLoading = false;
                Func<bool> refreshAfterLoad = _refreshAfterLoad;
                bool refreshDetailsAfterLoad = _refreshDetailsAfterLoad;
                _refreshAfterLoad = null;
                _refreshDetailsAfterLoad = false;
                if (refreshAfterLoad?.Invoke() == true)
                {
                    // clearOperationFeedback stays false here, so messages set by a command
                    // survive this follow-up reload.
                    _ = ReloadAsync(refreshDetailsAfterLoad);
                }
            }
        }
    }

    private void ApplyIndex(IReadOnlyList<RecentProjectEntry> entries, bool refreshDetails)
    {
        // Existing rows keyed by root path, ignoring case, so reused rows keep their identity and
        // assessment state across reloads.
        Dictionary<string, RecentProjectRow> oldRows =
            Projects.ToDictionary(row => row.RootPath, StringComparer.OrdinalIgnoreCase);
        RecentProjectRow selected = SelectedProject;
        ProjectDrawing selectedDrawing = SelectedDrawing;

        var newRows = new List<RecentProjectRow>(entries.Count);
        var rowsToAssess = new List<RecentProjectRow>();
        foreach (RecentProjectEntry entry in entries)
        {
            // A row is reused only when root and project id both match; the same root now holding
            // another id gets a new row. A reused row is reassessed only when UpdateEntry returns
            // true or refreshDetails is set, and every new row is always assessed.
            if (oldRows.TryGetValue(entry.ProjectRoot, out RecentProjectRow existing) &&
                String.Equals(existing.Entry.ProjectId, entry.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                if (existing.UpdateEntry(entry) || refreshDetails)
                {
                    rowsToAssess.Add(existing);
                }
            }
            else
            {
                existing = new RecentProjectRow(entry);
                rowsToAssess.Add(existing);
            }

            newRows.Add(existing);
        }

        var rows = new HashSet<RecentProjectRow>(newRows);
        bool wasEmpty = IsEmpty;
        // Removing from the end keeps the lower indexes valid during deletion.
        for (int i = Projects.Count - 1; i >= 0; i--)
        {
            if (!rows.Contains(Projects[i]))
            {
                Projects.RemoveAt(i);
            }
        }

        // Example: index [A, B], Projects [B, C]. The removal pass leaves [B]; at i=0, Projects[0]
        // is B, not A, and A is absent, so A is inserted, giving [A, B]; at i=1, B already
        // matches.
        for (int i = 0; i < newRows.Count; i++)
        {
            RecentProjectRow row = newRows[i];
            if (i >= Projects.Count || !ReferenceEquals(Projects[i], row))
            {
                int current = Projects.IndexOf(row);
                if (current < 0)
                {
                    Projects.Insert(i, row);
                }
                else
                {
                    Projects.Move(current, i);
                }
            }
        }

        bool selectedPresent = selected != null && rows.Contains(selected);
        // The old selection survives if its row is still listed; otherwise the first row is
        // selected, or null if the list is empty.
        SelectedProject = selectedPresent ? selected : Projects.FirstOrDefault();
        if (selectedPresent && SelectedDrawing == null)
        {
            SelectedDrawing = selectedDrawing;
        }
        // IsEmpty is raised only when emptiness actually flips.
        if (wasEmpty != IsEmpty)
        {
            OnPropertyChanged(nameof(IsEmpty));
        }
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(PinActionText));

        // Checks start once the collection is settled and are not awaited; each one checks version
        // and membership before applying its result.
        foreach (RecentProjectRow row in rowsToAssess)
        {
            _ = CheckProjectAsync(row);
        }
    }

    private async Task CheckProjectAsync(RecentProjectRow row)
    {
        // Only the newest check for a row applies its result, and a row removed from Projects in
        // the meantime is ignored.
        int version = ++row.AssessmentVersion;
        RecentProjectEntry entry = row.Entry;
        ProjectAssessment assessment;
        try
        {
            // Disk access runs on the thread pool; any exception becomes an assessment with no
            // project, so one failing row leaves the others alone.
            assessment = await Task.Run(() => Assess(entry));
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "核验最近项目入口失败: {Root}", entry.ProjectRoot);
            assessment = new ProjectAssessment(null, "检查失败", "稍后刷新重试；其他项目不受影响。");
        }
        if (version != row.AssessmentVersion || !Projects.Contains(row))
        {
            return;
        }

        // The selected drawing's path is captured before Apply so it can be matched again,
        // case-insensitively, among the row's drawings afterwards; with no match SelectedDrawing
        // becomes null.
        bool selected = ReferenceEquals(row, SelectedProject);
        string selectedPath = selected ? SelectedDrawing?.DwgRelativePath : null;
        row.Apply(assessment);
        if (selected && ReferenceEquals(row, SelectedProject))
        {
            if (selectedPath != null)
            {
                SelectedDrawing = row.Drawings.FirstOrDefault(x =>
                    String.Equals(x.DwgRelativePath, selectedPath, StringComparison.OrdinalIgnoreCase));
            }
            OnPropertyChanged(nameof(CanContinue));
            OnPropertyChanged(nameof(CanOpenDrawing));
        }
    }

    [RelayCommand]
    private async Task AddProjectAsync()
    {
        // A null root means the dialog was cancelled. Load rejects a folder that is not a project
        // by throwing, which lands in the catch below.
        string root = ChooseFolder("选择已有设计项目的根目录");
        if (root == null) return;
        try
        {
            DesignProject project = await Task.Run(() =>
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                DesignProject loaded = _repository.Load(root);
                _indexStore.AddReference(root, loaded, now);
                return loaded;
            });
            await LoadAsync();
            // After the reload the added row is found by path comparison and selected.
            SelectedProject = Projects.FirstOrDefault(x =>
                ProjectPaths.PathsEqual(x.Entry.ProjectRoot, root));
            // LoadAsync has already cleared StatusMessage, so success is reported only if that
            // reload left no error.
            if (ErrorMessage == null)
            {
                StatusMessage = "已添加“" + project.ProjectName + "”；项目文件仍保留在原位置。";
            }
        }
        catch (Exception ex)
        {
            ShowOperationError("添加项目失败。请确认选中的是包含 .lightning/project.json 的项目根目录。", ex);
        }
    }

    [RelayCommand]
    private async Task TogglePinAsync()
    {
        RecentProjectRow selected = SelectedProject;
        if (selected == null) return;
        RecentProjectEntry entry = selected.Entry;
        // The new pin state is the inverse of what the row currently shows; the entry's id goes to
        // the store along with its root.
        bool newValue = !selected.IsPinned;
        try
        {
            await Task.Run(() => _indexStore.SetPinned(entry.ProjectRoot, newValue, entry.ProjectId));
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
        RecentProjectRow selected = SelectedProject;
        if (selected == null) return;
        RecentProjectEntry entry = selected.Entry;
        MessageBoxResult confirm = MessageBox.Show(
            "仅从这台电脑的最近项目列表移除“" + selected.ProjectName + "”？\n项目文件和图纸不会删除。",
            "移除列表项",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        // Only an explicit OK proceeds; closing the dialog counts as cancel.
        if (confirm != MessageBoxResult.OK) return;

        try
        {
            await Task.Run(() => _indexStore.Remove(entry.ProjectRoot, entry.ProjectId));
            await LoadAsync();
            if (ErrorMessage == null)
            {
                StatusMessage = "已从本机列表移除；项目文件未被修改。";
            }
        }
        catch (Exception ex)
        {
            ShowOperationError("移除列表项失败。", ex);
        }
    }

    [RelayCommand]
    private async Task RelocateSelectedAsync()
    {
        RecentProjectRow selected = SelectedProject;
        if (selected == null) return;
        RecentProjectEntry entry = selected.Entry;
        // The dialog opens at the old root. The chosen folder must hold a project with the same
        // id, ignoring case, or the throw below stops the index from being changed.
        string root = ChooseFolder("选择搬移后项目的根目录", entry.ProjectRoot);
        if (root == null) return;

        try
        {
            await Task.Run(() =>
            {
                DesignProject project = _repository.Load(root);
                if (!String.Equals(project.ProjectId, entry.ProjectId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("所选位置的项目 ID 与原项目不一致，不能自动替换入口。");
                }

                _indexStore.Relocate(entry.ProjectRoot, root, project);
            });
            await LoadAsync();
            SelectedProject = Projects.FirstOrDefault(x =>
                ProjectPaths.PathsEqual(x.Entry.ProjectRoot, root));
            if (ErrorMessage == null)
            {
                StatusMessage = "项目入口位置已更新；项目文件未被修改。";
            }
        }
        catch (Exception ex)
        {
            ShowOperationError("重新定位失败；项目 ID 或项目文件可能不匹配。", ex);
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        string root = SelectedProject?.Entry.ProjectRoot;
        if (root == null) return;
        try
        {
            // A missing folder is reported through ShowOperationError and is never passed to
            // explorer.exe; the quotes keep a path with spaces as one argument.
            if (!Directory.Exists(root))
            {
                throw new DirectoryNotFoundException(root);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + root + "\"",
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
        RecentProjectRow selected = SelectedProject;
        // Continue needs a row that allows it and a recorded last drawing path.
        if (selected?.CanContinue != true || selected.Entry.LastDrawingRelativePath == null) return;
        await OpenRegisteredDrawingAsync(selected, selected.Entry.LastDrawingRelativePath);
    }

    [RelayCommand]
    private async Task OpenDrawingAsync()
    {
        RecentProjectRow selected = SelectedProject;
        ProjectDrawing drawing = SelectedDrawing;
        if (selected == null || drawing == null) return;
        await OpenRegisteredDrawingAsync(selected, drawing.DwgRelativePath);
    }

    private async Task OpenRegisteredDrawingAsync(RecentProjectRow row, string relativePath)
    {
        // Flags and notifications are raised before the first await so the continue and open
        // actions turn off at once.
        if (_openingDrawing) return;
        OperationErrorMessage = null;
        StatusMessage = null;
        _openingDrawing = true;
        OpeningDrawingText = "正在打开“" + relativePath + "”…";
        OnPropertyChanged(nameof(IsOpeningDrawing));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanOpenDrawing));
        RecentProjectEntry entry = row.Entry;
        try
        {
            // Checks the disk again instead of trusting the row's cached assessment: the same
            // project id, the drawing still registered, the file present, and the nearest project
            // root above the file equal to this entry's root, so a nested project keeps its own
            // drawings.
            string fullPath = await Task.Run(() =>
            {
                DesignProject current = _repository.Load(entry.ProjectRoot);
                if (!String.Equals(current.ProjectId, entry.ProjectId, StringComparison.OrdinalIgnoreCase) ||
                    !current.Drawings.Any(x => String.Equals(x.DwgRelativePath, relativePath, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("项目或图纸登记已变化，请刷新列表后重试。");
                }

                string full = ProjectPaths.GetFullProjectPath(entry.ProjectRoot, relativePath);
                if (!File.Exists(full))
                {
                    throw new FileNotFoundException("图纸不存在或暂不可访问。", full);
                }

                string containingRoot = ProjectPaths.FindProjectRoot(Path.GetDirectoryName(full));
                if (containingRoot == null ||
                    !ProjectPaths.PathsEqual(containingRoot, entry.ProjectRoot))
                {
                    throw new InvalidOperationException("图纸已属于更近的项目边界，不能按原项目打开。");
                }
                return full;
            });
            CadDrawingLaunchResult launchResult = await _mainWindow.LaunchDrawingAsync(fullPath);
            // Any launch result not listed falls to the default message, which says CAD was
            // started.
            switch (launchResult)
            {
                case CadDrawingLaunchResult.HandedOff:
                    StatusMessage = "已在 CAD 中打开“" + relativePath + "”。刷新列表可查看最近访问。";
                    break;
                case CadDrawingLaunchResult.Activated:
                    StatusMessage = "已在 CAD 中切换到“" + relativePath + "”。刷新列表可查看最近访问。";
                    break;
                // No status is shown for this result; the reason was already shown.
                case CadDrawingLaunchResult.Failed:
                    break;
                default:
                    StatusMessage = "已启动 CAD，请求打开“" + relativePath + "”。载入完成后，刷新列表可查看最近访问。";
                    break;
            }
        }
        catch (Exception ex)
        {
            ShowOperationError("无法打开图纸。请核对项目位置与图纸登记。", ex);
        }
        finally
        {
            // The guard and indicator reset on every outcome, including failure.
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
        // Rebuild is allowed only when the last load flagged the index as unreadable in a
        // rebuildable way.
        if (!CanRebuild) return;
        MessageBoxResult confirm = MessageBox.Show(
            "重建本机最近项目列表？原索引会改名保留，项目目录和图纸不受影响。",
            "重建列表",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;
        try
        {
            string backup = await Task.Run(_indexStore.Rebuild);
            await LoadAsync();
            if (ErrorMessage == null)
            {
                // With a null backup path the message gives no backup location.
                StatusMessage = backup == null ? "已建立新的本机列表。"
                    : "已重建本机列表；旧索引保留在 " + backup;
            }
        }
        catch (Exception ex)
        {
            ShowOperationError("重建本机列表失败。", ex);
        }
    }

    /// <summary>
    /// Status is cleared so that an error and a success message never show together; the exception
    /// text is appended for the user and the full exception is logged.
    /// </summary>
    private void ShowOperationError(string message, Exception ex)
    {
        _logger.Warning(ex, "最近项目操作失败: {Message}", message);
        StatusMessage = null;
        OperationErrorMessage = message + " " + ex.Message;
    }

    /// <summary>
    /// Reads the project registered at the entry's root: it must still exist, hold a project and
    /// be the same project as the entry (matched by id).
    /// </summary>
    private ProjectAssessment Assess(RecentProjectEntry entry)
    {
        // Checks run in order and the first failure wins; a null project in the assessment marks
        // the row as not openable. An entry with an empty id skips the id comparison and accepts
        // whatever project is at that root.
        if (!Directory.Exists(entry.ProjectRoot))
            return new ProjectAssessment(null, "位置不可用", "项目目录不存在或暂不可访问，可重新定位。");
        if (!_repository.Exists(entry.ProjectRoot))
            return new ProjectAssessment(null, "未找到项目登记", "该目录中没有项目登记，可重新定位到项目目录。");
        DesignProject project = _repository.Load(entry.ProjectRoot);
        if (!string.IsNullOrEmpty(entry.ProjectId) &&
            !string.Equals(entry.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase))
            return new ProjectAssessment(null, "项目已变化", "该位置现在是另一个项目，可重新定位或移除此入口。");
        return new ProjectAssessment(project, "可以打开", string.Empty);
    }

    /// <summary>
    /// Returns null when the dialog is cancelled, which every caller treats as abort; the owner
    /// window may be null if there is no current application.
    /// </summary>
    private static string ChooseFolder(string description, string initialPath = null)
    {
        var dialog = new FolderPickerDialog
        {
            Title = description,
            InitialPath = initialPath ?? string.Empty
        };
        return dialog.ShowDialog(Application.Current?.MainWindow) ? dialog.ResultPath : null;
    }
}
