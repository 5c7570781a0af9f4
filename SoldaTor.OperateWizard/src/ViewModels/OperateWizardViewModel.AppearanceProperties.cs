/*
 * Holds the wizard's appearance settings as observable fields. The CommunityToolkit source
 * generator turns each [ObservableProperty] field into a public property that raises
 * PropertyChanged when it is set to a different value, so bindings refresh. Brush fields start
 * from a CreateFrozenBrush call on a matching default color. Two integer fields start from default
 * level constants, and the rest begin at their type's zero value. NotifyPropertyChangedFor
 * attributes also raise notifications for properties derived from these fields, so bindings on
 * those update as well.
 */
using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.OperateWizard.Search;
using SoldaTor.OperateWizard.State;
using SoldaTor.OperateWizard.Views;
using ToolGood.Words.Pinyin;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Switching the hint style also notifies ShowClickBackground and ShowClickMarker, so bindings
    /// on both re-read after every style change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClickBackground))]
    [NotifyPropertyChangedFor(nameof(ShowClickMarker))]
    private RecentCommandHintStyle _commandHintStyle;

    [ObservableProperty]
    private int _clickMarkerWidth;

    /// <summary>
    /// Starts at DefaultScrollBarThumbWidthLevel rather than zero. Each change notifies
    /// ScrollBarThumbWidthLabel and GroupScrollBarThumbPadding, keeping the label and padding in
    /// step with the level.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScrollBarThumbWidthLabel))]
    [NotifyPropertyChangedFor(nameof(GroupScrollBarThumbPadding))]
    private int _scrollBarThumbWidthLevel = DefaultScrollBarThumbWidthLevel;

    [ObservableProperty]
    private int _scrollBarAccentStrength = DefaultScrollBarAccentStrength;

    /// <summary>
    /// Each brush field is created once per instance from its default color. Only assigning a new
    /// brush through the generated property raises a notification.
    /// </summary>
    [ObservableProperty]
    private SolidColorBrush _groupScrollBarThumbBrush = CreateFrozenBrush(DefaultGroupScrollBarThumbColor);

    [ObservableProperty]
    private SolidColorBrush _menuGroupHeaderBackground = CreateFrozenBrush(DefaultMenuGroupHeaderBackgroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuGroupHeaderExpandedBackground = CreateFrozenBrush(DefaultMenuGroupHeaderExpandedBackgroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuGroupHeaderHoverBackground = CreateFrozenBrush(DefaultMenuGroupHeaderHoverBackgroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuGroupHeaderForeground = CreateFrozenBrush(DefaultMenuGroupHeaderForegroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuGroupHeaderAccentBrush = CreateFrozenBrush(DefaultMenuGroupHeaderAccentColor);

    [ObservableProperty]
    private SolidColorBrush _menuGroupHeaderFocusBrush = CreateFrozenBrush(DefaultMenuGroupHeaderFocusColor);

    [ObservableProperty]
    private SolidColorBrush _menuRecentCommandBackground = CreateFrozenBrush(DefaultMenuRecentCommandBackgroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuRecentCommandForeground = CreateFrozenBrush(DefaultMenuRecentCommandForegroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuRecentCommandMarker = CreateFrozenBrush(DefaultMenuRecentCommandMarkerColor);

    [ObservableProperty]
    private SolidColorBrush _menuRecentCommandFocusBrush = CreateFrozenBrush(DefaultMenuRecentCommandFocusColor);

    [ObservableProperty]
    private bool _recentCommandUsesLightIcons;

    /// <summary>
    /// Zero until assigned. Each change notifies CategoryComboBoxWidth, GroupHeaderFontSize and
    /// EmptyStateFontSize, so sizes derived from the font refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CategoryComboBoxWidth))]
    [NotifyPropertyChangedFor(nameof(GroupHeaderFontSize))]
    [NotifyPropertyChangedFor(nameof(EmptyStateFontSize))]
    private int _fontSize;

    /// <summary>
    /// Zero until assigned. Each change notifies the three DIP-sized list metrics derived from row
    /// height.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListCommandButtonHeightDip))]
    [NotifyPropertyChangedFor(nameof(ListItemVerticalPitchDip))]
    [NotifyPropertyChangedFor(nameof(ListSeparatorHeightDip))]
    private int _rowHeight;

    /// <summary>
    /// Setting this raises only its own notification. No brush field here is linked to it by
    /// attribute.
    /// </summary>
    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private SolidColorBrush _menuBackground = CreateFrozenBrush(DefaultMenuBackgroundColor);

    [ObservableProperty]
    private SolidColorBrush _surfaceBackground = CreateFrozenBrush(DefaultSurfaceBackgroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuBorderBrush = CreateFrozenBrush(DefaultMenuBorderColor);

    [ObservableProperty]
    private SolidColorBrush _menuInputBorderBrush = CreateFrozenBrush(DefaultMenuInputBorderColor);

    [ObservableProperty]
    private SolidColorBrush _menuTextForeground = CreateFrozenBrush(DefaultMenuTextForegroundColor);

    [ObservableProperty]
    private SolidColorBrush _warningIconBrush = CreateFrozenBrush(DefaultWarningIconColor);

    [ObservableProperty]
    private SolidColorBrush _menuSecondaryTextForeground = CreateFrozenBrush(DefaultMenuSecondaryTextForegroundColor);

    [ObservableProperty]
    private SolidColorBrush _menuHeaderForeground = CreateFrozenBrush(DefaultMenuHeaderForegroundColor);
}
