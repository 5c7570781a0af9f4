/*
 * Opens two configured URLs, a feedback URL and a feedback query URL, through the system shell.
 * Both are read once in the constructor, and each command is enabled only while its URL is
 * non-blank. OpenUrl checks the URL again, logs the attempt, and turns any failure into a warning
 * dialog instead of throwing.
 */
using CommunityToolkit.Mvvm.Input;
using Alrato.Core;
using SoldaTor.CAD.Common.UI;
using Serilog;
using System.Diagnostics;
using System.Windows.Input;

namespace SoldaTor.CAD.Kit.ViewModels;

public class FeedbackWindowViewModel
{
    private readonly IDialogService _dialogService;
    private readonly string _feedbackUrl;
    private readonly string _feedbackQueryUrl;

    public FeedbackWindowViewModel(IKitAppConfig config, IDialogService dialogService)
    {
        if (config is null) throw new ArgumentNullException(nameof(config));

        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // Null URLs become empty strings, so the blank checks need no null handling and such
        // commands simply start disabled.
        _feedbackUrl = config.FeedbackUrl ?? string.Empty;
        _feedbackQueryUrl = config.FeedbackQueryUrl ?? string.Empty;

        OpenFeedbackUrlCommand = new RelayCommand(
            () => OpenUrl(_feedbackUrl, "问题反馈表"),
            () => !string.IsNullOrWhiteSpace(_feedbackUrl));

        OpenQueryFeedbackUrlCommand = new RelayCommand(
            () => OpenUrl(_feedbackQueryUrl, "反馈查询页"),
            () => HasFeedbackQueryUrl);
    }

    public bool HasFeedbackQueryUrl => !string.IsNullOrWhiteSpace(_feedbackQueryUrl);

    public ICommand OpenFeedbackUrlCommand { get; }

    public ICommand OpenQueryFeedbackUrlCommand { get; }

    private void OpenUrl(string url, string displayName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                _dialogService.ShowWarning("提示", $"{displayName}尚未配置。");
                return;
            }

            Log.Information("打开{Name}: {Url}", displayName, url);
            // UseShellExecute lets the shell pass the URL to its default handler rather than
            // trying to run it as a program file.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "打开{Name}失败", displayName);
            _dialogService.ShowWarning("错误", $"打开{displayName}失败。\n错误信息: {ex.Message}");
        }
    }
}
