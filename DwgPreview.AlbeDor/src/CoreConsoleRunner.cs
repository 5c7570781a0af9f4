/*
 * Resolves and checks the settings for running the Core Console extractor, and supplies a runner
 * type that takes those settings. Resolve fills in any missing executable or extractor path and
 * turns them into absolute paths. Validate then checks that those files exist, that the executable
 * has the expected name and that its file version is 25.1. On this build the runner's PrepareAsync
 * returns a task faulted with NotSupportedException, its StopAsync returns an already completed
 * task, and IsBusy is always false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DwgPreview.AlbeDor;

public sealed record CoreConsoleOptions(
    string Executable,
    string Extractor,
    TimeSpan Timeout)
{
    /// <summary>
    /// Fills in defaults for the executable, extractor and timeout, and converts both paths to
    /// absolute paths without checking that the files exist.
    /// </summary>
    public static CoreConsoleOptions Resolve(
        string? executable = null,
        string? extractor = null,
        int timeoutSeconds = 120)
    {
        // The timeout range is checked before any path lookup, so a bad value fails even if the
        // paths would resolve.
        if (timeoutSeconds is < 5 or > 3_600)
            throw new ArgumentException("Core Console 超时应为 5..3600 秒。");
        // The executable is chosen in this order: the explicit argument, then the
        // DWG_PREVIEW_CORE_CONSOLE environment variable, then the first candidate path that exists
        // on disk.
        executable ??= Environment.GetEnvironmentVariable("DWG_PREVIEW_CORE_CONSOLE");
        // If no candidate exists, the first path is used anyway; Validate later reports it with a
        // FileNotFoundException.
        executable ??= new[]
            {
                @"D:\Program Files\Autodesk\AutoCAD 2026\accoreconsole.exe",
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Autodesk",
                    "AutoCAD 2026",
                    "accoreconsole.exe")
            }
            .FirstOrDefault(File.Exists)
            ?? @"D:\Program Files\Autodesk\AutoCAD 2026\accoreconsole.exe";
        // The default extractor sits in a CoreConsole folder under the application's base
        // directory.
        extractor ??= Path.Combine(
            AppContext.BaseDirectory,
            "CoreConsole",
            "DwgPreview.AutoCad2026Extractor.dll");
        return new CoreConsoleOptions(
            Path.GetFullPath(executable),
            Path.GetFullPath(extractor),
            TimeSpan.FromSeconds(timeoutSeconds));
    }

    internal void Validate()
    {
        // This repeats the 5..3600 second range check, because the record can also be built
        // directly and skip Resolve.
        if (Timeout.TotalSeconds is < 5 or > 3_600 || !PreviewCompatibility.IsFinite(Timeout.TotalSeconds))
            throw new ArgumentException("Core Console 超时应为 5..3600 秒。");
        // The file must exist before its version is read, because FileVersionInfo.GetVersionInfo
        // throws for a missing file.
        if (!File.Exists(Executable))
            throw new FileNotFoundException(
                "未找到 AutoCAD 2026 Core Console；可用 --core-console 指定路径。",
                Executable);
        if (!Path.GetFileName(Executable)
                .Equals("accoreconsole.exe", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("请选择 AutoCAD 2026 的 accoreconsole.exe。");
        var version = FileVersionInfo.GetVersionInfo(Executable);
        // Only file version 25.1 passes; for example, 25.0 or 26.1 is rejected even though the
        // file name matches.
        if (version.FileMajorPart != 25 || version.FileMinorPart != 1)
            throw new NotSupportedException("首版仅支持 AutoCAD 2026 Core Console（25.1）。");
        if (!File.Exists(Extractor))
            throw new FileNotFoundException(
                "未找到 AutoCAD 2026 提取插件；请选择完整的 CoreConsole 包或指定 Extractor。",
                Extractor);
    }
}

internal sealed class CoreConsoleRunner : IDisposable
{
    public CoreConsoleRunner(CoreConsoleOptions options)
    {
    }

    internal bool IsBusy => false;

    /// <summary>
    /// The error comes back as a faulted task rather than a synchronous throw, so callers see it
    /// when they await.
    /// </summary>
    internal Task PrepareAsync(
        DrawingSnapshot snapshot,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException(".NET Framework 4.8 预览暂不支持 Core Console，请使用 AcadSharp 引擎。"));

    internal Task StopAsync()
        => Task.CompletedTask;

    public void Dispose()
    {
    }
}
