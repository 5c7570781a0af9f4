/*
 * Keeps a PasswordBox and the view model's Password in two-way sync by hand, and uses a flag so
 * that a write in one direction does not echo back. It also reacts to view-model changes. When a
 * captcha finishes loading and a test-account message is present, focus moves to the captcha box.
 * When password visibility is toggled, the window switches between the hidden and visible password
 * fields and swaps the eye icon. The root border's clip rectangle is resized on load and on every
 * size change.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SoldaTor.Client.Utils;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

/// <summary>
/// Interaction logic for LoginWindow.xaml
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Set while code writes PasswordBox.Password from the view model, so the PasswordChanged event
    /// this raises does not write the same value straight back.
    /// </summary>
    private bool _isSyncingPassword;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnWindowLoaded;
        SizeChanged += (_, _) => UpdateRootClip();

        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };

        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Copies a password the view model already held before the window loaded into the box; the
        // PropertyChanged subscription above only sees later changes.
        Loaded += (_, _) =>
        {
            if (DataContext is LoginViewModel vm && !string.IsNullOrEmpty(vm.Password))
            {
                PasswordBox.Password = vm.Password;
            }
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isSyncingPassword) return;

        if (DataContext is LoginViewModel vm)
        {
            vm.Password = PasswordBox.Password;
        }
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm &&
            vm.LoginCommand.CanExecute(this))
        {
            vm.LoginCommand.Execute(this);
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The cast relies on this handler being attached only to the LoginViewModel passed to the
        // constructor.
        var vm = (LoginViewModel)sender!;

        if (e.PropertyName == nameof(LoginViewModel.Password))
        {
            _isSyncingPassword = true;
            try
            {
                // Skips the write when the box already shows the value, which is the normal case
                // when the change started from the user typing in this box.
                if (PasswordBox.Password != vm.Password)
                    PasswordBox.Password = vm.Password;
            }
            finally
            {
                _isSyncingPassword = false;
            }
        }
        else if (e.PropertyName == nameof(LoginViewModel.IsCaptchaLoading) &&
                 !vm.IsCaptchaLoading &&
                 !string.IsNullOrEmpty(vm.TestAccountMessage))
        {
            // Focus is posted at Input priority rather than set directly, so it runs after the
            // higher-priority layout and binding work queued by the loading change.
            Dispatcher.BeginInvoke(new Action(() => CaptchaTextBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }
        else if (e.PropertyName == nameof(LoginViewModel.IsPasswordVisible))
        {
            _isSyncingPassword = true;
            try
            {
                // When the password becomes visible, the text box takes focus with the caret
                // placed after the last character. When it is hidden again, the box is refilled
                // from vm.Password before it takes focus, and the flag suppresses the echo.
                if (vm.IsPasswordVisible)
                {
                    PasswordTextBox.Focus();
                    PasswordTextBox.CaretIndex = PasswordTextBox.Text?.Length ?? 0;
                }
                else
                {
                    PasswordBox.Password = vm.Password;
                    PasswordBox.Focus();
                }

                // The icon is looked up by resource key through the window's resource chain, and
                // FindResource throws if a key cannot be found.
                TogglePasswordIcon.Source = (System.Windows.Media.ImageSource)FindResource(vm.IsPasswordVisible
                    ? "Lt.Icon.EyeClosed"
                    : "Lt.Icon.EyeOpen");
            }
            finally
            {
                _isSyncingPassword = false;
            }
        }
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRootClip();
    }

    private void UpdateRootClip()
    {
        // Before layout the border's actual size is zero, so the clip is set only once a real size
        // exists; a 420 by 560 border, for example, gets Rect(0, 0, 420, 560).
        if (RootClip == null || RootBorder == null || RootBorder.ActualWidth <= 0 || RootBorder.ActualHeight <= 0)
            return;

        RootClip.Rect = new Rect(0, 0, RootBorder.ActualWidth, RootBorder.ActualHeight);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            // Unsubscribing removes the view model's reference to this window in case the view
            // model outlives it.
            vm.PropertyChanged -= ViewModel_PropertyChanged;
        }

        base.OnClosed(e);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Close the entire application if login window is closed
        System.Windows.Application.Current.Shutdown();
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm &&
            vm.OpenRegisterCommand.CanExecute(this))
        {
            vm.OpenRegisterCommand.Execute(this);
        }
    }

    private void QQGroupHyperlink_Click(object sender, RoutedEventArgs e)
    {
        BrowserHelper.OpenExternalUrl(
            "https://qm.qq.com/cgi-bin/qm/qr?k=GROUP_KEY&jump_from=webapi&authKey=AUTH_KEY",
            "QQ群链接",
            "打开QQ群失败");
        // Marking the event handled stops the click from routing further up the element tree.
        e.Handled = true;
    }
}
