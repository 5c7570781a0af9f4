namespace AlbeDor.Diagnostics.Facade;

/// <summary>
/// Switches read by the facades and the launcher adapter; EnableDiagnostics turns every part off
/// at once.
/// </summary>
public sealed class AppDiagnosticsFeatures
{
    public bool EnableDiagnostics { get; set; }

    public bool EnableLauncher { get; set; }

    public bool EnableHeartbeat { get; set; }

    public bool EnableCommandTrace { get; set; }

    public bool EnableRuntimeLogSink { get; set; }

    /// <summary>
    /// Every part on.
    /// </summary>
    public static AppDiagnosticsFeatures CreateDefault()
    {
        return new AppDiagnosticsFeatures
        {
            EnableDiagnostics = true,
            EnableLauncher = true,
            EnableHeartbeat = true,
            EnableCommandTrace = true,
            EnableRuntimeLogSink = true
        };
    }
}
