/*
 * A view model for a personal CAD toolbox. It reads and saves the user state through a
 * settings-backed session, shows that state as page view models, runs an editor drawer, and lists
 * commands in a directory. Every live change goes through Update: it copies the state, writes the
 * remembered scroll offset onto the selected page, applies the change, and passes the copy to
 * Publish. Publish saves the copy, rebuilds pages only on a successful save that asks for it, and
 * then calls Refresh. The editor changes a separate copy, `_editorDocument`, and Apply publishes a
 * copy of it. The column width and the scroll offset stay in memory while the user drags or
 * scrolls, and are only saved when a later Update runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Alrato.Core.FsSettings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SoldaTor.OperateWizard.Toolsets;

/// <summary>
/// 个人工具箱：用户状态整体替换，拖拽期间只改局部状态。
/// </summary>
public sealed class CadToolsetsViewModel : ObservableObject
{
    public const string SettingsSection = "cadToolsets.preview";
    public const string ProfilesSettingsSection = "cadToolsets.profiles";

    /// <summary>
    /// Holds the live user state (State reads it) and its saving. Every write goes through Publish,
    /// which hands it a modified copy.
    /// </summary>
    private readonly ToolboxProfileSession _session;
    private readonly ICadToolsetsCommandDispatcher _dispatcher;
    private bool _hasActiveDocument;
    /// <summary>
    /// Working column width while the user drags. It reaches user state only through
    /// CommitNavigationWidth, and Refresh overwrites it with the stored width after each publish.
    /// </summary>
    private double _navigationWidth;
    /// <summary>
    /// Latest scroll offset of the selected page. Update writes it into every copy it publishes, so
    /// any saved change also saves the scroll position.
    /// </summary>
    private double _scrollOffset;
    /// <summary>
    /// The editor's own copy of the state. It is null while no editor is open and is never the live
    /// State, so Cancel only needs to drop it.
    /// </summary>
    private ToolboxUserState? _editorDocument;
    private readonly ToolboxCommandCatalog _commands = ToolboxCommandCatalog.Create();
    private readonly ToolboxLayout _template = CadCraftToolboxTemplate.Create();
    private string _status = "";
    /// <summary>
    /// Upper bound for the column during this session only, kept between 36 and 180.
    /// </summary>
    private double _navigationLayoutLimit = 180d;
    /// <summary>
    /// Measured width handed to the tab presentation. It has a floor of 36.
    /// </summary>
    private double _availableNavigationWidth = 84d;

    public ObservableCollection<CadToolsetPageViewModel> Pages { get; } = [];

    /// <summary>
    /// An empty string means the drawer is closed. "settings", "page" and "profiles" select which
    /// editor is shown.
    /// </summary>
    private string _editorKind = "";
    private string _editorMessage = "";
    private string _editorPageId = "";
    private string _editorProfileId = "";
    private string _profileNameDraft = "";
    private ToolboxSettingsDraft _settingsDraft = new();
    private ToolboxPageDraft _pageDraft = new();
    /// <summary>
    /// Template id that AddPage uses when it creates a blank page rather than a copy.
    /// </summary>
    public string NewPageTemplateId { get; set; } = "Drafting";
    public ObservableCollection<ToolboxChoice<string>> EditorPages { get; } = [];
    public ObservableCollection<ToolboxChoice<string>> EditorProfiles { get; } = [];

    public CadToolsetsViewModel(IScopedSettingsStore settings,
        ICadToolsetsCommandDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _session = new(settings);
        // Does nothing for null, while the editor is open, or for the page already selected. The
        // lookup runs on `next` so the change lands on the copy, not on the live state.
        SelectPageCommand = new RelayCommand<CadToolsetPageViewModel>(page =>
        {
            if (page is null || IsEditorOpen || page.Id == ActiveProfile.SelectedPageId) return;
            Update(next => next.Profiles.First(p => p.Id == next.ActiveProfileId).SelectedPageId = page.Id);
        });
        // RebuildPages must run before Refresh, because Refresh reads SelectedPage and
        // SelectedScrollOffset, and both search Pages with First.
        InitializeEditorCommands();
        RebuildPages();
        // The field is set directly so the session's load message shows at start without going
        // through the Status setter.
        _status = _session.Message;
        Refresh();
        RefreshDirectory();
    }

    private ToolboxUserState State => _session.State;
    /// <summary>
    /// First throws InvalidOperationException if no profile has ActiveProfileId. The code relies on
    /// the state always containing the active profile.
    /// </summary>
    internal ToolboxProfileState ActiveProfile => State.Profiles.First(profile => profile.Id == State.ActiveProfileId);
    internal ToolboxPageState Page(string id) => ActiveProfile.Pages.First(page => page.Id == id);

    /// <summary>
    /// Needs a page view model whose id equals the selected page id. RebuildPages keeps Pages in
    /// step with the active profile.
    /// </summary>
    public CadToolsetPageViewModel SelectedPage =>
        Pages.First(page => page.Id == ActiveProfile.SelectedPageId);

    public IRelayCommand SelectPageCommand { get; }
    public string ActiveProfileName => ActiveProfile.Name;
    public bool IsBuiltInProfile => ActiveProfile.IsBuiltIn;

    /// <summary>
    /// Returns a copy, so callers cannot change the live state behind the session.
    /// </summary>
    public ToolboxUserState CaptureState() => State.Copy();

    /// <summary>
    /// The stored offset, which can lag behind `_scrollOffset` until the next Update.
    /// </summary>
    public double SelectedScrollOffset => Page(SelectedPage.Id).ScrollOffset;

    public bool HasActiveDocument
    {
        get => _hasActiveDocument;
        // Only a real change refreshes the pages, so their command state is recomputed when a
        // drawing becomes active or inactive.
        set { if (SetProperty(ref _hasActiveDocument, value)) RefreshPages(); }
    }

    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => Status.Length != 0;

    public GridLength NavigationColumnWidth
    {
        // Clamped for display only. With a stored 160 and a limit of 120 the column shows 120,
        // while `_navigationWidth` keeps 160 and comes back when the limit grows.
        get => new(Math.Min(_navigationWidth, _navigationLayoutLimit));
        set
        {
            // Star and Auto lengths and non-finite values are ignored.
            if (!value.IsAbsolute || !ToolboxUserState.Finite(value.Value)) return;
            // Clamped to 36 up to the current limit. With the limit at 180, a drag to 20 gives 36
            // and a drag to 250 gives 180.
            double next = Math.Max(36d,
                Math.Min(_navigationLayoutLimit, value.Value));
            // Changes under 0.1 are dropped so tiny layout jitter raises no notifications.
            if (Math.Abs(next - _navigationWidth) < 0.1) return;
            _navigationWidth = next;
            // Tab labels re-lay out live during the drag. Nothing is saved until
            // CommitNavigationWidth.
            SetAvailableNavigationWidth(_navigationWidth);
            OnPropertyChanged();
        }
    }

    /// <summary>这是当次会话的 UI 约束，不替换用户状态里的偏好宽度。</summary>
    public void SetNavigationLayoutLimit(double width)
    {
        if (!ToolboxUserState.Finite(width)) return;
        // Clamped to 36 up to 180. Only the displayed width is notified, and `_navigationWidth` is
        // left alone so the user's preference survives a narrow window.
        double next = Math.Max(36d,
            Math.Min(180d, width));
        if (Math.Abs(next - _navigationLayoutLimit) < 0.1) return;
        _navigationLayoutLimit = next;
        OnPropertyChanged(nameof(NavigationColumnWidth));
    }

    /// <summary>测量得到的可用导航宽度是视图状态，不写入用户状态。</summary>
    public void SetAvailableNavigationWidth(double width)
    {
        if (!ToolboxUserState.Finite(width) ||
            Math.Abs(width - _availableNavigationWidth) < 0.1) return;
        // Widths under 36 are raised to 36, then every page recomputes its navigation.
        _availableNavigationWidth = Math.Max(36d, width);
        foreach (var page in Pages) page.RefreshNavigation();
    }

    public void CommitNavigationWidth()
    {
        // Publishes only when the working width differs from the stored one by 0.1 or more. The
        // Update also saves the current scroll offset.
        if (Math.Abs(_navigationWidth - State.NavigationWidth) < 0.1) return;
        Update(next => next.NavigationWidth = _navigationWidth);
    }

    public void RememberScrollOffset(double offset)
    {
        if (!ToolboxUserState.Finite(offset)) return;
        // Negative offsets become 0. The value stays in memory until the next Update writes it.
        _scrollOffset = Math.Max(0, offset);
    }

    /// <summary>离开图纸时关闭设置抽屉。</summary>
    public void CloseTransientUi()
    {
        // Drafts are discarded first. The empty change below still publishes, because Update
        // writes `_scrollOffset` onto the selected page, so a moved scroll position is saved.
        CancelEditor();
        if (Math.Abs(_scrollOffset - SelectedScrollOffset) >= 0.1)
            Update(_ => { });
    }

    public void ReportHostUnavailable()
    { Status = "暂时无法读取活动图纸，请重新激活图纸。"; }

    internal ToolboxTabPresentation Present(ToolboxPageState page) =>
        ToolboxTabPresentation.Create(State, page, _availableNavigationWidth);
    /// <summary>
    /// Groups and entries are stored as exclusions. An id that is absent means expanded or visible,
    /// so new template groups and tools show by default.
    /// </summary>
    internal bool IsExpanded(string pageId, string groupId) => !Page(pageId).CollapsedGroups.Contains(groupId);
    internal bool IsVisible(string pageId, string entryId) => !Page(pageId).HiddenEntryIds.Contains(entryId);
    internal void ToggleGroup(string pageId, string groupId)
    {
        // Toggle removes the id if present and adds it otherwise. The change runs on the copy's
        // active profile and page.
        Update(next => Toggle(next.Profiles.First(p => p.Id == next.ActiveProfileId)
            .Pages.First(p => p.Id == pageId).CollapsedGroups, groupId));
    }
    internal void ToggleTool(string pageId, string entryId)
    {
        Update(next => Toggle(next.Profiles.First(p => p.Id == next.ActiveProfileId)
            .Pages.First(p => p.Id == pageId).HiddenEntryIds, entryId));
    }
    internal void RestoreGroup(string pageId, ToolboxGroup group)
    {
        // Removes every hidden id that belongs to this group's entries, making the whole group
        // visible. Hidden ids from other groups stay.
        Update(next => next.Profiles.First(p => p.Id == next.ActiveProfileId)
            .Pages.First(p => p.Id == pageId).HiddenEntryIds.RemoveAll(id =>
                group.Entries.Any(entry => entry.Id == id)));
    }

    internal void Execute(ToolboxCommandDefinition tool)
    {
        // The tool's disabled reason is checked first, so its message wins over the
        // missing-drawing message.
        if (tool.DisabledReason is not null) { Status = tool.DisabledReason; return; }
        if (!HasActiveDocument) { Status = "当前没有活动图纸。"; return; }
        try
        {
            var result = _dispatcher.Dispatch(tool.DispatchId);
            // On success the status shows the tool title. On failure it uses the dispatcher's
            // error text, or a default when that is null.
            Status = result.IsSuccess ? "已发送：" + tool.Title : result.ErrorMessage ?? "发送命令失败。";
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into a status message, so a failing dispatch
            // never escapes the UI command.
            Log.Error(ex, "个人工具箱分发失败 Tool={ToolId}", tool.Id);
            Status = "发送命令失败，请回到绘图区后重试。";
        }
    }

    private bool Update(Action<ToolboxUserState> change, bool rebuild = false)
    {
        var next = State.Copy();
        // The offset goes onto the page selected before the change runs. A change that switches
        // pages, such as SelectPageCommand, therefore still saves the offset of the page being
        // left.
        next.Profiles.First(p => p.Id == next.ActiveProfileId).Pages
            .First(p => p.Id == ActiveProfile.SelectedPageId).ScrollOffset = _scrollOffset;
        change(next);
        return Publish(next, rebuild);
    }

    private bool Publish(ToolboxUserState next, bool rebuild)
    {
        // Status shows the session message whether or not the save succeeded.
        bool saved = _session.TrySave(next);
        Status = _session.Message;
        // Page view models are recreated only after a save that asked for it. Refresh always runs,
        // so after a failure the view re-syncs to the unchanged State.
        if (saved && rebuild) RebuildPages();
        Refresh();
        return saved;
    }

    private void RebuildPages()
    {
        Pages.Clear();
        foreach (var page in ActiveProfile.Pages)
        {
            // Each user page is bound to its template page by SourcePageId. First throws if the
            // template has no page with that id.
            var source = _template.Pages.First(p => p.Id == page.SourcePageId);
            Pages.Add(new(this, page.Id, source, _commands));
        }
    }

    private void Refresh()
    {
        // Any working width not yet committed is replaced by the stored width here, and the scroll
        // offset is reloaded for the selected page.
        _navigationWidth = State.NavigationWidth;
        OnPropertyChanged(nameof(NavigationColumnWidth));
        _scrollOffset = SelectedScrollOffset;
        OnPropertyChanged(nameof(ActiveProfileName));
        OnPropertyChanged(nameof(IsBuiltInProfile));
        OnPropertyChanged(nameof(SelectedPage));
        OnPropertyChanged(nameof(SelectedScrollOffset));
        RefreshPages();
    }

    private void RefreshPages()
    {
        foreach (var page in Pages) page.Refresh();
    }

    private static void Toggle(List<string> values, string id)
    { if (!values.Remove(id)) values.Add(id); }

    public string EditorKind => _editorKind;
    public bool IsEditorOpen => _editorKind.Length != 0;
    public bool IsMainEnabled => !IsEditorOpen;
    public bool IsSettingsEditor => _editorKind == "settings";
    public bool IsPageEditor => _editorKind == "page";
    public bool IsProfilesEditor => _editorKind == "profiles";
    /// <summary>
    /// Any kind other than settings or page, including the closed state, falls back to the profiles
    /// title.
    /// </summary>
    public string EditorTitle => IsSettingsEditor ? "工具箱设置" : IsPageEditor ? "页面设置" : "个人方案";
    public string EditorMessage { get => _editorMessage; private set => SetProperty(ref _editorMessage, value); }
    public ToolboxSettingsDraft SettingsDraft
    {
        get => _settingsDraft;
        private set => SetProperty(ref _settingsDraft, value);
    }
    public ToolboxPageDraft PageDraft { get => _pageDraft; private set => SetProperty(ref _pageDraft, value); }
    /// <summary>
    /// `== false` makes a null EditorProfile, meaning the drawer is closed, count as not editable.
    /// Pages of built-in profiles are read-only.
    /// </summary>
    public bool CanEditPage => IsPageEditor && EditorProfile?.IsBuiltIn == false;
    public bool CanEditProfile => IsProfilesEditor && DraftProfile?.IsBuiltIn == false;
    public string ProfileNameDraft
    {
        get => _profileNameDraft;
        set => SetProperty(ref _profileNameDraft, value);
    }
    /// <summary>
    /// EditorProfile is the active profile inside the editor copy. DraftProfile is the profile
    /// picked in the profiles editor, which can differ from it and is null if no profile has that
    /// id.
    /// </summary>
    private ToolboxProfileState? EditorProfile => _editorDocument?.Profiles.First(p => p.Id == _editorDocument.ActiveProfileId);
    private ToolboxProfileState? DraftProfile => _editorDocument?.Profiles.FirstOrDefault(p => p.Id == _editorProfileId);

    public string EditorSelectedPageId
    {
        get => _editorPageId;
        set
        {
            // Does nothing for the same id, when no editor is open, or for an id that is not in
            // the editor profile.
            if (value == _editorPageId || EditorProfile is null ||
                EditorProfile.Pages.All(page => page.Id != value)) return;
            // The current page draft is written back before the switch. If validation fails, the
            // old id is kept and re-notified so a bound selector snaps back.
            if (!TryWritePageDraft()) { OnPropertyChanged(); return; }
            SetEditingPage(value);
        }
    }

    public string EditorSelectedProfileId
    {
        get => _editorProfileId;
        set
        {
            if (value == _editorProfileId || _editorDocument is null ||
                _editorDocument.Profiles.All(p => p.Id != value)) return;
            // Same guard as for pages: an invalid name keeps the current profile selected.
            if (!TryWriteProfileNameDraft()) { OnPropertyChanged(); return; }
            _editorProfileId = value;
            ProfileNameDraft = DraftProfile!.Name;
            RefreshEditor();
        }
    }

    /// <summary>
    /// If the draft's icon is missing from PageIcons, a "missing icon" choice is appended so the
    /// selector still shows it. An IconId of Foo adds the value Foo with the label 缺失图标：Foo.
    /// </summary>
    public IReadOnlyList<ToolboxChoice<string>> EditorPageIcons =>
        string.IsNullOrEmpty(PageDraft.IconId) ||
        PageIcons.Any(option => option.Value == PageDraft.IconId)
            ? PageIcons
            : [.. PageIcons, new(PageDraft.IconId, "缺失图标：" + PageDraft.IconId)];

    public IRelayCommand? OpenSettingsCommand { get; private set; }
    public IRelayCommand? OpenPageCommand { get; private set; }
    public IRelayCommand? OpenProfilesCommand { get; private set; }
    public IRelayCommand? ApplyEditorCommand { get; private set; }
    public IRelayCommand? CancelEditorCommand { get; private set; }
    public IRelayCommand? NewProfileCommand { get; private set; }
    public IRelayCommand? CopyProfileCommand { get; private set; }
    public IRelayCommand? DeleteProfileCommand { get; private set; }
    public IRelayCommand? RestoreProfileCommand { get; private set; }
    public IRelayCommand? AddPageCommand { get; private set; }
    public IRelayCommand? CopyPageCommand { get; private set; }
    public IRelayCommand? DeletePageCommand { get; private set; }
    public IRelayCommand? MovePageUpCommand { get; private set; }
    public IRelayCommand? MovePageDownCommand { get; private set; }

    private void InitializeEditorCommands()
    {
        OpenSettingsCommand = new RelayCommand(() => OpenEditor("settings"));
        OpenPageCommand = new RelayCommand(() => OpenEditor("page"));
        OpenProfilesCommand = new RelayCommand(() => OpenEditor("profiles"));
        ApplyEditorCommand = new RelayCommand(ApplyEditor);
        CancelEditorCommand = new RelayCommand(CancelEditor);
        // The null-lifted `<` is false while `_editorDocument` is null. Profiles and pages are
        // each capped at 50.
        NewProfileCommand = new RelayCommand(() => AddProfile(false),
            () => IsProfilesEditor && _editorDocument?.Profiles.Count < 50);
        CopyProfileCommand = new RelayCommand(() => AddProfile(true),
            () => IsProfilesEditor && _editorDocument?.Profiles.Count < 50);
        DeleteProfileCommand = new RelayCommand(DeleteProfile, () => CanEditProfile);
        RestoreProfileCommand = new RelayCommand(RestoreProfile, () => IsProfilesEditor);
        AddPageCommand = new RelayCommand(() => AddPage(false),
            () => CanEditPage && EditorProfile!.Pages.Count < 50);
        CopyPageCommand = new RelayCommand(() => AddPage(true),
            () => CanEditPage && EditorProfile!.Pages.Count < 50);
        // A profile keeps at least one page, which RestoreProfile relies on when it reads
        // Pages[0].
        DeletePageCommand = new RelayCommand(DeletePage,
            () => CanEditPage && EditorProfile!.Pages.Count > 1);
        // CanExecute is re-evaluated when RefreshEditor calls NotifyCanExecuteChanged.
        MovePageUpCommand = new RelayCommand(() => MovePage(-1), () => CanMovePage(-1));
        MovePageDownCommand = new RelayCommand(() => MovePage(1), () => CanMovePage(1));
    }

    private void OpenEditor(string kind)
    {
        // 这是用户切到可改内容前的显式会话点。
        CommitNavigationWidth();
        // The commit runs first, so the copy already holds the committed width.
        _editorDocument = State.Copy();
        // The unsaved scroll offset is written into the copy, so applying any editor keeps it.
        EditorProfile!.Pages.First(page => page.Id == ActiveProfile.SelectedPageId).ScrollOffset =
            _scrollOffset;
        _editorKind = kind;
        // All three drafts are loaded from the live state whatever the kind, so switching kind
        // shows consistent values.
        SettingsDraft = ToolboxSettingsDraft.From(State);
        _editorProfileId = State.ActiveProfileId;
        ProfileNameDraft = ActiveProfile.Name;
        _editorPageId = ActiveProfile.SelectedPageId;
        PageDraft = ToolboxPageDraft.From(Page(_editorPageId)); EditorMessage = ""; RefreshEditor();
    }

    private void CancelEditor()
    { _editorDocument = null; _editorKind = ""; EditorMessage = ""; RefreshEditor(); }

    private void RefreshEditor()
    {
        // SyncChoices reuses existing choice objects, so bound selections survive a refresh.
        SyncChoices(EditorPages, EditorProfile?.Pages.Select(page =>
            new ToolboxChoice<string>(page.Id, page.Title)) ?? []);
        SyncChoices(EditorProfiles, _editorDocument?.Profiles.Select(profile =>
            new ToolboxChoice<string>(profile.Id, profile.Name)) ?? []);
        // Editor properties are derived, so each is notified by hand here. A new derived property
        // has to be added to this list.
        foreach (var name in new[] { nameof(EditorKind), nameof(IsEditorOpen), nameof(IsMainEnabled),
            nameof(IsSettingsEditor), nameof(IsPageEditor), nameof(IsProfilesEditor), nameof(EditorTitle),
            nameof(CanEditPage), nameof(CanEditProfile), nameof(EditorPages), nameof(EditorProfiles),
            nameof(EditorSelectedPageId), nameof(EditorSelectedProfileId), nameof(EditorPageIcons) })
            OnPropertyChanged(name);
        foreach (var command in new[] { NewProfileCommand, CopyProfileCommand, DeleteProfileCommand,
            RestoreProfileCommand, AddPageCommand, CopyPageCommand, DeletePageCommand,
            MovePageUpCommand, MovePageDownCommand })
            command?.NotifyCanExecuteChanged();
    }

    private bool TryWritePageDraft()
    {
        // Returns true when nothing can be written, for example on a built-in profile. Page drafts
        // for such profiles are dropped without a message.
        if (!CanEditPage || EditorProfile is null || string.IsNullOrEmpty(_editorPageId)) return true;
        try
        {
            var old = EditorProfile.Pages.First(page => page.Id == _editorPageId);
            // The draft is applied to a copy and swapped in only afterwards. A throw from Apply
            // leaves the original page as it was.
            var next = old.Copy(); PageDraft.Apply(next);
            EditorProfile.Pages[EditorProfile.Pages.IndexOf(old)] = next;
            EditorMessage = ""; return true;
        }
        catch (InvalidOperationException ex) { EditorMessage = ex.Message; return false; }
    }

    private void ApplyEditor()
    {
        if (_editorDocument is null) return;
        try
        {
            // A settings edit publishes without a rebuild because the pages are unchanged. Page
            // and profile edits rebuild them.
            if (IsSettingsEditor) SettingsDraft.Apply(_editorDocument);
            if (IsPageEditor)
            {
                if (!TryWritePageDraft()) return;
                // The page being edited becomes the selected page on apply.
                EditorProfile!.SelectedPageId = _editorPageId;
            }
            if (IsProfilesEditor)
            {
                if (DraftProfile is null) return;
                if (!TryWriteProfileNameDraft()) return;
                // The profile picked in the drawer becomes the active profile.
                _editorDocument.ActiveProfileId = DraftProfile.Id;
            }
            // A copy is published so the session never shares the editor's objects. On failure the
            // drawer stays open and shows the session message.
            if (Publish(_editorDocument.Copy(), !IsSettingsEditor)) CancelEditor();
            else EditorMessage = Status;
        }
        catch (InvalidOperationException ex) { EditorMessage = ex.Message; }
    }

    private void AddProfile(bool copy)
    {
        // The pending name draft must pass validation before the selection moves to the new
        // profile.
        if (_editorDocument is null || DraftProfile is null ||
            _editorDocument.Profiles.Count >= 50 || !TryWriteProfileNameDraft()) return;
        var profile = copy ? DraftProfile.Copy() : ToolboxUserState.CreateProfile(string.Empty, string.Empty);
        // A fresh id in the "N" format: 32 hex digits without hyphens.
        profile.Id = Guid.NewGuid().ToString("N");
        // If 我的工具箱 is taken this gives 我的工具箱 2, and if that is taken too, 我的工具箱 3.
        profile.Name = UniqueName(copy ? DraftProfile.Name + " 副本" : "我的工具箱",
            _editorDocument.Profiles.Select(p => p.Name));
        _editorDocument.Profiles.Add(profile); _editorProfileId = profile.Id;
        ProfileNameDraft = profile.Name; RefreshEditor();
    }

    private bool TryWriteProfileNameDraft()
    {
        // Built-in names are never written, and the check still returns true.
        if (!IsProfilesEditor || DraftProfile is null || DraftProfile.IsBuiltIn) return true;
        string name = ProfileNameDraft.Trim();
        // The name is trimmed and compared case-insensitively with every other profile. "Work " is
        // rejected when "work" exists, and so is a name that is blank after trimming.
        if (name.Length == 0 || _editorDocument!.Profiles.Any(profile =>
            profile.Id != DraftProfile.Id &&
            string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase)))
        { EditorMessage = "方案名称不能为空或重复。"; return false; }
        DraftProfile.Name = name; EditorMessage = ""; return true;
    }

    private void DeleteProfile()
    {
        if (!CanEditProfile || _editorDocument is null) return;
        var deleted = DraftProfile!;
        // Removed from the copy only. The active profile falls back to the one with id cadcraft if
        // the deleted one was active, and that profile's name fills the draft.
        _editorDocument.Profiles.Remove(deleted);
        if (_editorDocument.ActiveProfileId == deleted.Id)
            _editorDocument.ActiveProfileId = "cadcraft";
        _editorProfileId = "cadcraft";
        ProfileNameDraft = DraftProfile!.Name;
        EditorMessage = "将删除方案“" + deleted.Name + "”，点击保存后生效；取消可保留原方案。";
        RefreshEditor();
    }

    private void RestoreProfile()
    {
        if (DraftProfile is null) return;
        // Resets collapsed groups, hidden tools and scroll for every page of the draft profile,
        // then selects its first page. The page list is unchanged, so no refresh follows.
        foreach (var page in DraftProfile.Pages)
        { page.CollapsedGroups.Clear(); page.HiddenEntryIds.Clear(); page.ScrollOffset = 0; }
        DraftProfile.SelectedPageId = DraftProfile.Pages[0].Id;
        EditorMessage = "将恢复此方案的页签选择、折叠与工具显隐；点击保存后生效。";
    }

    private void SetEditingPage(string id)
    {
        _editorPageId = id;
        // Reloads the page draft from the editor copy and resyncs choices and command states.
        PageDraft = ToolboxPageDraft.From(EditorProfile!.Pages.First(page => page.Id == id));
        RefreshEditor();
    }

    private void AddPage(bool copy)
    {
        // The current draft is written first so its edits are not lost. New pages get a fresh id
        // and a unique title, then become the page being edited.
        if (!CanEditPage || !TryWritePageDraft() || EditorProfile!.Pages.Count >= 50) return;
        var source = EditorProfile.Pages.First(page => page.Id == _editorPageId);
        var page = copy ? source.Copy() : ToolboxUserState.CreatePage(NewPageTemplateId);
        page.Id = Guid.NewGuid().ToString("N");
        page.Title = UniqueName(copy ? source.Title + " 副本" : page.Title,
            EditorProfile.Pages.Select(p => p.Title));
        EditorProfile.Pages.Add(page);
        SetEditingPage(page.Id);
    }

    private void DeletePage()
    {
        if (!CanEditPage || EditorProfile!.Pages.Count <= 1) return;
        // Removes the page being edited, then edits the first remaining page.
        EditorProfile.Pages.RemoveAll(page => page.Id == _editorPageId);
        SetEditingPage(EditorProfile.Pages[0].Id);
    }

    private bool CanMovePage(int direction)
    {
        if (!CanEditPage) return false;
        // At index 0 with -1 the target is -1, and at the last index with +1 the target equals
        // Count. Both return false.
        int next = EditorProfile!.Pages.FindIndex(page => page.Id == _editorPageId) + direction;
        return next >= 0 && next < EditorProfile.Pages.Count;
    }

    private void MovePage(int direction)
    {
        if (!CanMovePage(direction) || !TryWritePageDraft()) return;
        var pages = EditorProfile!.Pages;
        var page = pages.First(p => p.Id == _editorPageId);
        int index = pages.IndexOf(page);
        // Moving B down in A, B, C: removing index 1 gives A, C, and inserting at 2 gives A, C, B.
        pages.RemoveAt(index); pages.Insert(index + direction, page);
        RefreshEditor();
    }

    private static string UniqueName(string prefix, IEnumerable<string> existing)
    {
        // Names are compared case-insensitively, and numbering starts at 2.
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        string result = prefix; int number = 2;
        while (taken.Contains(result)) result = prefix + " " + number++;
        return result;
    }

    private string? _pickedLispPath;
    private ToolboxDirectoryItem? _selectedDirectoryItem;

    /// <summary>Every command the toolbox knows, with its file and the buttons that use it.</summary>
    public ObservableCollection<ToolboxDirectoryItem> DirectoryItems { get; } = [];

    public ToolboxDirectoryItem? SelectedDirectoryItem
    {
        get => _selectedDirectoryItem;
        set => SetProperty(ref _selectedDirectoryItem, value);
    }

    /// <summary>The .lsp file picked last, so the next picker opens beside it.</summary>
    public string? PickedLispPath
    {
        get => _pickedLispPath;
        private set => SetProperty(ref _pickedLispPath, value);
    }

    /// <summary>
    /// Registers a local .lsp file and adds the commands it defines (<c>defun c:name</c>) to the
    /// toolbox directory. A command name already registered keeps its first file.
    /// </summary>
    public void SelectLayoutLispFile(string path)
    {
        // Paths that cannot be normalized only set the status. Nothing is stored.
        if (!ToolboxLispFile.TryNormalizePath(path, out var normalized))
        {
            Status = ToolboxLispFile.InvalidPathMessage;
            return;
        }

        IReadOnlyList<string> names;
        try
        {
            names = ToolboxLispReader.ReadCommandNames(normalized);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warning(ex, "读取本机 LSP 失败 Path={Path}", normalized);
            Status = "无法读取该 LSP 文件：" + ex.Message;
            return;
        }

        // Recorded even when the file defines no commands, so the picker opens in that folder next
        // time.
        PickedLispPath = normalized;
        if (names.Count == 0)
        {
            Status = "该 LSP 文件没有定义命令（defun c:命令名）。";
            return;
        }

        if (!Update(next =>
            {
                // An already known file is matched by path case-insensitively and reused, so
                // choosing it again never adds a second file entry.
                var file = next.LispFiles.FirstOrDefault(item =>
                    string.Equals(item.Path, normalized, StringComparison.OrdinalIgnoreCase));
                if (file is null)
                {
                    file = new ToolboxLispFile { Path = normalized };
                    next.LispFiles.Add(file);
                }
                foreach (var name in names)
                {
                    var id = ToolboxCommandCatalog.GetCommandId(ToolboxCommandSource.LocalLisp, name);
                    // A command id that already exists, compared case-insensitively, is skipped.
                    // The first file to register a name keeps it.
                    if (next.UserCommands.All(command => !string.Equals(command.Id, id, StringComparison.OrdinalIgnoreCase)))
                        next.UserCommands.Add(new ToolboxUserCommand { Id = id, LispFileId = file.Id, CommandName = name });
                }
            })) return;
        // Skipped when the save failed. Status then keeps the session message that Publish set.
        RefreshDirectory();
        // The count includes names that were already registered and were skipped.
        Status = $"已从 {System.IO.Path.GetFileName(normalized)} 读取 {names.Count} 个命令。";
    }

    /// <summary>Points the file of the selected LSP directory entry at a new path.</summary>
    public void RelocateDirectoryLisp(string path)
    {
        var item = SelectedDirectoryItem;
        if (item is null || !item.IsLisp) return;
        if (!ToolboxLispFile.TryNormalizePath(path, out var normalized))
        {
            Status = ToolboxLispFile.InvalidPathMessage;
            return;
        }

        // The file id comes from the live state. Every command registered from that file shares
        // the record, so all of them follow the new path.
        var fileId = State.UserCommands.FirstOrDefault(command =>
            string.Equals(command.Id, item.Command.Id, StringComparison.OrdinalIgnoreCase))?.LispFileId;
        if (fileId is null) return;
        PickedLispPath = normalized;
        if (Update(next => next.LispFiles.First(file => file.Id == fileId).Path = normalized))
            RefreshDirectory();
    }

    /// <summary>
    /// Lists the catalog commands and the registered LSP commands; a catalog command lists where
    /// it sits in each profile's pages.
    /// </summary>
    private void RefreshDirectory()
    {
        // The selection is remembered by command id and restored after the rebuild. It becomes
        // null if the id is gone.
        var selectedId = SelectedDirectoryItem?.Command.Id;
        DirectoryItems.Clear();
        foreach (var command in _commands.Commands)
        {
            var locations = new List<ToolboxCommandLocation>();
            // Locations come from the template entries of each profile's pages, so tools hidden by
            // the user are still listed.
            foreach (var profile in State.Profiles)
            foreach (var page in profile.Pages)
            foreach (var group in _template.Pages.First(source => source.Id == page.SourcePageId).Groups)
            foreach (var entry in group.Entries.Where(entry => string.Equals(entry.CommandId, command.Id, StringComparison.OrdinalIgnoreCase)))
                locations.Add(new ToolboxCommandLocation(profile, page, group, entry, command.Title));
            DirectoryItems.Add(new ToolboxDirectoryItem(command, string.Empty, locations));
        }

        // LSP commands are listed with their file path, or an empty string if the file record is
        // missing, and with no locations.
        foreach (var command in State.UserCommands ?? [])
        {
            var file = State.LispFiles?.FirstOrDefault(item => item.Id == command.LispFileId);
            var definition = new ToolboxCommandDefinition(ToolboxCommandSource.LocalLisp, command.CommandName,
                command.CommandName, file?.Path ?? string.Empty, string.Empty, null);
            DirectoryItems.Add(new ToolboxDirectoryItem(definition, file?.Path ?? string.Empty, []));
        }

        SelectedDirectoryItem = DirectoryItems.FirstOrDefault(item => item.Command.Id == selectedId);
    }

    public static IReadOnlyList<ToolboxChoice<ToolboxTabDisplayMode>> DisplayModes { get; } =
    [
        new(ToolboxTabDisplayMode.Text, "文字"),
        new(ToolboxTabDisplayMode.Icon, "始终只显示图标"),
        new(ToolboxTabDisplayMode.IconAndText, "图标＋文字")
    ];
    public static IReadOnlyList<ToolboxChoice<ToolboxTabDisplayMode>> PageDisplayModes { get; } =
        [new(ToolboxTabDisplayMode.Inherit, "继承工具箱设置"), .. DisplayModes];
    public static IReadOnlyList<ToolboxChoice<ToolboxIconPlacement>> IconPlacements { get; } =
    [
        new(ToolboxIconPlacement.Beside, "文字左侧"),
        new(ToolboxIconPlacement.Above, "文字上方")
    ];
    public static IReadOnlyList<ToolboxChoice<ToolboxIconPlacement>> PageIconPlacements { get; } =
        [new(ToolboxIconPlacement.Inherit, "继承工具箱设置"), .. IconPlacements];
    public static IReadOnlyList<ToolboxChoice<string>> PageIcons { get; } = CreateIconChoices();
    public static IReadOnlyList<ToolboxChoice<string>> PageTemplates { get; } =
        [.. CadToolsetsCatalog.Pages.Select(page => new ToolboxChoice<string>(page.Id, page.Title))];
    /// <summary>
    /// 0 means automatic, followed by limits of 1 to 12 characters.
    /// </summary>
    public static IReadOnlyList<ToolboxChoice<int>> CharacterLimits { get; } =
        [new(0, "自动"), .. Enumerable.Range(1, 12)
            .Select(count => new ToolboxChoice<int>(count, count + " 字"))];

    private static IReadOnlyList<ToolboxChoice<string>> CreateIconChoices()
    {
        // Eight fixed choices come first, including the empty value that falls back to text. Every
        // other icon id follows, labelled with the first catalog tool that uses it, or with the id
        // itself.
        var choices = new List<ToolboxChoice<string>>
        {
            new("", "不设置（回退文字）"),
            new("Polyline", "绘图"), new("Orbit", "建模"),
            new("Hatch", "板材／填充"), new("DimLinear", "标注"),
            new("Table", "表格"), new("Blocks", "图块"), new("Text", "文字")
        };
        foreach (string icon in CadCraftIcon.IconIds.Where(icon => !choices.Any(choice => choice.Value == icon)))
        {
            string label = CadToolsetsCatalog.Pages.SelectMany(p => p.Groups)
                .SelectMany(g => g.Tools).FirstOrDefault(tool => tool.Icon == icon)?.Title ?? icon;
            choices.Add(new(icon, label + " · " + icon));
        }
        return choices;
    }

    private static void SyncChoices(
        ObservableCollection<ToolboxChoice<string>> target,
        IEnumerable<ToolboxChoice<string>> source)
    {
        // Reconciles the target in place. With target A, B, C and desired C, A: C moves from 2 to
        // 0, giving C, A, B; A stays at 1; the trim removes B. Labels are updated on the existing
        // objects.
        var desired = source.ToArray();
        for (int index = 0; index < desired.Length; index++)
        {
            var existing = target.FirstOrDefault(item => item.Value == desired[index].Value);
            if (existing is null) target.Insert(index, desired[index]);
            else
            {
                int oldIndex = target.IndexOf(existing);
                if (oldIndex != index) target.Move(oldIndex, index);
                existing.Label = desired[index].Label;
            }
        }
        while (target.Count > desired.Length) target.RemoveAt(target.Count - 1);
    }
}
