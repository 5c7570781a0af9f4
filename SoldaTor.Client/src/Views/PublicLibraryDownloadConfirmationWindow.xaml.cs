/*
 * Binds a download impact view model as this window's data context; the confirm handler sets
 * DialogResult to true, which closes a window opened with ShowDialog.
 */
using System.Windows;
using SoldaTor.Client.ViewModels;
using SoldaTor.UI.Wpf.Windows;

namespace SoldaTor.Client.Views;

/// <summary>
/// 公共库下载前的影响确认窗口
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
        DialogResult = true;
    }
}
