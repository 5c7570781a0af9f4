/*
 * Contract for a host that manages group toolbars. It raises events for command requests,
 * visibility changes, warnings and layout-state changes, and it exposes calls to toggle, close
 * all, reset and theme the toolbars. Named layout profiles can be saved, updated, renamed, deleted
 * and applied, and the last application can be undone; each of these reports success as a bool.
 * ConfigureCatalog takes the toolbar descriptors together with the same three preference flags
 * that SetUserPreferences changes on their own.
 */
using System.Collections.Generic;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardGroupToolbarHost
{
    event System.EventHandler<GroupToolbarCommandRequestedEventArgs> CommandRequested;
    event System.EventHandler<GroupToolbarVisibilityChangedEventArgs> VisibilityChanged;
    event System.EventHandler<GroupToolbarWarningEventArgs> WarningRaised;
    event System.EventHandler LayoutStateChanged;

    bool CanCaptureLayout { get; }

    bool CanUndoLayoutApplication { get; }

    IReadOnlyList<GroupToolbarLayoutProfile> GetLayoutProfiles();

    bool SaveLayoutProfile(string name);

    bool UpdateLayoutProfile(string id);

    bool RenameLayoutProfile(string id, string name);

    bool DeleteLayoutProfile(string id);

    bool ApplyLayoutProfile(string id);

    bool UndoLayoutApplication();

    bool IsVisible(string categoryId, string groupId);

    void Toggle(GroupToolbarDescriptor descriptor);

    void CloseAll();

    void ConfigureCatalog(
        IReadOnlyList<GroupToolbarDescriptor> descriptors,
        bool rememberLayout,
        bool restoreOpenToolbars,
        bool avoidOverlapOnDrawingAreaChange);

    void SetUserPreferences(
        bool rememberLayout,
        bool restoreOpenToolbars,
        bool avoidOverlapOnDrawingAreaChange);

    void ResetLayout();

    void UpdateTheme(
        bool isDarkTheme,
        int accentSchemeValue,
        bool followThemeTitleColor,
        bool useSolidGroupHeaders);

    void SetTitleBarVisible(bool isVisible);
}
