/*
 * Ensures a compatible WindowsDesktop runtime exists before the product is installed. When the
 * requirement's probe finds none, the pinned installer is downloaded into a per-version cache,
 * checked against the contract's SHA-512, then run elevated and silently, after which the runtime
 * is probed again. Progress goes through the report callback as a message plus an optional
 * percentage, null when no percentage applies.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.Deployment;

public sealed class DesktopRuntimeInstaller
{
    private readonly DesktopRuntimeRequirement _requirement = DesktopRuntimeRequirement.Current;

    public async Task EnsureAsync(Action<string, int?> report, CancellationToken cancellationToken)
    {
        report("正在检查运行环境", null);
        if (_requirement.FindInstalledVersion() is not null) return;

        // The cache folder is keyed by the minimum version, so a changed contract never reuses an
        // older package; the file name is the last segment of the download URL path.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor", "Prerequisites", "DesktopRuntime", _requirement.MinimumVersion.ToString());
        Directory.CreateDirectory(cache);
        var package = Path.Combine(cache, Path.GetFileName(_requirement.DownloadUrl.AbsolutePath));
        // A cached package whose hash already matches skips the download; a missing or altered one
        // is fetched again.
        if (!HasExpectedHash(package))
        {
            // Each attempt writes to its own uniquely named partial file, opened with CreateNew,
            // so concurrent runs never share a half-written file.
            var partial = package + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                report("正在下载运行环境", 0);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // With redirects disabled, a 3xx answer is not a success status and
                // EnsureSuccessStatusCode rejects it, so only the contract's exact URL is fetched.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
                using var response = await client.GetAsync(_requirement.DownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                // The 512 MiB cap is checked against the declared length here and again against
                // the bytes actually read, since the header may be absent or differ from the body.
                if (length is > 512L * 1024 * 1024) throw new InvalidDataException("运行环境下载大小异常。");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 81_920, true))
                {
                    var buffer = new byte[81_920];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                                               .ConfigureAwait(false)) > 0)
                    {
                        received += read;
                        if (received > 512L * 1024 * 1024) throw new InvalidDataException("运行环境下载大小异常。");
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        // The percentage is received*100/length, e.g. 25,000,000 of 100,000,000
                        // bytes reports 25; without a positive length only the message is
                        // reported.
                        report("正在下载运行环境", length is > 0 ? (int)(received * 100 / length.Value) : null);
                    }
                    if (length is not null && received != length.Value)
                        throw new InvalidDataException("运行环境下载不完整，请重试。");
                }
                if (!HasExpectedHash(partial)) throw new InvalidDataException("运行环境校验失败，尚未运行安装程序。");
                cancellationToken.ThrowIfCancellationRequested();
                // If another run already placed a valid package, it is kept and this partial is
                // removed by the finally block; File.Move would fail onto an existing file.
                if (File.Exists(package))
                {
                    if (!HasExpectedHash(package)) File.Delete(package);
                }
                if (!File.Exists(package)) File.Move(partial, package);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Holding the package open with FileShare.Read until the method returns keeps other
        // writers out between this last hash check and the installer run, while still letting the
        // installer read it.
        using var packageLock = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!HasExpectedHash(packageLock)) throw new InvalidDataException("运行环境缓存已变化，请重试。");

        report("正在安装运行环境，请确认 Windows 授权提示", null);
        Process process;
        try
        {
            var start = new ProcessStartInfo
            {
                FileName = package,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Environment.SystemDirectory,
            };
            process = Process.Start(start) ?? throw new InvalidOperationException("无法启动运行环境安装程序。");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Win32 error 1223 is the cancel code raised when the user declines the elevation
            // prompt, so it is surfaced as a cancellation rather than a failure.
            throw new OperationCanceledException("已取消 Windows 授权，产品尚未开始安装。", ex);
        }
        using (process)
        {
            /* The installer's exit code alone does not prove that the runtime is usable, so the installed
             * runtime is probed again afterwards. */
            await Task.Run(process.WaitForExit).ConfigureAwait(false);
            // 3010 is the Windows Installer success code that asks for a restart; any other
            // nonzero code fails.
            if (process.ExitCode is not 0 and not 3010)
                throw new InvalidOperationException($"运行环境安装未完成（代码 {process.ExitCode}），产品尚未开始安装。");
            if (_requirement.FindInstalledVersion() is null) throw new InvalidOperationException(
                "运行环境尚不可用。请重启 Windows 后重新运行安装程序。");
        }
        report("运行环境已就绪", 100);
    }

    private bool HasExpectedHash(string path)
    {
        if (!File.Exists(path)) return false;
        using var input = File.OpenRead(path);
        return HasExpectedHash(input);
    }

    /// <summary>
    /// BitConverter gives upper-case hex with dashes; once they are removed the 128-character
    /// string is compared ignoring case, so the contract may use either case.
    /// </summary>
    private bool HasExpectedHash(Stream input)
    {
        using var hash = System.Security.Cryptography.SHA512.Create();
        var actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "");
        return actual.Equals(_requirement.Sha512, StringComparison.OrdinalIgnoreCase);
    }
}
