using AlbeDor.Diagnostics.Runtime;

namespace AlbeDor.Diagnostics.Facade;

/// <summary>
/// The entry the engine runtime calls. The command and log methods hand on to
/// CommandDiagnosticsFacade and RuntimeDiagnosticsLogger; Features is replaced by the running
/// AppDiagnosticsRuntime.
/// </summary>
public static class AppDiagnostics
{
    public static AppDiagnosticsFeatures Features { get; internal set; } = AppDiagnosticsFeatures.CreateDefault();

    /// <summary>
    /// A null isDirtyDocument keeps the dirty flag the session already holds.
    /// </summary>
    public static void UpdateDocument(string? currentDocumentPath, bool? isDirtyDocument)
    {
        if (!Features.EnableDiagnostics)
        {
            return;
        }

        DiagnosticRuntimeBridge.CurrentSession?.Update(info =>
        {
            info.CurrentDocumentPath = currentDocumentPath;
            if (isDirtyDocument.HasValue)
            {
                info.IsDirtyDocument = isDirtyDocument.Value;
            }
        });
    }

    public static void RecordCommandExecutionStart(string source, string rawCommand, string normalizedCommand, string? usage)
    {
        CommandDiagnosticsFacade.RecordExecutionStart(source, rawCommand, normalizedCommand, usage);
    }

    public static void RecordCommandExecutionResult(
        string source,
        string rawCommand,
        string normalizedCommand,
        bool? success,
        string? usage,
        string? details)
    {
        CommandDiagnosticsFacade.RecordExecutionResult(source, rawCommand, normalizedCommand, success, usage, details);
    }

    public static void WriteRuntimeLog(string text)
    {
        RuntimeDiagnosticsLogger.Write(text);
    }
}
