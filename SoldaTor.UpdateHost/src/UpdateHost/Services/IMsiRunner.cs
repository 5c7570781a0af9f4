/*
 * Declares a query for whether an MSI package path is registered, and an asynchronous package run.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.UpdateHost.Services;

internal interface IMsiRunner
{
    bool IsPackageRegistered(string packagePath);

    Task<PackageApplyResult> RunAsync(MsiRunRequest request, CancellationToken cancellationToken);
}
