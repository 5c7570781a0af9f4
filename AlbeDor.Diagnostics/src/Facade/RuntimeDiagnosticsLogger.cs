/*
 * Writes text to the current session's runtime log when diagnostics and the runtime log sink are
 * enabled.
 */
using AlbeDor.Diagnostics.Runtime;

namespace AlbeDor.Diagnostics.Facade;

public static class RuntimeDiagnosticsLogger
{
    public static void Write(string text)
    {
        if (!AppDiagnostics.Features.EnableDiagnostics || !AppDiagnostics.Features.EnableRuntimeLogSink)
        {
            return;
        }

        // If no session is current, the text is dropped without error.
        DiagnosticRuntimeBridge.CurrentSession?.LogSink.Write(text);
    }

    public static void WriteLine(string text)
    {
        if (!AppDiagnostics.Features.EnableDiagnostics || !AppDiagnostics.Features.EnableRuntimeLogSink)
        {
            return;
        }

        DiagnosticRuntimeBridge.CurrentSession?.LogSink.WriteLine(text);
    }
}
