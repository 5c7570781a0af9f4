/*
 * Declares manifest and package downloads to a destination path, each checked against an expected
 * SHA-256 and reporting progress. A package download also takes an expected length. The owner must
 * dispose the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Core;

namespace SoldaTor.UpdateHost.Services;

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
