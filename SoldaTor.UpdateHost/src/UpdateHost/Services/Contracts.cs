/*
 * Declares the services the update host works through: package handlers chosen by package kind
 * that prepare and then apply a release package, a process inspector that opens and checks the
 * running client, waits for it to exit, finds blocking processes and can restart it, an MSI
 * runner, a verifier that checks installed files against an install manifest, and a downloader
 * that fetches manifests and packages against expected hashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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

    /// <summary>
    /// Takes the PreparedUpdatePackage type that PrepareAsync returns, plus a manual-retry flag and
    /// an attempt number.
    /// </summary>
    Task<PackageApplyResult> ApplyAsync(
        PreparedUpdatePackage preparedPackage,
        string operationDirectory,
        bool manualRetry,
        int attempt,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken);
}

internal interface IProcessInspector
{
    Process OpenAndValidateClient(UpdateApplyRequest request);

    Task<bool> WaitForExitAsync(Process process, TimeSpan timeout);

    IReadOnlyList<BlockingProcess> FindBlockers();

    bool TryStartClient(string executablePath, out string error);
}

internal interface IMsiRunner
{
    bool IsPackageRegistered(string packagePath);

    Task<PackageApplyResult> RunAsync(MsiRunRequest request, CancellationToken cancellationToken);
}

internal interface IInstallManifestVerifier
{
    Task<IReadOnlyList<string>> VerifyAsync(
        InstallManifest manifest,
        string installationRoot,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// Extends IDisposable, so the owner of an instance must dispose it; package downloads also take an
/// expected length beside the hash.
/// </summary>
internal interface IDownloadService : IDisposable
{
    Task DownloadManifestAsync(
        Uri uri,
        string destinationPath,
        string expectedSha256,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken);

    Task DownloadPackageAsync(
        Uri uri,
        string destinationPath,
        long expectedLength,
        string expectedSha256,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken);
}
