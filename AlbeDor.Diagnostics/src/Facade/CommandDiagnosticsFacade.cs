/*
 * Entry points for recording command activity. Each method reads AppDiagnostics.Features on every
 * call and does nothing unless both EnableDiagnostics and EnableCommandTrace are on. Otherwise it
 * hands the command to DiagnosticRuntimeBridge.RecordCommand.
 */
using AlbeDor.Diagnostics.Runtime;

namespace AlbeDor.Diagnostics.Facade;

public static class CommandDiagnosticsFacade
{
    public static void RecordUiTrigger(string rawCommand, string normalizedCommand, string? details = null)
    {
        if (!AppDiagnostics.Features.EnableDiagnostics || !AppDiagnostics.Features.EnableCommandTrace)
        {
            return;
        }

        // A UI trigger always uses "UI" as the source and passes details but no usage or success.
        DiagnosticRuntimeBridge.RecordCommand("UI", rawCommand, normalizedCommand, details: details);
    }

    public static void RecordExecutionStart(string source, string rawCommand, string normalizedCommand, string? usage = null)
    {
        if (!AppDiagnostics.Features.EnableDiagnostics || !AppDiagnostics.Features.EnableCommandTrace)
        {
            return;
        }

        // The start record carries usage but leaves success unset.
        DiagnosticRuntimeBridge.RecordCommand(source, rawCommand, normalizedCommand, usage: usage);
    }

    public static void RecordExecutionResult(
        string source,
        string rawCommand,
        string normalizedCommand,
        bool? success,
        string? usage = null,
        string? details = null)
    {
        if (!AppDiagnostics.Features.EnableDiagnostics || !AppDiagnostics.Features.EnableCommandTrace)
        {
            return;
        }

        // Only the result record passes success, so it is the one that can mark a command as
        // succeeded or failed.
        DiagnosticRuntimeBridge.RecordCommand(
            source,
            rawCommand,
            normalizedCommand,
            usage: usage,
            success: success,
            details: details);
    }
}
