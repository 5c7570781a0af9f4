/*
 * A user control whose click handler opens a button's own context menu, anchored to that button.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceEditHeaderView : UserControl
{
    public ResourceEditHeaderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing if the sender isn't a Button or has no ContextMenu; PlacementTarget is set
    /// before IsOpen so the menu opens relative to the clicked button.
    /// </summary>
    private void OnMoreClick(object sender, RoutedEventArgs args)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }
}
