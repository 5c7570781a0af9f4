// Stand-in for Wpf.Ui.Controls.FluentWindow (Wpf.Ui is not served): a WPF window carrying the
// backdrop, corner and title-bar settings the parts set. The stand-in keeps the native frame and
// caption: it draws no backdrop and installs no custom chrome.
using System.Windows;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
}

public enum WindowCornerPreference
{
    Default,
}

public class FluentWindow : Window
{
    public static readonly DependencyProperty WindowBackdropTypeProperty =
        DependencyProperty.Register(
            nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(WindowBackdropType.None, OnBackdropTypeChanged));

    public static readonly DependencyProperty WindowCornerPreferenceProperty =
        DependencyProperty.Register(
            nameof(WindowCornerPreference), typeof(WindowCornerPreference), typeof(FluentWindow),
            new PropertyMetadata(WindowCornerPreference.Default));

    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(
            nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false));

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    public WindowCornerPreference WindowCornerPreference
    {
        get => (WindowCornerPreference)GetValue(WindowCornerPreferenceProperty);
        set => SetValue(WindowCornerPreferenceProperty, value);
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    /// <summary>The native frame is kept, so there is no chrome to apply.</summary>
    protected void SetWindowChrome()
    {
    }

    /// <summary>No backdrop is drawn by the stand-in; the chrome is reapplied.</summary>
    protected virtual void OnBackdropTypeChanged(WindowBackdropType oldValue, WindowBackdropType newValue) =>
        SetWindowChrome();

    private static void OnBackdropTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FluentWindow)d).OnBackdropTypeChanged((WindowBackdropType)e.OldValue, (WindowBackdropType)e.NewValue);
}
