/*
 * Uploads a staged local file to object storage with a PUT to the ticket's URL, streaming from
 * disk instead of reading the whole file into memory. Before anything is sent, the ticket must
 * pass ValidateTicket, and the file's current length and SHA-256 must equal the ticket's. A file
 * changed since the ticket was issued is therefore refused. Body length and content type come from
 * the ticket, a non-success status throws, and the single HttpClient lives until Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>将暂存工作区文件按服务器票据 Content-Length 流式传到 R2；不读入整文件内存。</summary>
    public sealed class HttpCloudLibraryFileUploader : ICloudLibraryFileUploader, IDisposable
    {
        private const int BufferSize = 128 * 1024;
        private readonly HttpClient _httpClient;
        private readonly Uri _storageOrigin;

        /// <param name="storageOrigin">Storage the tickets may name instead of Cloudflare R2: scheme, host
        /// and port must equal it. Null keeps the R2 rule; a run on this machine points it at its
        /// loopback stand-in.</param>
        public HttpCloudLibraryFileUploader(Uri storageOrigin = null)
        {
            _storageOrigin = storageOrigin;
            // Redirects and cookies are off, so a 3xx answer fails EnsureSuccessStatusCode instead
            // of the body being sent to another host.
            _httpClient = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            { Timeout = TimeSpan.FromMinutes(15) };
        }

        public async Task UploadAsync(CloudLibraryUploadTicket ticket, string sourcePath, CancellationToken cancellationToken)
        {
            ValidateTicket(ticket);
            // A missing file gets a contract error naming the ticket path, instead of a
            // FileNotFoundException from FileInfo or FileStream.
            if (!File.Exists(sourcePath))
                throw new CloudLibraryContractException("待发布文件不存在：" + ticket.Path);
            var info = new FileInfo(sourcePath);
            if (info.Length != ticket.Size)
                throw new CloudLibraryContractException("待发布文件大小已变化：" + ticket.Path);
            // Hashing reads the whole file once before it is opened again below for the request
            // body.
            if (!string.Equals(CloudLibraryFileHash.ComputeSha256(sourcePath), ticket.Sha256, StringComparison.Ordinal))
                throw new CloudLibraryContractException("待发布文件内容已变化：" + ticket.Path);

            // FileShare.Read lets other readers open the file while it is being sent.
            using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
            using (var request = new HttpRequestMessage(HttpMethod.Put, ticket.Url))
            {
                // StreamContent reads the file in BufferSize chunks as the request is written.
                request.Content = new StreamContent(stream, BufferSize);
                // Content-Length comes from the ticket, which the checks above made equal to the
                // file length, so the body is sent with a fixed length instead of chunked.
                request.Content.Headers.ContentLength = ticket.Size;
                // ValidateTicket already required exactly application/octet-stream, so Parse gets
                // a well-formed media type.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ticket.ContentType);
                using (HttpResponseMessage response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        public void Dispose() => _httpClient.Dispose();

        private void ValidateTicket(CloudLibraryUploadTicket ticket)
        {
            CloudLibraryPath.NormalizeAndValidateRelativePath(ticket.Path);
            // The hash must have valid SHA-256 form, and the content type must be exactly
            // application/octet-stream, compared ordinally and with case mattering.
            if (ticket.Size < 0
                || !ManifestJson.IsValidSha256(ticket.Sha256)
                || !string.Equals(ticket.ContentType, "application/octet-stream", StringComparison.Ordinal))
            {
                throw new CloudLibraryContractException("上传票据无效：" + ticket.Path);
            }
            // The port must equal the origin's, or 443 when none is given, and any user
            // information in the URL is refused. An https URL with no explicit port parses to 443
            // and passes; one naming 8443 fails.
            if (!Uri.TryCreate(ticket.Url, UriKind.Absolute, out Uri uri)
                || uri.Scheme != (_storageOrigin?.Scheme ?? Uri.UriSchemeHttps)
                || uri.Port != (_storageOrigin?.Port ?? 443)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !(_storageOrigin != null
                    ? string.Equals(uri.Host, _storageOrigin.Host, StringComparison.OrdinalIgnoreCase)
                    : uri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase)))
            {
                throw new CloudLibraryContractException("上传地址不是受信任的 Cloudflare R2 HTTPS 地址。");
            }
        }
    }
}
