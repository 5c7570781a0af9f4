/*
 * Defines the class's fields and constructor and creates the general commands. The constructor
 * stores the source, dialogs and the optional log and locate callbacks, and creates a default
 * ResourceStore when none is given. Each command gets a predicate over the shared state, and those
 * predicates re-run only when StateChanged notifies. Dispose releases the editor lease.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed partial class ResourceManagerViewModel : ObservableObject, IDisposable
{
    private bool _leaving;
    /// <summary>
    /// Set for the whole of NavigateAsync so overlapping navigations are refused.
    /// </summary>
    private bool _navigating;
    private bool _keepNavigationVisible;
    private bool _useTypedWorkspaces;
    private EditorLocation? _returnToNode;
    /// <summary>
    /// Held from TryAcquireEditor until Dispose.
    /// </summary>
    private ResourceEditorLease? _lease;
    /// <summary>
    /// Makes IsIdle false after a failed acquire, which disables every command.
    /// </summary>
    private bool _editingDenied;
    private bool _hasLoadedCatalog;
    private readonly IResourceEditorDialogs _dialogs;
    private readonly Action<string, Exception>? _log;
    private readonly Action<ResourceRecord>? _locateFile;
    private readonly ResourceStore _store;
    private readonly ResourceWorkbook _workbook;
    /// <summary>
    /// Clone of the record when the draft began. It is the comparison base for edits; null means no
    /// draft.
    /// </summary>
    private LibraryResource? _original;
    /// <summary>
    /// Passed to the store as the expected version on save; null for new drafts.
    /// </summary>
    private string? _fingerprint;
    private bool _isNew;
    /// <summary>
    /// True while Filter rebuilds Items, so SelectedItem writes from the list during the rebuild
    /// are ignored.
    /// </summary>
    private bool _rebuilding;
    private bool _isBusy;
    /// <summary>
    /// True when the save status is shown beside the draft state, which hides it from the footer.
    /// </summary>
    private bool _statusShownByDraftState;
    private ResourceEditorItem? _selectedItem;
    private WorkbookImportPreview? _import;
    private string? _importWorkbookPath;
    private ResourcePropertySession? _propertySession;
    /// <summary>
    /// Working copy of the draft whose Representations hold attach, remove and version edits.
    /// </summary>
    private LibraryResource? _assetDraft;

    public ResourceManagerViewModel(
        ResourceEditorSource source,
        IResourceEditorDialogs dialogs,
        Action<string, Exception>? log = null,
        ResourceStore? store = null,
        Action<ResourceRecord>? locateFile = null)
    {
        // The workbook shares the same store as loading and saving.
        Source = source; _dialogs = dialogs; _log = log; _locateFile = locateFile; _store = store ?? new ResourceStore(null, null, null); _workbook = new(_store);
        ReloadCommand = new AsyncRelayCommand(ReloadAsync, () => IsIdle && !HasImportPreview);
        RefreshPresentationCommand = new AsyncRelayCommand(RefreshPresentationAsync, () => IsReady);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave);
        CancelDraftCommand = new AsyncRelayCommand(CancelDraftAsync, () => IsIdle && HasDraft);
        AddPanelCommand = new AsyncRelayCommand(AddPanelAsync, () => IsReady && !HasImportPreview);
        InitializeOperations();
        InitializeNavigation();

        ExportCommand = new AsyncRelayCommand(ExportAsync, () => IsReady && !HasImportPreview);
        ImportCommand = new AsyncRelayCommand(PreviewImportAsync, () => IsReady && !HasImportPreview);
        ApplyImportCommand = new AsyncRelayCommand(ApplyImportAsync, () => CanApplyImport);
        CloseImportCommand = new RelayCommand(CloseImport, () => IsIdle);
        FocusEditorCommand = new RelayCommand(() => { IsMaintenanceMode = false; }, () => IsIdle && HasDraft && !HasImportPreview);
        MaintenanceCommand = new AsyncRelayCommand(EnterMaintenanceAsync, () => IsIdle && !HasImportPreview);
        LocateProblemCommand = new AsyncRelayCommand<ResourceEditorProblem>(LocateProblemAsync, problem => IsIdle && !HasImportPreview && (problem?.CanLocate ?? false));
        ClearFilterCommand = new RelayCommand(ClearFilter, () => IsIdle && !HasImportPreview && (SelectedKind.Length != 0 || Search.Length != 0));
    }
    public ResourceEditorSource Source { get; }

    public IAsyncRelayCommand ReloadCommand { get; }
    public IAsyncRelayCommand RefreshPresentationCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand CancelDraftCommand { get; }
    public IAsyncRelayCommand AddPanelCommand { get; }
    public IAsyncRelayCommand ExportCommand { get; }
    public IAsyncRelayCommand ImportCommand { get; }
    public IAsyncRelayCommand ApplyImportCommand { get; }
    public IRelayCommand CloseImportCommand { get; }
    public IRelayCommand FocusEditorCommand { get; }
    public IAsyncRelayCommand MaintenanceCommand { get; }
    public IAsyncRelayCommand<ResourceEditorProblem> LocateProblemCommand { get; }
    public IRelayCommand ClearFilterCommand { get; }

    public bool IsMaintenanceMode
    {
        get => _maintenanceMode;
        // ShowMaintenance, ShowEditor and ImportReturnText depend on this, so a change runs
        // StateChanged.
        private set { if (SetProperty(ref _maintenanceMode, value)) StateChanged(); }
    }
}
