/*
 * A XAML-defined summary view with one bindable flag, ShowPreviewActions, which defaults to true
 * when nothing sets it.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceFileSummaryView : UserControl
{
    /// <summary>
    /// Registered without a change callback, so only bindings in the markup react to it.
    /// </summary>
    public static readonly DependencyProperty ShowPreviewActionsProperty =
        DependencyProperty.Register(
            nameof(ShowPreviewActions), typeof(bool),
            typeof(ResourceFileSummaryView), new PropertyMetadata(true));

    public bool ShowPreviewActions
    {
        get => (bool)GetValue(ShowPreviewActionsProperty);
        set => SetValue(ShowPreviewActionsProperty, value);
    }

    public ResourceFileSummaryView() => InitializeComponent();
}
