/*
 * Exposes a title, a description and an icon as dependency properties, so that markup using this
 * placeholder control can set, style or bind them; the code-behind holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldaTor.Client.Views;

public partial class ComingSoonView : UserControl
{
    /// <summary>
    /// Title falls back to a fixed default text when it is never set, while Description defaults to
    /// an empty string and Icon, registered without metadata, to null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ComingSoonView),
            new PropertyMetadata("功能即将开放"));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(ComingSoonView),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(ImageSource),
            typeof(ComingSoonView));

    public ComingSoonView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These wrappers only forward to GetValue and SetValue because XAML setters and bindings write
    /// the dependency property directly, so any extra logic placed here would be skipped.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public ImageSource? Icon
    {
        get => (ImageSource?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
