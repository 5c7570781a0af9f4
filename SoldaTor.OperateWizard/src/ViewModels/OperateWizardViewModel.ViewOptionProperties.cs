/*
 * Holds the wizard window's view-option settings as observable fields, which the toolkit's source
 * generator turns into public properties that raise PropertyChanged; some also notify the
 * view-state properties tied to them.
 */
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
    /// <summary>
    /// Changing the mode also raises notifications for IsListView and IsGridView, so controls bound
    /// to those flags refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    private CommandViewMode _commandViewMode;

    [ObservableProperty]
    private bool _autoCollapseUnpinnedGroups;

    /// <summary>
    /// Does the same for the quick area's IsQuickListView and IsQuickGridView.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickListView))]
    [NotifyPropertyChangedFor(nameof(IsQuickGridView))]
    private CommandViewMode _quickCommandViewMode;

    [ObservableProperty]
    private bool _quickAutoCollapseSections;

    /// <summary>
    /// Toggling this also notifies IsQuickAreaVisible, so bindings to it are re-evaluated.
    /// </summary>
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
}
