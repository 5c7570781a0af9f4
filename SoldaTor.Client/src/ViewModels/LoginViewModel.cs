/*
 * A WPF login screen's view model. The constructor restores a remembered account and its
 * DPAPI-wrapped SM2 password ciphertext. Sign-in takes two clicks of the login command: the first
 * only loads a captcha, the second encrypts the password (or reuses the restored ciphertext),
 * calls the API, stores the tokens in UserSettings and opens the main window. The shared flag
 * _isPasswordEncryptedLoaded, kept up to date by the Account and Password change hooks, decides
 * whether the password box holds plaintext or ready ciphertext. Side commands fill in the public
 * test account, enable a local-only internal-trial login, or open the register and forgot-password
 * dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using Alrato.Core.StdDot.GM;
using SoldaTor.Client.Utils;
using SoldaTor.Client.Views;
using SoldaTor.HttpApi;
using SoldaTor.Infrastructure.Config;
using SoldaTor.HttpApi.Models;
using Serilog;

namespace SoldaTor.Client.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly ILtClientApiClient _apiClient;
    private readonly UserSettings _userSettings;
    /// <summary>为 true 时密码框中是已保存的 SM2 密文，登录时无需重新加密。</summary>
    private bool _isPasswordEncryptedLoaded;

    /// <summary>
    /// One of these is picked at random once per instance, in the constructor.
    /// </summary>
    private static readonly string[] _slogans =
    {
        "化繁为简，出图于秒",
        "智能排版，让出图快如闪电",
        "下一代 CAD 智能排版与算量引擎",
        "精细算量，让每一寸板材物尽其用"
    };

    [ObservableProperty]
    private string _titleSlogan;

    /// <summary>经 DPAPI 解密后填入密码框的 SM2 密文（与 <see cref="Password"/> 对应）。仅当密码框内容仍与之相同时才复用该密文。</summary>
    private string? _loadedSm2Password;

    public LoginViewModel(ILtClientApiClient apiClient, UserSettings userSettings)
    {
        _apiClient = apiClient;
        _userSettings = userSettings;
        // The backing fields are assigned directly here, so OnAccountChanged and OnPasswordChanged
        // do not run during construction; the encrypted flag is set by hand below instead.
        _titleSlogan = _slogans[new System.Random().Next(_slogans.Length)];
        _apiClient.RegisterBaseUrl(LtServerConfig.DefaultServerUrl);
        if (_userSettings.RememberAccount)
        {
            _rememberAccount = true;
            _account = _userSettings.SavedAccount ?? string.Empty;
            // A missing or undecryptable saved value gives null, which leaves the password box
            // empty and the flag false, so the user must type the password again.
            string? sm2Plain = DpapiUnprotect(_userSettings.SavedPasswordEncrypted);
            _loadedSm2Password = sm2Plain;
            _password = sm2Plain ?? string.Empty;
            _isPasswordEncryptedLoaded = !string.IsNullOrWhiteSpace(_password);
        }
    }

    #region 登录页公共信息

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPublicTestAccount))]
    private string _account = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isPasswordVisible;

    [ObservableProperty]
    private bool _rememberAccount;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _testAccountMessage = string.Empty;

    [ObservableProperty]
    private bool _showLegacyQQLoginNotice;

    /// <summary>
    /// Changing this re-queries UseTestAccountCommand, so the test-account button is disabled while
    /// a login is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UseTestAccountCommand))]
    private bool _isLoggingIn;

    #endregion

    #region 验证码相关

    [ObservableProperty]
    private ImageSource? _captchaImage;

    [ObservableProperty]
    private byte[]? _captchaBytes;

    [ObservableProperty]
    private string _captchaCode = string.Empty;

    [ObservableProperty]
    private string _captchaCodeId = string.Empty;

    /// <summary>
    /// Changing this also disables the test-account command while a captcha request is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UseTestAccountCommand))]
    private bool _isCaptchaLoading;

    /// <summary>首次点击登录或填入测试账号后置 true，之后登录前须输入验证码。</summary>
    [ObservableProperty]
    private bool _isCaptchaRequired;

    #endregion

    #region 公开测试账号

    /// <summary>
    /// Trimmed and compared ignoring case, so " Test " matches a test account named "test";
    /// recomputed on every Account change through NotifyPropertyChangedFor.
    /// </summary>
    public bool IsPublicTestAccount =>
        string.Equals(Account.Trim(), PublicTestAccount.Account,
            StringComparison.OrdinalIgnoreCase);

    private bool CanUseTestAccount() => !IsLoggingIn && !IsCaptchaLoading;

    [RelayCommand(CanExecute = nameof(CanUseTestAccount))]
    private async Task UseTestAccountAsync()
    {
        // The check is repeated because the command can be executed without the UI consulting
        // CanExecute first.
        if (!CanUseTestAccount())
            return;

        // Both are cleared before Account and Password are set, so the change hooks cannot treat
        // the test password as restored ciphertext; it will be SM2-encrypted at login.
        _loadedSm2Password = null;
        _isPasswordEncryptedLoaded = false;

        Account = PublicTestAccount.Account;
        Password = PublicTestAccount.Password;
        IsPasswordVisible = false;
        // Turning RememberAccount off keeps the test credentials out of the saved login data.
        RememberAccount = false;
        ErrorMessage = string.Empty;
        TestAccountMessage = "已填入公开测试账号，请输入验证码后点击“登录”。";

        IsCaptchaRequired = true;
        CaptchaCode = string.Empty;
        // The old code id is cleared first, so an empty id after the load can only mean the load
        // failed.
        CaptchaCodeId = string.Empty;
        CaptchaImage = null;
        CaptchaBytes = null;
        await LoadCaptchaAsync();
        if (string.IsNullOrWhiteSpace(CaptchaCodeId))
            ErrorMessage = "验证码加载失败，请点击验证码重试。";
    }

    #endregion

    #region 验证码加载

    [RelayCommand]
    private async Task LoadCaptchaAsync()
    {
        IsCaptchaLoading = true;
        try
        {
            var resp = await _apiClient.GetCaptchaAsync();
            // On failure the previous CaptchaCodeId and image are left as they were; callers
            // detect failure by checking for an empty id.
            if (resp.Code != 200 || resp.Data is null)
            {
                Log.Warning("获取验证码失败: {Msg}", resp.Msg);
                return;
            }
            CaptchaCodeId = resp.Data.CodeId;

            var imgData = resp.Data.ImageData;
            // The image may arrive as a data URI such as "data:image/png;base64,AAAA"; everything
            // up to and including the comma is dropped, leaving "AAAA" to decode.
            var commaIndex = imgData.IndexOf(',');
            if (commaIndex >= 0)
                imgData = imgData.Substring(commaIndex + 1);

            var bytes = Convert.FromBase64String(imgData);
            CaptchaBytes = bytes;
            using var ms = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // when the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // A frozen bitmap can be read from any thread, not only the one that created it.
            bitmap.Freeze();
            CaptchaImage = bitmap;

            // Any code typed for the previous image is cleared, because it cannot match the new
            // one.
            CaptchaCode = string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warning("加载验证码异常: {Message}", ex.Message);
        }
        finally
        {
            IsCaptchaLoading = false;
        }
    }

    #endregion

    #region 登录

    [RelayCommand]
    private async Task LoginAsync(Window window)
    {
        if (string.IsNullOrWhiteSpace(Account))
        {
            ErrorMessage = "请输入账号";
            return;
        }
        // Plain whitespace counts as empty for both the account and the password.
        if (string.IsNullOrWhiteSpace(Password)) { ErrorMessage = "请输入密码"; return; }

        // 为什么：登录须携带验证码，首次点击时先加载一张验证码并提示输入。
        if (!IsCaptchaRequired)
        {
            IsCaptchaRequired = true;
            ErrorMessage = "请输入验证码后再次登录";
            await LoadCaptchaAsync();
            return;
        }

        if (string.IsNullOrWhiteSpace(CaptchaCode))
        {
            ErrorMessage = "请输入验证码";
            return;
        }

        IsLoggingIn = true;
        ErrorMessage = string.Empty;
        var loginStopwatch = Stopwatch.StartNew();
        var loginStage = "准备登录";
        Log.Information(
            "邮箱登录开始: IsPublicTestAccount={IsPublicTestAccount}",
            IsPublicTestAccount);

        try
        {
            // The password is copied to a local before the background lambda runs, so the lambda
            // does not read the bound property from the worker thread.
            var passwordSnapshot = Password;
            // 已解密填框且未改密码时直接复用密文，否则先做 SM2 加密。
            string passwordRequest;
            // When the flag is true, the box already holds the restored SM2 ciphertext, and
            // encrypting it again would send a ciphertext of a ciphertext.
            if (_isPasswordEncryptedLoaded)
            {
                passwordRequest = passwordSnapshot;
            }
            else
            {
                passwordRequest = await Task.Run(() =>
                    GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, passwordSnapshot));
            }
            var request = new LoginRequest
            {
                Account = Account.Trim(),
                Password = passwordRequest,
                CodeId = Convert.ToInt64(CaptchaCodeId),
                Code = CaptchaCode.Trim()
            };

            loginStage = "请求登录接口";
            // The API call runs on a worker thread, and the awaited result comes back to the UI
            // context.
            var response = await Task.Run(() => _apiClient.LoginAsync(
                request,
                LoginMethodEnum.Client,
                string.Empty,
                string.Empty,
                string.Empty));
            // A response without an access token counts as a failure. A new captcha is loaded
            // because the old one cannot be reused.
            if (string.IsNullOrWhiteSpace(response.AccessToken))
            {
                ErrorMessage = "登录返回的 AccessToken 为空，请重试";
                Log.Warning(
                    "邮箱登录失败: Stage={Stage}, Reason=EmptyAccessToken, ElapsedMs={ElapsedMs}",
                    loginStage,
                    loginStopwatch.ElapsedMilliseconds);
                await LoadCaptchaAsync();
                return;
            }

            loginStage = "保存登录状态";
            _userSettings.AccessToken = response.AccessToken;
            _userSettings.RefreshToken = response.RefreshToken;
            _userSettings.CurrentLoginSource = LoginSource.Email;
            LoginCredentialManager.Clear();

            // For the test account the remember settings and saved credentials are left exactly as
            // they were before this login.
            if (!IsPublicTestAccount)
            {
                _userSettings.RememberAccount = RememberAccount;
                if (RememberAccount)
                {
                    _userSettings.SavedAccount = Account.Trim();
                    // The stored value is the SM2 ciphertext wrapped in DPAPI, never the
                    // plaintext. Updating _loadedSm2Password keeps the change hooks treating the
                    // box as ciphertext on a later login.
                    _userSettings.SavedPasswordEncrypted = DpapiProtect(passwordRequest);
                    _loadedSm2Password = passwordRequest;
                }
                else
                {
                    _userSettings.SavedAccount = null;
                    _userSettings.SavedPasswordEncrypted = null;
                    _loadedSm2Password = null;
                    _isPasswordEncryptedLoaded = false;
                }
            }

            // The tokens and login source are saved here for every account, including the test
            // account.
            _userSettings.Save();
            Log.Information(
                "邮箱登录成功: LoginSource={LoginSource}, HasAccessToken={HasAccessToken}, HasRefreshToken={HasRefreshToken}, ElapsedMs={ElapsedMs}",
                _userSettings.CurrentLoginSource,
                !string.IsNullOrWhiteSpace(response.AccessToken),
                !string.IsNullOrWhiteSpace(response.RefreshToken),
                loginStopwatch.ElapsedMilliseconds);

            loginStage = "打开主窗口";
            LoginNavigation.OpenMainWindow(window);
        }
        catch (Exception ex)
        {
            // StatusCode is logged only when the exception is an HttpApiClientException; for any
            // other exception it is null.
            Log.Error(
                "邮箱登录失败: Stage={Stage}, StatusCode={StatusCode}, ExceptionType={ExceptionType}, ElapsedMs={ElapsedMs}",
                loginStage,
                (ex as HttpApiClientException)?.StatusCode,
                ex.GetType().Name,
                loginStopwatch.ElapsedMilliseconds);
            ErrorMessage = $"登录失败：{ex.Message}";
            await LoadCaptchaAsync();
        }
        finally
        {
            // Runs on every exit path after the captcha checks, so the test-account command is
            // always enabled again.
            IsLoggingIn = false;
        }
    }

    #endregion

    #region 辅助


    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    [RelayCommand]
    private void LoginByWeChat()
    {
        ErrorMessage = "微信登录功能暂未开放";
    }

    /// <summary>为什么：内测登录跳过账号后台，仅在本地写入登录状态。</summary>
    [RelayCommand]
    private void LoginAsInternalTrial(Window? currentWindow)
    {
        // When writing the local state fails, the method returns before UserSettings is touched,
        // so the stored tokens and login source stay as they were.
        if (!LoginCredentialManager.SaveInternalTrialState())
        {
            ErrorMessage = "内测登录状态写入失败，请检查当前用户配置目录权限后重试。";
            Log.Warning("内测本地登录凭证写入失败");
            return;
        }

        // Tokens are cleared because this mode has no server session.
        _userSettings.AccessToken = null;
        _userSettings.RefreshToken = null;
        _userSettings.CurrentLoginSource = LoginSource.InternalTrial;
        _userSettings.QqNumber = null;
        _userSettings.QqGroupNumber = null;
        _userSettings.QqGroupName = LoginSources.GetDisplayName("InternalTrial");
        _userSettings.Save();

        Log.Information("内测本地登录已启用");
        LoginNavigation.OpenMainWindow(currentWindow);
    }

    [RelayCommand]
    private void OpenRegister(Window? currentWindow)
    {
        // The view model is resolved from the IoC container on every call, and GetRequiredService
        // throws if it is not registered.
        var vm = Ioc.Default.GetRequiredService<RegisterViewModel>();
        var dlg = new RegisterWindow(vm) { Owner = currentWindow };
        // ShowDialog blocks until the dialog closes. Owner keeps the dialog on top of the login
        // window.
        dlg.ShowDialog();
    }

    [RelayCommand]
    private void OpenForgotPassword(Window? currentWindow)
    {
        var vm = Ioc.Default.GetRequiredService<ForgotPasswordViewModel>();
        var dlg = new ForgotPasswordWindow(vm) { Owner = currentWindow };
        dlg.ShowDialog();
    }

    /// <summary>使用 DPAPI（当前用户）加密并返回 Base64。</summary>
    private static string? DpapiProtect(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return null;
        var data = Encoding.UTF8.GetBytes(plainText);
        // No extra entropy is used. With the CurrentUser scope, only the same Windows user can
        // decrypt the result.
        var protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    /// <summary>用 DPAPI（当前用户）解密；失败时返回 null。</summary>
    private static string? DpapiUnprotect(string? cipherBase64)
    {
        if (string.IsNullOrEmpty(cipherBase64))
            return null;
        try
        {
            // Corrupt Base64 or a blob from another user both land in the catch, so callers only
            // ever see null for any failure.
            var protectedData = Convert.FromBase64String(cipherBase64);
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
            Log.Warning("DPAPI 解密失败，将清除已保存的密码: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 账号变更时修正状态。
    /// <para>
    /// 仅在账号与 <see cref="UserSettings.SavedAccount"/> 不一致时清除 <see cref="_isPasswordEncryptedLoaded"/>，使登录时重新做 SM2 加密。
    /// </para>
    /// </summary>
    partial void OnAccountChanged(string value)
    {
        if (!IsPublicTestAccount)
            TestAccountMessage = string.Empty;

        // The flag is recomputed from scratch rather than only cleared, so typing the saved
        // account back in restores reuse of the ciphertext.
        var savedExpected = _userSettings.SavedAccount ?? string.Empty;
        // The comparison trims both sides and ignores letter case. The flag is set again whenever
        // the account matches and the password box still holds the loaded ciphertext.
        _isPasswordEncryptedLoaded =
            string.Equals(value.Trim(), savedExpected.Trim(), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(_loadedSm2Password)
            && string.Equals(Password, _loadedSm2Password, StringComparison.Ordinal);
    }

    /// <summary>
    /// 密码与 <see cref="_loadedSm2Password"/> 不同时清除加密标志，避免对新密码误用之前保存的 SM2 密文登录。
    /// </summary>
    partial void OnPasswordChanged(string value)
    {
        // This hook only ever clears the flag. Once the password box is edited, restoring the
        // exact ciphertext text is the only way for OnAccountChanged to set it again.
        if (!string.Equals(value, _loadedSm2Password, StringComparison.Ordinal))
            _isPasswordEncryptedLoaded = false;
    }

    #endregion
}
