/*
 * Declares the shared state behind the view: the loaded catalog, current kind and search, message
 * texts, the observable lists bound by the view and the per-draft asset state, plus summaries
 * computed over them. Counts in SourceSummary and FilterSummary are recomputed from _catalog on
 * each read. InitializeNavigation creates the typed-workspace commands, and NavigationStateChanged
 * re-evaluates whether they are enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed partial class ResourceManagerViewModel
{
    /// <summary>
    /// Keyed by workspace kind with ordinal comparison. NavigateAsync and AddDefinitionAsync write
    /// it, and SwitchWorkspaceAsync reads it.
    /// </summary>
    private readonly Dictionary<string, EditorLocation> _locations = new(StringComparer.Ordinal);
    /// <summary>
    /// The editor starts in maintenance mode, where Filter may auto-select the first item.
    /// </summary>
    private bool _maintenanceMode = true;
    private ResourceCatalog _catalog = new();
    private string _selectedKind = string.Empty;
    private string _search = string.Empty;
    private string _error = string.Empty;
    private string _status = string.Empty;
    private string _validation = string.Empty;
    /// <summary>
    /// The empty value means all kinds in Filter.
    /// </summary>
    public IReadOnlyList<EditorChoice> KindChoices { get; } =
    [
        new(string.Empty, "全部"),
        new("panel", "板材"),
        new("node", "节点"),
        new("edge", "收边"),
    ];
    public ObservableCollection<ResourceEditorItem> Items { get; } = [];
    public ObservableCollection<ResourceEditorFieldGroup> FieldGroups { get; } = [];
    public ObservableCollection<ResourceEditorList> ListFields { get; } = [];
    public ObservableCollection<ResourceEditorChange> DraftChanges { get; } = [];
    public ObservableCollection<ResourceEditorChange> ImportChanges { get; } = [];
    public ObservableCollection<WorkbookEditorConflict> ImportConflicts { get; } = [];
    public ObservableCollection<ResourceEditorProblem> CatalogErrors { get; } = [];
    public ObservableCollection<ResourceEditorProblem> CatalogWarnings { get; } = [];
    public IReadOnlyList<IReadOnlyList<ResourceEditorFieldGroup>> FieldGroupColumns { get; private set; } = [];
    /// <summary>
    /// Host name to the chosen source path. SaveAsync hashes each path again and compares it with
    /// the draft entry.
    /// </summary>
    private readonly Dictionary<string, string> _assetSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Hosts whose saved file this draft removes; only hosts present in _original are added.
    /// </summary>
    private readonly HashSet<string> _removedHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Extra unsaved copies created by CopySet. They are saved with the draft and count as valid
    /// edge references.
    /// </summary>
    private readonly List<LibraryResource> _relatedCopies = [];
    public ObservableCollection<ResourceAssetEditor> AssetRows { get; } = [];

    public event EventHandler? ResourcesSaved;

    /// <summary>
    /// Looks only in the in-memory catalog, matched on kind and id.
    /// </summary>
    public ResourceRecord? FindSavedResource(string kind, string id) =>
        _catalog.Resources.FirstOrDefault(record => record.Key.Kind == kind && record.Key.Id == id);

    public string SourceLabel => Source.DisplayName;
    public string SourceSummary => $"{_catalog.Resources.Count} 项资料 · " +
        $"板材 {_catalog.Resources.Count(item => item.Key.Kind == "panel")} · " +
        $"节点 {_catalog.Resources.Count(item => item.Key.Kind == "node")} · " +
        $"收边 {_catalog.Resources.Count(item => item.Key.Kind == "edge")}";
    public ResourceSummary? SavedSummary { get; private set; }
    public string SaveGuidance => Source.IsCloud
        ? "修改保存到云端副本；在客户端上传后，团队才能取得。"
        : "修改仅保存到本地库。";
    public string SaveDestination => Source.IsCloud ? "保存至云端副本" : "保存至本地库";
    public ResourcePropertySession? PropertySession
    {
        get => _propertySession;
        private set => SetProperty(ref _propertySession, value);
    }
    public string DiagnosticsHeader => $"资料诊断 · 错误 {CatalogErrors.Count} · 警告 {CatalogWarnings.Count}";
    public bool HasCatalogProblems => CatalogErrors.Count != 0 || CatalogWarnings.Count != 0;
    public bool HasCatalogErrors => CatalogErrors.Count != 0;
    public bool HasCatalogWarnings => CatalogWarnings.Count != 0;
    /// <summary>
    /// In typed mode the total counts only the current kind, because Items never holds other kinds
    /// there.
    /// </summary>
    public string FilterSummary => $"显示 {Items.Count} / {(UseTypedWorkspaces
        ? _catalog.Resources.Count(item => item.Key.Kind == SelectedKind)
        : _catalog.Resources.Count)} 项资料";
    public bool HasNoItems => Items.Count == 0;
    /// <summary>
    /// True when the selected record is filtered out of the visible list.
    /// </summary>
    public bool HasHiddenSelection => SelectedItem is not null && !Items.Contains(SelectedItem);
    public IReadOnlyList<string> ImportErrors => _import?.Errors ?? [];
    public IReadOnlyList<string> ImportWarnings => _import?.Warnings ?? [];
    public bool HasImportErrors => ImportErrors.Count != 0;
    public bool HasImportWarnings => ImportWarnings.Count != 0;
    public string ImportProblemSummary => $"错误 {ImportErrors.Count} 项 · 警告 {ImportWarnings.Count} 项";
    public string ImportReturnText => UseTypedWorkspaces
        ? "返回资料编辑"
        : IsMaintenanceMode ? "返回来源维护" : "返回属性编辑";

    private void InitializeNavigation()
    {
        // Offered only in typed mode; it adds a record of the current workspace kind.
        AddCurrentCommand = new AsyncRelayCommand(() => AddDefinitionAsync(SelectedKind),
            () => IsReady && !HasImportPreview && UseTypedWorkspaces);
        OpenRelatedEdgeCommand = new AsyncRelayCommand<ResourceEditorListValue>(OpenRelatedEdgeAsync,
            value => IsReady && CanOpenRelatedEdges && value is not null);
        ReturnToNodeCommand = new AsyncRelayCommand(ReturnToNodeAsync, () => IsReady && CanReturnToNode);
    }
}
