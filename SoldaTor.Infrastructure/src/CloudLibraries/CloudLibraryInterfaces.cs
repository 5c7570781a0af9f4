/*
 * Declares the extension points for moving cloud library files. A delegate turns manifest files
 * into per-file download tickets. Separate download and upload contracts each take a ticket and a
 * local file path.
 */
using SoldaTor.PublicLibrary.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>服务端已验证身份后返回逐文件下载授权。</summary>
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

    public enum CloudLibrarySourceKind { Local, Cloud }
    public enum CloudLibraryLocalChangeKind { Added, Modified, Missing }
}
