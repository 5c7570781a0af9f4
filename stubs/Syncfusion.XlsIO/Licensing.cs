// Stand-in for Syncfusion.Licensing (not served): the registration call 033 makes. It checks no
// key and changes nothing; this stand-in has no licence logic of its own.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
