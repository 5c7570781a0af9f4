/*
 * Shows a WPF dialog whose bindings read the given download impact model, and closes it reporting
 * confirmation when the confirm handler runs.
 */
using SoldaTor.Client.ViewModels;
using SoldaTor.UI.Wpf.Windows;
using System.Windows;

namespace SoldaTor.Client.Views;

/// <summary>
/// Interaction logic for PublicLibraryDownloadConfirmationWindow.xaml
/// </summary>
public partial class PublicLibraryDownloadConfirmationWindow : LtClientWindow
{
    public PublicLibraryDownloadConfirmationWindow(PublicLibraryDownloadImpactViewModel model)
    {
        InitializeComponent();
        DataContext = model;
    }

    private void ConfirmDownload(object sender, RoutedEventArgs args)
    {
        // Closes a window opened with ShowDialog, which then returns true.
        DialogResult = true;
    }
}
