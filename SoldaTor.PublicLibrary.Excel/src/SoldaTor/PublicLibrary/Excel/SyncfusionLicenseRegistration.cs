/*
 * Registers the Syncfusion license key at most once per process, even when several threads call
 * EnsureRegistered at the same time.
 */
using System.Threading;
using Syncfusion.Licensing;

namespace SoldaTor.PublicLibrary.Excel;

internal static class SyncfusionLicenseRegistration
{
    private const string LicenseKey = "YOUR_SYNCFUSION_LICENSE_KEY";
    private static readonly object RegistrationLock = new object();
    private static int _isRegistered;

    public static void EnsureRegistered()
    {
        // The lock-free read lets callers skip the lock once registration has finished.
        if (Volatile.Read(ref _isRegistered) != 0)
        {
            return;
        }

        lock (RegistrationLock)
        {
            // A second check inside the lock stops a thread that waited on the lock from
            // registering again.
            if (_isRegistered != 0)
            {
                return;
            }

            SyncfusionLicenseProvider.RegisterLicense(LicenseKey);
            Volatile.Write(ref _isRegistered, 1);
        }
    }
}
