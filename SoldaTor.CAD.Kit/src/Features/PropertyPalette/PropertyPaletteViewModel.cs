/*
 * Drives a property palette for AutoCAD selections: LoadEntities filters and de-duplicates the
 * selected ObjectIds, then either rebuilds a PropertyEditSession from a read transaction or parks
 * the new selection as pending when unapplied batch edits exist. Each EntityPropertyItem in the
 * session is subscribed, via _subscribedItems, for commit, cancel and change events; these route
 * through CommitProperty and CancelProperty to the commit service. Once a commit succeeds or edits
 * are abandoned, the parked selection is loaded. NotifySessionStateChanged re-raises every
 * Session-derived binding, because the session changes its own state without notifying through
 * this view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.MessageBars;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using SoldaTor.CAD.Kit.Utils;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette;

public partial class PropertyPaletteViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly IPropertyCommitService _commitService;
    private readonly IReadOnlyList<IPropertyContextProvider> _providers;
    private readonly PropertyPaletteTextOptions _textOptions;
    /// <summary>
    /// Records the items whose events are subscribed, so AttachPropertyItems never subscribes an
    /// item twice and DetachPropertyItems unsubscribes exactly those.
    /// </summary>
    private readonly HashSet<EntityPropertyItem> _subscribedItems = [];

    public PropertyPaletteViewModel(
        IServiceProvider services,
        IPropertyCommitService commitService,
        IEnumerable<IPropertyContextProvider> providers)
        : this(services, commitService, providers, new PropertyPaletteOptions())
    {
    }

    public ObservableCollection<MessageBar> MessageBars { get; } = [];
    public PropertyPaletteViewModel(
        IServiceProvider services,
        IPropertyCommitService commitService,
        IEnumerable<IPropertyContextProvider> providers,
        PropertyPaletteOptions options)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _commitService = commitService ?? throw new ArgumentNullException(nameof(commitService));
        // Copies the providers into a list once, so a lazily evaluated sequence is not re-run on
        // every load.
        _providers = [.. providers ?? throw new ArgumentNullException(nameof(providers))];
        // A null Text throws here, so _textOptions is non-null for the rest of the object's life.
        _textOptions = (options ?? throw new ArgumentNullException(nameof(options))).Text
            ?? throw new ArgumentException("特性面板文案配置不能为空。", nameof(options));
        _emptyStateMessage = _textOptions.EmptySelectionMessage;
    }

    private Document? _currentDocument;
    /// <summary>
    /// Holds the distinct, usable ids last loaded; SameIds compares new selections against it, and
    /// RefreshCurrentSelection and Discard reload from it.
    /// </summary>
    IReadOnlyList<ObjectId> _currentIds = [];
    private Document? _pendingDocument;
    /// <summary>
    /// Holds a selection that arrived while batch edits were unapplied; it is loaded once those
    /// edits are applied or dropped.
    /// </summary>
    IReadOnlyList<ObjectId> _pendingIds = [];
    [ObservableProperty]
    private bool _isWorking;
    [ObservableProperty]
    private string? _workingMsg;

    [ObservableProperty]
    private EntityPropertyListContext? _context;

    /// <summary>
    /// While true, every LoadEntities overload returns at once, including RefreshCurrentSelection
    /// and the forced reload in Discard.
    /// </summary>
    public bool StopLoadEntities { get; set; }

    [ObservableProperty]
    private ObservableCollection<EntityPropertyListContext> _sources = [];

    [ObservableProperty]
    private PropertyEditSession? _session;

    [ObservableProperty]
    private string _emptyStateMessage = string.Empty;

    public bool HasContext => Session is not null;

    public bool HasEmptyState => Session is null && !IsWorking;

    public bool ShowContextSelector => Session?.IsHeterogeneous == true;

    /// <summary>
    /// The bar is shown whenever the session is in batch mode or has an error, validation errors or
    /// a parked selection.
    /// </summary>
    public bool ShowActionBar => Session?.IsBatchMode == true
        || Session?.ErrorMessage is not null
        || Session?.HasValidationErrors == true
        || Session?.HasPendingSelection == true;

    public bool IsBatchMode => ShowActionBar;

    public bool HasChanges => Session?.HasChanges == true;

    public bool HasValidationErrors => Session?.HasValidationErrors == true;

    public bool HasPendingSelection => Session?.HasPendingSelection == true;

    public bool HasShouBianLineOffsetEditService => _services.GetService(typeof(IShouBianLineOffsetEditService)) is not null;

    public string Summary => Session?.Summary ?? string.Empty;

    /// <summary>
    /// The count shown is the session's DirtyCount; for example, 3 dirty items with a parked
    /// selection produce the text for applying 3 items to the original objects.
    /// </summary>
    public string ApplyButtonText => Session is null
        ? "应用"
        : Session.HasPendingSelection
            ? $"应用到原对象（{Session.DirtyCount} 项）"
            : $"应用 {Session.DirtyCount} 项";

    public string DiscardButtonText => Session?.HasPendingSelection == true
        ? "放弃并切换"
        : "放弃修改";

    public string PendingSelectionMessage => Session is null
        ? string.Empty
        : $"当前选集已变化，原对象还有 {Session.DirtyCount} 项批量修改";


    public void LoadEntities(IReadOnlyList<ObjectId> objectIds)
    {
        // A null active document passes through and throws at the end of the private overload,
        // unless the call returns early first.
        LoadEntities(Application.DocumentManager.MdiActiveDocument, objectIds, force: false);
    }

    public void LoadEntities(Document document, IReadOnlyList<ObjectId> objectIds)
    {
        LoadEntities(document, objectIds, force: false);
    }

    public void RefreshCurrentSelection()
    {
        LoadEntities(_currentDocument, _currentIds, force: true);
    }

    /// <summary>
    /// Central gate: force bypasses both the unchanged-selection shortcut and the deferral, so a
    /// forced reload rebuilds the session and drops unapplied edits.
    /// </summary>
    private void LoadEntities(Document? document, IReadOnlyList<ObjectId> objectIds, bool force)
    {
        if (StopLoadEntities)
            return;

        // Filters out null, invalid and erased ids and duplicates; a null list becomes empty,
        // which clears the palette.
        var ids = objectIds?
            .Where(IsUsableObjectId)
            .Distinct()
            .ToList() ?? [];

        // Selection order is ignored. If the user returns to the original selection while a
        // different one is parked, the parked one is cancelled rather than loaded.
        if (!force && ReferenceEquals(document, _currentDocument) && SameIds(ids, _currentIds))
        {
            if (Session?.HasPendingSelection == true)
            {
                _pendingIds = Array.Empty<ObjectId>();
                _pendingDocument = null;
                Session.HasPendingSelection = false;
                NotifySessionStateChanged();
            }

            return;
        }

        var session = Session;
        // Defers only in batch mode with changes; automatic-mode sessions and clean batch sessions
        // are replaced at once.
        if (!force
            && session is not null
            && ShouldDeferSelectionChange(session))
        {
            _pendingIds = ids;
            _pendingDocument = document;
            session.HasPendingSelection = true;
            NotifySessionStateChanged();
            return;
        }

        // Throws when there is no document; _currentDocument starts as null, so a forced refresh
        // before any load throws here.
        LoadEntitiesCore(document ?? throw new InvalidOperationException("当前没有活动图纸。"), ids);
    }

    private static bool ShouldDeferSelectionChange(PropertyEditSession session)
    {
        return session.CommitMode == PropertyCommitMode.Batch
            && session.HasChanges;
    }

    private void LoadEntitiesCore(Document document, IReadOnlyList<ObjectId> objectIds)
    {
        // Detaching first stops old items from calling back into the view model while the sources
        // and session are being torn down.
        ClearMessages();
        DetachPropertyItems();
        _currentIds = objectIds.ToList();
        _currentDocument = document;
        _pendingIds = Array.Empty<ObjectId>();
        _pendingDocument = null;

        foreach (var s in Sources)
        {
            s.Clear();
        }
        Sources.Clear();
        // Context is cleared before Session, so the OnContextChanged hook writes null into the
        // outgoing session, not the new one.
        Context = null;
        Session = null;

        if (objectIds.Count == 0)
        {
            EmptyStateMessage = _textOptions.EmptySelectionMessage;
            NotifySessionStateChanged();
            return;
        }

        IsWorking = true;
        WorkingMsg = "正在读取特性...";
        NotifySessionStateChanged();

        try
        {
            // Objects are opened for read only; the contexts are built while the transaction is
            // open, and it is disposed when the try block ends.
            using var transaction = document.TransactionManager.StartTransaction();
            var dbObjects = objectIds.Select(id => transaction.GetObject(id, OpenMode.ForRead)).ToList();
            var build = PropertyContextFactory.Create(dbObjects, transaction, _services, _providers);

            if (build.RootContext is null)
            {
                EmptyStateMessage = _textOptions.UnsupportedSelectionMessage;
                // This return still runs the finally block, so IsWorking is reset and bindings are
                // refreshed with Session left null.
                return;
            }

            Session = new PropertyEditSession(document, objectIds, build, _textOptions);
            foreach (var context in Session.ViewContexts)
                Sources.Add(context);
            // Setting Context fires OnContextChanged, which writes the same context back into the
            // session.
            Context = Session.SelectedContext;
            LoadSupplementalInformation();
            AttachPropertyItems();
        }
        catch (Exception ex)
        {
            // If the failure happens after Session was assigned, that session remains in place
            // alongside the reported error.
            EmptyStateMessage = "特性加载失败";
            ReportError(ex);
        }
        finally
        {
            IsWorking = false;
            WorkingMsg = null;
            NotifySessionStateChanged();
        }
    }

    /// <summary>
    /// Lets each commit context load extra data through the service provider once the session
    /// exists.
    /// </summary>
    private void LoadSupplementalInformation()
    {
        if (Session is null)
            return;

        foreach (var context in Session.CommitContexts)
        {
            context.Load(_services);
        }
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        if (Session is null)
            return;

        // Used for batch mode, where edits accumulate until the user presses apply.
        var result = _commitService.Apply(Session);
        HandleCommitResult(result);
    }

    private bool CanApply()
    {
        // Requires at least one change and no validation error; NotifySessionStateChanged
        // re-evaluates this after each state change.
        return Session?.HasChanges == true && !Session.HasValidationErrors;
    }

    [RelayCommand(CanExecute = nameof(CanDiscard))]
    private void Discard()
    {
        if (Session is null)
            return;

        // With a parked selection, discarding means switching to it: the session is rebuilt for
        // the parked ids and the edits are dropped.
        if (Session.HasPendingSelection)
        {
            var pendingIds = _pendingIds;
            var pendingDocument = _pendingDocument ?? _currentDocument;
            Session.HasPendingSelection = false;
            LoadEntitiesCore(
                pendingDocument ?? throw new InvalidOperationException("当前没有活动图纸。"),
                pendingIds);
            return;
        }

        // Without a parked selection, a forced reload of the same ids rebuilds the session and
        // drops the edits.
        LoadEntities(_currentDocument, _currentIds, force: true);
    }

    private bool CanDiscard()
    {
        // Discard is also offered when only an error or a parked selection exists, so the user can
        // clear either state.
        return Session?.HasChanges == true
            || Session?.HasValidationErrors == true
            || Session?.HasPendingSelection == true
            || Session?.ErrorMessage is not null;
    }

    private void CommitProperty(EntityPropertyItem property)
    {
        // Read-only items never commit, even if their editor raises the request.
        if (Session is null || property.IsReadonly)
            return;

        // Re-subscribes first, so items the session has created since the last attach also get
        // events; items already in the set are skipped.
        AttachPropertyItems();
        Session.RefreshDirtyState();

        // Any validation error in the session blocks committing, even one on a different property.
        if (property.HasValidationError || Session.HasValidationErrors)
        {
            NotifySessionStateChanged();
            return;
        }

        // An unchanged commit with no dirty items left is the point where a parked selection can
        // be loaded safely.
        if (!property.IsChanged)
        {
            if (!Session.HasChanges)
                LoadPendingSelectionIfNeeded();

            NotifySessionStateChanged();
            return;
        }

        // Automatic mode writes immediately, unless the session already holds an error. Batch mode
        // falls through and only refreshes bindings, leaving the edit pending.
        if (Session.CommitMode == PropertyCommitMode.Automatic && Session.ErrorMessage is null)
        {
            var result = _commitService.Apply(Session);
            HandleCommitResult(result, property);
            return;
        }

        NotifySessionStateChanged();
    }

    private void HandleCommitResult(
        PropertyCommitResult result,
        EntityPropertyItem? sourceProperty = null)
    {
        // Failures are attached to the triggering property when there is one, and also raised as a
        // message bar.
        if (!result.Succeeded)
        {
            if (sourceProperty is not null)
                sourceProperty.ErrorMessage = result.Error?.Message;

            ReportError(result.Error);
        }

        NotifySessionStateChanged();

        // The parked selection is loaded only after the bindings are refreshed and only on
        // success, so a failed write keeps the session and its edits.
        if (result.Succeeded)
            LoadPendingSelectionIfNeeded();
    }

    private void CancelProperty(EntityPropertyItem property)
    {
        Session?.RefreshDirtyState();
        // Comparing with false skips the call when Session is null.
        if (Session?.HasChanges == false)
            LoadPendingSelectionIfNeeded();

        NotifySessionStateChanged();
    }

    private void AttachPropertyItems()
    {
        if (Session is null)
            return;

        foreach (var property in Session.GetAllPropertyItems())
        {
            if (!_subscribedItems.Add(property))
                continue;

            property.CommitRequested += OnPropertyCommitRequested;
            property.CancelRequested += OnPropertyCancelRequested;
            property.PropertyChanged += OnPropertyChanged;
        }
    }

    private void DetachPropertyItems()
    {
        foreach (var property in _subscribedItems)
        {
            property.CommitRequested -= OnPropertyCommitRequested;
            property.CancelRequested -= OnPropertyCancelRequested;
            property.PropertyChanged -= OnPropertyChanged;
        }

        _subscribedItems.Clear();
    }

    private void OnPropertyCommitRequested(object? sender, EventArgs e)
    {
        if (sender is EntityPropertyItem property)
            CommitProperty(property);
    }

    private void OnPropertyCancelRequested(object? sender, EventArgs e)
    {
        if (sender is EntityPropertyItem property)
            CancelProperty(property);
    }

    /// <summary>
    /// Overloads ObservableObject.OnPropertyChanged by signature; the string calls in
    /// NotifySessionStateChanged reach the base raise method, not this handler.
    /// </summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(EntityPropertyItem.IsChanged)
            or nameof(EntityPropertyItem.HasValidationError))
        {
            Session?.RefreshDirtyState();
            NotifySessionStateChanged();
        }
    }

    private void LoadPendingSelectionIfNeeded()
    {
        if (Session?.HasPendingSelection != true)
            return;

        // The values are read before LoadEntitiesCore runs, because it resets the pending fields.
        // A null pending document falls back to the current one.
        var pendingIds = _pendingIds;
        var pendingDocument = _pendingDocument ?? _currentDocument;
        Session.HasPendingSelection = false;
        LoadEntitiesCore(
            pendingDocument ?? throw new InvalidOperationException("当前没有活动图纸。"),
            pendingIds);
    }

    /// <summary>
    /// The palette's computed properties all read Session, whose flags change without raising
    /// events through this class, so each one is re-raised by name and both command guards are
    /// re-queried.
    /// </summary>
    private void NotifySessionStateChanged()
    {
        OnPropertyChanged(nameof(HasContext));
        OnPropertyChanged(nameof(HasEmptyState));
        OnPropertyChanged(nameof(ShowContextSelector));
        OnPropertyChanged(nameof(ShowActionBar));
        OnPropertyChanged(nameof(IsBatchMode));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(HasValidationErrors));
        OnPropertyChanged(nameof(HasPendingSelection));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ApplyButtonText));
        OnPropertyChanged(nameof(DiscardButtonText));
        OnPropertyChanged(nameof(PendingSelectionMessage));
        ApplyCommand.NotifyCanExecuteChanged();
        DiscardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Hook generated for the Context property; it keeps the session's selected view in step with
    /// the selector.
    /// </summary>
    partial void OnContextChanged(EntityPropertyListContext? value)
    {
        if (Session is not null)
            Session.SelectedContext = value;
    }


    private static bool SameIds(IReadOnlyList<ObjectId> first, IReadOnlyList<ObjectId> second)
    {
        // The count check rejects differing sizes cheaply; SetEquals then ignores order, so [A, B]
        // matches [B, A].
        return first.Count == second.Count && new HashSet<ObjectId>(first).SetEquals(second);
    }

    private static bool IsUsableObjectId(ObjectId id)
    {
        return id != ObjectId.Null
            && id.IsValid
            && !id.IsErased;
    }

    /// <summary>
    /// 清除所有消息
    /// </summary>
    public void ClearMessages()
    {
        MessageBars.Clear();
    }


    /// <summary>
    /// Errors go into MessageBars, which LoadEntitiesCore clears at the start of every load.
    /// </summary>
    public void ReportError(Exception ex)
    {
        MessageBars.AddError("发生错误: " + ex.Message, ex);
    }


    [RelayCommand]
    private void DeleteMessageBar(MessageBar messageBar)
    {
        MessageBars.Remove(messageBar);
    }

    [RelayCommand]
    public void EditNodeLine(EntityPropertyListContext context)
    {
        // Contexts of any other type are ignored without feedback.
        if (context is JieDianLineEntityPropertyListContext single)
        {
            EditJieDianLinesCore([single.Id]);
        }
    }

    [RelayCommand]
    public void EditNodeLines(EntitiesPropertyListContext context)
    {
        // Only entities of the JieDianLineEntityPropertyListContext type are collected; the ids
        // are not filtered for usability here.
        var ids = context.Entities
            .OfType<JieDianLineEntityPropertyListContext>()
            .Select(item => item.Id)
            .ToList();
        EditJieDianLinesCore(ids);
    }

    [RelayCommand]
    public void EditShouBianLineOffsets(EntityPropertyListContext context)
    {
        // The multi-entity case is matched first. A single context must be a ShouBianLine with a
        // usable id; anything else, including null, yields an empty list and returns.
        var ids = context switch
        {
            EntitiesPropertyListContext multiple => multiple.Entities
                .Where(item => item.EntityType == EntityType.ShouBianLine)
                .Select(item => item.Id)
                .Where(IsUsableObjectId)
                .Distinct()
                .ToList(),
            not null when context.EntityType == EntityType.ShouBianLine && IsUsableObjectId(context.Id) =>
                new List<ObjectId> { context.Id },
            _ => new List<ObjectId>()
        };

        if (ids.Count == 0)
            return;

        try
        {
            // If the service is not registered, EditOffsets is skipped but the selection is still
            // refreshed.
            var service = _services.GetService(typeof(IShouBianLineOffsetEditService)) as IShouBianLineOffsetEditService;
            var document = Session?.Document
                ?? throw new InvalidOperationException("当前特性会话没有关联图纸。");
            service?.EditOffsets(document, ids);
            // The forced refresh rebuilds the session from the edited objects, which discards any
            // unapplied batch edits.
            RefreshCurrentSelection();
        }
        catch (Exception ex)
        {
            // Errors here go to a task dialog rather than the message bars.
            TaskDialogUtils.ShowError("调整收边偏移失败", ex);
        }
    }

    private void EditJieDianLinesCore(IReadOnlyList<ObjectId> objectIds)
    {
        if (objectIds.Count == 0)
            return;

        try
        {
            // Same pattern as the offset editor: a missing service skips the edit, a missing
            // session throws into the dialog, and success forces a refresh.
            var service = _services.GetService(typeof(IJieDianLineEditService)) as IJieDianLineEditService;
            var document = Session?.Document
                ?? throw new InvalidOperationException("当前特性会话没有关联图纸。");
            service?.EditJieDianLines(document, objectIds);
            RefreshCurrentSelection();
        }
        catch (Exception ex)
        {
            TaskDialogUtils.ShowError("编辑节点线失败", ex);
        }
    }
}
