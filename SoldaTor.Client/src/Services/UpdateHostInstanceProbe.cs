using System;
using System.Threading;

namespace SoldaTor.Client.Services;

/// <summary>
/// Observes a kernel-backed host lifetime marker. A marker left by a killed
/// process is abandoned by the OS and therefore cannot turn a completed
/// operation into a false "busy" state.
/// </summary>
static class UpdateHostInstanceProbe
{
    internal static bool IsAnotherHostRunning()
    {
        return IsMutexPresent(@"Global\SoldaTor.UpdateHost.SingleInstance");
    }

    /// <summary>
    /// This is an existence check only. The mutex is opened and closed, never waited on or
    /// acquired. Exceptions other than the two caught ones propagate.
    /// </summary>
    internal static bool IsMutexPresent(string mutexName)
    {
        try
        {
            using var mutex = Mutex.OpenExisting(mutexName);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // A mutex that exists but cannot be opened is still reported as present, so access
            // denial reads as busy.
            return true;
        }
    }
}
