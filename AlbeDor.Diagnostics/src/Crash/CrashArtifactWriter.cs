/*
 * Persists a crash or hang for a session. It writes the snapshot as JSON to the session's
 * exception or hang path and saves the command trace. It then marks the event in both the session
 * info and the manifest.
 */
using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Runtime;
using AlbeDor.Diagnostics.Storage;

namespace AlbeDor.Diagnostics.Crash;

public static class CrashArtifactWriter
{
    /// <summary>
    /// The exception type, stack trace and thread details go only to the JSON file; the session
    /// info keeps just the message as LastErrorSummary.
    /// </summary>
    public static void WriteCrash(DiagnosticSession session, ExceptionSnapshot snapshot, bool markExitAsCrash = true)
    {
        string exceptionPath = DiagnosticPathProvider.GetExceptionPath(session.Info.SessionId);
        JsonFileStore.Save(exceptionPath, snapshot);
        session.SaveCommandTrace();

        session.Update(info =>
        {
            info.LastEventType = DiagnosticEventType.Crash;
            info.LastErrorSummary = snapshot.Message;
            // With markExitAsCrash false, LastEventType and the manifest's EventType still become
            // Crash, but both ExitIntent values stay as they were, for example "Running".
            if (markExitAsCrash)
            {
                info.ExitIntent = "Crash";
            }
        });

        session.UpdateManifest(manifest =>
        {
            manifest.EventType = DiagnosticEventType.Crash;
            if (markExitAsCrash)
            {
                manifest.ExitIntent = "Crash";
            }
        });
    }

    /// <summary>
    /// Unlike a crash, a hang always sets ExitIntent to "Hang" in both the session info and the
    /// manifest.
    /// </summary>
    public static void WriteHang(DiagnosticSession session, HangSnapshot snapshot)
    {
        string hangPath = DiagnosticPathProvider.GetHangPath(session.Info.SessionId);
        JsonFileStore.Save(hangPath, snapshot);
        session.SaveCommandTrace();

        session.Update(info =>
        {
            info.LastEventType = DiagnosticEventType.Hang;
            info.LastErrorSummary = snapshot.Details;
            info.ExitIntent = "Hang";
        });

        session.UpdateManifest(manifest =>
        {
            manifest.EventType = DiagnosticEventType.Hang;
            manifest.ExitIntent = "Hang";
        });
    }
}
