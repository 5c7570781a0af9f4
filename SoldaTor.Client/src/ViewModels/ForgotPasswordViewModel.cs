/*
 * Runs a forgot-password form. The send-code command checks the account, asks the API for an email
 * reset code, and on success starts a 60-second timer that relabels the send button each second
 * and re-enables it at zero. The reset command checks the code and the passwords, encrypts the new
 * password, submits it, and closes the supplied window 1.5 s after success. The timer field is
 * shared by both commands: starting a countdown replaces it, and a successful reset or going back
 * to login disposes it.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.HttpApi.Models;
using SoldaTor.HttpApi;
using System.Windows;
using System.Threading;

namespace SoldaTor.Client.ViewModels;

/// <summary>
/// ForgotPasswordViewModel - 忘记密码 ViewModel
/// </summary>
public partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly ILtClientApiClient _apiClient;
    /// <summary>
    /// Holds only the current countdown timer. StartCountdown replaces it, and it is disposed when
    /// the count ends, after a successful reset, or on BackToLogin.
    /// </summary>
    private Timer? _countdownTimer;
    /// <summary>
    /// Counts the seconds left before a resend. It is decremented inside the timer callback on a
    /// thread-pool thread, not on the UI thread.
    /// </summary>
    private int _countdown = 0;

    [ObservableProperty]
    private string _account;

    [ObservableProperty]
    private string _code;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private string _confirmPassword;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _successMessage;

    [ObservableProperty]
    private bool _isResetting;

    [ObservableProperty]
    private bool _isSendingCode;

    /// <summary>
    /// Stays false from a send click until the request fails or the countdown reaches zero.
    /// </summary>
    [ObservableProperty]
    private bool _canSendCode;

    [ObservableProperty]
    private string _sendCodeButtonText;

    /// <summary>
    /// Initializes a new instance of <see cref="ForgotPasswordViewModel"/>.
    /// </summary>
    public ForgotPasswordViewModel(ILtClientApiClient apiClient)
    {
        _apiClient = apiClient;
        _account = string.Empty;
        _code = string.Empty;
        _password = string.Empty;
        _confirmPassword = string.Empty;
        _errorMessage = string.Empty;
        _successMessage = string.Empty;
        _canSendCode = true;
        _sendCodeButtonText = "发送验证码";
    }

    #region Commands

    /// <summary>
    /// 发送验证码
    /// </summary>
    [RelayCommand]
    private async Task SendCodeAsync()
    {
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(Account))
        {
            ErrorMessage = "请输入账号";
            return;
        }

        IsSendingCode = true;
        // Cleared before the await, so the flag stays false through the request and, on success,
        // through the countdown that follows.
        CanSendCode = false;

        try
        {
            var request = new SendResetCodeRequest
            {
                Email = Account.Trim(),
                Channel = "Email"
            };

            var response = await _apiClient.SendResetCodeAsync(request);
            // Any exception from the call or from Validate goes to the catch, which restores the
            // button so the user can retry at once.
            response.Validate();

            // 开始倒计时
            StartCountdown();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("发送重置密码验证码失败: {Message}", ex.Message);
            ErrorMessage = "发送失败：" + ex.Message;
            CanSendCode = true;
            SendCodeButtonText = "发送验证码";
        }
        finally
        {
            IsSendingCode = false;
        }
    }

    /// <summary>
    /// 重置密码
    /// </summary>
    [RelayCommand]
    private async Task ResetPasswordAsync(Window window)
    {
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(Account))
        {
            ErrorMessage = "请输入账号";
            return;
        }

        if (string.IsNullOrWhiteSpace(Code))
        {
            ErrorMessage = "请输入验证码";
            return;
        }

        // A password must have at least 6 characters, so "12345" is rejected and "123456" passes.
        if (string.IsNullOrWhiteSpace(Password) || Password.Length < 6)
        {
            ErrorMessage = "密码长度不能少于 6 位";
            return;
        }

        if (Password != ConfirmPassword)
        {
            ErrorMessage = "两次输入的密码不一致";
            return;
        }

        IsResetting = true;

        try
        {
            // 使用 SM2 加密密码
            var encryptedPassword = Alrato.Core.StdDot.GM.GMUtil.SM2Encrypt(
                SoldaTor.Infrastructure.Config.LtServerConfig.DefaultPublicKey,
                Password);

            var request = new ResetPasswordRequest
            {
                Email = Account.Trim(),
                Channel = "Email",
                Code = Code.Trim(),
                PasswordNew = encryptedPassword
            };

            var response = await _apiClient.ResetPasswordAsync(request);
            response.Validate();

            SuccessMessage = "密码重置成功！即将返回登录页。";
            Serilog.Log.Information("密码重置成功: {Account}", Account);

            // 延迟关闭窗口
            await Task.Delay(1500);
            // Stops the countdown so timer callbacks do not keep touching the view model after the
            // window closes.
            _countdownTimer?.Dispose();
            Application.Current.Dispatcher.Invoke(window.Close);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("密码重置失败: {Message}", ex.Message);
            ErrorMessage = "重置失败：" + ex.Message;
        }
        finally
        {
            IsResetting = false;
        }
    }

    /// <summary>
    /// 返回登录
    /// </summary>
    [RelayCommand]
    private void BackToLogin(Window window)
    {
        _countdownTimer?.Dispose();
        window.Close();
    }

    /// <summary>
    /// 开始倒计时
    /// </summary>
    private void StartCountdown()
    {
        // The label first shows 60. Each tick one second later lowers the count (59, 58, ...), and
        // the 60th tick reaches 0 and re-enables sending.
        _countdown = 60;
        SendCodeButtonText = $"{_countdown}s 后重发";

        // Disposes any earlier timer so that two timers never decrement the same counter.
        _countdownTimer?.Dispose();
        _countdownTimer = new Timer(_ =>
        {
            _countdown--;
            if (_countdown <= 0)
            {
                // Disposing the timer from inside its own callback stops further ticks.
                _countdownTimer?.Dispose();
                // Timer callbacks run off the UI thread, so bound properties are set through the
                // application dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CanSendCode = true;
                    SendCodeButtonText = "重新发送";
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SendCodeButtonText = $"{_countdown}s 后重发";
                });
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    #endregion
}
