using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.OperateWizard.Abstractions;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.State;
using SoldaTor.OperateWizard.Theming;
using SoldaTor.OperateWizard.Usage;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    private readonly OperateWizardCatalog _catalog;
    private readonly OperateWizardLayoutDefaults _defaults;
    private readonly IOperateWizardCommandDispatcher _dispatcher;
    private readonly IOperateWizardHostActions _hostActions;
    private readonly Action _toggleCadToolbox;
    private readonly IOperateWizardGroupToolbarHost _groupToolbarHost;
    private readonly IOperateWizardSelectionSession _selectionSession;
    private readonly IOperateWizardClock _clock;
    private readonly Alrato.Core.FsSettings.UserSettings _userSettings;
    private readonly Alrato.Core.FsSettings.ShortcutSettings _shortcutSettings;
    private readonly Alrato.Core.FsSettings.IScopedSettingsStore _appearanceSettingsStore;
    private readonly OperateWizardUserNavigationSession _navigation;
    private readonly OperateWizardUsagePolicy _usagePolicy;
    private readonly List<OperateWizardSelectionState> _validSelections;
    private bool _suppressCategorySelection;
    private bool _disposed;
    private string _firstControl;
    private string _secondControl;
    private CategoryModel _currentCategory;

    [ObservableProperty] private bool _followThemeTitleColor;
    [ObservableProperty] private bool _useSolidGroupHeaders;
    [ObservableProperty] private bool _isDarkTheme;
    private bool _accentSchemeRequiresRepair;
    private OperateWizardAccentSchemeOption _selectedAccentScheme;
    private bool _appearanceSettingsLoadFailed;
    private bool _isApplyingAppearanceSettings;
    [ObservableProperty] private int _scrollBarAccentStrength;
    [ObservableProperty] private bool _recentCommandUsesLightIcons;

    public const double CategoryComboBoxArrowWidthDip = 22;

    /// <summary>
    /// Only levels 1, 2, 4 and 5 have their own labels. Level 3 and any other value fall back to
    /// the standard label.
    /// </summary>
    public string ScrollBarThumbWidthLabel => ScrollBarThumbWidthLevel switch
    {
        1 => "细",
        2 => "较细",
        4 => "较宽",
        5 => "宽",
        _ => "标准"
    };

    public Thickness GroupScrollBarThumbPadding
    {
        get
        {
            // Levels 1 to 5 give side padding of 5 down to 1, so a higher level leaves a wider
            // thumb. For example, level 2 gives a padding of 4.
            var lateralPadding = 6 - ScrollBarThumbWidthLevel;
            return new Thickness(lateralPadding, 2, lateralPadding, 2);
        }
    }

    /// <summary>
    /// BackgroundAndMarker enables both this flag and ShowClickMarker, so the two flags can be true
    /// together.
    /// </summary>
    public bool ShowClickBackground => CommandHintStyle is RecentCommandHintStyle.Background or RecentCommandHintStyle.BackgroundAndMarker;

    public bool ShowClickMarker => CommandHintStyle is RecentCommandHintStyle.Marker or RecentCommandHintStyle.BackgroundAndMarker;

    [RelayCommand]
    private void ToggleFollowThemeTitleColor()
    {
        // The new value is the inverse of the value currently shown. The change goes through
        // ChangeAppearance, and the property is not assigned here.
        ChangeAppearance(settings => settings.FollowThemeTitleColor = !FollowThemeTitleColor);
    }

    [RelayCommand]
    private void ToggleSolidGroupHeaders()
    {
        // The new value is the inverse of the value currently shown. The change goes through
        // ChangeAppearance, and the property is not assigned here.
        ChangeAppearance(settings => settings.UseSolidGroupHeaders = !UseSolidGroupHeaders);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    private CommandViewMode _commandViewMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickListView))]
    [NotifyPropertyChangedFor(nameof(IsQuickGridView))]
    private CommandViewMode _quickCommandViewMode;

    /// <summary>
    /// IsQuickAreaVisible depends on this flag, the three section flags and IsSearching. Each of
    /// them must notify it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _showQuickToolbar;

    /// <summary>
    /// Every size derived from the density is listed here. A new derived size needs its own entry,
    /// or the view keeps the old value after the density changes.
    /// </summary>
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

    /// <summary>
    /// Starting or ending a search re-evaluates whether the floating group toolbar command can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMainAndQuick))]
    [NotifyPropertyChangedFor(nameof(IsMainTaskAreaVisible))]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    [NotifyPropertyChangedFor(nameof(SearchSummary))]
    [NotifyPropertyChangedFor(nameof(CanToggleFloatingGroupToolbar))]
    [NotifyCanExecuteChangedFor(nameof(ToggleFloatingGroupToolbarCommand))]
    private bool _isSearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchSummary))]
    private int _searchResultCount;

    [ObservableProperty] private string _searchText;

    [ObservableProperty] private string _statusMessage;

    private readonly OperateWizardPositionMappingSession _positionMapping;
    private bool _positionInputActive;
    private GroupModel _temporarilyExpandedGroup;

    [ObservableProperty] private bool _positionMappingEnabled;

    private bool _quickCommandActivationEnabled;
    private string _quickCommandActivationHostFeedback;
    private string _quickCommandActivationFeedback;
    private RelayCommand _toggleQuickCommandActivationCommand;
    private RelayCommand _clearQuickCommandActivationShortcutCommand;

    private const int QuickCommandSuggestionLimit = 8;
    private int _groupToolbarLayoutWarningVersion;

    /// <summary>
    /// The apply, update, rename and delete commands depend on a profile being selected. Their
    /// availability is refreshed whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroupToolbarLayoutProfileCommand),
        nameof(UpdateGroupToolbarLayoutProfileCommand), nameof(RenameGroupToolbarLayoutProfileCommand),
        nameof(DeleteGroupToolbarLayoutProfileCommand))]
    private GroupToolbarLayoutProfile _selectedGroupToolbarLayoutProfile;

    /// <summary>
    /// Apply and update appear in both lists because they need a selected profile and a ready
    /// layout.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveGroupToolbarLayoutProfileCommand),
        nameof(ApplyGroupToolbarLayoutProfileCommand), nameof(UpdateGroupToolbarLayoutProfileCommand))]
    private bool _isGroupToolbarLayoutReady;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoGroupToolbarLayoutApplicationCommand))]
    private bool _canUndoGroupToolbarLayoutApplication;
}
