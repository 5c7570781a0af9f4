/*
 * Holds the lease and upgrade entry point, the busy, idle and ready state, the status and error
 * messages and the central change notifier. IsReady needs an idle editor (not busy and not denied)
 * and a loaded catalog, and most command predicates build on it. RunAsync wraps the long steps: it
 * marks busy, clears the error, shows a progress status and turns any exception into a logged
 * error message. StateChanged re-raises the derived properties listed here, then chains to
 * OperationsStateChanged, NavigationStateChanged and the command notifications, so each change of
 * shared state should end in a call to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;
using SoldaTor.PublicLibrary.Upgrade;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed partial class ResourceManagerViewModel
{
    /// <summary>
    /// With KeepNavigationVisible both panes can show at once. An import preview hides both.
    /// </summary>
    public bool ShowMaintenance =>
        (IsMaintenanceMode || KeepNavigationVisible) && !HasImportPreview;
    public bool ShowEditor => (!IsMaintenanceMode || KeepNavigationVisible) && !HasImportPreview;
    public bool UseFieldColumns => IsPanelDraft && !KeepNavigationVisible;
    public bool IsPanelDraft => _original is PanelResource;
    /// <summary>
    /// Joins the non-blank Code and Name with a dot separator, falling back to DraftTitle when
    /// there is no draft.
    /// </summary>
    public string DraftLabel => _original is null ? DraftTitle : string.Join(" · ", new[]
    { _original.Code, _original.Name }.Where(text => !string.IsNullOrWhiteSpace(text)));
    public string DraftState => HasUnsavedChanges ? "未保存" : "已保存";

    /// <summary>
    /// Acquires the editor lease once and returns true while it is held. A schema-1 Local source is
    /// upgraded first; other sources needing a different reader are refused before locking. On
    /// failure _editingDenied makes IsIdle false, which disables every command.
    /// </summary>
    public bool TryAcquireEditor()
    {
        if (_lease is not null) return true;
        try
        {
            // The format is inspected before the lease is taken, so a refused source is never
            // locked.
            SourceFormatInspection legacy = SourceFormatInspector.Inspect(Source.RootPath);
            if (legacy.State == SourceFormatState.NeedsMigration) UpgradeLocalSource();
            else if (legacy.RequiresDifferentReader) throw new ResourceContractException(legacy.UserMessage);
            _lease = ResourceEditorLease.Acquire(Source.RootPath);
            _editingDenied = false;
            StateChanged();
            return true;
        }
        catch (Exception ex) { _editingDenied = true; _log?.Invoke("打开属性编辑", ex); ErrorMessage = ex.Message; StateChanged(); return false; }
    }

    /// <summary>
    /// Builds a verified schema-2 candidate beside the schema-1 source and puts it in the source's
    /// place; the unchanged old copy stays beside it under a ".schema1-" name. The upgrade refuses
    /// cloud working copies, mixed versions and damaged resources, leaving the source as it was.
    /// </summary>
    private void UpgradeLocalSource()
    {
        // Trailing separators are trimmed so the suffixes below name sibling folders rather than
        // folders inside the source.
        string root = Path.GetFullPath(Source.RootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string candidate = root + ".schema2-" + stamp, previous = root + ".schema1-" + stamp;
        var upgrade = new LocalResourceUpgrade();
        // The candidate is fully built before anything moves, so a failing plan or build leaves
        // the source in place.
        upgrade.CreateCandidate(upgrade.Plan(Source.Id, root, candidate));
        // The old folder is moved aside first, then the candidate takes its name.
        Directory.Move(root, previous);
        Directory.Move(candidate, root);
        StatusMessage = "旧版资料已升级为 schema 2；原资料保留在 " + previous + "。";
    }

    public void Dispose() { _lease?.Dispose(); _lease = null; }

    public void ReportHostError(string stage, Exception error)
    {
        _log?.Invoke(stage, error);
        ErrorMessage = stage + "：" + error.Message;
    }

    /// <summary>
    /// Matches the record by Key.ToString(). If it is in the current list, the kind and search are
    /// kept; otherwise the editor switches to its kind with an empty search so it becomes visible.
    /// Typed mode always uses the record's kind.
    /// </summary>
    public async Task<bool> FocusResourceAsync(string resourceKey)
    {
        ResourceRecord? record = _catalog.Resources.FirstOrDefault(entry => entry.Key.ToString() == resourceKey);
        if (record is null) { ErrorMessage = "这项资料已不在当前来源中，请返回浏览并重新读取。"; return false; }
        bool exact = Items.Any(item => item.Record.Key.Equals(record.Key));
        if (!await NavigateAsync(new(UseTypedWorkspaces || !exact ? record.Key.Kind : SelectedKind,
            exact ? Search : string.Empty, record.Key.Id, record.Key.Kind),
            requireTarget: true))
            return false;
        IsMaintenanceMode = false;
        return true;
    }
    private async Task EnterMaintenanceAsync()
    {
        if (!IsIdle || HasImportPreview || !await TryLeaveAsync()) return;
        // After a successful leave, ResetDraft reopens the saved selection without edits.
        ResetDraft();
        IsMaintenanceMode = true;
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) { StateChanged(); } }
    }
    public bool IsIdle => !IsBusy && !_editingDenied;
    public bool HasLoadedCatalog => _hasLoadedCatalog;
    public bool IsReady => IsIdle && HasLoadedCatalog;
    public bool HasDraft => _original is not null;
    public bool HasNoDraft => !HasDraft;
    /// <summary>
    /// A new draft always counts as unsaved, even before any field is edited.
    /// </summary>
    public bool HasUnsavedChanges => HasDraft && (_isNew || ScalarFields.Any(entry => entry.IsChanged) ||
        ListFields.Any(entry => entry.IsChanged) || HasAssetChanges);

    /// <summary>
    /// ValidationMessage is filled by DraftChanged, so saving waits for the candidate to pass its
    /// checks.
    /// </summary>
    public bool CanSave => IsReady && HasUnsavedChanges && ValidationMessage.Length == 0 && !HasImportPreview;
    public bool HasImportPreview => _import is not null;
    public bool IsBrowsing => !HasImportPreview;
    public bool HasImportConflicts => ImportConflicts.Count != 0;
    public bool HasImportChanges => ImportChanges.Count != 0;
    public bool HasDraftChanges => DraftChanges.Count != 0;
    /// <summary>
    /// Needs a preview that allows applying and has at least one item.
    /// </summary>
    public bool CanApplyImport => IsReady && ((_import?.CanApply ?? false) &&
        _import!.Items.Count != 0);

    /// <summary>
    /// Order: workbook errors first, then an empty preview, then counts. A conflict is still open
    /// while its Resolution or TakeIncoming is null.
    /// </summary>
    public string ImportSummary => _import is null ? string.Empty
        : _import.Errors.Count != 0 ? $"发现 {_import.Errors.Count} 项错误，请修正 Excel 后重新预览；尚未写入任何资料。"
        : _import.Items.Count == 0 ? "已完成比较，没有需要导入的改动。可返回继续浏览或编辑。"
        : $"准备处理 {_import.Items.Count} 项资料，其中新增资料 {_import.Items.Count(item => item.IsNew)} 项；" +
          $"直接属性变化 {_import.Items.Sum(item => item.Changes.Count)} 项，字段冲突 {ImportConflicts.Count} 项" +
          (ImportConflicts.Any(conflict => conflict.Resolution?.TakeIncoming is null)
              ? $"。还有 {ImportConflicts.Count(conflict => conflict.Resolution?.TakeIncoming is null)} 项字段冲突需要选择。"
              : ImportConflicts.Count == 0 ? "。可确认导入。" : "。所有冲突已处理，可确认导入。");
    public string DraftTitle => _original is null ? "选择一项资料" :
        _isNew ? "新增" + ResourceEditorLabels.Kind(_original.Kind) : ResourceEditorLabels.Kind(_original.Kind) + "属性";
    public string DraftProblems => _selectedItem?.Problems ?? string.Empty;
    public string ResourceIdentity => _original?.Id ?? string.Empty;
    public string ErrorMessage { get => _error; private set => SetProperty(ref _error, value); }
    public string StatusMessage { get => _status; private set => SetStatusMessage(value); }
    /// <summary>
    /// The routine load-completed message is hidden from the display text.
    /// </summary>
    public string DisplayStatusMessage => StatusMessage == "读取本机资料完成。" ? string.Empty : StatusMessage;
    public string FooterStatusMessage => _statusShownByDraftState ? string.Empty : DisplayStatusMessage;
    public string ValidationMessage { get => _validation; private set => SetProperty(ref _validation, value); }
    // Property setters cannot await. Keep a confirmation dialog cancellation harmless; command
    // callers use SwitchWorkspaceAsync instead of silently discarding work through this setter.
    public string SelectedKind { get => _selectedKind; set => _ = SwitchWorkspaceAsync(value ?? string.Empty); }
    public string Search
    {
        get => _search;
        // Filters on every change and may auto-select the first item.
        set { if (SetProperty(ref _search, value ?? string.Empty)) { Filter(); } }
    }
    /// <summary>
    /// Navigation runs without being awaited, so the getter keeps the old item until NavigateAsync
    /// finishes or refuses.
    /// </summary>
    public ResourceEditorItem? SelectedItem { get => _selectedItem; set => _ = SelectResourceAsync(value); }
    private IEnumerable<ResourceEditorField> ScalarFields => FieldGroups.SelectMany(group => group.Fields);
    public Task<bool> CanCloseAsync() => TryLeaveAsync();
    /// <summary>
    /// FooterStatusMessage is raised when either the text or the draft-state flag changes. The
    /// StatusMessage setter always passes false for the flag.
    /// </summary>
    private void SetStatusMessage(string value, bool shownByDraftState = false)
    {
        bool dependentChanged = _statusShownByDraftState != shownByDraftState;
        _statusShownByDraftState = shownByDraftState;
        if (SetProperty(ref _status, value, nameof(StatusMessage)))
        {
            OnPropertyChanged(nameof(DisplayStatusMessage)); dependentChanged = true;
        }
        if (dependentChanged) OnPropertyChanged(nameof(FooterStatusMessage));
    }

    private async Task<bool> RunAsync(string stage, Func<Task> action)
    {
        IsBusy = true; ErrorMessage = string.Empty; StatusMessage = stage + "…";
        // The completion text replaces the progress text only when the action did not set its own
        // status.
        try { await action(); if (StatusMessage == stage + "…") StatusMessage = stage + "完成。"; return true; }
        catch (Exception ex)
        {
            // The progress status is cleared so only the error text remains.
            _log?.Invoke(stage, ex); StatusMessage = string.Empty;
            ErrorMessage = stage + "失败：" + ex.Message;
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Any property computed from shared state must be listed here or in the two chained notifiers,
    /// or the view keeps showing stale values.
    /// </summary>
    private void StateChanged()
    {
        foreach (string property in new[]
        {
            nameof(IsIdle), nameof(IsReady), nameof(HasLoadedCatalog), nameof(HasDraft), nameof(HasNoDraft),
            nameof(HasUnsavedChanges), nameof(CanSave), nameof(HasImportPreview), nameof(IsBrowsing), nameof(HasImportConflicts), nameof(HasImportChanges), nameof(HasDraftChanges), nameof(CanApplyImport),
            nameof(ImportSummary), nameof(DraftTitle), nameof(DraftProblems), nameof(ResourceIdentity), nameof(DraftLabel), nameof(DraftState), nameof(IsPanelDraft), nameof(UseFieldColumns), nameof(ShowSummary), nameof(ShowMaintenance), nameof(ShowEditor),
            nameof(SavedSummary), nameof(SourceSummary), nameof(DiagnosticsHeader), nameof(HasCatalogProblems), nameof(HasCatalogErrors), nameof(HasCatalogWarnings), nameof(FilterSummary), nameof(HasNoItems),
            nameof(HasHiddenSelection), nameof(ImportErrors), nameof(ImportWarnings), nameof(HasImportErrors), nameof(HasImportWarnings), nameof(ImportProblemSummary), nameof(ImportReturnText),
        })
        {
            OnPropertyChanged(property);
        }
        OperationsStateChanged();
        NavigationStateChanged();
        ReloadCommand.NotifyCanExecuteChanged(); RefreshPresentationCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged(); CancelDraftCommand.NotifyCanExecuteChanged(); AddPanelCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged(); ImportCommand.NotifyCanExecuteChanged();
        ApplyImportCommand.NotifyCanExecuteChanged(); CloseImportCommand.NotifyCanExecuteChanged();
        FocusEditorCommand.NotifyCanExecuteChanged(); MaintenanceCommand.NotifyCanExecuteChanged();
        LocateProblemCommand.NotifyCanExecuteChanged(); ClearFilterCommand.NotifyCanExecuteChanged();
    }
}
