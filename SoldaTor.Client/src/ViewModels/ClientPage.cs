namespace SoldaTor.Client.ViewModels;

/// <summary>
/// The pages of the main window. Launch, PublicLibrary and MyCloud are home pages; Settings and
/// Profile return to the last home page.
/// </summary>
public enum ClientPage
{
    Launch,
    PublicLibrary,
    MyCloud,
    MyUploads,
    RecentProjects,
    Settings,
    Profile
}

/// <summary>The section shown on the settings page.</summary>
public enum SettingsSection
{
    Updates,
    CadIntegration
}

/// <summary>
/// What the close button does; stored as <c>UserSettings.CloseBehavior</c>: 0 ask, 1 minimize to
/// the tray, 2 exit.
/// </summary>
public enum CloseBehavior
{
    Ask = 0,
    MinimizeToTray = 1,
    Exit = 2
}

/// <summary>The state of the local CAD detection shown on the launch page.</summary>
public enum CadEnvironmentState
{
    NotChecked,
    Loading,
    Ready,
    Empty,
    Error
}

/// <summary>How a request to open a drawing ended.</summary>
public enum CadDrawingLaunchResult
{
    /// <summary>A new CAD process was started to open the drawing.</summary>
    Started,
    /// <summary>A running CAD already had the drawing open and switched to it.</summary>
    Activated,
    /// <summary>A running CAD accepted the drawing and opens it.</summary>
    HandedOff,
    /// <summary>Nothing was opened; the user has been told why.</summary>
    Failed
}
