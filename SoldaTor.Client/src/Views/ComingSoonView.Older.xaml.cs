/*
 * Code-behind for a placeholder control that exposes Title, Description and Icon as dependency
 * properties, so XAML can set or bind them. Each CLR property only wraps GetValue and SetValue, so
 * bindings, styles and direct assignments all go through the registered property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldaTor.Client.Views;

public partial class ComingSoonView : UserControl
{
    /// <summary>
    /// When nothing sets Title, it falls back to the default text registered here, so the control
    /// still shows a heading when used without arguments.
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

    /// <summary>
    /// Icon is registered without metadata, so it defaults to null; the getter casts to a nullable
    /// ImageSource to cover that case.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(ImageSource),
            typeof(ComingSoonView));

    public ComingSoonView()
    {
        InitializeComponent();
    }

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
