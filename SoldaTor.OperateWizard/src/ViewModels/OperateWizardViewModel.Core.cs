using System.Collections.ObjectModel;
using System.Windows.Media;
using Alrato.Core.FsSettings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SoldaTor.OperateWizard.Abstractions;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.Search;
using SoldaTor.OperateWizard.State;
using SoldaTor.OperateWizard.Theming;
using SoldaTor.OperateWizard.Usage;

namespace SoldaTor.OperateWizard.ViewModels;

/// <summary>
/// The core of the wizard palette: construction, the current category and its groups, command
/// execution with usage recording, favourites, search, the position-key sequence, layout metrics
/// and the theme colours.
/// </summary>
public partial class OperateWizardViewModel
{
    private const int DefaultScrollBarThumbWidthLevel = 3;
    private const int DefaultScrollBarAccentStrength = 35;

    private static readonly Color DefaultGroupScrollBarThumbColor = Color.FromRgb(0x83, 0x8C, 0x98);
    private static readonly Color DefaultMenuGroupHeaderBackgroundColor = Color.FromRgb(0xF0, 0xF3, 0xF6);
    private static readonly Color DefaultMenuGroupHeaderExpandedBackgroundColor = Color.FromRgb(0xE6, 0xEB, 0xF0);
    private static readonly Color DefaultMenuGroupHeaderHoverBackgroundColor = Color.FromRgb(0xDD, 0xE4, 0xEA);
    private static readonly Color DefaultMenuGroupHeaderForegroundColor = Color.FromRgb(0x16, 0x1B, 0x22);
    private static readonly Color DefaultMenuGroupHeaderAccentColor = Color.FromRgb(0x57, 0x60, 0x6A);
    private static readonly Color DefaultMenuGroupHeaderFocusColor = Color.FromRgb(0x09, 0x69, 0xDA);
    private static readonly Color DefaultMenuRecentCommandBackgroundColor = Color.FromRgb(0xDB, 0xE9, 0xF9);
    private static readonly Color DefaultMenuRecentCommandForegroundColor = Color.FromRgb(0x24, 0x29, 0x2F);
    private static readonly Color DefaultMenuRecentCommandMarkerColor = Color.FromRgb(0x09, 0x69, 0xDA);
    private static readonly Color DefaultMenuRecentCommandFocusColor = Color.FromRgb(0x09, 0x69, 0xDA);
    private static readonly Color DefaultMenuBackgroundColor = Color.FromRgb(0xF7, 0xF8, 0xFA);
    private static readonly Color DefaultSurfaceBackgroundColor = Color.FromRgb(0xFF, 0xFF, 0xFF);
    private static readonly Color DefaultMenuBorderColor = Color.FromRgb(0xD0, 0xD7, 0xDE);
    private static readonly Color DefaultMenuInputBorderColor = Color.FromRgb(0x83, 0x8C, 0x98);
    private static readonly Color DefaultMenuTextForegroundColor = Color.FromRgb(0x24, 0x29, 0x2F);
    private static readonly Color DefaultWarningIconColor = Color.FromRgb(0x8A, 0x5A, 0x00);
    private static readonly Color DefaultMenuSecondaryTextForegroundColor = Color.FromRgb(0x57, 0x60, 0x6A);
    private static readonly Color DefaultMenuHeaderForegroundColor = Color.FromRgb(0x16, 0x1B, 0x22);

    private readonly OperateWizardSearchIndex _searchIndex = new();
    private OperateWizardAppearanceSettings _appearanceSettings = new();
    private OperateWizardThemePalette _themePalette = OperateWizardThemePalette.Light;
    private string _quickCommandActivationShortcut = string.Empty;
    private bool _quickCommandActivationHostAvailable;

