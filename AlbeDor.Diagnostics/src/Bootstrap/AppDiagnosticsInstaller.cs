/*
 * Builds the diagnostics runtime. It creates the session and makes it current, records the
 * launcher path when one is given, registers the global exception hooks with the caller's
 * callbacks, and wraps the session with the feature flags.
 */
using AlbeDor.Diagnostics.Crash;
using AlbeDor.Diagnostics.Facade;
using AlbeDor.Diagnostics.Runtime;

namespace AlbeDor.Diagnostics.Bootstrap;

internal static class AppDiagnosticsInstaller
{
    internal static AppDiagnosticsRuntime Install(AppDiagnosticsOptions options)
    {
        var session = DiagnosticSessionFactory.CreateAndSetCurrent(options.LauncherPipeName);
        // A null, empty or whitespace path leaves the session's LauncherProcessPath unchanged.
        if (!string.IsNullOrWhiteSpace(options.LauncherProcessPath))
        {
            session.Update(info => info.LauncherProcessPath = options.LauncherProcessPath);
        }

        GlobalExceptionHooks.Register(options.OnCrashCaptured, options.OnFirstChanceCaptured);
        return new AppDiagnosticsRuntime(session, options.Features);
    }
}
