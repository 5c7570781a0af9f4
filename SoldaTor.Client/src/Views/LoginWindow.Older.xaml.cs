/*
 * Code-behind for the borderless login window. It keeps the masked PasswordBox and the view
 * model's Password in step in both directions, switches between masked and plain password entry,
 * shows placeholders while fields are empty, and clips the root border to its current size. The
 * _isSyncingPassword flag is shared between the view-model listener and the PasswordChanged
 * handler, so writing the box from the view model does not echo back into it. The view-model
 * subscription made in the constructor is removed in OnClosed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using SoldaTor.Client.Utils;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// True while code is writing the password box from the view model; PasswordBox_PasswordChanged
    /// returns early during that time, so the half-applied value is not written back.
    /// </summary>
    private bool _isSyncingPassword;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Loaded is subscribed twice: this handler sets the clip once actual sizes exist, and the
        // one below seeds the password box.
        Loaded += OnWindowLoaded;
        SizeChanged += (_, _) => UpdateRootClip();
        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        };
        // The account placeholder is visible only while the text is null or empty.
        AccountTextBox.TextChanged += (_, _) =>
            AccountPlaceholder.Visibility =
                string.IsNullOrEmpty(AccountTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        PasswordBox.PasswordChanged += (_, _) => UpdatePasswordPlaceholder();
        PasswordTextBox.TextChanged += (_, _) => UpdatePasswordPlaceholder();
        // This subscription keeps the view model holding a reference to the window until OnClosed
        // removes it.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Copies a password already present in the view model into the masked box once the window
        // has loaded; an empty value leaves the box untouched.
        Loaded += (_, _) =>
        {
            if (DataContext is LoginViewModel vm && !string.IsNullOrEmpty(vm.Password))
            {
                PasswordBox.Password = vm.Password;
            }
        };
    }

    /// <summary>
    /// 将 PasswordBox 的值同步到 ViewModel.Password（单向，从 UI 到 VM）。
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isSyncingPassword)
        {
            return;
        }

        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.Password = PasswordBox.Password;
        }
    }

    /// <summary>
    /// 触发登录命令，由 UI 层直接调用以保证命令触发。
    /// </summary>
    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel &&
            viewModel.LoginCommand.CanExecute(this))
        {
            viewModel.LoginCommand.Execute(this);
        }
    }

    /// <summary>
    /// Only Password, IsPasswordVisible and IsCaptchaLoading are handled; the cast assumes the
    /// sender is always the LoginViewModel subscribed in the constructor.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var viewModel = (LoginViewModel)sender!;
        if (e.PropertyName == nameof(LoginViewModel.Password))
        {
            _isSyncingPassword = true;
            try
            {
                // Rewrites the box only when it holds a different value, so a change that came
                // from typing in the box is not applied to it again.
                if (PasswordBox.Password != viewModel.Password)
                {
                    PasswordBox.Password = viewModel.Password;
                }
            }
            finally
            {
                _isSyncingPassword = false;
            }

            UpdatePasswordPlaceholder();
        }
        else if (e.PropertyName == nameof(LoginViewModel.IsPasswordVisible))
        {
            // The flag also covers this branch, because switching back to masked entry rewrites
            // PasswordBox.Password from the view model.
            _isSyncingPassword = true;
            try
            {
                if (viewModel.IsPasswordVisible)
                {
                    PasswordTextBox.Focus();
                    // Moves the caret to the end of the visible text; a null Text counts as length
                    // 0.
                    PasswordTextBox.CaretIndex = PasswordTextBox.Text?.Length ?? 0;
                }
                else
                {
                    PasswordBox.Password = viewModel.Password;
                    PasswordBox.Focus();
                }

                // Uses the closed-eye resource while the password is visible and the open-eye
                // resource while it is hidden.
                TogglePasswordIcon.Source = (ImageSource?)FindResource(
                    viewModel.IsPasswordVisible
                        ? "Lt.Icon.EyeClosed"
                        : "Lt.Icon.EyeOpen");
            }
            finally
            {
                _isSyncingPassword = false;
            }
        }
        else if (e.PropertyName == nameof(LoginViewModel.IsCaptchaLoading)
                 && !viewModel.IsCaptchaLoading
                 && !string.IsNullOrEmpty(viewModel.TestAccountMessage))
        {
            // Runs only after captcha loading has just finished and a test-account message is set.
            // Focus is deferred at Input priority so it runs after the current property-change
            // notification has been handled.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                CaptchaTextBox.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void UpdatePasswordPlaceholder()
    {
        // The masked box is checked through SecurePassword length and the plain box through Text;
        // the placeholder hides if either one is non-empty.
        var hasPassword = PasswordBox.SecurePassword.Length > 0
            || !string.IsNullOrEmpty(PasswordTextBox.Text);
        PasswordPlaceholder.Visibility = hasPassword ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRootClip();
    }

    private void UpdateRootClip()
    {
        // Skipped until layout has produced positive sizes. For example, a 420×560 border yields
        // the clip Rect(0, 0, 420, 560).
        if (RootClip == null || RootBorder == null || RootBorder.ActualWidth <= 0 || RootBorder.ActualHeight <= 0)
        {
            return;
        }

        RootClip.Rect = new Rect(0, 0, RootBorder.ActualWidth, RootBorder.ActualHeight);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        base.OnClosed(e);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing the login window ends the whole application, not only this window.
        Application.Current.Shutdown();
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel &&
            viewModel.OpenRegisterCommand.CanExecute(this))
        {
            viewModel.OpenRegisterCommand.Execute(this);
        }
    }

    private void QQGroupHyperlink_Click(object sender, RoutedEventArgs e)
    {
        BrowserHelper.OpenExternalUrl(
            "https://qm.qq.com/cgi-bin/qm/qr?k=GROUP_KEY_PLACEHOLDER&jump_from=webapi&authKey=AUTH_KEY_PLACEHOLDER",
            "QQ群链接",
            "打开QQ群失败",
            true);
        // Marks the click as handled so it stops routing further up the element tree.
        e.Handled = true;
    }
}
