// Stand-in for the ColorPicker of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds (the
// toolkit is not served): the colour is typed as a name or #RRGGBB/#AARRGGBB and committed on Enter
// or focus loss; text that is no colour is marked as an input error.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit;

public class ColorPicker : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((ColorPicker)d).UpdateText()));

    /// <summary>Whether empty text is a valid (null) colour.</summary>
    public static readonly DependencyProperty AllowEmptyProperty =
        DependencyProperty.Register(nameof(AllowEmpty), typeof(bool), typeof(ColorPicker), new PropertyMetadata(false));

    public Color? SelectedColor
    {
        get => (Color?)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public bool AllowEmpty
    {
        get => (bool)GetValue(AllowEmptyProperty);
        set => SetValue(AllowEmptyProperty, value);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        Commit();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter) Commit();
    }

    private void Commit()
    {
        if (IsReadOnly) return;
        string text = Text.Trim();
        if (text.Length == 0 && AllowEmpty)
        {
            InputFeedback.Clear(this);
            SetCurrentValue(SelectedColorProperty, null);
            return;
        }
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(text);
            InputFeedback.Clear(this);
            SetCurrentValue(SelectedColorProperty, color);
            UpdateText();
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or NullReferenceException)
        {
            InputFeedback.SetError(this, text.Length == 0 ? "请输入颜色。" : "请输入颜色名称或 #RRGGBB / #AARRGGBB。");
        }
    }

    private void UpdateText() => SetCurrentValue(TextProperty, SelectedColor?.ToString() ?? string.Empty);
}
