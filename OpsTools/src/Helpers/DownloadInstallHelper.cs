/*
 * Downloads an installer into a fresh temporary folder, runs it elevated, waits for it to exit and
 * maps its exit code to an InstallResult. DownloadAndInstallAsync drives these steps in order and
 * turns any exception into a failed result with exit code -1. It then tries to remove the
 * downloaded file and its folder, and reports progress text when a reporter is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OpsTools.Helpers;

public sealed class InstallResult
{
    public bool Success { get; set; }
    public int ExitCode { get; set; }
    public string Message { get; set; } = "";
}

public static class DownloadInstallHelper
{
    public static async Task<InstallResult> DownloadAndInstallAsync(
        string downloadUrl,
        string installerFileName,
        string installerArguments,
        IProgress<string> progress = null)
    {
        // Rejects any name that carries a directory part, so the installer can only be written
        // inside the temporary folder created below.
        if (Path.GetFileName(installerFileName) != installerFileName)
            throw new ArgumentException("安装文件名不能包含目录。");

        // A new GUID per call keeps repeated or concurrent runs from sharing a folder.
        var directory = Path.Combine(Path.GetTempPath(),
                                     "OpsTools-Install-" + Guid.NewGuid().ToString("N"));
        var installer = Path.Combine(directory, installerFileName);
        try
        {
            Directory.CreateDirectory(directory);
            await DownloadAsync(downloadUrl, installer, progress);
            return await RunInstallerAsync(installer, installerArguments, progress);
        }
        catch (Exception e)
        {
            return new InstallResult
            {
                ExitCode = -1,
                Message = "安装未完成：" + e.Message
            };
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the result being returned.
            // Directory.Delete without recursion only removes an empty folder.
            try
            {
                File.Delete(installer);
                if (Directory.Exists(directory))
                    Directory.Delete(directory);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static async Task DownloadAsync(string url, string path, IProgress<string> progress)
    {
        progress?.Report("正在下载安装程序…");
        // A single ten-minute token covers the request and every read and write. The client's own
        // timeout is disabled so that this token alone sets the limit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // ResponseHeadersRead lets the body stream to disk in chunks instead of being buffered in
        // memory first.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1;
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                                          81920, true);
        var buffer = new byte[81920];
        var received = 0L;
        var lastUpdate = Stopwatch.StartNew();
        int count;
        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
        {
            await output.WriteAsync(buffer, 0, count, timeout.Token);
            received += count;
            // Progress is reported at most about every 250 ms. With a known length it is an
            // integer percentage, so 5,242,880 of 20,971,520 bytes gives 25%; otherwise it shows
            // the megabytes received.
            if (lastUpdate.ElapsedMilliseconds >= 250)
            {
                progress?.Report(total > 0
                    ? $"下载安装程序：{received * 100 / total}%"
                    : $"下载安装程序：{received / 1024.0 / 1024.0:F1} MB");
                lastUpdate.Restart();
            }
        }
    }

    private static async Task<InstallResult> RunInstallerAsync(string path, string arguments,
                                                               IProgress<string> progress)
    {
        progress?.Report("正在运行安装程序，请等待安装完成…");
        // Shell execution is required for the runas verb, which requests elevation.
        using var process = Process.Start(new ProcessStartInfo(path, arguments)
        {
            UseShellExecute = true,
            Verb = "runas"
        });
        if (process == null)
            throw new InvalidOperationException("无法启动安装程序。");
        var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before EnableRaisingEvents is set, and HasExited is checked
        // afterwards, so an installer that exits early still completes the task. TrySetResult
        // makes a second completion harmless.
        process.Exited += (_, _) => completion.TrySetResult(process.ExitCode);
        process.EnableRaisingEvents = true;
        if (process.HasExited)
            completion.TrySetResult(process.ExitCode);
        var code = await completion.Task;
        // Exit code 3010 counts as success alongside 0, but its message warns that a restart is
        // needed before the environment shows the change.
        return new InstallResult
        {
            ExitCode = code,
            Success = code == 0 || code == 3010,
            Message = code switch
            {
                0 => "安装程序已成功退出；正在重新检查环境。",
                3010 => "安装程序提示需要重启电脑；重启前检查可能仍显示旧环境。",
                _ => "安装程序返回失败，退出代码：" + code
            }
        };
    }
}
