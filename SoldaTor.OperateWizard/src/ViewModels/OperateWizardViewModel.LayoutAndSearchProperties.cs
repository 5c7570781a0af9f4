/*
 * Holds the wizard's layout, quick-section, search and group-toolbar profile state as observable
 * fields, plus the change hooks for several appearance values. The generated properties raise
 * change notifications for the computed properties and commands that depend on them, so bindings
 * and CanExecute stay current. The appearance hooks clamp out-of-range input by writing the
 * corrected value back. That write re-enters the same hook, so the follow-up work runs once, with
 * the valid value. Edits to search text or position mapping cancel any pending position sequence.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Spacing density feeds every spacing flag and size or pitch value listed here, so a change to
    /// it notifies each of them and bound layouts recompute.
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
    private CommandSpacingDensity _spacingDensity = CommandSpacingDensity.Standard;

    /// <summary>
    /// Each of the three section-visibility flags notifies IsQuickAreaVisible, which depends on all
    /// of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _isFavoritesSectionVisible = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _isRecentSectionVisible = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickAreaVisible))]
    private bool _isFrequentSectionVisible = true;

    [ObservableProperty]
    private bool _isFavoritesExpanded = true;

    [ObservableProperty]
    private bool _isRecentExpanded = true;

    [ObservableProperty]
    private bool _isFrequentExpanded = true;

    [ObservableProperty]
    private bool _isFavoritePickerOpen;

    /// <summary>
    /// Search mode changes which areas show, the summary text and whether the floating toolbar
    /// toggle may run, so that command's CanExecute is queried again.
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

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusMessage = "就绪";

    [ObservableProperty]
    private bool _positionMappingEnabled;

    /// <summary>
    /// The selected profile gates apply, update, rename and delete; the change hook below copies
    /// its name into GroupToolbarLayoutName.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteGroupToolbarLayoutProfileCommand))]
    private GroupToolbarLayoutProfile? _selectedGroupToolbarLayoutProfile;

    /// <summary>
    /// The typed name gates save and rename.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameGroupToolbarLayoutProfileCommand))]
    private string _groupToolbarLayoutName = OperateWizardState.DefaultGroupToolbarLayoutProfileName;

    /// <summary>
    /// Readiness gates save, apply and update.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroupToolbarLayoutProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateGroupToolbarLayoutProfileCommand))]
    private bool _isGroupToolbarLayoutReady;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoGroupToolbarLayoutApplicationCommand))]
    private bool _canUndoGroupToolbarLayoutApplication;

    [ObservableProperty]
    private string _groupToolbarLayoutFeedback = "状态：当前组条未自定义";

    partial void OnClickBackgroundStrengthChanged(int value)
    {
        // While _isApplyingAppearanceSettings is set, these hooks do nothing, so values written
        // while settings are being applied don't trigger further palette work.
        if (_isApplyingAppearanceSettings)
        {
            return;
        }

        int normalized = Math.Max(1, Math.Min(100, value));
        // Example: 150 is clamped to 100 and written back. That write re-enters this hook with
        // 100, which is in range and applies the palette. The return stops the palette from being
        // applied a second time.
        if (normalized != value)
        {
            ClickBackgroundStrength = normalized;
            return;
        }

        ApplyRecentCommandColors(CreateAppearancePalette());
    }

    partial void OnCommandHintStyleChanged(RecentCommandHintStyle value)
    {
        if (_isApplyingAppearanceSettings)
        {
            return;
        }

        // A value outside the enum, such as a cast integer, is replaced by the hint style stored
        // in _appearanceSettings. That write re-enters this hook with a defined value.
        if (!Enum.IsDefined(typeof(RecentCommandHintStyle), value))
        {
            CommandHintStyle = _appearanceSettings.HintStyle;
            return;
        }

        ChangeAppearance(settings => settings.SetHintStyle(value));
    }

    partial void OnClickMarkerWidthChanged(int value)
    {
        if (_isApplyingAppearanceSettings)
        {
            return;
        }

        // The width is kept within 1 to 6, so 0 becomes 1. This hook does nothing further once the
        // value is valid.
        int normalized = Math.Max(1, Math.Min(6, value));
        if (normalized != value)
        {
            ClickMarkerWidth = normalized;
        }
    }

    partial void OnScrollBarThumbWidthLevelChanged(int value)
    {
        // Unlike the hooks above, this one has no guard for settings being applied, and its
        // clamping is delegated to the settings type.
        int normalized = OperateWizardAppearanceSettings.ClampScrollBarThumbWidthLevel(value);
        if (normalized != value)
        {
            ScrollBarThumbWidthLevel = normalized;
        }
    }

    partial void OnScrollBarAccentStrengthChanged(int value)
    {
        int normalized = OperateWizardAppearanceSettings.ClampScrollBarAccentStrength(value);
        // The thumb color is applied again only on the pass whose value is already in range.
        if (normalized != value)
        {
            ScrollBarAccentStrength = normalized;
            return;
        }

        ApplyGroupScrollBarThumbColor();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Any edit to the search text cancels a pending position sequence and refreshes the
        // mapping state.
        CancelPositionSequence();
        NotifyPositionMappingChanged();
        // Blanking the text while searching ends the search. Non-blank text does not start a
        // search here.
        if (IsSearching && string.IsNullOrWhiteSpace(value))
        {
            ClearSearchCore();
        }
    }

    partial void OnPositionMappingEnabledChanged(bool value)
    {
        CancelPositionSequence();
        NotifyPositionMappingChanged();
    }

    partial void OnSelectedGroupToolbarLayoutProfileChanged(GroupToolbarLayoutProfile? value)
    {
        // Clearing the selection leaves GroupToolbarLayoutName as it was, so a typed name
        // survives.
        if (value != null)
        {
            GroupToolbarLayoutName = value.Name;
        }
    }
}
