// Stand-in for Wpf.Ui.Controls.TextBox (Wpf.Ui is not served): a WPF TextBox with the clear-button
// switches the parts use.
using System.Windows;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    /// <summary>Whether a clear button may be offered at all.</summary>
    public static readonly DependencyProperty ClearButtonEnabledProperty =
        DependencyProperty.Register(
            nameof(ClearButtonEnabled), typeof(bool), typeof(TextBox), new PropertyMetadata(true));

    /// <summary>Whether the clear button is shown now: enabled, focused and with text to clear.</summary>
    public static readonly DependencyProperty ShowClearButtonProperty =
        DependencyProperty.Register(
            nameof(ShowClearButton), typeof(bool), typeof(TextBox), new PropertyMetadata(false));

    public bool ClearButtonEnabled
    {
        get => (bool)GetValue(ClearButtonEnabledProperty);
        set => SetValue(ClearButtonEnabledProperty, value);
    }

    public bool ShowClearButton
    {
        get => (bool)GetValue(ShowClearButtonProperty);
        protected set => SetValue(ShowClearButtonProperty, value);
    }

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        UpdateClearButton();
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
        base.OnGotFocus(e);
        UpdateClearButton();
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        UpdateClearButton();
    }

    private void UpdateClearButton() =>
        SetCurrentValue(ShowClearButtonProperty,
            ClearButtonEnabled && IsKeyboardFocusWithin && Text.Length > 0);
}
