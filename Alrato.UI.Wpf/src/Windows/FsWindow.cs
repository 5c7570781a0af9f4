using Wpf.Ui.Controls;

namespace Alrato.UI.Wpf.Windows;

/// <summary>
/// FsLib window based on Wpf.Ui.FluentWindow, so the native title bar, snap layout and resize
/// behaviour are preserved. Backdrops and corner styles are set through Wpf.Ui's properties.
/// </summary>
public class FsWindow : FluentWindow
{
    public FsWindow()
    {
        // Keep the plain DWM frame; another backdrop remains one property change away.
        WindowBackdropType = WindowBackdropType.None;
        WindowCornerPreference = WindowCornerPreference.Default;
        ExtendsContentIntoTitleBar = true;
    }

    /// <summary>
    /// Keep the native FluentWindow backdrop hook, but never let it replace the plain
    /// DWM backdrop when None is selected.
    /// </summary>
    protected override void OnBackdropTypeChanged(
        WindowBackdropType oldValue,
        WindowBackdropType newValue)
    {
        // A None-to-None notification only reapplies the window chrome and skips the base backdrop
        // handling. Every other transition goes to the base.
        if (oldValue == WindowBackdropType.None && newValue == WindowBackdropType.None)
            SetWindowChrome();
        else base.OnBackdropTypeChanged(oldValue, newValue);
    }
}
