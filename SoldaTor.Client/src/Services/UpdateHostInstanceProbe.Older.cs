/*
 * Detects a running update host by checking whether its named global mutex exists.
 */
using System;

namespace SoldaTor.Client.Services;

internal static class UpdateHostInstanceProbe
{
    internal static bool IsAnotherHostRunning() =>
        IsMutexPresent("Global\\SoldaTor.UpdateHost.SingleInstance");

    internal static bool IsMutexPresent(string mutexName)
    {
        try
        {
            using var _ = System.Threading.Mutex.OpenExisting(mutexName);
            return true;
        }
        catch (System.Threading.WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // A mutex that exists but cannot be opened for access still proves that another
            // instance holds it.
            return true;
        }
    }
}
