/*
 * Reports whether an exit code equals 23; null or any other code gives false.
 */
namespace SoldaTor.Client.Services;

internal static class UpdateHostHandoffFailureClassifier
{
    internal static bool IsAlreadyRunningExitCode(int? exitCode)
    {
        return exitCode == 23;
    }
}
