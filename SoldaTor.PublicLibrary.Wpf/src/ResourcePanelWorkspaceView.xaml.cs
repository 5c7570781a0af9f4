/*
 * Switches the panel workspace between two layouts. In the normal layout PreviewPane sits in a
 * small host above the scrolling specifications. In the expanded layout the same PreviewPane moves
 * into a larger host and the specifications are hidden. Each move clears the old host before
 * filling the new one, because an element can have only one parent. ShowSpecifications restores
 * the small layout and the saved scroll offset; it runs on toggling back, on choosing another
 * page, and when HasPreview becomes false.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Tabbed panel editor with an inline enlarged preview mode.
/// </summary>
public partial class ResourcePanelWorkspaceView : UserControl
{
    public static readonly DependencyProperty HasPreviewProperty =
        DependencyProperty.Register(
            nameof(HasPreview), typeof(bool), typeof(ResourcePanelWorkspaceView),
            new PropertyMetadata(false, (owner, args) =>
            {
                if (!(bool)args.NewValue)
                {
                    ((ResourcePanelWorkspaceView)owner).ShowSpecifications();
                }
            }));

    /// <summary>
    /// Height set in XAML, captured after InitializeComponent. Expanding sets the height to NaN, so
    /// this value is restored on collapse.
    /// </summary>
    private readonly double _smallPreviewHeight;
    /// <summary>
    /// Scroll position saved before expanding so that returning lands in the same place.
    /// </summary>
    private double _specificationOffset;

    public ResourcePanelWorkspaceView()
    {
        InitializeComponent();
        _smallPreviewHeight = PreviewViewport.Height;
    }

    public bool HasPreview
    {
        get => (bool)GetValue(HasPreviewProperty);
        set => SetValue(HasPreviewProperty, value);
    }

    private void OpenActions(object sender, RoutedEventArgs args)
    {
        var button = (Button)sender;
        // The button must carry a ContextMenu; it is anchored to the button before opening.
        button.ContextMenu!.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private void TogglePreviewSize(object sender, RoutedEventArgs args)
    {
        if (ExpandedPreview.Visibility == Visibility.Visible)
        {
            ShowSpecifications();
            return;
        }

        _specificationOffset = SpecificationsScroll.VerticalOffset;
        // Clears the small host first, because the same PreviewPane cannot be the content of two
        // hosts at once.
        SmallPreviewHost.Content = null;
        SpecificationsScroll.Visibility = Visibility.Collapsed;
        // NaN means automatic height, so the viewport fills the expanded area.
        PreviewViewport.Height = double.NaN;
        ExpandedPreviewHost.Content = PreviewPane;
        ExpandedPreview.Visibility = Visibility.Visible;
        PreviewSizeButton.Content = "返回常用规格";
    }

    private void PageChanged(object sender, SelectionChangedEventArgs args)
    {
        // Nested controls can bubble nested SelectionChanged notifications.
        // Only the panel workspace's own page selector may change this view.
        if (!ReferenceEquals(args.OriginalSource, Pages))
        {
            return;
        }
        // The null-conditional covers calls made before the page element exists; only leaving the
        // specifications page collapses the preview.
        if (SpecificationsPage?.IsSelected == false)
        {
            ShowSpecifications();
        }
    }

    private void ShowSpecifications()
    {
        // Does nothing when the preview is not expanded, or when the expanded panel does not exist
        // yet.
        if (ExpandedPreview?.Visibility != Visibility.Visible)
        {
            return;
        }
        ExpandedPreviewHost.Content = null;
        ExpandedPreview.Visibility = Visibility.Collapsed;
        PreviewViewport.Height = _smallPreviewHeight;
        PreviewSizeButton.Content = "放大预览";
        SmallPreviewHost.Content = PreviewPane;
        SpecificationsScroll.Visibility = Visibility.Visible;
        SpecificationsScroll.ScrollToVerticalOffset(_specificationOffset);
    }
}
