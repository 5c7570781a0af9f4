/*
 * Downloads one library file named by a download ticket into a new local file and proves it
 * matches the ticket. The ticket's path, size, hash and HTTPS URL are checked first, and the body
 * is streamed to disk in 128 KiB chunks. The byte count is checked against the ticket size, both
 * during the copy and after it, and the SHA-256 of the written file is compared with the ticket
 * hash. Any failure after the headers pass their length check deletes the partial file and
 * rethrows. Each instance owns one HttpClient, which is released by Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 凭已验证票据流式下载 R2 对象；票据 URL 不得留在持久化中。
    /// </summary>
    public sealed class HttpCloudLibraryFileDownloader : ICloudLibraryFileDownloader, IDisposable
    {
        /// <summary>
        /// 131072 bytes is 128 KiB. The same size is used for the read buffer and the file stream
        /// buffer.
        /// </summary>
        private const int BufferSize = 131072;

        private readonly HttpClient _httpClient;

        public HttpCloudLibraryFileDownloader()
        {
            // Redirects are not followed, so a response from a host other than the validated one
            // is never read. Cookies are not kept between tickets. The 15-minute timeout covers
            // each whole request.
            _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                Timeout = TimeSpan.FromMinutes(15)
            };
        }

        /// <inheritdoc />
        public async Task DownloadAsync(
            CloudLibraryDownloadTicket ticket,
            string destinationPath,
            CancellationToken cancellationToken)
        {
            ValidateTicket(ticket);
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // A bare file name has no directory part, so nothing is created for it.
                Directory.CreateDirectory(directory);
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, ticket.Url))
            using (var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed rather than buffered in memory.
                response.EnsureSuccessStatusCode();
                var contentLength = response.Content.Headers.ContentLength;
                // This check runs before the try block, so no file has been created when it fails.
                // A missing Content-Length header skips it and leaves the running count to enforce
                // the size.
                if (contentLength.HasValue && contentLength.Value != ticket.Size)
                {
                    throw new CloudLibraryContractException("下载长度与清单不一致：" + ticket.Path);
                }

                long totalBytes = 0;
                try
                {
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                    {
                        var buffer = new byte[BufferSize];
                        while (true)
                        {
                            var read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                            if (read == 0)
                            {
                                break;
                            }

                            totalBytes += read;
                            // The limit is checked before each write. For example, with Size 1000
                            // and reads of 600 and 600, the total reaches 1200 on the second read,
                            // and the code throws before that chunk is written.
                            if (totalBytes > ticket.Size)
                            {
                                throw new CloudLibraryContractException("下载内容超过清单大小：" + ticket.Path);
                            }

                            await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        }

                        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // Catches bodies that end short of the ticket size.
                    if (totalBytes != ticket.Size)
                    {
                        throw new CloudLibraryContractException("下载长度与清单不一致：" + ticket.Path);
                    }

                    // The hash is read back from the closed file. It must equal the ticket value
                    // exactly, including case.
                    if (!string.Equals(CloudLibraryFileHash.ComputeSha256(destinationPath), ticket.Sha256, StringComparison.Ordinal))
                    {
                        throw new CloudLibraryContractException("下载 SHA-256 校验失败：" + ticket.Path);
                    }
                }
                catch
                {
                    // Removes whatever was written, including an empty file, so a failed ticket
                    // leaves no partial download behind.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }

                    throw;
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private static void ValidateTicket(CloudLibraryDownloadTicket ticket)
        {
            CloudLibraryPath.NormalizeAndValidateRelativePath(ticket.Path);
            // The result of the path check is not used. Size 0 is allowed, but a blank hash is
            // not.
            if (ticket.Size < 0 || string.IsNullOrWhiteSpace(ticket.Sha256))
            {
                throw new CloudLibraryContractException("下载票据无效：" + ticket.Path);
            }

            // The URL must be absolute, use HTTPS, and have a host ending in the R2 storage
            // suffix.
            if (!Uri.TryCreate(ticket.Url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !uri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudLibraryContractException("下载地址不是受信任的 Cloudflare R2 HTTPS 地址。");
            }
        }
    }

    internal static class CloudLibraryFileHash
    {
        public static string ComputeSha256(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha256.ComputeHash(stream);
                // Produces lowercase hex without dashes. The bytes AB 01 become "AB-01" and then
                // "ab01", and a full SHA-256 digest gives 64 characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
