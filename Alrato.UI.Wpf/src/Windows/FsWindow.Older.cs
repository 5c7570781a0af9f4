using System.Windows;
using Wpf.Ui.Controls;

namespace Alrato.UI.Wpf.Windows;

/// <summary>
/// Base window with client title bar using WPFUI.
/// </summary>
public class FsWindow : FluentWindow
{
    /// <summary>
    /// Starts with no backdrop and content drawn into the title bar area, so the caption comes from
    /// FsTitleBar in the client area.
    /// </summary>
    public FsWindow()
    {
        WindowBackdropType = WindowBackdropType.None;
        WindowCornerPreference = WindowCornerPreference.Default;
        ExtendsContentIntoTitleBar = true;
    }

    protected override void OnBackdropTypeChanged(WindowBackdropType oldValue, WindowBackdropType newValue)
    {
        // A None-to-None change still reapplies the window chrome, so the caption area stays
        // extended without going through the base backdrop handling.
        if (oldValue == WindowBackdropType.None && newValue == WindowBackdropType.None)
        {
            // When the backdrop stays 'None', only reapply the window chrome
            SetWindowChrome();
        }
        else
            base.OnBackdropTypeChanged(oldValue, newValue);
    }
}
