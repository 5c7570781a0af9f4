/*
 * Part of the wizard view model that holds the injected catalog, dispatcher, host, clock and
 * settings collaborators, along with the selection, navigation, appearance and quick-command
 * state. The scroll bar width level feeds both a display label and the thumb padding. The command
 * hint style feeds two visibility flags. The toggle commands send their setting changes through
 * ChangeAppearance instead of setting the properties directly.
 */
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

    private bool _accentSchemeRequiresRepair;
    private OperateWizardAccentSchemeOption _selectedAccentScheme;
    private bool _appearanceSettingsLoadFailed;
    private bool _isApplyingAppearanceSettings;

    public const double CategoryComboBoxArrowWidthDip = 22;

    /// <summary>
    /// Levels 1, 2, 4 and 5 each have their own label. Any other value, including 3, uses the
    /// default branch.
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
            // Lateral padding shrinks as the level grows: level 2 gives Thickness(4, 2, 4, 2), and
            // level 5 gives Thickness(1, 2, 1, 2).
            var lateralPadding = 6 - ScrollBarThumbWidthLevel;
            return new Thickness(lateralPadding, 2, lateralPadding, 2);
        }
    }

    /// <summary>
    /// BackgroundAndMarker turns on both this flag and ShowClickMarker. Any style not listed in
    /// either pattern turns on neither.
    /// </summary>
    public bool ShowClickBackground => CommandHintStyle is RecentCommandHintStyle.Background or RecentCommandHintStyle.BackgroundAndMarker;

    public bool ShowClickMarker => CommandHintStyle is RecentCommandHintStyle.Marker or RecentCommandHintStyle.BackgroundAndMarker;

    [RelayCommand]
    private void ToggleFollowThemeTitleColor()
    {
        // The lambda stores the negation of the view model's current property value, so each
        // invocation flips the saved setting.
        ChangeAppearance(settings => settings.FollowThemeTitleColor = !FollowThemeTitleColor);
    }

    [RelayCommand]
    private void ToggleSolidGroupHeaders()
    {
        // This follows the same pattern as the title colour toggle: the current
        // UseSolidGroupHeaders value is inverted and written through ChangeAppearance.
        ChangeAppearance(settings => settings.UseSolidGroupHeaders = !UseSolidGroupHeaders);
    }

    private readonly OperateWizardPositionMappingSession _positionMapping;
    private bool _positionInputActive;
    private GroupModel _temporarilyExpandedGroup;

    private bool _quickCommandActivationEnabled;
    private string _quickCommandActivationHostFeedback;
    private string _quickCommandActivationFeedback;
    private RelayCommand _toggleQuickCommandActivationCommand;
    private RelayCommand _clearQuickCommandActivationShortcutCommand;

    private const int QuickCommandSuggestionLimit = 8;
    private int _groupToolbarLayoutWarningVersion;
}
