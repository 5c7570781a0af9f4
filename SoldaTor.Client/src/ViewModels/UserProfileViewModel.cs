/*
 * Backs the user profile screen: it loads and saves profile fields through the API client, uploads
 * an avatar, changes the password and email, and handles logout and exit. Each command clears its
 * own message property first and reports success or the exception text there instead of
 * rethrowing. Password and email changes send the password SM2-encrypted under the configured
 * public key, pause briefly, then call NavigateToLoginAsync. That method clears the stored tokens
 * and replaces the main window with a new login window. The email-code countdown runs on a
 * threading timer and sends its UI updates through the dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using Alrato.Core.StdDot.GM;
using SoldaTor.Infrastructure.Config;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Serilog;

namespace SoldaTor.Client.ViewModels;

public partial class UserProfileViewModel : ObservableObject
{
    /// <summary>
    /// Used for every server call; NavigateToLoginAsync also registers an empty token on it so
    /// later calls go out unauthenticated.
    /// </summary>
    private readonly ILtClientApiClient _apiClient;
    /// <summary>
    /// Holds tokens, login source and saved account; assignments persist only once Save is called.
    /// </summary>
    private readonly UserSettings _settings;

    // ---------------- 用户资料 ----------------
    [ObservableProperty]
    private long _userId;

    [ObservableProperty]
    private string? _nickName;

    [ObservableProperty]
    private string? _phone;

    [ObservableProperty]
    private string? _emailDisplay;

    [ObservableProperty]
    private string? _avatarUrl;

    [ObservableProperty]
    private bool _isProfileLoading;

    /// <summary>
    /// Shared by load, save and avatar upload, so whichever of them writes last decides what the
    /// user sees.
    /// </summary>
    [ObservableProperty]
    private string? _profileMessage = string.Empty;

    // ---------------- 修改密码 ----------------
    [ObservableProperty]
    private string? _oldPassword = string.Empty;

    [ObservableProperty]
    private string? _newPassword = string.Empty;

    [ObservableProperty]
    private string? _confirmNewPassword = string.Empty;

    [ObservableProperty]
    private bool _isChangingPassword;

    [ObservableProperty]
    private string? _changePasswordMessage = string.Empty;

    // ---------------- 更换邮箱 ----------------
    [ObservableProperty]
    private string? _changeEmailStep = "verify";

    [ObservableProperty]
    private string? _emailPassword = string.Empty;

    [ObservableProperty]
    private string? _newEmail = string.Empty;

    [ObservableProperty]
    private string? _newEmailCode = string.Empty;

    [ObservableProperty]
    private bool _isSendingEmailCode;

    /// <summary>
    /// Goes false as soon as a send starts and comes back true only in the send failure path or
    /// when the countdown reaches zero.
    /// </summary>
    [ObservableProperty]
    private bool _canSendEmailCode = true;

    [ObservableProperty]
    private string? _sendEmailCodeButtonText = "发送验证码";

    [ObservableProperty]
    private bool _isChangingEmail;

    [ObservableProperty]
    private string? _changeEmailMessage = string.Empty;

    // ---------------- 验证码倒计时 ----------------
    private Timer? _emailCodeTimer;
    /// <summary>
    /// Seconds left before resending is allowed; decremented on the timer's thread-pool thread.
    /// </summary>
    private int _emailCountdown;

    // ---------------- 头像原始值（相对路径），保存时使用 ----------------
    private string? _avatar;

    public UserProfileViewModel(ILtClientApiClient apiClient, UserSettings userSettings)
    {
        _apiClient = apiClient;
        _settings = userSettings;
    }

    #region 加载用户信息

    [RelayCommand]
    private async Task LoadUserInfoAsync()
    {
        IsProfileLoading = true;
        ProfileMessage = string.Empty;
        try
        {
            var result = await _apiClient.GetUserInfoAsync();
            // Matches only a non-null result with Code 200 and non-null Data; any other response
            // shows the server's Msg, or the fallback text when Msg is null.
            if (result is { Code: 200, Data: { } data })
            {
                UserId = data.Id;
                NickName = data.NickName;
                Phone = data.Phone;
                EmailDisplay = data.Email;
                // The raw relative path is kept for saving, and AvatarUrl is only for display; for
                // example, "img/a.png" becomes "{DefaultServerUrl}/img/a.png", and a blank path
                // yields null.
                _avatar = data.Avatar;
                AvatarUrl = !string.IsNullOrWhiteSpace(_avatar)
                    ? $"{LtServerConfig.DefaultServerUrl}/{_avatar}"
                    : null;
            }
            else
            {
                ProfileMessage = result.Msg ?? "获取用户信息失败";
            }
        }
        catch (Exception ex)
        {
            Log.Warning("加载用户信息失败: {Message}", ex.Message);
            ProfileMessage = $"加载失败：{ex.Message}";
        }
        finally
        {
            // Runs on success, failure and exception alike, so the loading indicator never stays
            // on.
            IsProfileLoading = false;
        }
    }
    #endregion

    #region 保存用户信息

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        ProfileMessage = string.Empty;
        try
        {
            // Built from the current bound values, so unsaved edits are sent; the avatar goes as
            // the raw relative path rather than the display URL, and the email value also fills
            // RealName and Account.
            var request = new UserProfileRequest
            {
                Id = UserId,
                RealName = EmailDisplay,
                NickName = NickName,
                Account = EmailDisplay,
                Phone = Phone,
                Avatar = _avatar,
                Email = EmailDisplay
            };
            var result = await _apiClient.UpdateUserProfileAsync(request);
            // Any exception raised here or by the call above ends up in the catch below as the
            // shown message.
            result.Validate();
            ProfileMessage = "保存成功";
        }
        catch (Exception ex)
        {
            Log.Warning("保存资料失败: {Message}", ex.Message);
            ProfileMessage = $"保存失败：{ex.Message}";
        }
    }
    #endregion

    #region 上传头像
    [RelayCommand]
    private async Task UploadAvatarAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so both null and false count as cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The file stream stays open until the whole try block finishes, including the profile
            // save.
            using var stream = File.OpenRead(dialog.FileName);
            var fileName = Path.GetFileName(dialog.FileName);
            var result = await _apiClient.UploadAvatarAsync(stream, fileName);
            result.Validate();
            _avatar = result.Data?.Url;
            AvatarUrl = !string.IsNullOrWhiteSpace(_avatar)
                ? $"{LtServerConfig.DefaultServerUrl}/{_avatar}"
                : null;
            // Writes the new avatar path into the profile. SaveProfileAsync catches its own
            // errors, so this await does not throw, and the next line replaces any message it set.
            await SaveProfileAsync();
            ProfileMessage = "头像上传成功";
        }
        catch (Exception ex)
        {
            Log.Warning("上传头像失败: {Message}", ex.Message);
            ProfileMessage = $"上传失败：{ex.Message}";
        }
    }

    #endregion

    #region 修改密码
    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        ChangePasswordMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(OldPassword))
        {
            ChangePasswordMessage = "请输入当前密码";
            return;
        }
        // Whitespace-only input is rejected before Length is read; "abc12" (5 chars) fails,
        // "abc123" passes.
        if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 6)
        {
            ChangePasswordMessage = "新密码长度不能少于 6 位";
            return;
        }
        // Ordinal string comparison; NewPassword is known non-empty here, so an empty confirmation
        // fails.
        if (NewPassword != ConfirmNewPassword)
        {
            ChangePasswordMessage = "两次输入的新密码不一致";
            return;
        }
        IsChangingPassword = true;
        try
        {
            // Both passwords are encrypted with the configured public key, so the request never
            // carries plaintext.
            var request = new ChangePasswordRequest
            {
                PasswordOld = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, OldPassword),
                PasswordNew = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, NewPassword)
            };
            var result = await _apiClient.ChangePasswordAsync(request);
            result.Validate();
            ChangePasswordMessage = "密码修改成功，即将跳转到登录页";
            // Clears the bound password fields before the pause and navigation, so the entered
            // values don't stay on screen.
            NewPassword = ConfirmNewPassword = string.Empty;
            OldPassword = string.Empty;
            // A 1.2-second pause keeps the success message visible before the window is replaced.
            await Task.Delay(1200);
            await NavigateToLoginAsync();
        }
        catch (Exception ex)
        {
            Log.Warning("修改密码失败: {Message}", ex.Message);
            ChangePasswordMessage = $"修改失败：{ex.Message}";
        }
        finally
        {
            IsChangingPassword = false;
        }
    }
    #endregion

    #region 变更邮箱
    [RelayCommand]
    private async Task SendChangeEmailCodeAsync()
    {
        ChangeEmailMessage = string.Empty;
        // The pattern forbids whitespace anywhere, so an address with spaces around it fails here
        // despite the later Trim.
        if (!IsValidEmail(NewEmail))
        {
            ChangeEmailMessage = "请输入有效的新邮箱地址";
            return;
        }
        IsSendingEmailCode = true;
        // Disabled before the await so a second click can't send another request while this one is
        // pending.
        CanSendEmailCode = false;
        try
        {
            var result = await _apiClient.SendChangeEmailCodeAsync(NewEmail.Trim());
            result.Validate();
            StartEmailCodeCountdown();
        }
        catch (Exception ex)
        {
            Log.Warning("发送邮箱验证码失败: {Message}", ex.Message);
            ChangeEmailMessage = $"发送失败：{ex.Message}";
            CanSendEmailCode = true;
            SendEmailCodeButtonText = "发送验证码";
        }
        finally
        {
            // Only the sending flag is reset here; after a success, CanSendEmailCode is left to
            // the countdown.
            IsSendingEmailCode = false;
        }
    }
    [RelayCommand]
    private async Task ConfirmChangeEmailAsync()
    {
        ChangeEmailMessage = string.Empty;
        // Checks run in order (password, address, code), and the first failure is the only message
        // shown.
        if (string.IsNullOrWhiteSpace(EmailPassword))
        {
            ChangeEmailMessage = "请输入当前密码";
            return;
        }
        if (!IsValidEmail(NewEmail))
        {
            ChangeEmailMessage = "请输入有效的新邮箱地址";
            return;
        }
        if (string.IsNullOrWhiteSpace(NewEmailCode))
        {
            ChangeEmailMessage = "请输入邮箱验证码";
            return;
        }
        IsChangingEmail = true;
        try
        {
            var request = new ChangeEmailRequest
            {
                Password = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, EmailPassword),
                NewEmail = NewEmail.Trim(),
                NewEmailCode = NewEmailCode.Trim()
            };
            var result = await _apiClient.ChangeEmailAsync(request);
            result.Validate();
            ChangeEmailMessage = "邮箱修改成功，即将跳转到登录页";
            // Stores the new address as the saved account and persists it before navigation clears
            // the session.
            _settings.SavedAccount = NewEmail.Trim();
            _settings.Save();
            await Task.Delay(1200);
            await NavigateToLoginAsync();
        }
        catch (Exception ex)
        {
            Log.Warning("更换邮箱失败: {Message}", ex.Message);
            ChangeEmailMessage = $"更换失败：{ex.Message}";
        }
        finally
        {
            IsChangingEmail = false;
        }
    }
    #endregion

    #region 退出登录
    [RelayCommand]
    private async Task LogoutAsync()
    {
        var confirm = MessageBox.Show("确定要退出登录吗？", "退出登录",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        await NavigateToLoginAsync();
    }
    /// <summary>
    /// 跳转登录页：主窗口关闭，仅保留登录窗口。
    /// 清除保存的 token；若当前源是手动登录，则清除保存的账号密码。
    /// </summary>
    private async Task NavigateToLoginAsync()
    {
        // If this returns false, nothing is cleared and the user stays signed in.
        if (!await App.TryLeavePublicLibraryAsync())
        {
            return;
        }

        try
        {
            // 当前是手动登录时，清除保存的账号密码
            if (_settings.CurrentLoginSource == LoginSource.Email)
            {
                // Saved credentials are removed only for an email login; other sources keep
                // theirs.
                Utils.LoginCredentialManager.Clear();
            }

            // 清除 token
            _settings.AccessToken = null;
            _settings.RefreshToken = null;

            _settings.CurrentLoginSource = LoginSource.None;

            // Persists the cleared tokens so the session doesn't survive a restart.
            _settings.Save();

            // 更新 API 客户端的令牌
            _apiClient.RegisterToken(string.Empty);

            // 更新菜单栏状态
            var mainVm = Ioc.Default.GetRequiredService<MainWindowViewModel>();
            mainVm.RefreshLoginState();

            var loginVm = Ioc.Default.GetRequiredService<LoginViewModel>();
            var loginWindow = new Views.LoginWindow(loginVm);

            // Runs synchronously on the UI thread. The login window becomes MainWindow and is
            // shown before the old window closes, so under WPF's default shutdown mode the
            // application keeps a window open throughout.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var previous = Application.Current.MainWindow;
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                if (previous is Views.MainWindow main)
                {
                    main.CloseAfterLogout();
                } else {
                    // 兜底：非 MainWindow 时直接关闭
                    previous?.Close();
                }
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the UI may be partly switched while the settings are
            // already cleared.
            Log.Warning("跳转登录页失败: {Message}", ex.Message);
        }
    }
    #endregion

    #region 退出系统
    [RelayCommand]
    private async Task ExitAppAsync()
    {
        var confirm = MessageBox.Show("确定要退出系统吗？", "退出系统",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        if (!await App.TryLeavePublicLibraryAsync())
        {
            return;
        }
        // Switches to explicit shutdown mode before calling Shutdown, so exit doesn't depend on
        // which windows are open.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Application.Current.Shutdown();
    }
    #endregion

    #region 辅助方法
    private void StartEmailCodeCountdown()
    {
        // Trace: it starts at 60, the first tick after 1 s gives 59, and the 60th tick reaches 0,
        // so resending is re-enabled about 60 s after a successful send.
        _emailCountdown = 60;
        SendEmailCodeButtonText = $"{_emailCountdown}s 后重发";
        // Disposes any earlier timer so two countdowns can't both decrement the shared counter.
        _emailCodeTimer?.Dispose();
        _emailCodeTimer = new Timer(_ =>
        {
            // The callback runs on a thread-pool thread, so every bound property change goes
            // through Dispatcher.Invoke.
            _emailCountdown--;
            if (_emailCountdown <= 0)
            {
                _emailCodeTimer?.Dispose();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CanSendEmailCode = true;
                    SendEmailCodeButtonText = "重新发送";
                });
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
                SendEmailCodeButtonText = $"{_emailCountdown}s 后重发");
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }
    #endregion
}
