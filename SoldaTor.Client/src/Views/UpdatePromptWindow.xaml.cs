/*
 * Builds an update prompt whose title, hint, action label and visible buttons depend on three
 * things: whether the update is mandatory, whether the package is ready, and whether the client
 * prepares it. Each button stores its choice in Choice and then closes the window. Closing any
 * other way falls back to Exit when the update is mandatory and to RemindLater otherwise, so
 * callers read Choice once the window has closed.
 */
namespace SoldaTor.Client.Views;

using System;
using System.ComponentModel;
using System.Windows;
using SoldaTor.Client.Utils;
using Serilog;
using SerilogLog = Serilog.Log;

public partial class UpdatePromptWindow : Window
{
    private readonly string _changelogUrl;
    private readonly bool _mandatory;
    public UpdatePromptWindow(
        string currentVersion,
        string targetVersion,
        string changelogUrl,
        bool mandatory,
        string channel,
        bool isPackageReady = false,
        bool prepareInClient = false)
    {
        InitializeComponent();
        _changelogUrl = changelogUrl;
        _mandatory = mandatory;
        // Mandatory takes precedence over package-ready for the title. The hint and button text
        // still follow isPackageReady.
        TitleText.Text = mandatory ? "需要更新后继续使用" : isPackageReady ? "新版本可安装" : "发现新版本";
        VersionText.Text = $"v{currentVersion} → v{targetVersion}";
        // isPackageReady takes precedence over prepareInClient. With both false, the text says the
        // updater downloads the package itself.
        var (hint, actionContent) = isPackageReady
            ? ("请先保存图纸并关闭 CAD。安装期间客户端会退出。", "安装更新")
            : prepareInClient
                ? ("客户端正在准备更新包。校验通过后，请保存图纸并关闭 CAD，再继续安装。", "校验后安装")
                : ("请先保存图纸并关闭 CAD。更新程序会下载安装包，客户端将暂时退出。", "下载并安装");
        ReadyHintText.Text = hint;
        UpdateButton.Content = actionContent;
        PreviewBadge.Visibility = string.Equals(channel, "preview", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A mandatory prompt hides skip and later and shows exit instead, leaving update or exit
        // as the only choices.
        SkipButton.Visibility = mandatory ? Visibility.Collapsed : Visibility.Visible;
        LaterButton.Visibility = mandatory ? Visibility.Collapsed : Visibility.Visible;
        ExitButton.Visibility = mandatory ? Visibility.Visible : Visibility.Collapsed;
    }

    public UpdatePromptChoice Choice { get; private set; } = UpdatePromptChoice.None;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only a close without a button choice, such as the window's own close command, gets this
        // default.
        if (Choice == UpdatePromptChoice.None)
        {
            Choice = _mandatory ? UpdatePromptChoice.Exit : UpdatePromptChoice.RemindLater;
        }

        base.OnClosing(e);
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        CloseWithChoice(UpdatePromptChoice.UpdateNow);
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        CloseWithChoice(UpdatePromptChoice.RemindLater);
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        CloseWithChoice(UpdatePromptChoice.SkipVersion);
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        CloseWithChoice(UpdatePromptChoice.Exit);
    }

    private void ChangelogButton_Click(object sender, RoutedEventArgs e)
    {
        // A changelog URL that isn't an absolute https address is replaced by the fixed page.
        BrowserHelper.OpenExternalUrl(
            IsHttpsUrl(_changelogUrl) ? _changelogUrl : "https://updates.example/download#changelog",
            "更新日志",
            "打开更新日志失败",
            allowFallback: true,
            SerilogLog.Logger);
    }

    private void CloseWithChoice(UpdatePromptChoice choice)
    {
        Choice = choice;
        Close();
    }

    private static bool IsHttpsUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
}
