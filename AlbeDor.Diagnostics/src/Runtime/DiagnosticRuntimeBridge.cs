using AlbeDor.Diagnostics.Contracts;

namespace AlbeDor.Diagnostics.Runtime;

/// <summary>
/// Hands facade calls to the current session; with no session they are dropped.
/// </summary>
public static class DiagnosticRuntimeBridge
{
    public static DiagnosticSession? CurrentSession => DiagnosticContextAccessor.Current;

    public static void RecordCommand(
        string source,
        string rawCommand,
        string normalizedCommand,
        string? usage = null,
        bool? success = null,
        string? details = null)
    {
        CurrentSession?.RecordCommand(new CommandExecutionSnapshot
        {
            Source = source,
            RawCommand = rawCommand,
            NormalizedCommand = normalizedCommand,
            Usage = usage,
            Success = success,
            Details = details
        });
    }
}
