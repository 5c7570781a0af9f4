/*
 * Turns a ClientUpdatePresentation into user-facing Chinese text: a short status headline from
 * Format, a longer hint from Describe, and a download size line. Format and Describe first check
 * the issue stage and whether a verified package is ready. Only after that do they fall back to a
 * switch on Status, so issues and readiness override the plain status.
 */
using SoldaTor.Client.Models;
using SoldaTor.Update.Core;

namespace SoldaTor.Client.Utils;

public static class ClientUpdateStatusFormatter
{
    public static string Format(ClientUpdatePresentation update)
    {
        // Handoff and Preparation issues outrank a ready package here. A Check-stage issue is not
        // tested, so it falls through to the status switch.
        if (update.Issue?.Stage == ClientUpdateIssueStage.Handoff)
            return "无法启动更新程序";
        if (update.Issue?.Stage == ClientUpdateIssueStage.Preparation)
            return "无法准备更新包";
        if (update.IsReady)
            return $"v{update.ReadyVersion} 可安装";

        // Holds a leading space plus the version when one is known, and is empty otherwise, so the
        // messages never end with a bare "v".
        var version = string.IsNullOrEmpty(update.LatestVersion) ? "" : $" v{update.LatestVersion}";
        return update.Status switch
        {
            ClientUpdateStatus.Checking => "正在检查更新…",
            ClientUpdateStatus.UpToDate => "暂无可升级版本",
            ClientUpdateStatus.Available => update.Mandatory ? $"需要更新至{version}" : $"发现新版本{version}",
            ClientUpdateStatus.Preparing => update.Download?.Stage switch
            {
                VerifiedDownloadStage.Downloading => $"正在下载更新包{version}",
                VerifiedDownloadStage.Verifying or VerifiedDownloadStage.Starting => $"正在校验安装包{version}",
                _ => $"正在准备更新包{version}"
            },
            ClientUpdateStatus.InProgress => "正在启动更新程序…",
            ClientUpdateStatus.Failed => "无法检查更新",
            _ => "检查闪电围护更新"
        };
    }

    public static string Describe(ClientUpdatePresentation update)
    {
        if (update.Issue?.Stage == ClientUpdateIssueStage.Handoff)
        {
            return update.IsReady
                ? $"客户端仍可使用。可重试安装已校验的 v{update.ReadyVersion}。"
                : "客户端仍可使用。可以重新发起更新。";
        }

        if (update.IsReady)
        {
            // Handoff was handled above, so any other issue stage lands here while a ready package
            // is still offered.
            if (update.Issue is not null) return "本次检查失败。仍可安装已校验的版本。";
            if (update.IsChecking) return "正在检查新版本。";
            return "安装前请保存图纸并关闭 CAD。安装期间客户端会退出。";
        }

        // A Check-stage issue is ignored while preparing, so the Preparing hint below is shown
        // instead.
        if (update.Issue?.Stage == ClientUpdateIssueStage.Check && !update.IsPreparing)
            return "请稍后重试，或前往官网下载。";

        if (update.Issue?.Stage == ClientUpdateIssueStage.Preparation)
            return "客户端仍可使用。可以在此重试下载。";

        return update.Status switch
        {
            ClientUpdateStatus.Available => update.Mandatory
                ? "请安装更新后继续使用闪电围护。"
                : "更新程序将下载安装包并引导您安装。",
            ClientUpdateStatus.Preparing =>
                update.IsApplying
                    ? "校验通过后将检查 CAD 是否已退出。"
                    : "校验通过后会提醒您安装，可以继续工作。",
            _ => ""
        };
    }

    public static string FormatDownloadBytes(VerifiedDownloadProgress? download)
    {
        // Returns empty outside the Downloading stage, including when there is no progress.
        if (download is null || download.Stage != VerifiedDownloadStage.Downloading) return "";

        var read = ToMegabytes(download.BytesRead);
        // A null or zero total fails the pattern, so only the bytes read are shown.
        return download.TotalBytes is > 0
            ? $"已下载 {read} / {ToMegabytes(download.TotalBytes!.Value)} MB"
            : $"已下载 {read} MB";
    }

    /// <summary>
    /// Divides by 2^20 and keeps one decimal, using the current culture, so 5,242,880 bytes gives
    /// "5.0".
    /// </summary>
    private static string ToMegabytes(long bytes)
        => (bytes / 1_048_576.0).ToString("0.0");
}
