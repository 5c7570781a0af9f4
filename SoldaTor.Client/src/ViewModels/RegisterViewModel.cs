/*
 * Drives the registration dialog: the user requests an email code, then the form is checked
 * locally and submitted with the password encrypted under the configured public key. After a code
 * is sent, a timer counts down from 60 and keeps the send button disabled. Its callback updates
 * the caption through the WPF dispatcher. Both closing paths dispose the timer so it stops ticking
 * once the window is gone. Failures from either server call are logged and shown in ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure.Config;
using Serilog;
using System.Windows;
using System.Text.RegularExpressions;

namespace SoldaTor.Client.ViewModels;

public partial class RegisterViewModel : ObservableObject
{
	private readonly ILtClientApiClient _apiClient;
	private System.Threading.Timer? _countdownTimer;
	private int _countdown;

	[ObservableProperty] private string _email;
	[ObservableProperty] private string _emailCode;
	[ObservableProperty] private string _password;
	[ObservableProperty] private string _confirmPassword;
	[ObservableProperty] private string? _nickName;
	[ObservableProperty] private string _errorMessage;
	[ObservableProperty] private string _successMessage;
	[ObservableProperty] private bool _isRegistering;
	[ObservableProperty] private bool _isSendingCode;
	[ObservableProperty] private bool _canSendCode;
	[ObservableProperty] private string _sendCodeButtonText;

	public RegisterViewModel(ILtClientApiClient apiClient)
	{
		_apiClient = apiClient;
		_email = string.Empty;
		_emailCode = string.Empty;
		_password = string.Empty;
		_confirmPassword = string.Empty;
		_errorMessage = string.Empty;
		_successMessage = string.Empty;
		_canSendCode = true;
		_sendCodeButtonText = "发送验证码";
	}

	[RelayCommand]
	private async Task SendEmailCodeAsync()
	{
		ErrorMessage = string.Empty;
		if (!IsValidEmail(Email))
		{
			ErrorMessage = "请输入有效的邮箱地址";
			return;
		}

		IsSendingCode = true;
		// Disabled before the await so repeated clicks cannot start a second request; it is
		// re-enabled only on failure or when the countdown ends.
		CanSendCode = false;

		try
		{
			var result = await _apiClient.SendRegisterCodeAsync(Email.Trim());
			// Any exception from the call or from Validate lands in the catch below, which
			// restores the button so the user can retry.
			result.Validate();
			StartCountdown();
		}
		catch (Exception ex)
		{
			Log.Warning("发送注册验证码失败: {Message}", ex.Message);
			ErrorMessage = $"发送失败：{ex.Message}";
			CanSendCode = true;
			SendCodeButtonText = "发送验证码";
		}
		finally
		{
			IsSendingCode = false;
		}
	}

	[RelayCommand]
	private async Task RegisterAsync(Window window)
	{
		ErrorMessage = string.Empty;
		SuccessMessage = string.Empty;

		if (!IsValidEmail(Email))
		{
			ErrorMessage = "请输入有效的邮箱地址";
			return;
		}

		if (string.IsNullOrWhiteSpace(EmailCode))
		{
			ErrorMessage = "请输入邮箱验证码";
			return;
		}

		// Length is checked without trimming, so a six-character password containing spaces passes
		// as long as it is not all whitespace.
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

		IsRegistering = true;

		try
		{
			var encryptedPassword = Alrato.Core.StdDot.GM.GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, Password);
			var request = new RegisterRequest
			{
				Password = encryptedPassword,
				Email = Email.Trim(),
				EmailCode = EmailCode.Trim(),
				NickName = string.IsNullOrWhiteSpace(NickName) ? null : NickName.Trim()
			};

			var response = await _apiClient.RegisterAsync(request);
			response.Validate();

			SuccessMessage = "注册成功！即将返回登录页。";
			Log.Information("注册成功: {Email}", Email);

			// The pause keeps the success message visible before the window closes; IsRegistering
			// stays true throughout it.
			await System.Threading.Tasks.Task.Delay(1500);
			_countdownTimer?.Dispose();
			System.Windows.Application.Current.Dispatcher.Invoke(() => window.Close());
		}
		catch (Exception ex)
		{
			Log.Warning("注册失败: {Message}", ex.Message);
			ErrorMessage = $"注册失败：{ex.Message}";
		}
		finally
		{
			IsRegistering = false;
		}
	}

	[RelayCommand]
	private void BackToLogin(Window window)
	{
		_countdownTimer?.Dispose();
		window.Close();
	}

	private void StartCountdown()
	{
		_countdown = 60;
		SendCodeButtonText = $"{_countdown}s 后重发";

		_countdownTimer?.Dispose();
		// Runs on a background thread, first after one second and then every second; starting from
		// 60, the count reaches zero on the sixtieth tick and sending is re-enabled.
		_countdownTimer = new System.Threading.Timer(_ =>
		{
			_countdown--;
			if (_countdown <= 0)
			{
				_countdownTimer?.Dispose();
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					CanSendCode = true;
					SendCodeButtonText = "重新发送";
				});
			}
			else
			{
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					SendCodeButtonText = $"{_countdown}s 后重发";
				});
			}
		}, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
	}

	private static bool IsValidEmail(string? email)
	{
		if (string.IsNullOrWhiteSpace(email)) return false;
		return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
	}
}
