/*
 * Startup settings for installing diagnostics. Features defaults to CreateDefault(), and the two
 * callbacks are passed on to the global exception hooks.
 */
using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Facade;

namespace AlbeDor.Diagnostics.Bootstrap;

public sealed class AppDiagnosticsOptions
{
    public AppDiagnosticsFeatures Features { get; set; } = AppDiagnosticsFeatures.CreateDefault();

    public string? LauncherPipeName { get; set; }

    public string? LauncherProcessPath { get; set; }

    public Action<ExceptionSnapshot>? OnCrashCaptured { get; set; }

    public Action<ExceptionSnapshot>? OnFirstChanceCaptured { get; set; }
}
