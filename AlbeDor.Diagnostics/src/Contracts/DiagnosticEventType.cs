/*
 * Kinds of diagnostic event; None (0) is the default before any event.
 */
namespace AlbeDor.Diagnostics.Contracts;

public enum DiagnosticEventType
{
    None = 0,
    Crash = 1,
    Hang = 2,
    ManualFeedback = 3,
    StartupFailure = 4,
    UpdateExit = 5,
    NormalExit = 6
}
