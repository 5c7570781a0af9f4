/*
 * Edits one source's library resources (panels, nodes and edges). The catalog is read from the
 * store off the UI thread, filtered into Items, and the selected resource is cloned into a draft.
 * The draft is shown as field groups, list fields and asset rows, and every edit rebuilds a
 * candidate, its validation and its diff. Saving, Excel import apply and deletion each run inside
 * RunAsync and then pass through RefreshAfterWriteAsync, which merges the written records and
 * rereads the catalog. Every switch of kind, filter, selection or related edge goes through
 * NavigateAsync, which first calls TryLeaveAsync to resolve unsaved drafts or an open import
 * preview. StateChanged re-raises all derived properties and command predicates after any state
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Dispose releases the editor lease that TryAcquireEditor takes on the source root.
/// </summary>
public sealed class ResourceManagerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Re-entrancy guard for TryLeaveAsync. A second leave request made while a confirmation dialog
    /// or the save it triggers is still running is refused rather than prompting again.
    /// </summary>
    private bool _leaving;
    /// <summary>
    /// Set for the duration of NavigateAsync so that binding changes raised during a navigation
    /// cannot start a nested one.
    /// </summary>
    private bool _navigating;
    private bool _keepNavigationVisible;
    private bool _useTypedWorkspaces;
    /// <summary>
    /// Node location to return to after OpenRelatedEdgeAsync. It is kept only when that node exists
    /// in the saved catalog, and it is cleared by any navigation to a kind other than edge.
    /// </summary>
    private EditorLocation? _returnToNode;
    /// <summary>
    /// Null until TryAcquireEditor succeeds. While set, further acquisition calls return true at
    /// once.
    /// </summary>
    private ResourceEditorLease? _lease;
    /// <summary>
    /// Set when acquiring the editor fails. IsIdle is then false, which disables every command and
    /// blocks navigation until an acquisition succeeds.
    /// </summary>
    private bool _editingDenied;
    /// <summary>
    /// Becomes true after the first catalog load. From then on the UseTypedWorkspaces setter
    /// ignores changes.
    /// </summary>
    private bool _hasLoadedCatalog;
    private readonly IResourceEditorDialogs _dialogs;
    private readonly Action<string, Exception>? _log;
    private readonly ResourceStore _store;
    private readonly ResourceWorkbook _workbook;
    /// <summary>
    /// Clone of the resource when the draft began, and the base that edits are applied to and
    /// compared against. Null means there is no draft.
    /// </summary>
    private LibraryResource? _original;
    /// <summary>
    /// Fingerprint of the saved record the draft came from, passed to the store as the expected
    /// value on save. It is null for new definitions and copies.
    /// </summary>
    private string? _fingerprint;
    private bool _isNew;
    /// <summary>
    /// True while Filter rebuilds Items. Clearing the collection makes the view push selection
    /// changes, which SelectResourceAsync and NavigateAsync ignore while this flag is set.
    /// </summary>
    private bool _rebuilding;
    private bool _isBusy;
    private ResourceEditorItem? _selectedItem;
    /// <summary>
    /// Open Excel preview. Non-null means HasImportPreview, which disables editing, saving and most
    /// navigation commands.
    /// </summary>
    private WorkbookImportPreview? _import;
    /// <summary>
    /// Path of the previewed workbook, kept so ApplyImportAsync can re-run the comparison after a
    /// draft is saved in the middle of an import.
    /// </summary>
    private string? _importWorkbookPath;
    /// <summary>
    /// Separate clone holding asset representation edits. Its Representations replace the
    /// candidate's in BuildCandidate, so asset changes bypass the scalar and list field diff.
    /// </summary>
    private LibraryResource? _assetDraft;
    private ResourceAssetEditor? _selectedAsset;
    /// <summary>
    /// Starts in maintenance mode, with the source list view shown instead of the editor.
    /// </summary>
    private bool _maintenanceMode = true;
    private ResourceCatalog _catalog = new();
    private string _selectedKind = string.Empty;
    private string _search = string.Empty;
    private string _error = string.Empty;
    private string _status = string.Empty;
    private string _validation = string.Empty;
    /// <summary>
    /// An empty value means all kinds. WorkspaceChoices drops that entry when typed workspaces are
    /// on.
    /// </summary>
    public IReadOnlyList<EditorChoice> KindChoices { get; } =
    [
        new EditorChoice(string.Empty, "全部"),
        new EditorChoice("panel", "板材"),
        new EditorChoice("node", "节点"),
        new EditorChoice("edge", "收边"),
    ];

    public ObservableCollection<ResourceEditorItem> Items { get; } = [];

    public ObservableCollection<ResourceEditorFieldGroup> FieldGroups { get; } = [];
    public ObservableCollection<ResourceEditorList> ListFields { get; } = [];
    public ObservableCollection<ResourceEditorChange> DraftChanges { get; } = [];
    public ObservableCollection<ResourceEditorChange> ImportChanges { get; } = [];
    public ObservableCollection<WorkbookEditorConflict> ImportConflicts { get; } = [];
    public ObservableCollection<ResourceEditorProblem> CatalogErrors { get; } = [];
    public ObservableCollection<ResourceEditorProblem> CatalogWarnings { get; } = [];
    /// <summary>
    /// Exactly two columns, rebuilt by UpdateFieldGroupColumns whenever FieldGroups changes.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<ResourceEditorFieldGroup>> FieldGroupColumns { get; private set; } =
        [];
    /// <summary>
    /// Host to local file path for assets attached but not yet saved. Each file is hashed again at
    /// save time and compared with the hash recorded when it was attached.
    /// </summary>
    private readonly Dictionary<string, string> _assetSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Hosts whose asset was registered on the saved original and has been removed in the draft.
    /// These are passed to the store so it can drop them on save.
    /// </summary>
    private readonly HashSet<string> _removedHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Extra definitions created by a set copy. They are saved together with the candidate, and are
    /// offered as edge choices and accepted by the edge reference check before they exist in the
    /// catalog.
    /// </summary>
    private readonly List<LibraryResource> _relatedCopies = [];

    public ObservableCollection<ResourceAssetEditor> AssetRows { get; } = [];

    public ResourceManagerViewModel(
        ResourceEditorSource source,
        IResourceEditorDialogs dialogs,
        Action<string, Exception>? log = null,
        ResourceStore? store = null)
    {
        Source = source;
        _dialogs = dialogs;
        _log = log;
        _store = store ?? new ResourceStore();
        _workbook = new ResourceWorkbook(_store);
        // Command predicates are read only when StateChanged or a narrower notifier calls
        // NotifyCanExecuteChanged. A new predicate input must therefore be followed by one of
        // those calls.
        ReloadCommand = new AsyncRelayCommand(ReloadAsync, () => IsIdle && !HasImportPreview);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave);
        CancelDraftCommand = new AsyncRelayCommand(CancelDraftAsync,
            () => IsIdle && HasDraft);
        AddPanelCommand = new AsyncRelayCommand(AddPanelAsync, () => IsReady && !HasImportPreview);
        // Creates the operation and navigation commands. Their notifiers use null-conditional
        // calls because those properties stay null until these two methods run.
        InitializeOperations();
        InitializeNavigation();
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => IsReady && !HasImportPreview);
        ImportCommand = new AsyncRelayCommand(PreviewImportAsync, () => IsReady && !HasImportPreview);
        ApplyImportCommand = new AsyncRelayCommand(ApplyImportAsync, () => CanApplyImport);
        CloseImportCommand = new RelayCommand(CloseImport, () => IsIdle);
        // Switches from maintenance to the editor view without changing the draft.
        FocusEditorCommand = new RelayCommand(() => { IsMaintenanceMode = false; }, () => IsIdle && HasDraft && !HasImportPreview);
        MaintenanceCommand = new AsyncRelayCommand(EnterMaintenanceAsync,
            () => IsIdle && !HasImportPreview);
        LocateProblemCommand = new AsyncRelayCommand<ResourceEditorProblem?>(LocateProblemAsync,
            problem => IsIdle && !HasImportPreview && problem?.CanLocate == true);
        ClearFilterCommand = new RelayCommand(ClearFilter,
            () => IsIdle && !HasImportPreview && (SelectedKind.Length > 0 || Search.Length > 0));
    }

    public ResourceEditorSource Source { get; }

    public event EventHandler? ResourcesSaved;

    /// <summary>
    /// Linear lookup in the last loaded or merged catalog, comparing kind and id ordinally. It
    /// returns null when the resource is absent, for example a node that has not been saved yet.
    /// </summary>
    public ResourceRecord? FindSavedResource(string kind, string id) =>
        _catalog.Resources.FirstOrDefault(record => record.Key.Kind == kind
            && record.Key.Id == id);

    /// <summary>
    /// Returns false without reading when busy, when a preview is open, or when the user keeps the
    /// draft in the leave prompt. The kind and id are captured after leaving, so a draft saved
    /// during the prompt is reselected from the fresh catalog.
    /// </summary>
    public async Task<bool> ReloadAsync()
    {
        if (!IsIdle || HasImportPreview) return false;
        if (!await TryLeaveAsync()) return false;
        var identity = _original?.Id;
        var kind = _original?.Kind;
        return await RunAsync("读取本机资料", async () =>
            await LoadCatalogAsync(kind, identity));
    }

    /// <summary>
    /// Replaces the whole catalog with a fresh read and then reselects, discarding any draft.
    /// Callers resolve unsaved changes before calling it.
    /// </summary>
    private async Task LoadCatalogAsync(string? kind = null, string? id = null)
    {
        _catalog = await Task.Run(ReadCatalog);
        _hasLoadedCatalog = true;
        SelectCatalogResource(kind, id);
    }

    /// <summary>
    /// Opens a new store session for each read and disposes it once the catalog has been read.
    /// </summary>
    private ResourceCatalog ReadCatalog()
    {
        using var session = _store.Open(Source.Id, Source.RootPath);
        return session.Read();
    }

    /// <summary>
    /// Resets all draft state, rebuilds diagnostics and Items, and then begins a draft on the
    /// requested resource or the first visible item. It does not prompt, so callers must have left
    /// the draft or be refreshing after a write.
    /// </summary>
    private void SelectCatalogResource(string? kind, string? id)
    {
        RefreshDiagnostics();
        _selectedItem = null;
        _original = null;
        _fingerprint = null;
        _isNew = false;
        SavedSummary = null;
        ClearOperationsDraft();
        FieldGroups.Clear();
        UpdateFieldGroupColumns();
        ListFields.Clear();
        DraftChanges.Clear();
        ValidationMessage = string.Empty;
        Filter(false);
        // If the requested resource exists but the current filter hides it, the filter switches to
        // its kind and the search is cleared. Example: with kind panel selected and node N1
        // requested, SelectedKind becomes node, Items is rebuilt, and N1 is then found and
        // selected.
        if (kind is not null && id is not null
            && _catalog.Resources.Any(record => record.Key.Kind == kind && record.Key.Id == id)
            && !Items.Any(item => item.Record.Key.Kind == kind && item.Record.Key.Id == id))
        {
            _selectedKind = kind;
            _search = string.Empty;
            OnPropertyChanged(nameof(SelectedKind));
            OnPropertyChanged(nameof(Search));
            Filter(false);
        }

        var selected = Items.FirstOrDefault(item => item.Record.Key.Kind == kind
            && item.Record.Key.Id == id) ?? Items.FirstOrDefault();
        if (selected is not null)
        {
            _selectedItem = selected;
            BeginDraft(selected.Record.Resource, selected.Record.Fingerprint, false);
        }
        StateChanged();
        OnPropertyChanged(nameof(SelectedItem));
    }

    /// <summary>
    /// Rebuilds Items from the catalog by kind and search text, ordered by kind (ordinal), then
    /// code, then name. When selectFirst is set it may also move the selection and the draft.
    /// </summary>
    private void Filter(bool selectFirst = true)
    {
        _rebuilding = true;
        try
        {
            Items.Clear();
            foreach (var record in _catalog.Resources
                .Where(record => SelectedKind.Length == 0 || record.Key.Kind == SelectedKind)
                .Where(record =>
                {
                    // Empty search matches everything. Otherwise the text is matched as a
                    // case-insensitive substring of the code, the name, or the kind-specific text
                    // from SearchText.
                    if (Search.Length == 0) return true;
                    return (record.Resource.Code ?? string.Empty).IndexOf(
                        Search, StringComparison.OrdinalIgnoreCase) >= 0
                        || record.Resource.Name.IndexOf(Search,
                            StringComparison.OrdinalIgnoreCase) >= 0
                        || SearchText(record.Resource).IndexOf(Search,
                            StringComparison.OrdinalIgnoreCase) >= 0;
                })
                .OrderBy(record => record.Key.Kind, StringComparer.Ordinal)
                .ThenBy(record => record.Resource.Code)
                .ThenBy(record => record.Resource.Name))
                Items.Add(record == _selectedItem?.Record
                    ? _selectedItem : new ResourceEditorItem(record));
        }
        finally { _rebuilding = false; }
        // The selection is moved automatically only in maintenance mode or typed workspaces, and
        // only without unsaved changes. An edited draft stays selected even when filtered out,
        // which HasHiddenSelection reports.
        if (selectFirst && (IsMaintenanceMode || UseTypedWorkspaces) && !HasUnsavedChanges
            && (_selectedItem is null || !Items.Contains(_selectedItem)))
        {
            _selectedItem = Items.FirstOrDefault();
            if (_selectedItem is not null)
                BeginDraft(_selectedItem.Record.Resource, _selectedItem.Record.Fingerprint,
                    false);
            else
                ClearDraft();
        }
        OnPropertyChanged(nameof(SelectedItem));
        OnPropertyChanged(nameof(FilterSummary));
        OnPropertyChanged(nameof(HasNoItems));
        OnPropertyChanged(nameof(HasHiddenSelection));
        ClearFilterCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds extra searchable text from type-specific classification fields plus a fixed label for
    /// the kind. Unknown resource types fall back to their kind string.
    /// </summary>
    private static string SearchText(LibraryResource resource) => resource switch
    {
        NodeResource node => $"{node.Data.ProductSystem} {node.Data.SystemType} 节点",
        EdgeResource edge => $"{edge.Data.ProductSystem} {edge.Data.Category} 收边",
        PanelResource panel => $"{panel.Data.PanelType} {panel.Data.PanelKind} {panel.Data.InstallationPosition} 板材",
        _ => resource.Kind,
    };

    /// <summary>
    /// Clears the filter by writing the backing fields directly, so the Search setter and
    /// SwitchWorkspaceAsync do not each trigger a navigation, and then filters once. In typed
    /// workspaces the kind is the workspace itself and is kept.
    /// </summary>
    private void ClearFilter()
    {
        if (!UseTypedWorkspaces) _selectedKind = string.Empty;
        _search = string.Empty;
        OnPropertyChanged(nameof(SelectedKind));
        OnPropertyChanged(nameof(Search));
        Filter();
    }

    /// <summary>
    /// Catalog structural errors and warnings carry no record. Per-record and asset problems carry
    /// their record, which is what lets LocateProblemCommand navigate to them.
    /// </summary>
    private void RefreshDiagnostics()
    {
        CatalogErrors.Clear();
        CatalogWarnings.Clear();
        foreach (var error in _catalog.StructuralErrors)
            CatalogErrors.Add(new ResourceEditorProblem(error, null));
        foreach (var record in _catalog.Resources)
            foreach (var problem in record.Problems.Concat(record.AssetProblems))
                CatalogErrors.Add(new ResourceEditorProblem(problem, record));
        foreach (var warning in _catalog.Warnings)
            CatalogWarnings.Add(new ResourceEditorProblem(warning, null));
    }

    /// <summary>
    /// Navigates to the problem record's kind with an empty search. Because requireTarget is set,
    /// nothing changes if the record is no longer in the catalog.
    /// </summary>
    private async Task LocateProblemAsync(ResourceEditorProblem? problem)
    {
        var record = problem?.Record;
        if (record is null) return;
        await NavigateAsync(new EditorLocation(record.Key.Kind, string.Empty, record.Key.Id),
            requireTarget: true);
    }

    /// <summary>
    /// Starts a draft from a resource. The related list is used by set copies and is saved together
    /// with the draft.
    /// </summary>
    private void BeginDraft(LibraryResource resource, string? fingerprint, bool isNew,
        IReadOnlyList<LibraryResource>? related = null)
    {
        _original = ResourceJson.Clone(resource);
        _fingerprint = fingerprint;
        _isNew = isNew;
        // This must run before the edge choices are built below, because it fills _relatedCopies,
        // which the choices include.
        ResetOperationsDraft(resource, related);
        SavedSummary = isNew ? null : new ResourceSummary(resource, _catalog.Resources);
        FieldGroups.Clear();
        ListFields.Clear();
        var original = ResourceFieldDiff.Values(_original);
        var definitions = ResourceFields.ForKind(resource.Kind);
        // Fixed order for panel field groups. A group missing from this list gets index -1 and
        // sorts first. For other kinds every key sorts as 0, so the stable OrderBy keeps GroupBy's
        // order of first appearance.
        var panelGroups = new[] { "基本信息", "板材分类", "尺寸与截面", "材质与表面", "外板参数", "芯材参数", "内板参数" };
        foreach (var group in definitions.Where(field => !field.IsList)
            .GroupBy(field => field.Group)
            .OrderBy(group => resource is PanelResource ? Array.IndexOf(panelGroups, group.Key) : 0))
            FieldGroups.Add(new ResourceEditorFieldGroup(group.Key, group.Select(field =>
                new ResourceEditorField(field, original[field.Path], DraftChanged))));
        UpdateFieldGroupColumns();
        // Edge choices are the business-valid saved edges plus pending related copies, ordered by
        // code and labelled by their non-blank code and name. Invalid saved edges cannot be
        // picked.
        var edgeChoices = _catalog.Resources.Where(record =>
            record.Key.Kind == "edge" && record.IsBusinessValid).Select(record => record.Resource)
            .Concat(_relatedCopies).OrderBy(edge => edge.Code)
            .Select(edge => new EditorChoice(edge.Id, string.Join(" · ",
                new[] { edge.Code, edge.Name }.Where(
                    text => !string.IsNullOrWhiteSpace(text))))).ToList();
        foreach (var field in definitions.Where(field => field.IsList))
            ListFields.Add(new ResourceEditorList(field, original[field.Path], edgeChoices,
                DraftChanged));
        ErrorMessage = string.Empty;
        // Computes the initial diff and validation. For a freshly loaded resource this yields no
        // changes, but a message can still appear, for example for a duplicate code already
        // stored.
        DraftChanged();
    }

    public Task AddPanelAsync() => AddDefinitionAsync("panel");

    /// <summary>
    /// Starts a new unsaved definition of the given kind after resolving the current draft.
    /// </summary>
    public async Task AddDefinitionAsync(string kind)
    {
        if (!IsReady || HasImportPreview || !await TryLeaveAsync()) return;
        // In typed workspaces the current location is remembered before the workspace switches, so
        // SwitchWorkspaceAsync can later restore it.
        if (UseTypedWorkspaces && kind != SelectedKind)
        {
            _locations[SelectedKind] = CurrentLocation();
            _selectedKind = kind;
            _search = string.Empty;
            OnPropertyChanged(nameof(SelectedKind));
            OnPropertyChanged(nameof(Search));
            Filter(false);
        }
        _selectedItem = null;
        OnPropertyChanged(nameof(SelectedItem));
        // The new draft has no fingerprint and is flagged new, so it counts as unsaved even before
        // any edit.
        BeginDraft(ResourceOperations.NewDefinition(kind, _catalog.Resources), null, true);
        IsMaintenanceMode = false;
    }

    /// <summary>
    /// Returns the draft to the saved state of the selected item. If nothing is selected, for
    /// example after cancelling a new definition, the draft is cleared and the maintenance view is
    /// shown.
    /// </summary>
    public async Task CancelDraftAsync()
    {
        if (!IsIdle || !await TryLeaveAsync()) return;
        ResetDraft();
        if (!HasDraft) IsMaintenanceMode = true;
    }

    private void ResetDraft()
    {
        if (_selectedItem is not null)
            BeginDraft(_selectedItem.Record.Resource, _selectedItem.Record.Fingerprint, false);
        else
            ClearDraft();
    }

    /// <summary>
    /// Same reset as the start of SelectCatalogResource, but it leaves the selection and Items
    /// untouched.
    /// </summary>
    private void ClearDraft()
    {
        _original = null;
        _fingerprint = null;
        _isNew = false;
        SavedSummary = null;
        ClearOperationsDraft();
        FieldGroups.Clear();
        UpdateFieldGroupColumns();
        ListFields.Clear();
        DraftChanges.Clear();
        ValidationMessage = string.Empty;
        StateChanged();
    }

    /// <summary>
    /// Puts the three named groups in the left column and all others in the right, each keeping
    /// FieldGroups order. A new list is assigned so that bindings notice the change.
    /// </summary>
    private void UpdateFieldGroupColumns()
    {
        var left = new[] { "基本信息", "板材分类", "尺寸与截面" };
        FieldGroupColumns = [
            FieldGroups.Where(group => left.Contains(group.Label)).ToList(),
            FieldGroups.Where(group => !left.Contains(group.Label)).ToList()];
        OnPropertyChanged(nameof(FieldGroupColumns));
    }

    /// <summary>
    /// Applies the changed fields to a copy of the original. Scalar text is parsed by each field
    /// definition, changed list fields are stored as JSON, and both are keyed by field path. The
    /// asset draft's representations are then copied over the result.
    /// </summary>
    public LibraryResource BuildCandidate()
    {
        if (_original is null) throw new ResourceContractException("请先选择资料。");
        var edits = ScalarFields.Where(field => field.IsChanged)
            .ToDictionary(field => field.Definition.Path,
                field => field.Definition.ParseText(field.Text),
                StringComparer.Ordinal);
        // A list value written here replaces any scalar edit with the same path, because lists are
        // applied after scalars.
        foreach (var list in ListFields.Where(field => field.IsChanged))
            edits[list.Definition.Path] = list.ToJson();
        var resource = ResourceFieldDiff.Apply(_original, edits);
        if (_assetDraft is not null)
            resource.Representations = ResourceJson.Clone(_assetDraft).Representations;
        return resource;
    }

    /// <summary>
    /// Recomputes the validation message and the visible diff after every field, list or asset
    /// edit.
    /// </summary>
    private void DraftChanged()
    {
        DraftChanges.Clear();
        ValidationMessage = string.Empty;
        if (_original is not null)
        {
            try
            {
                var candidate = BuildCandidate();
                // Codes must be unique within a kind, compared case-insensitively, ignoring the
                // draft's own id. For example, a new panel coded ab-1 clashes with a saved panel
                // AB-1.
                if (!string.IsNullOrEmpty(candidate.Code)
                    && _catalog.Resources.Any(record => record.Key.Kind == candidate.Kind
                        && record.Key.Id != candidate.Id
                        && string.Equals(record.Resource.Code, candidate.Code,
                            StringComparison.OrdinalIgnoreCase)))
                    ValidationMessage = "当前来源已有相同编号，请使用不同编号。";
                // Each edge id on a node must be a business-valid saved edge or a pending related
                // copy. For EdgeIds [E1, E9] where E9 is not in the catalog, this message replaces
                // any duplicate-code message.
                if (candidate is NodeResource node
                    && node.Data.EdgeIds.Any(id => !_catalog.Resources.Any(record =>
                        record.Key.Kind == "edge" && record.Key.Id == id
                        && record.IsBusinessValid)
                        && !_relatedCopies.Any(edge => edge.Id == id)))
                    ValidationMessage = "关联收边缺失或不可用，请重新选择当前来源的收边。";
                foreach (var change in ResourceFieldDiff.Compare(_original, candidate))
                    DraftChanges.Add(new ResourceEditorChange(candidate.Name,
                        ResourceEditorLabels.Field(candidate.Kind, change.Path),
                        ResourceEditorLabels.Display(change.Path, change.Before),
                        ResourceEditorLabels.Display(change.Path, change.After)));
            }
            catch (ResourceContractException error)
            {
                ValidationMessage = error.Message;
            }
        }
        StateChanged();
    }

    /// <summary>
    /// Saves the candidate and any related copies through the store, using the fingerprint captured
    /// when the draft began.
    /// </summary>
    public async Task SaveAsync()
    {
        if (!CanSave) return;
        await RunAsync("保存属性", async () =>
        {
            var candidate = BuildCandidate();
            var expected = _fingerprint;
            var saved = await Task.Run(() =>
            {
                // Before writing, each attached asset file is hashed again and compared with the
                // hash stored in the candidate. A file changed since it was attached aborts the
                // save, and RunAsync reports the error.
                foreach (var asset in _assetSources)
                    if (ResourceStore.FileHash(asset.Value)
                        != candidate.Representations[asset.Key].Sha256)
                        throw new ResourceChangedException($"所选资产在保存前已经变化，请重新附加：{asset.Key}。");
                // Related copies go with no expected fingerprint, as they are new. The candidate
                // carries the expected fingerprint, the attached asset paths and the hosts to
                // remove.
                return _store.Save(Source.Id, Source.RootPath,
                    _relatedCopies.Select(resource => new ResourceSaveRequest(resource, null))
                        .Concat([new ResourceSaveRequest(candidate, expected,
                            null, null, _assetSources, _removedHosts)]));
            });
            await RefreshAfterWriteAsync(saved, candidate.Kind, candidate.Id,
                Source.IsCloud ? "属性已保存到本机，尚未上传。" : "属性已保存。");
        });
    }

    /// <summary>
    /// Merges written records into the catalog by key, replacing matches and appending new ones,
    /// raises ResourcesSaved when anything was written, selects the target, and then rereads the
    /// whole catalog.
    /// </summary>
    private async Task RefreshAfterWriteAsync(IReadOnlyList<ResourceRecord> saved,
        string? kind, string? id, string message)
    {
        // Setting a custom status here means RunAsync's completion check no longer matches, so
        // this message is kept instead of the generic completion text.
        StatusMessage = message;
        try
        {
            foreach (var record in saved)
            {
                var index = _catalog.Resources.FindIndex(item => item.Key.Equals(record.Key));
                if (index < 0) _catalog.Resources.Add(record);
                else _catalog.Resources[index] = record;
            }
            if (saved.Count > 0) ResourcesSaved?.Invoke(this, EventArgs.Empty);
            // Selecting from the merged catalog first means the view already shows the written
            // data even if the reread that follows fails.
            SelectCatalogResource(kind, id);
            await LoadCatalogAsync(kind, id);
        }
        catch (Exception error)
        {
            // The write has already succeeded at this point. The error is reported here instead of
            // rethrown, so RunAsync still counts the stage as successful and the user is not led
            // to write again.
            ReportHostError("资料已写入，但重新读取失败。请稍后重新读取来源，无需重复保存或导入", error);
        }
    }

    /// <summary>
    /// Exports the saved catalog, read fresh from disk, so unsaved draft edits are refused rather
    /// than silently left out.
    /// </summary>
    public async Task ExportAsync()
    {
        if (!IsReady || HasImportPreview) return;
        if (HasUnsavedChanges)
        {
            StatusMessage = "请先保存或取消当前属性修改，再导出已保存资料。";
            return;
        }
        var path = _dialogs.ChooseWorkbook(true, "公共库属性.xlsx");
        if (path is null) return;
        await RunAsync("导出 Excel", async () =>
        {
            var exportedCount = 0;
            await Task.Run(() =>
            {
                // Validates the target path against the library roots and refuses file links
                // before anything is written.
                LibraryProductIsolation.ValidateWritableDirectory(path,
                    LibraryProductIsolation.ReadFsPrinovoLibraryRoots());
                if (File.Exists(path)
                    && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new ResourceContractException("导出目标不能是文件链接，请选择普通 Excel 文件。");
                var catalog = ReadCatalog();
                // Export is refused when the fresh catalog is invalid. The message appends every
                // catalog error, joined.
                if (!catalog.IsValid)
                    throw new ResourceContractException("请先修正来源中的资料错误再导出。"
                        + string.Join("；", catalog.Errors));
                _workbook.Export(Source.Id, catalog.Resources, path);
                exportedCount = catalog.Resources.Count;
            });
            StatusMessage = $"已导出当前来源的 {exportedCount} 项资料。修改后可在此处导入预览。";
        });
    }

    /// <summary>
    /// A null path means the file dialog was cancelled.
    /// </summary>
    public async Task PreviewImportAsync()
    {
        if (!IsReady || HasImportPreview) return;
        var path = _dialogs.ChooseWorkbook(false);
        if (path is null) return;
        await ReadImportPreviewAsync(path);
    }

    /// <summary>
    /// Builds the preview on a worker thread and then fills the change and conflict lists on the
    /// caller's context.
    /// </summary>
    private async Task ReadImportPreviewAsync(string path)
    {
        await RunAsync("预览 Excel 导入", async () =>
        {
            var preview = await Task.Run(() => _workbook.Preview(Source.Id,
                Source.RootPath, path));
            _import = preview;
            _importWorkbookPath = path;
            ImportChanges.Clear();
            ImportConflicts.Clear();
            foreach (var item in preview.Items)
            {
                var label = $"{ResourceEditorLabels.Kind(item.Resource.Kind)} · "
                    + (item.Resource.Code ?? item.Resource.Name);
                // A new item gets one row for its addition, followed by one row per field change.
                if (item.IsNew)
                    ImportChanges.Add(new ResourceEditorChange(label, "新增板材", "", item.Resource.Name));
                foreach (var change in item.Changes)
                    ImportChanges.Add(new ResourceEditorChange(label,
                        ResourceEditorLabels.Field(item.Resource.Kind, change.Path),
                        ResourceEditorLabels.Display(change.Path, change.Before),
                        ResourceEditorLabels.Display(change.Path, change.After)));
                // Each conflict row gets StateChanged as its callback, so choosing a resolution
                // refreshes ImportSummary and CanApplyImport.
                foreach (var conflict in item.Conflicts)
                    ImportConflicts.Add(new WorkbookEditorConflict(label,
                        ResourceEditorLabels.Field(item.Resource.Kind, conflict.Field.Path),
                        conflict, StateChanged));
            }
            StateChanged();
        });
    }

    /// <summary>
    /// Applies the open preview after resolving any unsaved draft. The preview is kept open during
    /// that step.
    /// </summary>
    public async Task ApplyImportAsync()
    {
        if (!CanApplyImport) return;
        var hadDraft = HasUnsavedChanges;
        if (!await TryLeaveAsync(false)) return;
        // If the leave prompt saved the draft, the preview was computed against older data. The
        // workbook is compared again and the user must confirm once more. After a discard the
        // draft still reports changes, so the apply proceeds and the reselection that follows
        // replaces the draft.
        if (hadDraft && !HasUnsavedChanges && _importWorkbookPath is not null)
        {
            await ReadImportPreviewAsync(_importWorkbookPath);
            if (ErrorMessage.Length == 0)
                StatusMessage = "草稿已保存，Excel 变化已重新比较；请复核后再次确认导入。";
            return;
        }
        await RunAsync("应用 Excel 导入", async () =>
        {
            // Non-null here, since CanApplyImport required a preview and TryLeaveAsync restores
            // any preview it set aside.
            var preview = _import!;
            var kind = _original?.Kind;
            var id = _original?.Id;
            var saved = await Task.Run(() => _workbook.Apply(preview));
            _import = null;
            ImportChanges.Clear();
            ImportConflicts.Clear();
            // The status counts existing and new items from the applied preview, with a note for
            // cloud sources that the changes are local only.
            await RefreshAfterWriteAsync(saved, kind, id,
                $"Excel 导入完成：已处理 {preview.Items.Count(item => !item.IsNew)} 项现有资料，新增 {preview.Items.Count(item => item.IsNew)} 项板材。"
                + (Source.IsCloud ? "修改保存在本机，尚未上传。" : string.Empty));
        });
    }

    private void CloseImport()
    {
        if (!IsIdle) return;
        _import = null;
        ImportChanges.Clear();
        ImportConflicts.Clear();
        StateChanged();
    }

    /// <summary>
    /// Can only change before the first catalog load. Turning it on keeps navigation visible and
    /// starts in the panel workspace, because typed workspaces have no all-kinds view.
    /// </summary>
    public bool UseTypedWorkspaces
    {
        get => _useTypedWorkspaces;
        set
        {
            if (HasLoadedCatalog || !SetProperty(ref _useTypedWorkspaces, value)) return;
            if (value)
            {
                KeepNavigationVisible = true;
                _selectedKind = "panel";
            }
            OnPropertyChanged(nameof(SelectedKind));
            OnPropertyChanged(nameof(WorkspaceChoices));
        }
    }

    public IReadOnlyList<EditorChoice> WorkspaceChoices => UseTypedWorkspaces
        ? KindChoices.Where(choice => choice.Value.Length > 0).ToArray() : KindChoices;
    public bool IsNodeDraft => _original is NodeResource;
    public bool IsEdgeDraft => _original is EdgeResource;
    public bool CanOpenRelatedEdges => UseTypedWorkspaces && IsNodeDraft;

    /// <summary>
    /// Counts the values of the first reference list field, or shows 0 when the draft has none.
    /// </summary>
    public string NodeAssociationHeader => $"关联收边（"
        + $"{ListFields.FirstOrDefault(list => list.IsReference)?.Values.Count ?? 0}）";

    public bool CanReturnToNode => UseTypedWorkspaces && _returnToNode is not null;
    public string WorkspaceTitle => ResourceEditorLabels.Kind(SelectedKind) + "管理";
    public string AddCurrentLabel => "新增" + ResourceEditorLabels.Kind(SelectedKind);
    public IAsyncRelayCommand AddCurrentCommand { get; private set; } = null!;
    public IAsyncRelayCommand<ResourceEditorListValue?> OpenRelatedEdgeCommand { get; private set; } = null!;
    public IAsyncRelayCommand ReturnToNodeCommand { get; private set; } = null!;

    private void InitializeNavigation()
    {
        AddCurrentCommand = new AsyncRelayCommand(() => AddDefinitionAsync(SelectedKind),
            () => IsReady && !HasImportPreview && UseTypedWorkspaces);
        OpenRelatedEdgeCommand = new AsyncRelayCommand<ResourceEditorListValue?>(OpenRelatedEdgeAsync,
            value => IsReady && CanOpenRelatedEdges && value is not null);
        ReturnToNodeCommand = new AsyncRelayCommand(ReturnToNodeAsync,
            () => IsReady && CanReturnToNode);
    }

    /// <summary>
    /// Rejects kinds that are not listed, and the all-kinds value in typed mode. A kind visited
    /// before reopens at its remembered search and selection, otherwise at an empty search with the
    /// first item.
    /// </summary>
    public Task<bool> SwitchWorkspaceAsync(string kind)
    {
        if (!KindChoices.Any(choice => choice.Value == kind)
            || (UseTypedWorkspaces && kind.Length == 0))
            return Task.FromResult(false);
        // Returns true at once when already in that kind. For example, panel → node → panel
        // restores the panel search and selection that NavigateAsync stored when leaving panel.
        if (SelectedKind == kind) return Task.FromResult(true);
        var location = _locations.TryGetValue(kind, out var saved)
            ? saved : new EditorLocation(kind, string.Empty, null);
        return NavigateAsync(location, false);
    }

    /// <summary>
    /// A new unsaved draft records no id, so returning to this location selects the first item
    /// instead. SelectionKind carries the record's own kind, which differs from the workspace kind
    /// under the all-kinds filter.
    /// </summary>
    private EditorLocation CurrentLocation() => new(SelectedKind, Search,
        _isNew ? null : _selectedItem?.Record.Key.Id,
        _selectedItem?.Record.Key.Kind);

    /// <summary>
    /// Opens an edge referenced by the current node draft. The value must be one of the draft's
    /// reference list values.
    /// </summary>
    private async Task OpenRelatedEdgeAsync(ResourceEditorListValue? value)
    {
        if (value is null || !CanOpenRelatedEdges
            || !ListFields.Any(list => list.IsReference && list.Values.Contains(value))) return;
        var origin = new EditorLocation("node", Search, _original!.Id);
        // Uses a refreshed read, so the edge must still exist and be business-valid on disk.
        if (await NavigateAsync(new EditorLocation("edge", string.Empty, value.Value), true, true))
        {
            // The catalog has just been reread, so an unsaved new node is not found and no return
            // target is kept.
            _returnToNode = FindSavedResource("node", origin.Id!) is null ? null : origin;
            NavigationStateChanged();
        }
    }

    /// <summary>
    /// The return target is cleared only after the navigation succeeds. A missing node leaves it in
    /// place so the user can retry.
    /// </summary>
    private async Task ReturnToNodeAsync()
    {
        var target = _returnToNode;
        if (target is not null && await NavigateAsync(target, true, true))
        {
            _returnToNode = null;
            NavigationStateChanged();
        }
    }

    /// <summary>
    /// Central switch of kind, search and selection. It returns false when refused, cancelled or
    /// failed, and true after the target draft is loaded.
    /// </summary>
    private async Task<bool> NavigateAsync(EditorLocation target, bool requireTarget,
        bool refresh = false)
    {
        // Refused during a rebuild, a nested navigation or busy work. Bindings are re-raised so a
        // view control that already changed kind or selection snaps back.
        if (_rebuilding || _navigating || !IsIdle)
        {
            RestoreNavigationBindings();
            return false;
        }
        _navigating = true;
        var previous = CurrentLocation();
        try
        {
            var inspected = _catalog;
            if (refresh)
            {
                IsBusy = true;
                try { inspected = await Task.Run(ReadCatalog); }
                finally { IsBusy = false; }
            }
            // The target is checked before the leave prompt, so the user is not asked to save for
            // a target that is missing. With refresh, the target must also be business-valid.
            if (requireTarget && !HasTarget(inspected, target, refresh))
                return MissingTarget();
            var beforeLeave = _catalog;
            if (!await TryLeaveAsync()) return false;
            // If the leave prompt saved the draft, _catalog was replaced by the write refresh.
            // That newer catalog is used, and the target is checked again.
            var catalog = ReferenceEquals(_catalog, beforeLeave) ? inspected : _catalog;
            if (requireTarget && !HasTarget(catalog, target, refresh)) return MissingTarget();
            _locations[previous.Kind] = previous;
            _catalog = catalog;
            // The user already accepted discarding the preview in TryLeaveAsync.
            if (HasImportPreview) CloseImport();
            _selectedKind = target.Kind;
            _search = target.Search;
            _selectedItem = null;
            Filter(false);
            // When the target record is filtered out, a standalone item is created for it so the
            // draft still opens while HasHiddenSelection is true. A null or unknown id falls back
            // to the first visible item.
            var record = _catalog.Resources.FirstOrDefault(item => item.Key.Id == target.Id
                && item.Key.Kind == target.SelectionKind);
            _selectedItem = record is null ? Items.FirstOrDefault()
                : Items.FirstOrDefault(item => ReferenceEquals(item.Record, record))
                  ?? new ResourceEditorItem(record);
            if (_selectedItem is null) ClearDraft();
            else BeginDraft(_selectedItem.Record.Resource, _selectedItem.Record.Fingerprint,
                false);
            if (UseTypedWorkspaces) IsMaintenanceMode = false;
            if (target.Kind != "edge") _returnToNode = null;
            RefreshDiagnostics();
            StateChanged();
            return true;
        }
        catch (Exception error)
        {
            ReportHostError("切换资料", error);
            return false;
        }
        finally
        {
            // Bindings are re-raised on every exit, because the view may have pushed values that
            // this navigation did not accept.
            _navigating = false;
            RestoreNavigationBindings();
        }
    }

    /// <summary>
    /// Validity is required only when requireValid is set, which NavigateAsync passes as its
    /// refresh flag.
    /// </summary>
    private static bool HasTarget(ResourceCatalog catalog, EditorLocation location, bool requireValid) =>
        catalog.Resources.Any(record => record.Key.Id == location.Id
            && record.Key.Kind == location.SelectionKind
            && (!requireValid || record.IsBusinessValid));

    /// <summary>
    /// Leaves the draft and its references untouched and returns false, so callers can return its
    /// result directly.
    /// </summary>
    private bool MissingTarget()
    {
        ErrorMessage = "目标资料已缺失或不可用。当前输入和关联保持不变，请重新读取来源后检查。";
        return false;
    }

    private void RestoreNavigationBindings()
    {
        OnPropertyChanged(nameof(SelectedKind));
        OnPropertyChanged(nameof(Search));
        OnPropertyChanged(nameof(SelectedItem));
        OnPropertyChanged(nameof(HasHiddenSelection));
    }

    private void NavigationStateChanged()
    {
        foreach (var name in new[] { nameof(IsNodeDraft), nameof(IsEdgeDraft),
            nameof(CanOpenRelatedEdges), nameof(CanReturnToNode), nameof(NodeAssociationHeader),
            nameof(WorkspaceTitle), nameof(AddCurrentLabel) })
            OnPropertyChanged(name);
        AddCurrentCommand?.NotifyCanExecuteChanged();
        OpenRelatedEdgeCommand?.NotifyCanExecuteChanged();
        ReturnToNodeCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the list and the editor visible together, which also affects ShowSummary,
    /// ShowMaintenance, ShowEditor and UseFieldColumns.
    /// </summary>
    public bool KeepNavigationVisible
    {
        get => _keepNavigationVisible;
        set
        {
            if (SetProperty(ref _keepNavigationVisible, value))
            {
                StateChanged();
                OnPropertyChanged(nameof(ShowSummary));
            }
        }
    }

    public bool ShowSummary => !KeepNavigationVisible && HasDraft;

    public Task<bool> TryLeaveAsync() => TryLeaveAsync(true);

    /// <summary>
    /// Resolves unsaved changes and, when leaveImport is set, an open preview. It returns true when
    /// the caller may proceed. The draft and preview are not cleared here; callers replace them.
    /// </summary>
    private async Task<bool> TryLeaveAsync(bool leaveImport)
    {
        // Refuses while busy or while another leave prompt is already open.
        if (IsBusy || _leaving)
        {
            StatusMessage = "正在处理资料，请完成后再继续。";
            return false;
        }
        if (!HasUnsavedChanges && (!leaveImport || !HasImportPreview)) return true;

        _leaving = true;
        try
        {
            if (leaveImport && HasImportPreview && !_dialogs.ConfirmDiscardImport())
                return false;
            // The user may accept discarding the preview even when the draft has no changes, in
            // which case leaving proceeds without a second prompt.
            if (!HasUnsavedChanges) return true;
            switch (_dialogs.ConfirmLeave())
            {
                case ResourceLeaveChoice.Discard:
                    return true;
                case ResourceLeaveChoice.Save:
                    var import = _import;
                    try
                    {
                        // The preview is set aside during the save because CanSave requires that
                        // none is open. The finally block restores it, so the caller's preview
                        // survives.
                        if (import is not null)
                        {
                            _import = null;
                            StateChanged();
                        }
                        if (!CanSave)
                        {
                            StatusMessage = "请先处理当前资料的校验问题，再保存并继续。";
                            return false;
                        }
                        await SaveAsync();
                        // Succeeds only when the save cleared all changes and reported no error. A
                        // store conflict, for example, leaves the draft in place and keeps the
                        // user where they are.
                        return !HasUnsavedChanges && ErrorMessage.Length == 0;
                    }
                    finally
                    {
                        if (import is not null)
                        {
                            _import = import;
                            StateChanged();
                        }
                    }
                default:
                    return false;
            }
        }
        finally { _leaving = false; }
    }

    /// <summary>
    /// Backs the SelectedItem setter. Selections made while Items is rebuilding are ignored, as is
    /// re-selecting the current item.
    /// </summary>
    public async Task<bool> SelectResourceAsync(ResourceEditorItem? requested)
    {
        if (_rebuilding || requested is null || ReferenceEquals(requested, _selectedItem))
            return requested is not null;
        // In typed workspaces the workspace follows the record's kind. Otherwise the current kind
        // filter, possibly all, and the search are kept.
        var kind = UseTypedWorkspaces ? requested.Record.Key.Kind : SelectedKind;
        return await NavigateAsync(new EditorLocation(kind, Search, requested.Record.Key.Id,
            requested.Record.Key.Kind), true);
    }
    /// <summary>
    /// A remembered view. Kind is the workspace or filter value (empty for all), and SelectionKind
    /// is the kind of the record to select, which defaults to Kind.
    /// </summary>
    private sealed class EditorLocation
    {
        public EditorLocation(string kind, string search, string? id, string? selectionKind = null)
        {
            Kind = kind;
            Search = search;
            Id = id;
            SelectionKind = selectionKind ?? kind;
        }
        public string Kind { get; }
        public string SelectionKind { get; }
        public string Search { get; }
        public string? Id { get; }
    }
    /// <summary>
    /// Last location per workspace kind, including the empty all-kinds key. Written when navigating
    /// away from a kind.
    /// </summary>
    private readonly Dictionary<string, EditorLocation> _locations = new(StringComparer.Ordinal);

    public string SourceLabel => Source.DisplayName;
    public string SourceSummary =>
        $"{_catalog.Resources.Count} 项资料 · 板材 {_catalog.Resources.Count(item => item.Key.Kind == "panel")} · 节点 {_catalog.Resources.Count(item => item.Key.Kind == "node")} · 收边 {_catalog.Resources.Count(item => item.Key.Kind == "edge")}";
    public ResourceSummary? SavedSummary { get; private set; }

    public string SaveGuidance => Source.IsCloud
        ? "修改保存到云端副本；在客户端上传后，团队才能取得。"
        : "修改仅保存到本地库。";
    public string SaveDestination => Source.IsCloud ? "保存至云端副本" : "保存至本地库";
    public string DiagnosticsHeader => $"资料诊断 · 错误 {CatalogErrors.Count} · 警告 {CatalogWarnings.Count}";
    public bool HasCatalogProblems => CatalogErrors.Count > 0 || CatalogWarnings.Count > 0;
    public bool HasCatalogErrors => CatalogErrors.Count > 0;
    public bool HasCatalogWarnings => CatalogWarnings.Count > 0;
    /// <summary>
    /// The denominator is the count for the current kind in typed workspaces, otherwise the whole
    /// catalog. For example, 3 of 10 nodes shown reads 3 / 10.
    /// </summary>
    public string FilterSummary => $"显示 {Items.Count} / {(UseTypedWorkspaces
        ? _catalog.Resources.Count(item => item.Key.Kind == SelectedKind)
        : _catalog.Resources.Count)} 项资料";
    public bool HasNoItems => Items.Count == 0;
    /// <summary>
    /// True when an edited or navigated-to draft stays selected even though the filter hides it.
    /// </summary>
    public bool HasHiddenSelection => SelectedItem is not null && !Items.Contains(SelectedItem);
    public IReadOnlyList<string> ImportErrors => _import?.Errors ?? [];
    public IReadOnlyList<string> ImportWarnings => _import?.Warnings ?? [];
    public bool HasImportErrors => ImportErrors.Count > 0;
    public bool HasImportWarnings => ImportWarnings.Count > 0;
    public string ImportProblemSummary => $"错误 {ImportErrors.Count} 项 · 警告 {ImportWarnings.Count} 项";
    public string ImportReturnText => UseTypedWorkspaces
        ? "返回资料编辑"
        : IsMaintenanceMode ? "返回来源维护" : "返回属性编辑";
    public IAsyncRelayCommand ReloadCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand CancelDraftCommand { get; }
    public IAsyncRelayCommand AddPanelCommand { get; }
    public IAsyncRelayCommand ExportCommand { get; }
    public IAsyncRelayCommand ImportCommand { get; }
    public IAsyncRelayCommand ApplyImportCommand { get; }
    public IRelayCommand CloseImportCommand { get; }
    public IRelayCommand FocusEditorCommand { get; }
    public IAsyncRelayCommand MaintenanceCommand { get; }
    public IAsyncRelayCommand<ResourceEditorProblem?> LocateProblemCommand { get; }
    public IRelayCommand ClearFilterCommand { get; }

    public bool IsMaintenanceMode
    {
        get => _maintenanceMode;
        private set
        {
            if (SetProperty(ref _maintenanceMode, value))
                StateChanged();
        }
    }

    /// <summary>
    /// Keeping navigation visible shows both panes at once. An open import preview hides both.
    /// </summary>
    public bool ShowMaintenance => (IsMaintenanceMode || KeepNavigationVisible) && !HasImportPreview;
    public bool ShowEditor => (!IsMaintenanceMode || KeepNavigationVisible) && !HasImportPreview;
    public bool UseFieldColumns => IsPanelDraft && !KeepNavigationVisible;
    public bool IsPanelDraft => _original is PanelResource;
    /// <summary>
    /// Joins the non-blank code and name, so it is empty when both are blank.
    /// </summary>
    public string DraftLabel => _original is null ? DraftTitle
        : string.Join(" · ", new[] { _original.Code, _original.Name }.Where(
            text => !string.IsNullOrWhiteSpace(text)));
    public string DraftState => HasUnsavedChanges ? "未保存" : "已保存";

    /// <summary>
    /// Checks the source format and then takes an edit lease on the root. Any failure disables
    /// editing through IsIdle and shows the message. A later successful call clears the denial.
    /// </summary>
    public bool TryAcquireEditor()
    {
        if (_lease is not null) return true;
        try
        {
            var inspection = SourceFormatInspector.Inspect(Source.RootPath);
            if (inspection.RequiresDifferentReader)
                throw new ResourceContractException(inspection.UserMessage);
            _lease = ResourceEditorLease.Acquire(Source.RootPath);
            _editingDenied = false;
            StateChanged();
            return true;
        }
        catch (Exception error)
        {
            _editingDenied = true;
            _log?.Invoke("打开属性编辑", error);
            ErrorMessage = error.Message;
            StateChanged();
            return false;
        }
    }

    /// <summary>
    /// A second call finds the lease null and does nothing.
    /// </summary>
    public void Dispose()
    {
        _lease?.Dispose();
        _lease = null;
    }

    public void ReportHostError(string stage, Exception error)
    {
        _log?.Invoke(stage, error);
        ErrorMessage = $"{stage}：{error.Message}";
    }

    /// <summary>
    /// Opens a resource by the string form of its key, usually from another view. If it is visible
    /// under the current filter, the workspace and search are kept. Otherwise, or in typed
    /// workspaces, the view switches to the record's kind with an empty search. The editor view is
    /// shown after success.
    /// </summary>
    public async Task<bool> FocusResourceAsync(string resourceKey)
    {
        var record = _catalog.Resources.FirstOrDefault(entry => entry.Key.ToString() == resourceKey);
        if (record is null)
        {
            ErrorMessage = "这项资料已不在当前来源中，请返回浏览并重新读取。";
            return false;
        }
        var visible = Items.Any(item => item.Record.Key.Equals(record.Key));
        if (!await NavigateAsync(new EditorLocation(UseTypedWorkspaces || !visible
            ? record.Key.Kind : SelectedKind,
            visible ? Search : string.Empty, record.Key.Id, record.Key.Kind),
            requireTarget: true)) return false;
        IsMaintenanceMode = false;
        return true;
    }

    /// <summary>
    /// Resolves the draft, reloads the selected item's saved state, and shows the maintenance list.
    /// </summary>
    private async Task EnterMaintenanceAsync()
    {
        if (!IsIdle || HasImportPreview || !await TryLeaveAsync()) return;
        ResetDraft();
        IsMaintenanceMode = true;
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                StateChanged();
        }
    }

    /// <summary>
    /// Editing denial counts as not idle, so every command guarded by IsIdle or IsReady stays off
    /// until the editor is acquired.
    /// </summary>
    public bool IsIdle => !IsBusy && !_editingDenied;
    public bool HasLoadedCatalog => _hasLoadedCatalog;
    public bool IsReady => IsIdle && HasLoadedCatalog;
    public bool HasDraft => _original is not null;
    public bool HasNoDraft => !HasDraft;
    /// <summary>
    /// A new or copied definition counts as unsaved even before any edit, as do pending asset
    /// attachments or removals.
    /// </summary>
    public bool HasUnsavedChanges =>
        HasDraft && (_isNew || ScalarFields.Any(entry => entry.IsChanged)
            || ListFields.Any(entry => entry.IsChanged) || HasAssetChanges);
    public bool CanSave => IsReady && HasUnsavedChanges && ValidationMessage.Length == 0
        && !HasImportPreview;
    public bool HasImportPreview => _import is not null;
    public bool IsBrowsing => !HasImportPreview;
    public bool HasImportConflicts => ImportConflicts.Count > 0;
    public bool HasImportChanges => ImportChanges.Count > 0;
    public bool HasDraftChanges => DraftChanges.Count > 0;

    /// <summary>
    /// Requires a preview that reports CanApply and has at least one item.
    /// </summary>
    public bool CanApplyImport => IsReady && _import is { CanApply: true, Items.Count: > 0 };

    public string ImportSummary
    {
        get
        {
            if (_import is null) return string.Empty;
            if (_import.Errors.Count > 0)
                return $"发现 {_import.Errors.Count} 项错误，请修正 Excel 后重新预览；尚未写入任何资料。";
            if (_import.Items.Count == 0)
                return "已完成比较，没有需要导入的改动。可返回继续浏览或编辑。";
            // A conflict counts as unresolved when it has no resolution or no incoming-or-current
            // choice. For example, with 3 conflicts and 1 choice made, the summary asks for 2
            // more.
            var unresolved = ImportConflicts.Count(conflict =>
                conflict.Resolution?.TakeIncoming is null);
            return $"准备处理 {_import.Items.Count} 项资料，其中新增资料 {_import.Items.Count(item => item.IsNew)} 项；"
                + $"直接属性变化 {_import.Items.Sum(item => item.Changes.Count)} 项，字段冲突 {ImportConflicts.Count} 项。"
                + (unresolved > 0 ? $"还有 {unresolved} 项字段冲突需要选择。" : ImportConflicts.Count == 0 ? "可确认导入。" : "所有冲突已处理，可确认导入。");
        }
    }

    public string DraftTitle => _original is null ? "选择一项资料"
        : _isNew ? "新增" + ResourceEditorLabels.Kind(_original.Kind)
        : ResourceEditorLabels.Kind(_original.Kind) + "属性";
    public string DraftProblems => _selectedItem?.Problems ?? string.Empty;
    public string ResourceIdentity => _original?.Id ?? string.Empty;
    public string ErrorMessage
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public string StatusMessage
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(DisplayStatusMessage));
        }
    }
    /// <summary>
    /// Hides exactly the completion message RunAsync produces for the reload stage, so a routine
    /// reload leaves no status text.
    /// </summary>
    public string DisplayStatusMessage => StatusMessage == "读取本机资料完成。" ? string.Empty : StatusMessage;

    public string ValidationMessage
    {
        get => _validation;
        private set => SetProperty(ref _validation, value);
    }

    public string SelectedKind
    {
        get => _selectedKind;
        // Does not store the value directly. The not-awaited navigation sets _selectedKind only on
        // success, and otherwise re-raises the binding to restore the old kind.
        set => SwitchWorkspaceAsync(value ?? string.Empty);
    }

    public string Search
    {
        get => _search;
        set
        {
            // Typing in the search box filters immediately. The draft moves only when there are no
            // unsaved changes.
            if (SetProperty(ref _search, value ?? string.Empty))
                Filter();
        }
    }

    public ResourceEditorItem? SelectedItem
    {
        get => _selectedItem;
        // Not awaited. A refused navigation re-raises SelectedItem so the view shows the current
        // item again.
        set => _ = SelectResourceAsync(value);
    }

    private IEnumerable<ResourceEditorField> ScalarFields => FieldGroups.SelectMany(group => group.Fields);

    public Task<bool> CanCloseAsync() => TryLeaveAsync();

    /// <summary>
    /// Wraps a long operation. It marks busy, which disables commands and navigation, clears the
    /// error, and shows a progress status. On success the progress text becomes a completion
    /// message unless the action set its own. On failure it logs, clears the status, sets the
    /// error, and returns false instead of throwing.
    /// </summary>
    private async Task<bool> RunAsync(string stage, Func<Task> action)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = $"{stage}…";
        try
        {
            await action();
            if (StatusMessage == $"{stage}…") StatusMessage = $"{stage}完成。";
            return true;
        }
        catch (Exception error)
        {
            _log?.Invoke(stage, error);
            StatusMessage = string.Empty;
            ErrorMessage = $"{stage}失败：{error.Message}";
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Every derived property and command shown in the view is re-raised here. A new derived
    /// property stays stale in the view unless it is added to this list.
    /// </summary>
    private void StateChanged()
    {
        foreach (var name in new[]
        {
            nameof(IsIdle), nameof(IsReady), nameof(HasLoadedCatalog), nameof(HasDraft), nameof(HasNoDraft),
            nameof(HasUnsavedChanges), nameof(CanSave), nameof(HasImportPreview),
            nameof(IsBrowsing), nameof(HasImportConflicts), nameof(HasImportChanges),
            nameof(HasDraftChanges), nameof(CanApplyImport), nameof(ImportSummary),
            nameof(DraftTitle), nameof(DraftProblems), nameof(ResourceIdentity),
            nameof(DraftLabel), nameof(DraftState), nameof(IsPanelDraft), nameof(UseFieldColumns),
            nameof(ShowSummary), nameof(ShowMaintenance), nameof(ShowEditor), nameof(SavedSummary),
            nameof(SourceSummary), nameof(DiagnosticsHeader), nameof(HasCatalogProblems),
            nameof(HasCatalogErrors), nameof(HasCatalogWarnings), nameof(FilterSummary),
            nameof(HasNoItems), nameof(HasHiddenSelection), nameof(ImportErrors),
            nameof(ImportWarnings), nameof(HasImportErrors), nameof(HasImportWarnings),
            nameof(ImportProblemSummary), nameof(ImportReturnText)
        })
            OnPropertyChanged(name);
        OperationsStateChanged();
        NavigationStateChanged();
        ReloadCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelDraftCommand.NotifyCanExecuteChanged();
        AddPanelCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
        ApplyImportCommand.NotifyCanExecuteChanged();
        CloseImportCommand.NotifyCanExecuteChanged();
        FocusEditorCommand.NotifyCanExecuteChanged();
        MaintenanceCommand.NotifyCanExecuteChanged();
        LocateProblemCommand.NotifyCanExecuteChanged();
        ClearFilterCommand.NotifyCanExecuteChanged();
    }

    public IAsyncRelayCommand AddNodeCommand { get; private set; } = null!;
    public IAsyncRelayCommand AddEdgeCommand { get; private set; } = null!;
    public IAsyncRelayCommand CopyCommand { get; private set; } = null!;
    public IAsyncRelayCommand CopySetCommand { get; private set; } = null!;
    public IAsyncRelayCommand DeleteCommand { get; private set; } = null!;
    public ResourceAssetEditor? SelectedAsset
    {
        get => _selectedAsset;
        set => SetProperty(ref _selectedAsset, value);
    }

    public string ReferenceSummary => _selectedItem?.Record.Resource is EdgeResource
        ? "引用本收边的节点：" + ReferenceNames() : _selectedItem is null
        ? "尚未保存，没有库内引用。" : "库内关联在属性摘要中查看；这里不扫描图纸或项目实例。";
    public string DeleteGuidance => Source.IsCloud
        ? "云端副本暂不支持删除整项资料；已登记的宿主资产可移除并随完整资料上传。"
        : "删除前检查库内引用；图纸和项目中的既有快照不会被更改。";
    public string CopyGuidance => _relatedCopies.Count > 0
        ? $"保存时将同时建立 {_relatedCopies.Count} 项关联收边；所有副本均未附加宿主资产。"
        : string.Empty;

    /// <summary>
    /// Asset changes are a representation diff between the asset draft and the original, or any
    /// pending attachment or removal.
    /// </summary>
    private bool HasAssetChanges => _assetDraft is not null && _original is not null
        && (ResourceFieldDiff.Compare(_original, _assetDraft).Count > 0
            || _assetSources.Count > 0 || _removedHosts.Count > 0);

    /// <summary>
    /// Operations apply only to a saved selected record, never to a new draft.
    /// </summary>
    private bool CanOperateSelected => IsReady && !HasImportPreview
        && _selectedItem is not null && !_isNew;

    private bool CanEditAssets => IsReady && HasDraft && !HasImportPreview;

    /// <summary>
    /// Expects a selected edge, which ReferenceSummary guarantees before calling it.
    /// </summary>
    private string ReferenceNames()
    {
        var hosts = ResourceOperations.ReferencingNodes(_selectedItem!.Record, _catalog.Resources);
        return hosts.Count == 0 ? "无"
            : string.Join("、", hosts.Select(record => record.Resource.Code ?? record.Resource.Name));
    }

    /// <summary>
    /// Copying requires a business-valid record, set copy requires a node, and delete is
    /// unavailable for cloud sources.
    /// </summary>
    private void InitializeOperations()
    {
        AddNodeCommand = new AsyncRelayCommand(() => AddDefinitionAsync("node"),
            () => IsReady && !HasImportPreview);
        AddEdgeCommand = new AsyncRelayCommand(() => AddDefinitionAsync("edge"),
            () => IsReady && !HasImportPreview);
        CopyCommand = new AsyncRelayCommand(() => CopySelectedAsync(false),
            () => CanOperateSelected && _selectedItem!.Record.IsBusinessValid);
        CopySetCommand = new AsyncRelayCommand(() => CopySelectedAsync(true),
            () => CanOperateSelected && _selectedItem!.Record.Resource is NodeResource
                && _selectedItem.Record.IsBusinessValid);
        DeleteCommand = new AsyncRelayCommand(DeleteSelectedAsync,
            () => CanOperateSelected && !Source.IsCloud);
    }

    private void ClearOperationsDraft()
    {
        _assetDraft = null;
        _assetSources.Clear();
        _removedHosts.Clear();
        _relatedCopies.Clear();
        SelectedAsset = null;
        AssetRows.Clear();
    }

    /// <summary>
    /// The asset draft is its own clone of the resource, so asset edits are compared against
    /// _original rather than shared with it.
    /// </summary>
    private void ResetOperationsDraft(LibraryResource resource,
        IReadOnlyList<LibraryResource>? related)
    {
        ClearOperationsDraft();
        _assetDraft = ResourceJson.Clone(resource);
        if (related is not null) _relatedCopies.AddRange(related);
        RefreshAssetRows();
    }

    /// <summary>
    /// Rebuilds one row per known host and keeps the selected host, defaulting to cad. A row's note
    /// reports, in order: no asset yet, a newly chosen file, the problems of a registered but
    /// damaged asset, or a plain registered asset.
    /// </summary>
    private void RefreshAssetRows()
    {
        var selectedHost = SelectedAsset?.Host ?? "cad";
        AssetRows.Clear();
        if (_assetDraft is null) return;
        foreach (var host in ResourceHosts.All)
        {
            _assetDraft.Representations.TryGetValue(host, out var representation);
            var note = representation is null ? "尚未提供；业务定义仍可维护。"
                : _assetSources.ContainsKey(host) ? "已选择新文件，尚未保存。"
                : _selectedItem?.Record.Assets.TryGetValue(host, out var asset) == true && !asset.IsIntact
                ? string.Join("；", asset.Problems) : "文件已登记；原生内容适用性由宿主检查。";
            // Each row captures its host and the representation found at build time. The version
            // callback looks the representation up again, so it stops working once the host has
            // been removed.
            AssetRows.Add(new ResourceAssetEditor(host, representation, note,
                () => AttachAssetAsync(host), () => RemoveAsset(host), () => CanEditAssets,
                () => CanEditAssets && representation is not null,
                version =>
                {
                    if (!CanEditAssets || _assetDraft is null
                        || !_assetDraft.Representations.TryGetValue(host, out var current)) return;
                    // A blank version clears the value, and any other value is trimmed.
                    current.HostVersion = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
                    DraftChanged();
                }));
        }
        SelectedAsset = AssetRows.FirstOrDefault(row => row.Host == selectedHost)
            ?? AssetRows.FirstOrDefault();
    }

    /// <summary>
    /// Attaches a local file for a host after checking its extension, case-insensitively, against
    /// the host's expected file name.
    /// </summary>
    private async Task AttachAssetAsync(string host)
    {
        if (!CanEditAssets) return;
        var path = _dialogs.ChooseAsset(host);
        if (path is null) return;
        await RunAsync("准备宿主资产", async () =>
        {
            var hash = await Task.Run(() =>
            {
                if (!string.Equals(Path.GetExtension(path),
                    Path.GetExtension(ResourceHosts.FileName(host)), StringComparison.OrdinalIgnoreCase))
                    throw new ResourceContractException("请选择对应宿主的原生文件。");
                // Hashes the file off the UI thread. SaveAsync compares the file again with this
                // hash before writing.
                return ResourceStore.FileHash(path);
            });
            if (!_assetDraft!.Representations.TryGetValue(host, out var representation))
                _assetDraft.Representations[host] = representation = new ResourceRepresentation();
            representation.FileName = ResourceHosts.FileName(host);
            representation.Sha256 = hash;
            _assetSources[host] = path;
            // Attaching cancels any pending removal of the same host.
            _removedHosts.Remove(host);
            RefreshAssetRows();
            DraftChanged();
        });
    }

    private void RemoveAsset(string host)
    {
        if (!CanEditAssets || _assetDraft is null) return;
        _assetDraft.Representations.Remove(host);
        _assetSources.Remove(host);
        // A removal is recorded for the store only when the saved original had this host. Removing
        // a file that was only attached in this draft just drops it.
        if (_original?.Representations.ContainsKey(host) == true) _removedHosts.Add(host);
        RefreshAssetRows();
        DraftChanged();
    }

    /// <summary>
    /// Builds copies of the selected record, with its related edges when includeRelated is set. The
    /// first copy becomes a new draft, and the rest are saved with it.
    /// </summary>
    private async Task CopySelectedAsync(bool includeRelated)
    {
        if (!CanOperateSelected || !await TryLeaveAsync()) return;
        try
        {
            var copies = ResourceOperations.CopyDefinitions(_selectedItem!.Record,
                _catalog.Resources, includeRelated);
            _selectedItem = null;
            OnPropertyChanged(nameof(SelectedItem));
            BeginDraft(copies[0], null, true, copies.Skip(1).ToList());
            IsMaintenanceMode = false;
        }
        catch (Exception error) { ReportHostError("复制业务定义", error); }
    }

    private async Task DeleteSelectedAsync()
    {
        if (!CanOperateSelected || Source.IsCloud || !await TryLeaveAsync()) return;
        var record = _selectedItem!.Record;
        // Deleting a record that nodes still reference is refused, listing those nodes by code or
        // name.
        var using_ = ResourceOperations.ReferencingNodes(record, _catalog.Resources);
        if (using_.Count > 0)
        {
            ErrorMessage = "收边仍被节点引用，请先调整关联："
                + string.Join("、", using_.Select(item => item.Resource.Code ?? item.Resource.Name)) + "。";
            return;
        }
        // The confirmation shows the identity, the source root and the asset count, because the
        // business definition and its assets are removed together.
        if (!_dialogs.ConfirmDelete($"删除 {record.Resource.Code} {record.Resource.Name}？\n"
            + $"身份：{record.Key.Id}\n来源：{Source.RootPath}\n包括业务定义和 {record.Assets.Count} 个宿主资产。"))
            return;
        await RunAsync("删除资料", async () =>
        {
            await Task.Run(() => ResourceOperations.Delete(_store, Source.Id, Source.RootPath,
                [record]));
            // Dropped from the in-memory catalog first. The empty saved list then raises no
            // ResourcesSaved, and the null kind and id select the first visible item before the
            // reread.
            _catalog.Resources.Remove(record);
            await RefreshAfterWriteAsync([], null, null, "本地资料已删除。");
        });
    }

    /// <summary>
    /// Called from StateChanged. Refreshes operation texts, commands and each asset row's enabled
    /// state.
    /// </summary>
    private void OperationsStateChanged()
    {
        OnPropertyChanged(nameof(ReferenceSummary));
        OnPropertyChanged(nameof(DeleteGuidance));
        OnPropertyChanged(nameof(CopyGuidance));
        AddNodeCommand?.NotifyCanExecuteChanged();
        AddEdgeCommand?.NotifyCanExecuteChanged();
        CopyCommand?.NotifyCanExecuteChanged();
        CopySetCommand?.NotifyCanExecuteChanged();
        DeleteCommand?.NotifyCanExecuteChanged();
        foreach (var row in AssetRows) row.NotifyState();
    }
}
