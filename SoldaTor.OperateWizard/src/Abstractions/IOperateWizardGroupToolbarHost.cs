/*
 * Contract for the host of floating group toolbars. Command, visibility, warning and layout-change
 * events flow out to the caller. The layout-profile methods save, update, rename, delete, apply
 * and undo named layouts and return a bool result. Callers can check CanCaptureLayout and
 * CanUndoLayoutApplication first.
 */
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardGroupToolbarHost
{
    event EventHandler<GroupToolbarCommandRequestedEventArgs>? CommandRequested;

    event EventHandler<GroupToolbarVisibilityChangedEventArgs>? VisibilityChanged;

    event EventHandler<GroupToolbarWarningEventArgs>? WarningRaised;

    event EventHandler? LayoutStateChanged;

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

    /// <summary>
    /// Takes the toolbar descriptors together with the same three layout preferences that
    /// SetUserPreferences accepts alone.
    /// </summary>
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
