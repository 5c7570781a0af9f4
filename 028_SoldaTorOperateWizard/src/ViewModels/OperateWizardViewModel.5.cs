using System;
using System.Collections.Generic;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Abstractions;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.State;
using SoldaTor.OperateWizard.Usage;
using Alrato.Core.FsSettings;
using SoldaTor.OperateWizard.Theming;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    private readonly UserSettings _userSettings;
    /// <summary>
    /// Flag marking that the stored accent scheme needs to be rewritten.
    /// </summary>
    private bool _accentSchemeRequiresRepair;
    private readonly IScopedSettingsStore _appearanceSettingsStore;
    /// <summary>
    /// Set while stored appearance values are pushed into properties, so change handlers can tell a
    /// load apart from a user edit.
    /// </summary>
    private bool _isApplyingAppearanceSettings;

    [ObservableProperty]
    private bool _useSolidGroupHeaders;

    [ObservableProperty]
    private bool _recentCommandUsesLightIcons;

    [ObservableProperty]
    private bool _isDarkTheme;

    private OperateWizardAccentSchemeOption _selectedAccentScheme;

    private readonly OperateWizardCatalog _catalog;
    private readonly OperateWizardLayoutDefaults _defaults;
    private readonly IOperateWizardCommandDispatcher _dispatcher;
    private readonly IOperateWizardHostActions _hostActions;
    private readonly IOperateWizardGroupToolbarHost _groupToolbarHost;
    private readonly IOperateWizardSelectionSession _selectionSession;
    private readonly IOperateWizardClock _clock;
    private readonly ShortcutSettings _shortcutSettings;
    private readonly OperateWizardUserNavigationSession _navigation;
    private readonly OperateWizardUsagePolicy _usagePolicy;
    private readonly List<OperateWizardSelectionState> _validSelections;
    private bool _suppressCategorySelection;
    private bool _disposed;
    private string? _firstControl;
    private string? _secondControl;
    private CategoryModel _currentCategory = null!;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    private CommandViewMode _commandViewMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickListView))]
    [NotifyPropertyChangedFor(nameof(IsQuickGridView))]
    private CommandViewMode _quickCommandViewMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _showQuickToolbar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExtraCompactCommandSpacing))]
    [NotifyPropertyChangedFor(nameof(IsCompactCommandSpacing))]
    [NotifyPropertyChangedFor(nameof(IsStandardCommandSpacing))]
    [NotifyPropertyChangedFor(nameof(IsRelaxedCommandSpacing))]
    [NotifyPropertyChangedFor(nameof(IsExtraRelaxedCommandSpacing))]
    [NotifyPropertyChangedFor(nameof(GridCellSizeDip))]
    [NotifyPropertyChangedFor(nameof(GridCellHorizontalPitchDip))]
    [NotifyPropertyChangedFor(nameof(ListItemVerticalPitchDip))]
    [NotifyPropertyChangedFor(nameof(GridCellVerticalPitchDip))]
    [NotifyPropertyChangedFor(nameof(ListCommandButtonHeightDip))]
    [NotifyPropertyChangedFor(nameof(ListSeparatorHeightDip))]
    [NotifyPropertyChangedFor(nameof(GridSeparatorHeightDip))]
    [NotifyPropertyChangedFor(nameof(GridIconSizeDip))]
    [NotifyPropertyChangedFor(nameof(ListIconSizeDip))]
    private CommandSpacingDensity _spacingDensity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _isFavoritesSectionVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _isRecentSectionVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _isFrequentSectionVisible;

    [ObservableProperty]
    private bool _isRecentExpanded;

    [ObservableProperty]
    private bool _isFrequentExpanded;

    [ObservableProperty]
    private bool _isFavoritePickerOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMainAndQuick))]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    [NotifyPropertyChangedFor(nameof(SearchSummary))]
    [NotifyPropertyChangedFor(nameof(CanToggleFloatingGroupToolbar))]
    [NotifyCanExecuteChangedFor(nameof(ToggleFloatingGroupToolbarCommand))]
    private bool _isSearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchSummary))]
    private int _searchResultCount;

    [ObservableProperty]
    private string? _searchText;

    [ObservableProperty]
    private string? _statusMessage;
    private readonly OperateWizardPositionMappingSession _positionMapping;
    private bool _positionInputActive;
    private GroupModel? _temporarilyExpandedGroup;

    [ObservableProperty]
    private bool _positionMappingEnabled;

    private bool _quickCommandActivationEnabled;
    private string? _quickCommandActivationHostFeedback;
    private string? _quickCommandActivationFeedback;
    private RelayCommand? _toggleQuickCommandActivationCommand;
    private RelayCommand? _clearQuickCommandActivationShortcutCommand;
    /// <summary>
    /// Upper bound on the number of quick-command suggestions offered at once.
    /// </summary>
    private const int QuickCommandSuggestionLimit = 8;
    private int _groupToolbarLayoutWarningVersion;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteGroupToolbarLayoutProfileCommand))]
    private GroupToolbarLayoutProfile? _selectedGroupToolbarLayoutProfile;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateGroupToolbarLayoutProfileCommand))]
    private bool _isGroupToolbarLayoutReady;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoGroupToolbarLayoutApplicationCommand))]
    private bool _canUndoGroupToolbarLayoutApplication;

    /// <summary>
    /// True for Background and BackgroundAndMarker. Together with ShowClickMarker, this means
    /// BackgroundAndMarker turns on both visuals.
    /// </summary>
    public bool ShowClickBackground => CommandHintStyle is RecentCommandHintStyle.Background or RecentCommandHintStyle.BackgroundAndMarker;

    public bool ShowClickMarker => CommandHintStyle is RecentCommandHintStyle.Marker or RecentCommandHintStyle.BackgroundAndMarker;

    /// <summary>
    /// The new value is the negation of the currently displayed value. If a failed save left the
    /// display out of step with storage, the toggle flips from what the user sees.
    /// </summary>
    [RelayCommand]
    private void ToggleFollowThemeTitleColor() => ChangeAppearance(settings => settings.FollowThemeTitleColor = !FollowThemeTitleColor);

    [RelayCommand]
    private void ToggleSolidGroupHeaders() => ChangeAppearance(settings => settings.UseSolidGroupHeaders = !UseSolidGroupHeaders);

    /// <summary>
    /// Restores the built-in look: theme-following titles, non-solid headers, strength 14, marker
    /// width 2, and both background and marker hints. All of these go through one save, so a
    /// failure keeps every previous value.
    /// </summary>
    [RelayCommand]
    private void ResetAppearancePreferences() => ChangeAppearance(settings =>
    {
        settings.FollowThemeTitleColor = true;
        settings.UseSolidGroupHeaders = false;
        settings.ClickBackgroundStrength = 14;
        settings.ClickMarkerWidth = 2;
        settings.SetHintStyle(RecentCommandHintStyle.BackgroundAndMarker);
    });

    /// <summary>
    /// Called when a hint preview ends. It saves only if a slider value differs from the stored
    /// settings, which avoids a settings write for an unchanged preview.
    /// </summary>
    [RelayCommand]
    private void CommitCommandHintPreview()
    {
        if (ClickBackgroundStrength == _appearanceSettings.ClickBackgroundStrength && ClickMarkerWidth == _appearanceSettings.ClickMarkerWidth)
        {
            return;
        }

        // The empty update is enough, because the save path copies the current slider values into
        // the candidate.
        ChangeAppearance(_ => { });
    }

    /// <summary>
    /// Central write path for appearance changes: the candidate is a clone, so the live settings
    /// object is replaced only after the save succeeds. On failure the previous settings stay in
    /// effect and the user sees a status message instead of an exception.
    /// </summary>
    private void ChangeAppearance(Action<OperateWizardAppearanceSettings> update)
    {
        // The current slider values for click background strength and marker width are copied into
        // every candidate. This way, any appearance change also persists a hint preview the user
        // has adjusted but not yet committed.
        var candidate = _appearanceSettings.Clone();
        candidate.ClickBackgroundStrength = ClickBackgroundStrength;
        candidate.ClickMarkerWidth = ClickMarkerWidth;
        // The update runs after the slider values are copied, so an update that sets those fields,
        // such as reset, overrides the preview values.
        update(candidate);

        try
        {
            // Saved under the per-user, per-machine scope with a fixed section key. Changing the
            // key would make previously saved appearance settings unreachable.
            _appearanceSettingsStore.SaveSection(SettingsScope.UserMachine, "operateWizard.appearance", candidate);
            _appearanceSettings = candidate;
        }
        catch (Exception ex)
        {
            // 保存失败时保留调用前的内存值，避免 UI、设置和 ViewModel 分叉。
            Log.Error(ex, "保存操作向导标题与命令高亮设置失败");
            ShowStatus($"外观设置保存失败，操作已回滚：{ex.Message}");
        }

        // Runs whether or not the save succeeded. After a failure, this re-applies the kept
        // settings, so view-model properties drift back from any preview values.
        ApplyAppearanceSettings();
        // Persistence has already been attempted above, so the theme pass only recolors and must
        // not write preferences a second time.
        ApplyThemeColors(persistPreferences: false);
    }
}
