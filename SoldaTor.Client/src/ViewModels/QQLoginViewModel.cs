/*
 * Runs the QQ group login window as a state machine. QQLoginState names each stage, and the view
 * model moves CurrentState through those stages as the page loads, a cookie string arrives and the
 * auth service checks it. The extract command screens the cookie and passes it to VerifyAsync. On
 * success, VerifyAsync stores the group identity in user settings and the credential store, opens
 * the main window and closes the login window. Every failure path ends in Failed with an
 * ErrorMessage, which makes CanRetry true; Retry returns the model to LoadingWebView.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using SoldaTor.Client.Models;
using SoldaTor.Client.Services;
using SoldaTor.Client.Utils;
using SoldaTor.Client.Views;
using Serilog;

namespace SoldaTor.Client.ViewModels;

/// <summary>
/// QQ登录状态枚举
/// </summary>
public enum QQLoginState
{
    /// <summary>
    /// 加载WebView中
    /// </summary>
    LoadingWebView,

    /// <summary>
    /// 等待用户扫码/登录
    /// </summary>
    Idle,

    /// <summary>
    /// 提取Cookie中
    /// </summary>
    ExtractingCookie,

    /// <summary>
    /// 验证中
    /// </summary>
    Verifying,

    /// <summary>
    /// 登录成功
    /// </summary>
    Success,

    /// <summary>
    /// 失败
    /// </summary>
    Failed
}

/// <summary>
/// QQ登录视图模型
/// </summary>
public partial class QQLoginViewModel : ObservableObject
{
    private readonly QQAuthService _qqAuthService;
    private readonly UserSettings _userSettings;
    private readonly ILogger _logger;

    /// <summary>
    /// The generated CurrentState setter calls OnCurrentStateChanged, which keeps CanRetry's
    /// notification in step.
    /// </summary>
    [ObservableProperty]
    private QQLoginState _currentState;

    [ObservableProperty]
    private string _statusMessage = "正在加载登录页面...";

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isVerifying;

    public QQLoginViewModel(QQAuthService qqAuthService, UserSettings userSettings, ILogger logger)
    {
        _qqAuthService = qqAuthService;
        _userSettings = userSettings;
        _logger = logger;

        CurrentState = QQLoginState.LoadingWebView;
    }

    /// <summary>
    /// This is a computed property with no backing field, so bindings learn of changes only through
    /// the notification raised in OnCurrentStateChanged.
    /// </summary>
    public bool CanRetry => CurrentState == QQLoginState.Failed;

    /// <summary>
    /// WebView加载完成回调
    /// </summary>
    public void OnWebViewLoaded()
    {
        CurrentState = QQLoginState.Idle;
        StatusMessage = "请使用已加入授权QQ群的QQ扫码，本机匹配群成员资格";
    }

    /// <summary>
    /// 登录是否成功（验证通过后设置）
    /// </summary>
    public bool IsLoginSuccess { get; private set; }

    /// <summary>
    /// 提取Cookie并验证命令
    /// </summary>
    [RelayCommand]
    private async Task ExtractCookieAndVerifyAsync(string? cookieStr)
    {
        // Null, empty or whitespace input fails here without touching IsVerifying or calling the
        // service.
        if (string.IsNullOrWhiteSpace(cookieStr))
        {
            ErrorMessage = "未能获取登录信息，请重试";
            CurrentState = QQLoginState.Failed;
            return;
        }

        var cookies = cookieStr;
        // The regex accepts skey= only at the start or right after a semicolon and optional
        // spaces, so "a=1; skey=x" passes while "pskey=x" alone fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(cookies, @"(^|;\s*)skey="))
        {
            ErrorMessage = "登录信息不完整，请确认已使用已加入授权群的QQ完成扫码登录";
            CurrentState = QQLoginState.Failed;
            return;
        }

        CurrentState = QQLoginState.ExtractingCookie;
        StatusMessage = "正在获取登录信息...";

        // IsVerifying is set only on this path; the finally block in VerifyAsync clears it.
        IsVerifying = true;
        await VerifyAsync(cookies);
    }

    /// <summary>
    /// 验证流程
    /// </summary>
    private async Task VerifyAsync(string cookies)
    {
        CurrentState = QQLoginState.Verifying;
        StatusMessage = "正在本机匹配授权QQ群...";
        // Clears any message left over from an earlier failed attempt.
        ErrorMessage = string.Empty;

        try
        {
            var result = await _qqAuthService.AuthenticateAsync(cookies);

            if (result.IsSuccess)
            {
                // A QQ login replaces any token-based session, so the tokens and QQ number are
                // cleared and only the group identity is kept.
                _userSettings.AccessToken = null;
                _userSettings.RefreshToken = null;
                _userSettings.CurrentLoginSource = LoginSource.QQ;
                _userSettings.QqNumber = null;
                _userSettings.QqGroupNumber = result.GroupNumber;
                _userSettings.QqGroupName = result.GroupName;
                // Settings are persisted before the credential write, so they remain saved even
                // when the check below fails.
                _userSettings.Save();

                if (!LoginCredentialManager.SaveQQState(result.GroupNumber, result.GroupName))
                {
                    CurrentState = QQLoginState.Failed;
                    ErrorMessage = "QQ登录状态写入失败，请检查当前用户配置目录权限后重试。";
                    _logger.Warning("QQ群登录凭证写入失败: {GroupName}({GroupNumber})", result.GroupName, result.GroupNumber);
                    return;
                }

                // IsLoginSuccess is set only after both writes have succeeded.
                IsLoginSuccess = true;
                CurrentState = QQLoginState.Success;
                _logger.Information("QQ群登录成功: {GroupName}({GroupNumber})", result.GroupName, result.GroupNumber);

                // 登录成功：打开主窗口并关闭登录窗口
                LoginNavigation.OpenMainWindow();
                // Only the first QQLoginWindow found is closed. An exception from OpenMainWindow
                // or Close goes to the catch block and ends in Failed.
                foreach (Window window in Application.Current.Windows)
                {
                    if (window is QQLoginWindow loginWindow)
                    {
                        loginWindow.Close();
                        break;
                    }
                }
            }
            else
            {
                CurrentState = QQLoginState.Failed;
                // Falls back to a generic text when the service gives no message.
                ErrorMessage = result.ErrorMessage ?? "验证失败";
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "QQ群验证异常");
            CurrentState = QQLoginState.Failed;
            // Surfaces the raw exception message to the user after logging the full exception.
            ErrorMessage = $"验证失败：{ex.Message}";
        }
        finally
        {
            // Runs on success, failure and exception alike, so the verifying indicator is always
            // cleared.
            IsVerifying = false;
        }
    }

    /// <summary>
    /// 重试命令
    /// </summary>
    [RelayCommand]
    private void Retry()
    {
        // Only resets the state and messages; IsLoginSuccess is not reset here.
        CurrentState = QQLoginState.LoadingWebView;
        StatusMessage = "正在重新加载授权QQ群验证页面...";
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// 取消命令
    /// </summary>
    [RelayCommand]
    private void Cancel(Window? window)
    {
        // A null window makes this a no-op.
        window?.Close();
    }

    partial void OnCurrentStateChanged(QQLoginState value)
    {
        OnPropertyChanged(nameof(CanRetry));
    }
}
