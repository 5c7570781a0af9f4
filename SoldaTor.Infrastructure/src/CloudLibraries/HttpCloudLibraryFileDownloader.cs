/*
 * Streams the file named by a download ticket from object storage to a local path, and accepts it
 * only when its byte count and SHA-256 match the ticket. The ticket is checked first. The response
 * body is then copied in 128 KiB chunks while a running total is compared with the ticket size.
 * Last, the written file is rehashed with CloudLibraryFileHash and compared with the ticket's hex
 * digest. Any failure after the response arrives deletes the destination file and rethrows, and
 * the single HttpClient lives until Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>只访问服务器签发的受信 R2 下载地址。</summary>
    public sealed class HttpCloudLibraryFileDownloader : ICloudLibraryFileDownloader, IDisposable
    {
        /// <summary>
        /// 128 KiB, used both as the FileStream buffer and as the copy buffer in DownloadAsync.
        /// </summary>
        private const int BufferSize = 128 * 1024;
        private readonly HttpClient _httpClient;
        private readonly Uri _storageOrigin;

        /// <param name="storageOrigin">Storage the tickets may name instead of Cloudflare R2: scheme, host
        /// and port must equal it. Null keeps the R2 rule; a run on this machine points it at its
        /// loopback stand-in.</param>
        public HttpCloudLibraryFileDownloader(Uri storageOrigin = null)
        {
            _storageOrigin = storageOrigin;
            // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
            // reaching a host ValidateTicket never saw. No cookies are kept between tickets.
            _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                // Fifteen minutes per request instead of the 100-second HttpClient default, to
                // leave room for large files.
                Timeout = TimeSpan.FromMinutes(15)
            };
        }

        public async Task DownloadAsync(
            CloudLibraryDownloadTicket ticket, string destinationPath, CancellationToken cancellationToken)
        {
            // Validation happens before any directory is created or request sent, so a rejected
            // ticket leaves no trace on disk.
            ValidateTicket(ticket);
            string directory = Path.GetDirectoryName(destinationPath);
            // A bare file name has no directory part, and then nothing is created.
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // ResponseHeadersRead returns as soon as headers arrive, so the body streams to disk
            // instead of being buffered in memory first.
            using (var request = new HttpRequestMessage(HttpMethod.Get, ticket.Url))
            using (HttpResponseMessage response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A declared Content-Length is checked early. When the server sends none, the loop
                // below still enforces the size.
                long? length = response.Content.Headers.ContentLength;
                if (length.HasValue && length.Value != ticket.Size)
                    throw new CloudLibraryContractException("下载长度与清单不一致：" + ticket.Path);

                long totalBytes = 0;
                // Everything from opening the destination onward is inside the try, so any
                // exception, including cancellation, removes what was written.
                try
                {
                    // CreateNew makes opening the destination throw if a file already exists at
                    // destinationPath.
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, BufferSize, useAsync: true))
                    {
                        var buffer = new byte[BufferSize];
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            totalBytes += read;
                            // The size is checked before writing, so the file never grows past
                            // ticket.Size. With Size 200000, two full 131072-byte reads bring the
                            // total to 262144, and the call throws before the second chunk is
                            // written.
                            if (totalBytes > ticket.Size)
                                throw new CloudLibraryContractException("下载内容超过清单大小：" + ticket.Path);
                            await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        }
                        // The stream is flushed and closed before hashing, because ComputeSha256
                        // reopens the file from disk.
                        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }
                    // This catches a body shorter than the ticket size, which the loop alone
                    // cannot detect.
                    if (totalBytes != ticket.Size)
                        throw new CloudLibraryContractException("下载长度与清单不一致：" + ticket.Path);
                    // The ordinal comparison needs the ticket hash in the same lowercase hex form
                    // that ComputeSha256 returns.
                    if (!string.Equals(CloudLibraryFileHash.ComputeSha256(destinationPath), ticket.Sha256, StringComparison.Ordinal))
                        throw new CloudLibraryContractException("下载 SHA-256 校验失败：" + ticket.Path);
                }
                catch
                {
                    if (File.Exists(destinationPath))
                        File.Delete(destinationPath);
                    // The original exception is rethrown after cleanup.
                    throw;
                }
            }
        }

        public void Dispose() => _httpClient.Dispose();

        /// <summary>
        /// Path must validate, size must not be negative, a hash must be present, and the URL must
        /// be absolute HTTPS on an R2 host, or on the storage origin when one is given.
        /// </summary>
        private void ValidateTicket(CloudLibraryDownloadTicket ticket)
        {
            // Throws if the relative path breaks the shared path rules. The return value is not
            // used.
            CloudLibraryPath.NormalizeAndValidateRelativePath(ticket.Path);
            if (ticket.Size < 0 || string.IsNullOrWhiteSpace(ticket.Sha256))
                throw new CloudLibraryContractException("下载票据无效：" + ticket.Path);
            // Without a storage origin, the scheme must be https and the host must end with the R2
            // suffix, compared ignoring case. With an origin, the scheme must equal the origin's,
            // and the port and host (host ignoring case) must match it too.
            if (!Uri.TryCreate(ticket.Url, UriKind.Absolute, out Uri uri)
                || uri.Scheme != (_storageOrigin?.Scheme ?? Uri.UriSchemeHttps)
                || _storageOrigin != null && uri.Port != _storageOrigin.Port
                || !(_storageOrigin != null
                    ? string.Equals(uri.Host, _storageOrigin.Host, StringComparison.OrdinalIgnoreCase)
                    : uri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase)))
            {
                throw new CloudLibraryContractException("下载地址不是受信任的 Cloudflare R2 HTTPS 地址。");
            }
        }
    }

    /// <summary>
    /// Shared by the downloader and the uploader to compare files on disk with ticket hashes.
    /// </summary>
    internal static class CloudLibraryFileHash
    {
        /// <summary>
        /// Hashes the file as a stream and returns 64 lowercase hex characters. BitConverter yields
        /// dash-joined uppercase pairs, so the dashes are stripped and the text lowered.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
