// Stand-in for Wpf.Ui.Controls.TitleBar (Wpf.Ui is not served). The stand-in window keeps the
// native caption, so this control only carries the title the parts set and bind.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
