using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using SoldaTor.Client.ViewModels;
using SoldaTor.Client.Views;

namespace SoldaTor.Client.Utils;

/// <summary>Leaves a login window for the main window after a successful login.</summary>
public static class LoginNavigation
{
    public static void OpenMainWindow(Window? currentWindow = null)
    {
        var viewModel = Ioc.Default.GetRequiredService<MainWindowViewModel>();
        viewModel.RefreshLoginState();
        (Application.Current as App)?.ApplyPendingNavigation(viewModel);
        var mainWindow = new MainWindow(viewModel);
        // The main window becomes current before the login window closes, so closing it never
        // leaves the application without a window.
        Application.Current.MainWindow = mainWindow;
        mainWindow.Show();
        mainWindow.Activate();
        currentWindow?.Close();
    }
}
