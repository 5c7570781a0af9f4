using System.Windows;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

/// <summary>
/// The legacy QQ group login: shows the state of the group check run by its view model, which
/// closes this window once the main window is open.
/// </summary>
public partial class QQLoginWindow : Window
{
    public QQLoginWindow(QQLoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
