/*
 * Code-behind for the password-reset window. The view model arrives through the constructor and
 * becomes the DataContext. Both password boxes are copied into it on every change, and the reset
 * and back buttons are forwarded to its commands after a CanExecute check. Dragging the custom
 * title bar moves the window.
 */
using System.Windows;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

public partial class ForgotPasswordWindow : Window
{
    public ForgotPasswordWindow(ForgotPasswordViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove needs the left mouse button to be pressed, so the handler confirms that
            // before calling it.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        };
    }

    /// <summary>
    /// 将新密码框值绑定到 ViewModel.Password。
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so the value is pushed by hand; if the DataContext
        // is no longer this view model, the change is ignored.
        if (DataContext is ForgotPasswordViewModel viewModel)
        {
            viewModel.Password = PasswordBox.Password;
        }
    }

    /// <summary>
    /// 将确认新密码框值绑定到 ViewModel.ConfirmPassword。
    /// </summary>
    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ForgotPasswordViewModel viewModel)
        {
            viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        }
    }

    /// <summary>
    /// 触发重置密码命令。
    /// </summary>
    private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ForgotPasswordViewModel viewModel &&
            viewModel.ResetPasswordCommand.CanExecute(this))
        {
            viewModel.ResetPasswordCommand.Execute(this);
        }
    }

    /// <summary>
    /// 返回登录窗口。
    /// </summary>
    private void BackToLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // If the context is not the expected view model, or the back command refuses to run, the
        // window simply closes instead.
        if (DataContext is ForgotPasswordViewModel viewModel &&
            viewModel.BackToLoginCommand.CanExecute(this))
        {
            viewModel.BackToLoginCommand.Execute(this);
        }
        else
        {
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