    /// <summary>
    /// The host supplies the CAD side through the interfaces; settingsStore keeps the navigation
    /// state and the appearance. Without enhanced navigation in the catalog no navigation state is
    /// kept, so favourites and usage are off.
    /// </summary>
    public OperateWizardViewModel(
        OperateWizardCatalog catalog,
        IOperateWizardCommandDispatcher dispatcher,
        IScopedSettingsStore settingsStore,
        IOperateWizardHostActions? hostActions = null,
        IOperateWizardSelectionSession? selectionSession = null,
        IOperateWizardGroupToolbarHost? groupToolbarHost = null,
        UserSettings? userSettings = null,
        ShortcutSettings? shortcutSettings = null,
        Action? toggleCadToolbox = null,
        IOperateWizardClock? clock = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _appearanceSettingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _defaults = catalog.Defaults;
        _hostActions = hostActions!;
        _selectionSession = selectionSession!;
        _groupToolbarHost = groupToolbarHost!;
        _userSettings = userSettings!;
        _shortcutSettings = shortcutSettings!;
        _toggleCadToolbox = toggleCadToolbox!;
        _clock = clock ?? SystemOperateWizardClock.Instance;
        _usagePolicy = new OperateWizardUsagePolicy(_defaults);
        _positionMapping = new OperateWizardPositionMappingSession(catalog.KeyboardNavigation);
        _validSelections = catalog.Categories
            .Select(category => new OperateWizardSelectionState
            {
                FirstControl = category.FirstControl,
                SecondControl = category.SecondControl
            })
            .ToList();
        _searchIndex.Build(catalog.Categories.SelectMany(category => category.Groups).SelectMany(group => group.Buttons));

        if (catalog.EnhancedNavigationAvailable)
        {
            try
            {
                _navigation = new OperateWizardUserNavigationSession(settingsStore, catalog);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "创建操作向导导航会话失败");
                _navigation = null!;
            }
        }

        LoadAppearanceSettings();
        IsDarkTheme = userSettings?.ThemeMode == 1;
        FontSize = _defaults.MinimumFontSize;
        RowHeight = _defaults.MinimumListRowHeightDip;
        _quickCommandActivationHostAvailable = false;

        if (_groupToolbarHost is not null)
        {
            _groupToolbarHost.CommandRequested += OnGroupToolbarCommandRequested;
            _groupToolbarHost.VisibilityChanged += OnGroupToolbarVisibilityChanged;
            _groupToolbarHost.WarningRaised += OnGroupToolbarWarningRaised;
            _groupToolbarHost.LayoutStateChanged += OnGroupToolbarLayoutStateChanged;
        }

        RefreshNavigationState();
        ConfigureGroupToolbars();
        SelectCategory(catalog.Categories.FirstOrDefault());
        ApplyAppearanceSettings();
        ApplyThemeColors(persistPreferences: true);
        RefreshGroupToolbarLayouts();

