/*
 * Starts the support executable under the runtime directory and passes the install root as an
 * argument. It reports a failure object instead of throwing. Open tries once; on failure it shows
 * a recovery window whose retry action runs the same launch with the same paths and logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using SoldaTor.Client.ViewModels;
using SoldaTor.Client.Views;
using static SoldaTor.Infrastructure.FsAppShared;
using Serilog;

namespace SoldaTor.Client.Utils;

internal static class SupportToolLauncher
{
    public static void Open(ILogger logger)
    {
        // A null result means the start was issued, so no window appears.
        var failed = TryLaunch(InstallerPath.RootPath, InstallerPath.RuntimePath, logger);
        if (failed is not null)
            LaunchRecoveryWindow.ShowRecovery(new LaunchRecoveryViewModel(
                "打开运维管理", failed, "重试", () => TryLaunch(InstallerPath.RootPath, InstallerPath.RuntimePath, logger), logger: logger));
    }

    /// <summary>
    /// Returns null when the start was issued, otherwise a failure with diagnostics. A given start
    /// delegate replaces Process.Start.
    /// </summary>
    internal static LaunchFailure? TryLaunch(
        string rootPath, string runtimePath, ILogger logger, Action<ProcessStartInfo>? start = null)
    {
        // For example, a runtimePath of C:\rt gives C:\rt\Support\SoldaTor.Support.exe.
        var path = Path.Combine(runtimePath, "Support", "SoldaTor.Support.exe");
        var diagnostics = $"产品安装目录：{rootPath}{Environment.NewLine}工具路径：{path}";
        // A missing file gets its own message; other start errors carry the exception message.
        if (!File.Exists(path))
        {
            logger.Warning("闪电围护支持工具未找到: {Path}", path);
            return new LaunchFailure("未找到运维管理工具。恢复工具文件后可以重试，或复制诊断信息交给支持人员。",
                diagnostics + $"{Environment.NewLine}错误：工具文件不存在或无法访问。");
        }
        try
        {
            // The root path is quoted so that a root containing spaces stays one argument.
            var info = new ProcessStartInfo
            {
                FileName = path,
                Arguments = $"--open --root \"{rootPath}\"",
                UseShellExecute = true
            };
            // A given delegate receives the start info in place of a real process start. Otherwise
            // the returned process handle is disposed at once, and no handle is kept.
            if (start is not null)
                start(info);
            else
                Process.Start(info)?.Dispose();
            logger.Information("已发起打开闪电围护支持工具: {Path}", path);
            return null;
        }
        catch (Exception ex)
        {
            // Any exception raised while starting, including one from a given start delegate,
            // becomes a failure whose diagnostics carry its message.
            logger.Error(ex, "启动闪电围护支持工具失败: {Path}", path);
            return new LaunchFailure("运维管理工具启动失败。可以重试，或复制诊断信息交给支持人员。",
                diagnostics + $"{Environment.NewLine}错误：{ex.Message}");
        }
    }
}
