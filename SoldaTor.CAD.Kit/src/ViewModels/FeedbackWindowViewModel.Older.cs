/*
 * Exposes two commands that open the configured feedback form and feedback query pages in the
 * system browser. Null URLs from the configuration become empty strings, and each command's
 * CanExecute reports false while its URL is blank. OpenUrl logs the attempt and reports any
 * failure through the dialog service instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Common.UI;
using Serilog;

namespace SoldaTor.CAD.Kit.ViewModels;

/// <summary>
/// 反馈窗口绑定。反馈表地址与配置项 FeedbackUrl 同一份来源
/// </summary>
public class FeedbackWindowViewModel
{
    private readonly IDialogService _dialogService;
    private readonly string _feedbackUrl;
    private readonly string _feedbackQueryUrl;

    public FeedbackWindowViewModel(IKitAppConfig config, IDialogService dialogService)
    {
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // Null becomes empty so the blank checks below and in OpenUrl handle both cases alike.
        _feedbackUrl = config.FeedbackUrl ?? string.Empty;
        _feedbackQueryUrl = config.FeedbackQueryUrl ?? string.Empty;

        // The URL fields are readonly, so each command's enabled state is fixed for this object's
        // lifetime.
        OpenFeedbackUrlCommand = new RelayCommand(
            () => OpenUrl(_feedbackUrl, "问题反馈表"),
            () => !string.IsNullOrWhiteSpace(_feedbackUrl));
        OpenQueryFeedbackUrlCommand = new RelayCommand(
            () => OpenUrl(_feedbackQueryUrl, "反馈查询页"),
            () => HasFeedbackQueryUrl);
    }

    /// <summary>问题反馈表（外部浏览器）</summary>
    public ICommand OpenFeedbackUrlCommand { get; }

    /// <summary>反馈查询（外部浏览器）</summary>
    public ICommand OpenQueryFeedbackUrlCommand { get; }

    /// <summary>是否已配置反馈查询地址（UI 可绑定禁用态）</summary>
    public bool HasFeedbackQueryUrl => !string.IsNullOrWhiteSpace(_feedbackQueryUrl);

    private void OpenUrl(string url, string displayName)
    {
        try
        {
            // Repeats the CanExecute check, because Execute can still be called directly on a
            // disabled command.
            if (string.IsNullOrWhiteSpace(url))
            {
                _dialogService.ShowWarning("提示", $"{displayName}尚未配置。");
                return;
            }

            Log.Information("打开{Name}: {Url}", displayName, url);
            // UseShellExecute lets the OS hand the URL to the default browser instead of trying to
            // run it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Every exception is caught here, so a failed launch only logs and warns the user.
            Log.Error(ex, "打开{Name}失败", displayName);
            _dialogService.ShowWarning("错误", $"打开{displayName}失败。\n错误信息: {ex.Message}");
        }
    }
}