        var warning = _navigation?.LoadWarning ?? catalog.Errors.FirstOrDefault();
        if (warning is not null) ShowStatus(warning);
        else if (_appearanceSettingsLoadFailed) ShowStatus("外观设置读取失败，本次使用默认外观。");
    }

    public event EventHandler? PositionMappingChanged;

    public IReadOnlyList<CategoryModel> Categories => _catalog.Categories;

    public CategoryModel? SelectedCategory
    {
        get => _currentCategory;
        set
        {
            if (value is not null && !ReferenceEquals(value, _currentCategory)) SelectCategory(value);
        }
    }

    [ObservableProperty]
    private ObservableCollection<GroupModel> _groups = new();

    public ObservableCollection<ButtonModel> MainTasks { get; } = new();

    public ObservableCollection<ButtonModel> FavoriteCommands { get; } = new();

    public ObservableCollection<ButtonModel> RecentCommands { get; } = new();

    public ObservableCollection<ButtonModel> FrequentCommands { get; } = new();

    public ObservableCollection<GroupToolbarLayoutProfile> GroupToolbarLayoutProfiles { get; } = new();

    public IReadOnlyList<OperateWizardAccentSchemeOption> AccentSchemes => OperateWizardAccentSchemes.All;

    /// <summary>Choosing a scheme saves it with the appearance settings and recolours the palette.</summary>
    public OperateWizardAccentSchemeOption SelectedAccentScheme
    {
        get => _selectedAccentScheme;
        set
        {
            if (value is null || ReferenceEquals(value, _selectedAccentScheme)) return;
            ChangeAppearance(settings => settings.AccentScheme = value.Value);
            OnPropertyChanged();
        }
    }

    public bool IsEnhancedNavigationAvailable => _catalog.EnhancedNavigationAvailable && _navigation is not null;

    public bool IsGroupToolbarAvailable => _groupToolbarHost is not null && IsEnhancedNavigationAvailable;

    public bool ShowMainTasks => _navigation?.State.ShowMainTasks ?? OperateWizardUserNavigationState.DefaultShowMainTasks;

    public bool IsListView => CommandViewMode == CommandViewMode.List;

    public bool IsGridView => CommandViewMode == CommandViewMode.Grid;

    public bool IsQuickListView => QuickCommandViewMode == CommandViewMode.List;

    public bool IsQuickGridView => QuickCommandViewMode == CommandViewMode.Grid;

    public bool ShowMainAndQuick => !IsSearching;

    public bool IsMainTaskAreaVisible => !IsSearching && ShowMainTasks && MainTasks.Count > 0;

    public bool IsQuickAreaVisible => !IsSearching && ShowQuickToolbar &&
        (IsFavoritesSectionVisible || IsRecentSectionVisible || IsFrequentSectionVisible);

    public string SearchSummary => !IsSearching
        ? string.Empty
        : SearchResultCount == 0 ? "没有找到匹配的命令。" : $"找到 {SearchResultCount} 个命令。";

    public bool CanToggleFloatingGroupToolbar => IsGroupToolbarAvailable && ShowGroupToolbar && !IsSearching;

    public bool IsExtraCompactCommandSpacing => SpacingDensity == CommandSpacingDensity.ExtraCompact;

    public bool IsCompactCommandSpacing => SpacingDensity == CommandSpacingDensity.Compact;

    public bool IsStandardCommandSpacing => SpacingDensity == CommandSpacingDensity.Standard;

    public bool IsRelaxedCommandSpacing => SpacingDensity == CommandSpacingDensity.Relaxed;

    public bool IsExtraRelaxedCommandSpacing => SpacingDensity == CommandSpacingDensity.ExtraRelaxed;

    /// <summary>Extra compact spacing also shrinks the command sizes by this much.</summary>
    private double SizeReductionDip => SpacingDensity == CommandSpacingDensity.ExtraCompact
        ? _defaults.ExtraCompactCommandSizeReductionDip
        : 0;

    private double ItemSpacingScale => SpacingDensity switch
    {
        CommandSpacingDensity.ExtraCompact => _defaults.ExtraCompactItemSpacingScale,
        CommandSpacingDensity.Compact => _defaults.CompactItemSpacingScale,
        CommandSpacingDensity.Relaxed => _defaults.RelaxedItemSpacingScale,
        CommandSpacingDensity.ExtraRelaxed => _defaults.ExtraRelaxedItemSpacingScale,
        _ => 1
    };

    private double SeparatorScale => SpacingDensity switch
    {
        CommandSpacingDensity.ExtraCompact => _defaults.ExtraCompactSeparatorScale,
        CommandSpacingDensity.Compact => _defaults.CompactSeparatorScale,
        CommandSpacingDensity.Relaxed => _defaults.RelaxedSeparatorScale,
        CommandSpacingDensity.ExtraRelaxed => _defaults.ExtraRelaxedSeparatorScale,
        _ => 1
    };

    public double GridCellSizeDip => Math.Max(1, _defaults.GridCellSizeDip - SizeReductionDip);

    public double GridIconSizeDip => Math.Max(1, _defaults.GridIconSizeDip - SizeReductionDip);

    public double ListIconSizeDip => Math.Max(1, _defaults.ListIconSizeDip - SizeReductionDip);

    public double ListCommandButtonHeightDip => Math.Max(1, RowHeight - SizeReductionDip);

    public double GridCellHorizontalPitchDip => GridCellSizeDip + _defaults.GridCellHorizontalSpacingDip * ItemSpacingScale;

    public double GridCellVerticalPitchDip => GridCellSizeDip * (1 + _defaults.GridItemVerticalSpacingRatio * ItemSpacingScale);

    public double ListItemVerticalPitchDip => ListCommandButtonHeightDip * (1 + _defaults.ListItemVerticalSpacingRatio * ItemSpacingScale);

    public double ListSeparatorHeightDip => Math.Max(_defaults.MinimumSeparatorHeightDip,
        ListCommandButtonHeightDip * _defaults.ListSeparatorHeightRatio * SeparatorScale);

    public double GridSeparatorHeightDip => Math.Max(_defaults.MinimumSeparatorHeightDip,
        GridCellSizeDip * _defaults.GridSeparatorHeightRatio * SeparatorScale);

    /// <summary>Wide enough for CategoryCharacterCount characters plus padding and the drop-down arrow.</summary>
    public double CategoryComboBoxWidth => FontSize * _defaults.CategoryCharacterCount
        + _defaults.CategoryComboBoxExtraWidthDip + CategoryComboBoxArrowWidthDip;

    public double GroupHeaderFontSize => FontSize;

    public double EmptyStateFontSize => FontSize * _defaults.EmptyStateFontScale;

    public bool IsPositionMappingActive => !_disposed && PositionMappingEnabled && _positionInputActive &&
        !IsSearching && !IsFavoritePickerOpen;

    public bool HasPositionSequence => _positionMapping.HasSequence;

    public TimeSpan PositionSequenceRemaining => _positionMapping.GetRemaining(_clock.UtcNow);

    public bool ShowPositionHints => PositionMappingEnabled && !IsSearching;

    public bool IsRootPositionHintActive => IsPositionMappingActive && !HasPositionSequence;

    /// <summary>The view reports whether it owns keyboard input; leaving it ends a sequence.</summary>
    public void SetPositionInputActive(bool active)
    {
        if (_positionInputActive == active) return;
        _positionInputActive = active;
        if (!active) CancelPositionSequence();
        NotifyPositionMappingChanged();
    }

    /// <summary>
    /// Escape ends a position sequence first, then closes the favourite picker, then clears the
    /// search; false when there was nothing to close.
    /// </summary>
    public bool TryHandleEscape()
    {
        if (CancelPositionSequence()) return true;
        if (IsFavoritePickerOpen)
        {
            IsFavoritePickerOpen = false;
            return true;
        }
        if (IsSearching || !string.IsNullOrEmpty(SearchText))
        {
            ClearSearchCore();
            return true;
        }
        return false;
    }

    /// <summary>Switches to the category of the active drawing that the selection session remembers.</summary>
    public void ActivateDocument(string? documentPath, bool isNamedDrawing)
    {
        if (_disposed || _selectionSession is null) return;
        var selection = _selectionSession.ActivateDocument(documentPath, isNamedDrawing, true,
            _validSelections, _firstControl ?? string.Empty, _secondControl ?? string.Empty);
        var category = _catalog.Categories.FirstOrDefault(item =>
            item.FirstControl == selection?.FirstControl && item.SecondControl == selection?.SecondControl);
        if (category is null || ReferenceEquals(category, _currentCategory)) return;
        _suppressCategorySelection = true;
        try
        {
            SelectCategory(category);
        }
        finally
        {
            _suppressCategorySelection = false;
        }
    }

    [RelayCommand]
    private void Execute(ButtonModel? button)
    {
        if (button is not null) ExecuteButton(button, _currentCategory, false);
    }

    [RelayCommand]
    private void ToggleGroup(GroupModel? group)
    {
        if (group is null) return;
        CancelPositionSequence();
        var expand = !group.IsExpanded;
        group.IsExpanded = expand;
        if (expand && AutoCollapseUnpinnedGroups)
        {
            foreach (var other in Groups.Where(item => !ReferenceEquals(item, group) && !item.IsPinned))
                other.IsExpanded = false;
        }
        if (!IsSearching) SaveGroupStates();
    }

    [RelayCommand]
    private void TogglePinGroup(GroupModel? group)
    {
        if (group is null || IsSearching) return;
        group.IsPinned = !group.IsPinned;
        if (group.IsPinned) group.IsExpanded = true;
        SaveGroupStates();
    }

    [RelayCommand]
    private void ToggleFavorite(ButtonModel? button)
    {
        if (button is not null && !button.IsSeparator) TryToggleFavoriteCore(button);
    }

    [RelayCommand]
    private void Search()
    {
        var query = SearchText;
        if (string.IsNullOrWhiteSpace(query))
        {
            ClearSearchCore();
            return;
        }

        CancelPositionSequence();
        var results = new ObservableCollection<GroupModel>();
        var count = 0;
        foreach (var group in _currentCategory?.Groups ?? Enumerable.Empty<GroupModel>())
        {
            var matches = group.Buttons.Where(button => OperateWizardSearchIndex.Matches(button, query)).ToList();
            if (matches.Count == 0) continue;
            var found = new GroupModel(group.Header, group.OriginalOrder) { GroupId = group.GroupId, IsExpanded = true };
            foreach (var button in matches) found.Buttons.Add(button);
            results.Add(found);
            count += matches.Count;
        }

        SearchResultCount = count;
        IsSearching = true;
        Groups = results;
        _positionMapping.SetTargets(Array.Empty<ButtonModel>(), Groups);
    }

    [RelayCommand]
    private void DismissStatusMessage() => DismissStatus();

    [RelayCommand]
    private void OpenPropertiesPanel() => _hostActions?.OpenPropertiesPanel();

    [RelayCommand]
    private void OpenBackupSettings() => _hostActions?.OpenBackupSettings();

    [RelayCommand]
    private void ToggleCadToolbox() => _toggleCadToolbox?.Invoke();

    /// <summary>Clears the usage record of the current category after the host confirms it.</summary>
    [RelayCommand]
    private void ClearUsage()
    {
        var category = _currentCategory;
        if (category is null || _navigation is null || _hostActions?.ConfirmClearUsage(category.SecondControl) != true) return;
        var now = _clock.UtcNow;
        if (!_navigation.TryUpdate(state =>
            {
                var categoryState = state.Categories[category.CategoryId];
                categoryState.Usage.Clear();
                categoryState.UsageClearedUtc = now;
            }, out var error))
        {
            ShowStatus(error ?? "清除使用记录失败。");
            return;
        }
        RefreshQuickSections();
        NotifyQuickCommandDataChanged();
        ShowStatus("已清除“" + category.SecondControl + "”的最近与常用记录。");
    }

    [RelayCommand(CanExecute = nameof(CanToggleFloatingGroupToolbar))]
    private void ToggleFloatingGroupToolbar(GroupModel? group)
    {
        if (group is null || _currentCategory is null || !CanToggleFloatingGroupToolbar) return;
        var source = _currentCategory.Groups.FirstOrDefault(item => item.GroupId == group.GroupId) ?? group;
        try
        {
            _groupToolbarHost.Toggle(GroupToolbarDescriptor.Create(
                _currentCategory.CategoryId, source, _catalog.GroupToolbarOptions, IsDarkTheme));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "切换分组工具条失败");
            ShowStatus("无法显示该分组的工具条：" + ex.Message);
        }
    }

    /// <summary>
    /// Sends the command to the host and, once it is accepted, records its use in the category.
    /// A usage save failure only gives a warning; the command has already run.
    /// </summary>
    private bool ExecuteButton(ButtonModel button, CategoryModel? category, bool requireIdle)
    {
        if (_disposed || button is null || button.IsSeparator) return false;
        CancelPositionSequence();
        CommandDispatchResult result;
        try
        {
            result = _dispatcher.Dispatch(button.CmdGlobalName, requireIdle);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作向导发送命令失败 {CommandId}", button.CommandId);
            ShowStatus("命令发送失败：" + ex.Message);
            return false;
        }

        if (!result.IsSuccess)
        {
            ShowStatus(result.ErrorMessage ?? "命令执行失败。");
            return false;
        }

        string? warning = null;
        if (_navigation is not null && category is not null)
            _navigation.RecordUsage(category.CategoryId, button.CommandId, _clock.UtcNow, out warning);
        RefreshQuickSections();
        NotifyQuickCommandDataChanged();
        ShowStatus(warning ?? "已执行：" + button.CmdChsName);
        return true;
    }

    private bool TryToggleFavoriteCore(ButtonModel button)
    {
        var category = _currentCategory;
        if (_navigation is null || category is null)
        {
            ShowStatus("导航配置暂不可用，无法保存固定命令。");
            return false;
        }

        var makeFavorite = !button.IsFavorite;
        if (!_navigation.TrySetFavorite(category.CategoryId, button.CommandId, makeFavorite, out var error))
        {
            ShowStatus(error ?? "保存快捷入口失败。");
            return false;
        }

        RefreshQuickSections();
        NotifyQuickCommandDataChanged();
        ShowStatus((makeFavorite ? "已添加到快捷入口：" : "已移出快捷入口：") + button.CmdChsName);
        return true;
    }

    private void ShowStatus(string? message) => StatusMessage = message ?? string.Empty;

    private void DismissStatus() => StatusMessage = string.Empty;

    private void ClearSearchCore()
    {
        CancelPositionSequence();
        IsSearching = false;
        SearchResultCount = 0;
        if (!string.IsNullOrEmpty(SearchText)) SearchText = string.Empty;
        ShowCategoryGroups();
    }

    private void SelectCategory(CategoryModel? category)
    {
        if (category is null) return;
        CancelPositionSequence();
        _currentCategory = category;
        _firstControl = category.FirstControl;
        _secondControl = category.SecondControl;
        MainTasks.Clear();
        foreach (var button in category.MainTasks) MainTasks.Add(button);
        ApplyGroupStates(category);
        if (IsSearching) Search();
        else ShowCategoryGroups();
        RefreshQuickSections();
        OnPropertyChanged(nameof(SelectedCategory));
        OnPropertyChanged(nameof(IsMainTaskAreaVisible));
        NotifyQuickCommandDataChanged();
        _hostActions?.CategoryChanged(category.FirstControl, category.SecondControl, category.Groups.ToList());
        if (!_suppressCategorySelection)
            _selectionSession?.SaveSelection(_validSelections, category.FirstControl, category.SecondControl);
    }

    private void ShowCategoryGroups()
    {
        Groups = new ObservableCollection<GroupModel>(_currentCategory?.Groups ?? Enumerable.Empty<GroupModel>());
        _positionMapping.SetTargets(MainTasks, Groups);
    }

    private void ApplyGroupStates(CategoryModel category)
    {
        var state = _navigation?.GetCategory(category.CategoryId);
        foreach (var group in category.Groups)
        {
            group.IsPinned = state?.PinnedGroupIds.Contains(group.GroupId ?? string.Empty) == true;
            group.IsExpanded = group.IsPinned || state?.ExpandedGroupIds.Contains(group.GroupId ?? string.Empty) == true;
            group.IsToolbarVisible = IsGroupToolbarAvailable && group.GroupId is not null &&
                _groupToolbarHost.IsVisible(category.CategoryId, group.GroupId);
        }
    }

    private void SaveGroupStates()
    {
        var category = _currentCategory;
        if (_navigation is null || category is null) return;
        var pinned = category.Groups.Where(group => group.IsPinned && group.GroupId is not null).Select(group => group.GroupId!).ToList();
        var expanded = category.Groups.Where(group => group.IsExpanded && group.GroupId is not null).Select(group => group.GroupId!).ToList();
        if (!_navigation.TryUpdate(state =>
            {
                state.Categories[category.CategoryId].PinnedGroupIds = pinned;
                state.Categories[category.CategoryId].ExpandedGroupIds = expanded;
            }, out var error))
        {
            ShowStatus(error);
        }
    }

    /// <summary>
    /// Fills the favourite, recent and frequent sections of the current category and marks the
    /// buttons that are favourites or recent.
    /// </summary>
    private void RefreshQuickSections()
    {
        FavoriteCommands.Clear();
        RecentCommands.Clear();
        FrequentCommands.Clear();
        var category = _currentCategory;
        if (category is null) return;
        var state = _navigation?.GetCategory(category.CategoryId);
        if (state is not null)
        {
            foreach (var id in state.FavoriteCommandIds)
                if (category.CommandsById.TryGetValue(id, out var favorite)) FavoriteCommands.Add(favorite);
            foreach (var recent in _usagePolicy.GetRecent(category, state)) RecentCommands.Add(recent);
            foreach (var frequent in _usagePolicy.GetFrequent(category, state, _clock.UtcNow)) FrequentCommands.Add(frequent);
        }

        foreach (var button in category.CommandsById.Values)
        {
            button.IsFavorite = FavoriteCommands.Contains(button);
            button.IsRecentCommand = RecentCommands.Contains(button);
        }
    }

    /// <summary>Copies the stored navigation state, or the catalog defaults without one, into the properties.</summary>
    private void RefreshNavigationState()
    {
        var state = _navigation?.State;
        CommandViewMode = state?.CommandViewMode ?? _defaults.CommandViewMode;
        QuickCommandViewMode = state?.QuickCommandViewMode ?? _defaults.QuickCommandViewMode;
        AutoCollapseUnpinnedGroups = state?.AutoCollapseUnpinnedGroups ?? _defaults.AutoCollapseUnpinnedGroups;
        QuickAutoCollapseSections = state?.QuickAutoCollapseSections ?? _defaults.QuickAutoCollapseSections;
        ShowQuickToolbar = state?.ShowQuickToolbar ?? _defaults.ShowQuickToolbar;
        ShowGroupToolbar = state?.ShowGroupToolbar ?? _defaults.ShowGroupToolbar;
        ShowGroupToolbarTitleBar = state?.ShowGroupToolbarTitleBar ?? _catalog.GroupToolbarOptions.ShowTitleBar;
        RememberGroupToolbarLayout = state?.RememberGroupToolbarLayout ?? _catalog.GroupToolbarOptions.RememberLayout;
        RestoreOpenGroupToolbars = state?.RestoreOpenGroupToolbars ?? _catalog.GroupToolbarOptions.RestoreOpenToolbars;
        AvoidGroupToolbarOverlapOnDrawingAreaChange = state?.AvoidGroupToolbarOverlapOnDrawingAreaChange
            ?? _catalog.GroupToolbarOptions.AvoidOverlapOnDrawingAreaChange;
        SpacingDensity = state?.SpacingDensity ?? _defaults.SpacingDensity;
        PositionMappingEnabled = state?.PositionMappingEnabled ?? _catalog.KeyboardNavigation.PositionMappingEnabledByDefault;
        var visible = state?.VisibleQuickSections ?? _defaults.DefaultVisibleQuickSections ?? new List<string>();
        var expanded = state?.ExpandedQuickSections ?? new List<string> { "favorites" };
        IsFavoritesSectionVisible = visible.Contains("favorites");
        IsRecentSectionVisible = visible.Contains("recent");
        IsFrequentSectionVisible = visible.Contains("frequent");
        IsFavoritesExpanded = expanded.Contains("favorites");
        IsRecentExpanded = expanded.Contains("recent");
        IsFrequentExpanded = expanded.Contains("frequent");
        OnPropertyChanged(nameof(ShowMainTasks));
        OnPropertyChanged(nameof(IsMainTaskAreaVisible));
        ApplyQuickCommandActivationSettings();
        RefreshQuickSections();
        _groupToolbarHost?.SetUserPreferences(RememberGroupToolbarLayout, RestoreOpenGroupToolbars,
            AvoidGroupToolbarOverlapOnDrawingAreaChange);
        _groupToolbarHost?.SetTitleBarVisible(ShowGroupToolbarTitleBar);
    }

    private void ConfigureGroupToolbars()
    {
        if (!IsGroupToolbarAvailable) return;
        var descriptors = _catalog.Categories
            .SelectMany(category => category.Groups
                .Where(group => !string.IsNullOrWhiteSpace(group.GroupId))
                .Select(group => GroupToolbarDescriptor.Create(category.CategoryId, group, _catalog.GroupToolbarOptions, IsDarkTheme)))
            .ToList();
        _groupToolbarHost.ConfigureCatalog(descriptors, RememberGroupToolbarLayout, RestoreOpenGroupToolbars,
            AvoidGroupToolbarOverlapOnDrawingAreaChange);
    }

    private void OnGroupToolbarCommandRequested(object? sender, GroupToolbarCommandRequestedEventArgs e)
    {
        var category = _catalog.Categories.FirstOrDefault(item => item.CategoryId == e.CategoryId);
        if (category is not null && category.CommandsById.TryGetValue(e.CommandId, out var button))
            ExecuteButton(button, category, false);
    }

    private void OnGroupToolbarVisibilityChanged(object? sender, GroupToolbarVisibilityChangedEventArgs e)
    {
        var group = _catalog.Categories.FirstOrDefault(item => item.CategoryId == e.CategoryId)?
            .Groups.FirstOrDefault(item => item.GroupId == e.GroupId);
        if (group is not null) group.IsToolbarVisible = e.IsVisible;
    }

    private void OnGroupToolbarWarningRaised(object? sender, GroupToolbarWarningEventArgs e)
    {
        _groupToolbarLayoutWarningVersion++;
        GroupToolbarLayoutFeedback = e.Message;
        ShowStatus(e.Message);
    }

    private void LoadAppearanceSettings()
    {
        try
        {
            _appearanceSettings = _appearanceSettingsStore.LoadSection<OperateWizardAppearanceSettings>(
                SettingsScope.User, OperateWizardAppearanceSettings.SectionKey) ?? new OperateWizardAppearanceSettings();
            _appearanceSettings.Normalize();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取操作向导外观设置失败");
            _appearanceSettingsLoadFailed = true;
            _appearanceSettings = new OperateWizardAppearanceSettings();
        }

        _selectedAccentScheme = OperateWizardAccentSchemes.Resolve(_appearanceSettings.AccentScheme, out var recognized);
        _accentSchemeRequiresRepair = !recognized && !_appearanceSettingsLoadFailed;
    }

    /// <summary>Pushes the kept appearance settings into the properties without reacting to each one.</summary>
    private void ApplyAppearanceSettings()
    {
        _isApplyingAppearanceSettings = true;
        try
        {
            FollowThemeTitleColor = _appearanceSettings.FollowThemeTitleColor;
            UseSolidGroupHeaders = _appearanceSettings.UseSolidGroupHeaders;
            ClickBackgroundStrength = _appearanceSettings.ClickBackgroundStrength;
            ClickMarkerWidth = _appearanceSettings.ClickMarkerWidth;
            CommandHintStyle = _appearanceSettings.HintStyle;
            _selectedAccentScheme = OperateWizardAccentSchemes.Resolve(_appearanceSettings.AccentScheme, out _);
        }
        finally
        {
            _isApplyingAppearanceSettings = false;
        }
        OnPropertyChanged(nameof(SelectedAccentScheme));
    }

    private OperateWizardAppearancePalette CreateAppearancePalette() => OperateWizardAppearancePalette.Create(
        IsDarkTheme, _selectedAccentScheme.Value, FollowThemeTitleColor, UseSolidGroupHeaders, ClickBackgroundStrength);

    /// <summary>
    /// Recolours every brush from the theme and accent; with persistPreferences a stored accent
    /// value that named no scheme is rewritten as the scheme in use.
    /// </summary>
    private void ApplyThemeColors(bool persistPreferences)
    {
        if (persistPreferences && _accentSchemeRequiresRepair)
        {
            _accentSchemeRequiresRepair = false;
            ChangeAppearance(settings => settings.AccentScheme = _selectedAccentScheme.Value);
            return;
        }

        _themePalette = OperateWizardThemePalette.Create(IsDarkTheme, _selectedAccentScheme.Value);
        MenuBackground = _themePalette.Background;
        SurfaceBackground = _themePalette.SurfaceBackground;
        MenuBorderBrush = _themePalette.Border;
        MenuInputBorderBrush = _themePalette.InputBorder;
        MenuTextForeground = _themePalette.TextPrimary;
        WarningIconBrush = _themePalette.WarningIcon;
        MenuSecondaryTextForeground = _themePalette.TextSecondary;
        MenuHeaderForeground = _themePalette.HeaderText;
        var palette = CreateAppearancePalette();
        MenuGroupHeaderBackground = palette.HeaderBackground;
        MenuGroupHeaderExpandedBackground = palette.HeaderExpandedBackground;
        MenuGroupHeaderHoverBackground = palette.HeaderHoverBackground;
        MenuGroupHeaderForeground = palette.HeaderForeground;
        MenuGroupHeaderAccentBrush = palette.HeaderAccent;
        MenuGroupHeaderFocusBrush = palette.HeaderFocus;
        ApplyRecentCommandColors(palette);
        ApplyGroupScrollBarThumbColor();
        _groupToolbarHost?.UpdateTheme(IsDarkTheme, _selectedAccentScheme.Value, FollowThemeTitleColor, UseSolidGroupHeaders);
    }

    private void ApplyRecentCommandColors(OperateWizardAppearancePalette palette)
    {
        MenuRecentCommandBackground = palette.RecentCommandBackground;
        MenuRecentCommandForeground = palette.RecentCommandForeground;
        MenuRecentCommandMarker = palette.RecentCommandMarker;
        MenuRecentCommandFocusBrush = palette.HeaderFocus;
        RecentCommandUsesLightIcons = palette.RecentCommandUsesLightIcons;
    }

    private void ApplyGroupScrollBarThumbColor()
    {
        GroupScrollBarThumbBrush = OperateWizardAppearancePalette.CreateScrollBarThumbBrush(
            _themePalette.InputBorder.Color, _themePalette.Accent.Color, ScrollBarAccentStrength);
    }

    partial void OnIsDarkThemeChanged(bool value) => ApplyThemeColors(persistPreferences: false);

    partial void OnFollowThemeTitleColorChanged(bool value)
    {
        if (!_isApplyingAppearanceSettings) ApplyThemeColors(persistPreferences: false);
    }

    partial void OnUseSolidGroupHeadersChanged(bool value)
    {
        if (!_isApplyingAppearanceSettings) ApplyThemeColors(persistPreferences: false);
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public void Dispose()
    {
        if (_disposed) return;
        CancelPositionSequence();
        _disposed = true;
        if (_groupToolbarHost is not null)
        {
            _groupToolbarHost.CommandRequested -= OnGroupToolbarCommandRequested;
            _groupToolbarHost.VisibilityChanged -= OnGroupToolbarVisibilityChanged;
            _groupToolbarHost.WarningRaised -= OnGroupToolbarWarningRaised;
            _groupToolbarHost.LayoutStateChanged -= OnGroupToolbarLayoutStateChanged;
        }
    }
}
