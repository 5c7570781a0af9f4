using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Serilog;

namespace SoldaTor.Client.Utils;

/// <summary>Opens the help documents in the help viewer shipped beside the client.</summary>
public static class HelpDocumentLauncher
{
    private const string ViewerFileName = "FeishuDocViewer.exe";

    /// <summary>
    /// Starts the viewer on <paramref name="url"/> (its default document when null), at the
    /// section titled <paramref name="section"/> when given.
    /// </summary>
    public static void OpenHelp(ILogger logger, string? url = null, string? section = null)
    {
        var viewerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ViewerFileName);
        try
        {
            if (!File.Exists(viewerPath)) throw new FileNotFoundException("未找到帮助文档查看器。", viewerPath);
            var arguments = url is null ? string.Empty : "\"" + url + "\"";
            if (!string.IsNullOrWhiteSpace(section)) arguments += " --section \"" + section + "\"";
            Process.Start(new ProcessStartInfo
            {
                FileName = viewerPath,
                Arguments = arguments.Trim(),
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(viewerPath)!
            })?.Dispose();
            logger.Information("已打开帮助文档: {Url} {Section}", url, section);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "打开帮助文档失败: {Path}", viewerPath);
            MessageBox.Show("帮助文档暂时无法打开：" + ex.Message, "帮助", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
