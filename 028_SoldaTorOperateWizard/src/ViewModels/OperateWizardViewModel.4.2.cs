using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.ViewModels;

/// <summary>
/// 与操作插件向导主窗口绑定的 ViewModel。
/// </summary>
public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    private CommandViewMode _commandViewMode;

    [ObservableProperty]
    private bool _autoCollapseUnpinnedGroups;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickListView))]
    [NotifyPropertyChangedFor(nameof(IsQuickGridView))]
    private CommandViewMode _quickCommandViewMode;

    [ObservableProperty]
    private bool _quickAutoCollapseSections;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _showQuickToolbar;

    [ObservableProperty]
    private bool _showGroupToolbar;

    [ObservableProperty]
    private bool _showGroupToolbarTitleBar;

    [ObservableProperty]
    private bool _rememberGroupToolbarLayout;

    [ObservableProperty]
    private bool _restoreOpenGroupToolbars;

    [ObservableProperty]
    private bool _avoidGroupToolbarOverlapOnDrawingAreaChange;

    /// <summary>
    /// Every pixel size and spacing check computed from density is listed here. A new derived size
    /// needs an attribute too, or the view keeps the old size.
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

    /// <summary>
    /// The toolbar flag, the section flags and the search flag all notify IsQuickAreaVisible.
    /// </summary>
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
    private bool _isFavoritesExpanded;

    [ObservableProperty]
    private bool _isRecentExpanded;

    [ObservableProperty]
    private bool _isFrequentExpanded;

    [ObservableProperty]
    private bool _isFavoritePickerOpen;

    /// <summary>
    /// Searching changes what several derived values and the floating toolbar command report. Any
    /// new property computed from this flag needs its own attribute here, or its bindings keep the
    /// old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMainAndQuick))]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    [NotifyPropertyChangedFor(nameof(SearchSummary))]
    [NotifyPropertyChangedFor(nameof(CanToggleFloatingGroupToolbar))]
    [NotifyCanExecuteChangedFor(nameof(ToggleFloatingGroupToolbarCommand))]
    private bool _isSearching;

    /// <summary>
    /// The summary combines this count with the search flag, so both notify it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchSummary))]
    private int _searchResultCount;

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _positionMappingEnabled;

    /// <summary>
    /// Changing the selection makes the four profile commands re-query CanExecute, so their buttons
    /// enable or disable with the current selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteGroupToolbarLayoutProfileCommand))]
    private GroupToolbarLayoutProfile _selectedGroupToolbarLayoutProfile;
}
