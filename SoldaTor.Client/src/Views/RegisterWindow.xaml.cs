/*
 * Registration window that copies password box contents into the view model by hand and forwards
 * button clicks to its commands. It also lets the custom title bar drag the window.
 */
using System.Windows;
using System.Windows.Input;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

/// <summary>
/// RegisterWindow.xaml 的交互逻辑
/// </summary>
public partial class RegisterWindow : Window
{
    public RegisterWindow(RegisterViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // 监听标题栏鼠标按下事件
        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Each change copies the whole current password, so the view model receives the latest
        // text after every keystroke.
        if (DataContext is RegisterViewModel vm)
        {
            vm.Password = PasswordBox.Password;
        }
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is RegisterViewModel vm)
        {
            vm.ConfirmPassword = ConfirmPasswordBox.Password;
        }
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        // The window itself is passed as the command parameter to both CanExecute and Execute.
        if (DataContext is RegisterViewModel vm && vm.RegisterCommand.CanExecute(this))
        {
            vm.RegisterCommand.Execute(this);
        }
    }

    private void BackToLoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is RegisterViewModel vm && vm.BackToLoginCommand.CanExecute(this))
        {
            vm.BackToLoginCommand.Execute(this);
        }
        else
        {
            // If the view model is missing or back-to-login can't run, the window simply closes,
            // so the button still does something.
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
