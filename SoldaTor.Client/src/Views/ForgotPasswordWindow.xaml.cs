/*
 * Connects a password-reset window to its view model and lets the custom title bar drag the
 * window. PasswordBox.Password is not a dependency property and cannot be bound, so both password
 * boxes are copied into the view model by hand. The button handlers run the view model's commands
 * only when CanExecute allows, and pass the window itself as the parameter.
 */
using System.Windows;
using System.Windows.Input;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

/// <summary>
/// Interaction logic for ForgotPasswordWindow.xaml
/// </summary>
public partial class ForgotPasswordWindow : Window
{
    public ForgotPasswordWindow(ForgotPasswordViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // DragMove only works while the left button is held down, so the handler checks which
        // button changed before calling it.
        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ForgotPasswordViewModel vm)
            vm.Password = PasswordBox.Password;
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ForgotPasswordViewModel vm)
            vm.ConfirmPassword = ConfirmPasswordBox.Password;
    }

    private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ForgotPasswordViewModel vm &&
            vm.ResetPasswordCommand.CanExecute(this))
        {
            vm.ResetPasswordCommand.Execute(this);
        }
    }

    /// <summary>
    /// If the data context is not the expected view model or the back command refuses, the window
    /// simply closes instead.
    /// </summary>
    private void BackToLoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ForgotPasswordViewModel vm &&
            vm.BackToLoginCommand.CanExecute(this))
        {
            vm.BackToLoginCommand.Execute(this);
            return;
        }

        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
