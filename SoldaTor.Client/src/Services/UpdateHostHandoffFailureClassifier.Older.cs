/*
 * Treats only exit code 23 as an already-running update host.
 */
namespace SoldaTor.Client.Services;

internal static class UpdateHostHandoffFailureClassifier
{
    internal static bool IsAlreadyRunningExitCode(int? exitCode) =>
        exitCode == 23;
}
