/*
 * Declares the contracts for moving cloud library files: a delegate that turns manifest file
 * entries into download tickets, and interfaces that download or upload one file per ticket.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// Resolves a whole batch of manifest files into download tickets in one asynchronous call;
    /// that ticket type is what ICloudLibraryFileDownloader.DownloadAsync consumes.
    /// </summary>
    public delegate Task<IReadOnlyList<CloudLibraryDownloadTicket>> CloudLibraryDownloadTicketProvider(
        IReadOnlyList<CloudLibraryManifestFile> files,
        CancellationToken cancellationToken);

    public interface ICloudLibraryFileDownloader
    {
        Task DownloadAsync(CloudLibraryDownloadTicket ticket, string destinationPath, CancellationToken cancellationToken);
    }

    public interface ICloudLibraryFileUploader
    {
        Task UploadAsync(CloudLibraryUploadTicket ticket, string sourcePath, CancellationToken cancellationToken);
    }
}
