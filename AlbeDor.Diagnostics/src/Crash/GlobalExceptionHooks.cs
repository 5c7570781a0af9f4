/*
 * Hooks process-wide exception events once and routes them into the current diagnostic session.
 * Unhandled and unobserved-task exceptions are written as crash artifacts and logged before the
 * crash callback runs. First-chance exceptions only reach their callback and are never written.
 */
using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Runtime;

namespace AlbeDor.Diagnostics.Crash;

public static class GlobalExceptionHooks
{
    private static bool _registered;

    public static void Register(Action<ExceptionSnapshot>? onCrashCaptured = null, Action<ExceptionSnapshot>? onFirstChanceCaptured = null)
    {
        // After the first call, later calls return here, so callbacks passed to them are never
        // attached.
        if (_registered)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var snapshot = CrashCaptureService.CreateSnapshot(args.ExceptionObject, "UnhandledException", isTerminating: args.IsTerminating);
            WriteCrash(snapshot);
            onCrashCaptured?.Invoke(snapshot);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // IsTerminating keeps its default of false, so WriteCrash records the crash without
            // changing ExitIntent.
            var snapshot = CrashCaptureService.CreateSnapshot(args.Exception, "UnobservedTaskException");
            WriteCrash(snapshot);
            onCrashCaptured?.Invoke(snapshot);
        };

        // Runs for every thrown exception, including ones that are caught later, so nothing is
        // persisted from here.
        AppDomain.CurrentDomain.FirstChanceException += (_, args) =>
        {
            var snapshot = CrashCaptureService.CreateSnapshot(args.Exception, "FirstChanceException");
            onFirstChanceCaptured?.Invoke(snapshot);
        };

        _registered = true;
    }

    private static void WriteCrash(ExceptionSnapshot snapshot)
    {
        var session = DiagnosticContextAccessor.Current;
        // An exception raised before a session is current is not written; the callbacks still run.
        if (session == null)
        {
            return;
        }

        // IsTerminating decides markExitAsCrash, so only a terminating unhandled exception sets
        // ExitIntent to "Crash".
        CrashArtifactWriter.WriteCrash(session, snapshot, snapshot.IsTerminating);
        session.LogSink.WriteLine($"[{snapshot.EventName}] {snapshot.ExceptionType}: {snapshot.Message}");
    }
}
