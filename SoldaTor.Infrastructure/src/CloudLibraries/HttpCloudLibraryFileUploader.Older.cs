/*
 * Uploads one local file to the URL in an upload ticket with a streamed HTTP PUT. Before sending
 * anything, the ticket is validated and the file must exist with the ticket's exact size and
 * SHA-256. A failure in any of these checks throws a contract exception instead of uploading. Each
 * instance owns one HttpClient with redirects and cookies off and a 15-minute timeout, which
 * Dispose releases.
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
    /// <summary>
    /// 凭已验证票据流式 PUT 对象；票据 URL 不得留在持久化中。
    /// </summary>
    public sealed class HttpCloudLibraryFileUploader : ICloudLibraryFileUploader, IDisposable
    {
        private const int BufferSize = 131072;

        private readonly HttpClient _httpClient;

        public HttpCloudLibraryFileUploader()
        {
            _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                Timeout = TimeSpan.FromMinutes(15)
            };
        }

        /// <inheritdoc />
        public async Task UploadAsync(
            CloudLibraryUploadTicket ticket,
            string sourcePath,
            CancellationToken cancellationToken)
        {
            ValidateTicket(ticket);
            if (!File.Exists(sourcePath))
            {
                throw new CloudLibraryContractException("待发布文件不存在：" + ticket.Path);
            }

            var info = new FileInfo(sourcePath);
            // Size is compared before hashing, so a changed length fails without reading the whole
            // file.
            if (info.Length != ticket.Size)
            {
                throw new CloudLibraryContractException("待发布文件大小已变化：" + ticket.Path);
            }

            // The hash comparison is ordinal, so the ticket hash must use the same lowercase hex
            // form that ComputeSha256 produces.
            if (!string.Equals(CloudLibraryFileHash.ComputeSha256(sourcePath), ticket.Sha256, StringComparison.Ordinal))
            {
                throw new CloudLibraryContractException("待发布文件内容已变化：" + ticket.Path);
            }

            using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
            using (var request = new HttpRequestMessage(HttpMethod.Put, ticket.Url))
            {
                request.Content = new StreamContent(stream, BufferSize);
                // The declared length is the ticket size, which equals the file length checked
                // above.
                request.Content.Headers.ContentLength = ticket.Size;
                // Validation allows only "application/octet-stream", so this parse always sees
                // that value.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ticket.ContentType);
                using (var response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private static void ValidateTicket(CloudLibraryUploadTicket ticket)
        {
            CloudLibraryPath.NormalizeAndValidateRelativePath(ticket.Path);
            // Checks that are stricter than download validation: the hash must pass IsValidSha256,
            // and the content type must match exactly.
            if (ticket.Size < 0
                || !CloudLibraryManifestValidator.IsValidSha256(ticket.Sha256)
                || !string.Equals(ticket.ContentType, "application/octet-stream", StringComparison.Ordinal))
            {
                throw new CloudLibraryContractException("上传票据无效：" + ticket.Path);
            }

            // Beyond HTTPS and the R2 host suffix, the port must be 443 and the URL must carry no
            // user name or password.
            if (!Uri.TryCreate(ticket.Url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || uri.Port != 443
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !uri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudLibraryContractException("上传地址不是受信任的 Cloudflare R2 HTTPS 地址。");
            }
        }
    }
}
