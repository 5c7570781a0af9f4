/*
 * Moves the editor between kind workspaces and selected records through one gate, NavigateAsync.
 * It refuses while rebuilding, navigating or busy. Otherwise it optionally re-reads the catalog,
 * checks that the target exists, asks the user to leave the current draft, then swaps catalog,
 * filter and selection and begins a draft. Each kind's last search and selection are kept in
 * _locations so switching back restores them. A node draft can jump to one of its related edges
 * and keep _returnToNode so ReturnToNodeCommand can go back; the link is dropped by any navigation
 * to a kind other than edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed partial class ResourceManagerViewModel
{
    // Workspaces remember search and selection per kind.
    public bool UseTypedWorkspaces
    {
        get => _useTypedWorkspaces;
        set
        {
            // Can change only before the first catalog load. Turning it on keeps the navigation
            // visible and starts on "panel", because the empty all-kinds choice is not offered in
            // typed mode.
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
    /// <summary>
    /// In typed mode the empty-value all-kinds choice is filtered out.
    /// </summary>
    public IReadOnlyList<EditorChoice> WorkspaceChoices => UseTypedWorkspaces
        ? KindChoices.Where(choice => choice.Value.Length != 0).ToArray() : KindChoices;
    public bool IsNodeDraft => _original is NodeResource;
    public bool IsEdgeDraft => _original is EdgeResource;
    public bool CanOpenRelatedEdges => UseTypedWorkspaces && IsNodeDraft;
    /// <summary>
    /// Counts the values of the first reference list field, or 0 when there is none.
    /// </summary>
    public string NodeAssociationHeader =>
        $"关联收边（{ListFields.FirstOrDefault(list => list.IsReference)?.Values.Count ?? 0}）";
    public bool CanReturnToNode =>
        UseTypedWorkspaces && _returnToNode is not null;
    public string WorkspaceTitle => ResourceEditorLabels.Kind(SelectedKind) + "管理";
    public string AddCurrentLabel => "新增" + ResourceEditorLabels.Kind(SelectedKind);
    public IAsyncRelayCommand AddCurrentCommand { get; private set; } = null!;
    public IAsyncRelayCommand<ResourceEditorListValue> OpenRelatedEdgeCommand { get; private set; } = null!;
    public IAsyncRelayCommand ReturnToNodeCommand { get; private set; } = null!;

    /// <summary>
    /// Returns false for an unknown kind or for the all-kinds value in typed mode, and true without
    /// navigating when the kind is already current. An unvisited kind gets an empty search and no
    /// id, so the first item is selected.
    /// </summary>
    public Task<bool> SwitchWorkspaceAsync(string kind)
    {
        if (!KindChoices.Any(choice => choice.Value == kind) ||
            (UseTypedWorkspaces && kind.Length == 0))
            return Task.FromResult(false);
        if (SelectedKind == kind) return Task.FromResult(true);
        EditorLocation target = _locations.TryGetValue(kind, out EditorLocation? remembered)
            ? remembered
            : new(kind, string.Empty, null);
        return NavigateAsync(target, requireTarget: false);
    }

    /// <summary>
    /// A new draft records no id, so returning never aims at an unsaved identity. SelectionKind is
    /// the record's own kind, which can differ from SelectedKind in the all-kinds workspace.
    /// </summary>
    private EditorLocation CurrentLocation() => new(
        SelectedKind, Search, _isNew ? null : _selectedItem?.Record.Key.Id,
        _selectedItem?.Record.Key.Kind);

    /// <summary>
    /// Accepts only values that are really in a reference list, refreshes from disk and needs a
    /// valid target edge. The way back is kept only if the node still exists in the refreshed
    /// catalog.
    /// </summary>
    private async Task OpenRelatedEdgeAsync(ResourceEditorListValue? value)
    {
        if (value is null || !CanOpenRelatedEdges ||
            !ListFields.Any(list => list.IsReference && list.Values.Contains(value))) return;
        EditorLocation origin = new("node", Search, _original!.Id);
        if (await NavigateAsync(new("edge", string.Empty, value.Value), requireTarget: true, refresh: true))
        {
            _returnToNode = FindSavedResource("node", origin.Id!) is not null ? origin : null;
            NavigationStateChanged();
        }
    }

    private async Task ReturnToNodeAsync()
    {
        EditorLocation? origin = _returnToNode;
        if (origin is null || !await NavigateAsync(origin, requireTarget: true, refresh: true)) return;
        _returnToNode = null;
        NavigationStateChanged();
    }

    private async Task<bool> NavigateAsync(EditorLocation target, bool requireTarget,
        bool refresh = false)
    {
        // RestoreNavigationBindings re-raises the bound properties so a list or combo box that
        // started this attempt snaps back to the actual values.
        if (_rebuilding || _navigating || !IsIdle)
        {
            RestoreNavigationBindings();
            return false;
        }

        _navigating = true;
        EditorLocation previous = CurrentLocation();
        try
        {
            // A missing target is an inspection state, not a destructive action. Keep the fully
            // qualified target and every pending edit, then refresh from disk only when asked.
            ResourceCatalog inspected = _catalog;
            // IsBusy is set directly rather than through RunAsync, so status and error messages
            // are left as they are during the re-read.
            if (refresh)
            {
                IsBusy = true;
                try { inspected = await Task.Run(ReadCatalog); }
                finally { IsBusy = false; }
            }
            // With refresh true, HasTarget also demands a business-valid record.
            if (requireTarget && !HasTarget(inspected, target, refresh))
                return MissingTarget();

            ResourceCatalog beforeLeave = _catalog;
            // TryLeaveAsync can save, and a save replaces _catalog through RefreshAfterWriteAsync.
            // In that case the newer catalog is used and the target is checked again.
            if (!await TryLeaveAsync()) return false;
            inspected = ReferenceEquals(_catalog, beforeLeave) ? inspected : _catalog;
            if (requireTarget && !HasTarget(inspected, target, refresh))
                return MissingTarget();

            // The previous location is stored under the previous kind before any state changes.
            _locations[previous.Kind] = previous;
            _catalog = inspected;
            if (HasImportPreview) CloseImport();
            _selectedKind = target.Kind;
            _search = target.Search;
            _selectedItem = null;
            Filter(selectFirst: false);

            ResourceRecord? record = _catalog.Resources.FirstOrDefault(item =>
                item.Key.Id == target.Id && item.Key.Kind == target.SelectionKind);
            // A target that exists but is filtered out of Items is wrapped in a new item, so it is
            // still selected and HasHiddenSelection turns true. Without an id, the first item is
            // selected.
            ResourceEditorItem? selected = record is null
                ? Items.FirstOrDefault()
                : Items.FirstOrDefault(item => ReferenceEquals(item.Record, record)) ??
                  new ResourceEditorItem(record);
            _selectedItem = selected;
            if (_selectedItem is null) ClearDraft();
            else BeginDraft(_selectedItem.Record.Resource, _selectedItem.Record.Fingerprint, false);
            if (UseTypedWorkspaces) IsMaintenanceMode = false;
            // Any target other than an edge ends the node-to-edge trip.
            if (target.Kind != "edge") _returnToNode = null;
            RefreshDiagnostics();
            StateChanged();
            return true;
        }
        catch (Exception ex)
        {
            ReportHostError("切换资料", ex);
            return false;
        }
        finally { _navigating = false; RestoreNavigationBindings(); }
    }

    /// <summary>
    /// The requireValid argument receives NavigateAsync's refresh flag, so only refreshed
    /// navigations require IsBusinessValid.
    /// </summary>
    private static bool HasTarget(ResourceCatalog catalog, EditorLocation location, bool requireValid) =>
        catalog.Resources.Any(record => record.Key.Id == location.Id &&
            record.Key.Kind == location.SelectionKind && (!requireValid || record.IsBusinessValid));

    /// <summary>
    /// Leaves the draft, its fields and the return link untouched and reports false.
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
        foreach (string property in new[]
        {
            nameof(IsNodeDraft), nameof(IsEdgeDraft),
            nameof(CanOpenRelatedEdges), nameof(CanReturnToNode),
            nameof(NodeAssociationHeader), nameof(WorkspaceTitle), nameof(AddCurrentLabel),
        })
        {
            OnPropertyChanged(property);
        }
        AddCurrentCommand?.NotifyCanExecuteChanged();
        OpenRelatedEdgeCommand?.NotifyCanExecuteChanged();
        ReturnToNodeCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Kind names the workspace; SelectionKind names the record's kind and defaults to Kind.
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
}
