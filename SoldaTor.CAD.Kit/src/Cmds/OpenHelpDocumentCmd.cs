/*
 * Launches the configured help viewer through the shell, passing the configured help URL as its
 * argument when one is set. It reports problems in WPF message boxes and the log rather than
 * through ProcessCommandException.
 */
using Autodesk.AutoCAD.Runtime;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SoldaTor.CAD.Kit.Cmds;

public class OpenHelpDocumentCmd : FsCommand
{
    private const string CmdName = "SoldaTorHelp";

    public override string CommandName => CmdName;
    
    [CommandMethod(CmdGroupName, "SoldaTorHelp", CommandFlags.Transparent)]
    public override void Run()
    {
        try
        {
            ThrowIfNotMainThread();

            var kitAppConfig = KitApp.Services.GetRequiredService<IKitAppConfig>();
            string? targetFile = kitAppConfig.HelpDocViewerPath;

            // An empty setting or a path that does not exist ends the command with an information
            // box showing the path as configured.
            if (string.IsNullOrEmpty(targetFile) || !File.Exists(targetFile))
            {
                Log.Warning("使用文档查看器未找到: {Path}", targetFile);
                System.Windows.MessageBox.Show($"未找到使用文档查看器。\n路径: {targetFile}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Log.Information("准备启动使用文档: {Path}", targetFile);

            // 构建启动参数
            var processStartInfo = new ProcessStartInfo
            {
                FileName = targetFile,
                UseShellExecute = true
            };

            // 附加 Url 参数
            if (!string.IsNullOrEmpty(kitAppConfig.HelpDocUrl))
            {
                // The URL is wrapped in quotes so spaces keep it a single argument, and inner
                // quotes become %22 so they cannot close that wrapper early; for example a"b is
                // passed as "a%22b".
                processStartInfo.Arguments = $"\"{kitAppConfig.HelpDocUrl.Replace("\"", "%22")}\"";
            }

            // 启动使用文档查看器
            Process.Start(processStartInfo);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "启动使用文档失败");
            System.Windows.MessageBox.Show($"启动使用文档失败。\n错误信息: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
