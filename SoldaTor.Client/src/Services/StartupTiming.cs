using System;
using System.Collections.Generic;
using System.Diagnostics;
using Serilog;

namespace SoldaTor.Client.Services;

/// <summary>
/// Times the start-up stages from the process entry. Entries made before the log exists are kept
/// and written once AttachLogger is called; later entries go to the log at once.
/// </summary>
public static class StartupTiming
{
    private static readonly Stopwatch SinceEntry = Stopwatch.StartNew();
    private static readonly object Gate = new();
    private static readonly List<Action<ILogger>> Pending = [];
    private static ILogger? _logger;

    /// <summary>Times one stage until the returned scope is disposed.</summary>
    public static IDisposable Measure(string stage) => new Scope(stage, SinceEntry.ElapsedMilliseconds);

    /// <summary>Records that a point of the start-up was reached.</summary>
    public static void Mark(string point)
    {
        var at = SinceEntry.ElapsedMilliseconds;
        Write(logger => logger.Information("启动计时: {Point} 于 {ElapsedMs} ms", point, at));
    }

    /// <summary>Records the stage in which start-up failed.</summary>
    public static void ReportFailure(string stage, Exception exception)
    {
        var at = SinceEntry.ElapsedMilliseconds;
        Write(logger => logger.Error(exception, "启动失败: Stage={Stage}, ElapsedMs={ElapsedMs}", stage, at));
    }

    /// <summary>Writes the kept entries to <paramref name="logger"/> and sends later ones there.</summary>
    public static void AttachLogger(ILogger logger)
    {
        List<Action<ILogger>> pending;
        lock (Gate)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            pending = [.. Pending];
            Pending.Clear();
        }

        foreach (var entry in pending) entry(logger);
    }

    private static void Write(Action<ILogger> entry)
    {
        ILogger? logger;
        lock (Gate)
        {
            logger = _logger;
            if (logger is null)
            {
                Pending.Add(entry);
                return;
            }
        }

        entry(logger);
    }

    private sealed class Scope(string stage, long startMs) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var endMs = SinceEntry.ElapsedMilliseconds;
            Write(logger => logger.Information("启动计时: {Stage} 用时 {DurationMs} ms（于 {ElapsedMs} ms 结束）", stage, endMs - startMs, endMs));
        }
    }
}
