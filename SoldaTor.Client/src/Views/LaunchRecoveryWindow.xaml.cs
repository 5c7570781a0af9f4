/*
 * Shows a modal recovery window for a LaunchRecoveryViewModel; the view model's LaunchSucceeded
 * event closes it with a true result, and ShowRecovery reports the view model's Launched flag.
 */
namespace SoldaTor.Client.Views;

using SoldaTor.Client.ViewModels;
using SoldaTor.UI.Wpf.Windows;
using System;
using System.Linq;
using System.Windows;

public partial class LaunchRecoveryWindow : LtClientWindow
{
    internal LaunchRecoveryWindow(LaunchRecoveryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.LaunchSucceeded += OnLaunchSucceeded;

        // Unsubscribing on close stops the view model's event from keeping this window referenced.
        Closed += (_, _) =>
        {
            viewModel.LaunchSucceeded -= OnLaunchSucceeded;
        };
    }

    private void OnLaunchSucceeded(object? sender, EventArgs args)
    {
        // In WPF, setting DialogResult closes the modal window and ends ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// Modally shows the recovery window. Must be called from the UI thread.
    /// </summary>
    internal static bool ShowRecovery(LaunchRecoveryViewModel viewModel)
    {
        // Prefers the active window and falls back to MainWindow.
        var owner =
            Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current?.MainWindow;
        var window = new LaunchRecoveryWindow(viewModel);
        // WPF refuses an owner window that has never been shown.
        if (owner?.IsVisible == true)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
        // The result comes from the view model, not from ShowDialog.
        return viewModel.Launched;
    }
}
