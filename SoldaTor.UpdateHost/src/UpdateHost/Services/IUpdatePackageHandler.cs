/*
 * Declares a handler for one package kind, named by Kind. CanHandle decides from the package and
 * the source version. PrepareAsync produces the PreparedUpdatePackage that ApplyAsync later takes,
 * together with the operation directory, a manual-retry flag and an attempt number. Both steps
 * report progress and accept cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;

namespace SoldaTor.UpdateHost.Services;

internal interface IUpdatePackageHandler
{
    string Kind { get; }

    bool CanHandle(UpdatePackageDescriptor package, string sourceVersion);

    Task<PreparedUpdatePackage> PrepareAsync(
        UpdateReleaseDescriptor release,
        UpdatePackageDescriptor package,
        string operationDirectory,
        string installationRoot,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken);

    Task<PackageApplyResult> ApplyAsync(
        PreparedUpdatePackage preparedPackage,
        string operationDirectory,
        bool manualRetry,
        int attempt,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken);
}
